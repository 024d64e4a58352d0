/*
 * Each test sends requests through the HttpClient of one LiveHost fixture that xUnit shares across
 * the whole class, so all three tests read the same running Host and data. GetAsync is the common
 * path for raw OData calls: it requires a success status and parses the JSON body. The first two
 * tests check the OData payloads directly, including paging through a skiptoken next link. The
 * last test makes the same kinds of reads through LegacyApiClient and checks that its typed
 * results and errors match.
 */
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.Sdk;

namespace LegacyApi.Host.Tests;

/// <summary>
/// The OData routes and the SDK's reads against the live Host over the stand-in's sample data
/// (Customers 101: three records with a text, a nullable text and a decimal field; Orders 102:
/// 52 records, more than one OData page of 50).
/// </summary>
public sealed class LiveODataTests(LiveHost live) : IClassFixture<LiveHost>
{
    /// <summary>
    /// Class routes of the "demo" database alias; a test appends the class id and then "/" plus the
    /// OData path.
    /// </summary>
    private const string Root = "/v1/databases/demo/odata/classes/";

    private async Task<JsonElement> GetAsync(string path)
    {
        var response = await live.Client.GetAsync(path);
        var body = await response.Content.ReadAsStringAsync();
        // The response body is the failure message, so a failing call shows the Host's error text
        // rather than only false.
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement;
    }

    [Fact] // HOST-ODATA
    public async Task Service_metadata_and_records_answer_with_options_and_a_skiptoken_page()
    {
        var service = await GetAsync(Root + "101/");
        Assert.Equal(Root + "101/$metadata", service.GetProperty("@odata.context").GetString());
        Assert.Equal(Root + "101/Records", service.GetProperty("value")[0].GetProperty("url").GetString());
        var metadata = await live.Client.GetStringAsync(Root + "101/$metadata");
        Assert.Contains("<Property Name=\"AttrP1011\" Type=\"Edm.String\" Nullable=\"false\" />", metadata);

        // The filter leaves two of the three customers, so the count is 2 even with $top=2.
        // Descending order on AttrP1013 puts record 1 before record 3.
        var records = await GetAsync(Root + "101/Records?$top=2&$select=AttrP1011&$orderby=AttrP1013 desc&$count=true&$filter=AttrP1013 ge 100");
        Assert.Equal(Root + "101/$metadata#Records", records.GetProperty("@odata.context").GetString());
        // The Host writes @odata.count as a JSON string, which is why the tests read it with
        // GetString.
        Assert.Equal("2", records.GetProperty("@odata.count").GetString());
        Assert.Equal(["1:Acme", "3:Cobalt"], records.GetProperty("value").EnumerateArray()
            .Select(row => row.GetProperty("RecordId").GetInt32() + ":" + row.GetProperty("AttrP1011").GetString()));

        // With no $top, the 50-row page limit applies: 52 records give a first page of 50 and a
        // continuation of 2.
        var first = await GetAsync(Root + "102/Records?$count=true");
        Assert.Equal("52", first.GetProperty("@odata.count").GetString());
        Assert.Equal(50, first.GetProperty("value").GetArrayLength());
        var next = first.GetProperty("@odata.nextLink").GetString()!;
        Assert.StartsWith(Root + "102/Records?$skiptoken=", next);
        var second = await GetAsync(next);
        // Counting distinct RecordIds across both pages proves the skiptoken boundary neither
        // repeats nor drops a record.
        Assert.Equal(52, first.GetProperty("value").EnumerateArray().Concat(second.GetProperty("value").EnumerateArray())
            .Select(row => row.GetProperty("RecordId").GetInt32()).Distinct().Count());
        Assert.Equal("52", second.GetProperty("@odata.count").GetString());
        // The missing next link marks the second page as the last.
        Assert.False(second.TryGetProperty("@odata.nextLink", out _));
    }

    [Fact] // HOST-ODATA: $top=0
    public async Task Top_zero_answers_no_rows_with_the_count()
    {
        // $top=0 still computes the full count of 3 and gives no next link, although rows remain.
        var none = await GetAsync(Root + "101/Records?$top=0&$count=true");
        Assert.Equal("3", none.GetProperty("@odata.count").GetString());
        Assert.Equal(0, none.GetProperty("value").GetArrayLength());
        Assert.False(none.TryGetProperty("@odata.nextLink", out _));
    }

    [Fact] // SDK-CAPS, SDK-MODEL, SDK-RECORD, SDK-QUERY, SDK-ODATA
    public async Task Sdk_reads_the_live_host()
    {
        // The client wraps the fixture's HttpClient, so it reaches the same live Host.
        var client = new LegacyApiClient(live.Client);
        Assert.Equal(LegacyCapabilityStatus.Native, (await client.GetCapabilitiesAsync("demo")).Value.Status);
        Assert.Equal(LegacyCapabilityStatus.Portable,
            (await client.GetODataOptionCapabilitiesAsync("demo", 102)).Value.Operations!["getODataRecords"].Status);
        Assert.Equal(LegacyCapabilityStatus.Native,
            (await client.GetODataTextFilterCapabilitiesAsync("demo", 101)).Value.Operations!["getODataRecords.filterStartsWith"].Status);
        // The result is not asserted; the call only has to complete without throwing.
        await client.GetODataFilterCapabilitiesAsync("demo", 101);
        Assert.Equal(LegacyCapabilityStatus.Portable,
            (await client.GetODataFilterTreeCapabilityAsync("demo", 101)).Value.Operations!["getODataRecords.filterTree"].Status);
        Assert.Equal("Customers", (await client.GetClassAsync("demo", 101)).Value.Name);
        Assert.Equal(5001, (await client.GetRecordAsync("demo", 102, 10)).Value.Values["Number"].GetInteger());
        var names = new List<string?>();
        await foreach (var page in client.QueryPagesAsync("demo", 101,
            new QueryRequest(2) { OrderBy = [new QueryOrder("Name", "asc")] }))
            names.AddRange(page.Value.Rows.Select(row => row.Values["Name"].GetString()));
        Assert.Equal(["Acme", "Birch", "Cobalt"], names);

        Assert.Equal(Root + "102/$metadata", (await client.GetODataServiceAsync("demo", 102)).Value.GetProperty("@odata.context").GetString());
        Assert.Contains("ClassP102", (await client.GetODataMetadataAsync("demo", 102)).Value);
        // This asks for the 52 orders with AttrP1021 selected, in descending AttrP1021 order and
        // with a count. The first page holds 50, and the continuation holds the two lowest values,
        // 5002 then 5001, returned as strings.
        var first = (await client.GetODataRecordsAsync("demo", 102, null, "AttrP1021", "AttrP1021 desc", true)).Value;
        Assert.Equal((50, 52L), (first.Records.Count, first.TotalCount!.Value));
        var rest = (await client.ContinueODataRecordsAsync("demo", 102, first.NextLink!)).Value;
        Assert.Equal(["5002", "5001"], rest.Records.Select(row => row.GetProperty("AttrP1021").GetString()));
        Assert.Single((await client.GetFilteredODataRecordsAsync("demo", 101, "AttrP1013 ge 1000")).Value.Records);
        // With maxPages 2, the window gathers 50 + 2 = 52 records. The data runs out within the
        // limit, so NextLink stays null.
        var window = Assert.IsType<ODataBiWindow>(await client.ReadBiPagesAsync("demo", 102, maxPages: 2));
        Assert.Equal(52, window.Records.Count);
        Assert.Null(window.NextLink);

        // The Host's error code for an unknown class surfaces as the Code of
        // LegacyApiRequestException.
        var unknown = await Assert.ThrowsAsync<LegacyApiRequestException>(() => client.GetClassAsync("demo", 999));
        Assert.Equal("CLASS_NOT_FOUND", unknown.Code);
    }
}
