/*
 * Runs the order exchange command the way a user would. Every input is serialized to a JSON file
 * in a per-test temporary directory, and the file paths are passed as arguments. The source
 * snapshot carries whatever orders a test supplies, while the destination snapshot always holds
 * one order, SO-7, with a single line. Each test therefore controls only the source side and
 * checks the exit code, the summary on the output writer, the diagnostic on the error writer and
 * the result file.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.OrderExchange;
using static ExchangeOrders;

namespace LegacyApi.OrderExchange.Tests;

/// <summary>CLI-ORD: LegacyApi.OrderExchange run as a user runs it, on files the test writes.</summary>
public sealed class OrderExchangeCommandTests : IDisposable
{
    /// <summary>
    /// Camel-case property names and enums written as camel-case strings, used for every input file
    /// the command reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string directory = Directory.CreateTempSubdirectory("order-exchange-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private string Write(string name, object value)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
        return path;
    }

    private (int Exit, string Output, string Errors, string Result) Run(params ExchangeSourceDocument[] sourceOrders)
    {
        var mapping = new ExchangeMappingRevision("m1", null, Mapping());
        var result = Path.Combine(directory, "result.json");
        // Argument order matters: run id, source and destination publications, mapping revision,
        // source and destination snapshots, then the result path.
        string[] args =
        [
            "run-1", Write("source-publication.json", Publication("r1")), Write("destination-publication.json", Publication("r2")),
            Write("mapping-revision.json", mapping),
            Write("source-snapshot.json", new ExchangeReconciliationSnapshot(new(SourcePin, "s1"), true, [.. sourceOrders])),
            Write("destination-snapshot.json", new ExchangeReconciliationSnapshot(new(DestinationPin, "d1"), true, [Order(DestinationPin, 70, "SO-7", ("A", 3))])),
            result,
        ];
        using StringWriter output = new(), errors = new();
        var exit = OrderExchangeCommand.Run(args, output, errors);
        // A missing result file reads as an empty string, which lets a refusal test assert that
        // nothing was written.
        return (exit, output.ToString(), errors.ToString(), File.Exists(result) ? File.ReadAllText(result) : "");
    }

    [Fact]
    public void WritesMappedOrderAndReconciliationAndPrintsSummary()
    {
        // Source lines A=2 and B=5 against the destination's A=3 give the asserted counts: no
        // missing document, one missing line and one differing value.
        var (exit, output, errors, result) = Run(Order(SourcePin, 7, "SO-7", ("A", 2), ("B", 5)));

        // Passing the error text as the assertion message shows the command's diagnostic whenever
        // the exit is not 0.
        Assert.True(exit == 0, errors);
        var summary = JsonNode.Parse(output)!["summary"]!;
        Assert.Equal((0, 1, 1), ((int)summary["missingDocuments"]!, (int)summary["missingLines"]!, (int)summary["differingValues"]!));
        var written = JsonNode.Parse(result)!;
        Assert.Equal("SO-7", (string?)written["mappedOrder"]!["header"]!["fields"]![0]!["value"]);
        Assert.Equal("m1", (string?)written["reconciliation"]!["mappingRevision"]);
    }

    [Fact]
    public void SourceSnapshotWithTwoOrdersIsRefused()
    {
        var (exit, _, errors, result) = Run(Order(SourcePin, 7, "SO-7", ("A", 2)), Order(SourcePin, 8, "SO-8"));

        Assert.Equal(1, exit);
        Assert.Equal("EXPECTED_SINGLE_ORDER", (string?)JsonNode.Parse(errors)!["diagnostic"]!["code"]);
        Assert.Equal("", result);
    }
}
