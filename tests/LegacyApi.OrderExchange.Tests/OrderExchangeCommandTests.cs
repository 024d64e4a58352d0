using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.OrderExchange;

namespace LegacyApi.OrderExchange.Tests;

/// <summary>CLI-ORD: LegacyApi.OrderExchange run as a user runs it, on files the test writes.</summary>
public sealed class OrderExchangeCommandTests : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string directory = Directory.CreateTempSubdirectory("order-exchange-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    // Order header class 10 (attr 1 "Number", key) and line class 11 ("Order" -> 10, "Sku", "Qty";
    // key Order+Sku) in model context "ctx"; the source is revision r1, the destination r2.
    private static SavedFilterPublication Publication(string revision) => new("ctx", new PublishedModelRevision(revision,
    [
        new ClassModel(10, "Order", revision, [Field("Number", LegacyFieldType.Text, 1)]) { UniqueConstraints = [new("OrderNumber", [1])] },
        new ClassModel(11, "OrderLine", revision,
            [Field("Order", LegacyFieldType.Reference, 3), Field("Sku", LegacyFieldType.Text, 4), Field("Qty", LegacyFieldType.Integer, 5)])
        {
            References = [new ClassReference(3, "Order", 10)],
            UniqueConstraints = [new("OrderSku", [3, 4])],
        },
    ])) { Database = "db" };

    private static ClassField Field(string name, LegacyFieldType type, int attribute) => new(name, type, false) { AttributeId = attribute };

    private static ExchangeSourceDocument Order(string revision, int id, string number, params (string Sku, long Qty)[] lines) =>
        new(new("ctx", revision), 10, new LegacyRecord(id, new Dictionary<string, LegacyValue> { ["Number"] = LegacyValue.FromText(number) }),
            [new ExchangeSourceLines(new(11, 3), [.. lines.Select((line, index) => new LegacyRecord(id * 100 + index, new Dictionary<string, LegacyValue>
            {
                ["Order"] = LegacyValue.FromInteger(id), ["Sku"] = LegacyValue.FromText(line.Sku), ["Qty"] = LegacyValue.FromInteger(line.Qty),
            }))])]);

    private string Write(string name, object value)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
        return path;
    }

    private (int Exit, string Output, string Errors, string Result) Run(params ExchangeSourceDocument[] sourceOrders)
    {
        var mapping = new ExchangeMappingRevision("m1", null, new ExchangeMapping(new("ctx", "r1"), new("ctx", "r2"),
            new ExchangeObjectMapping(10, 10, "OrderNumber", "OrderNumber", [new(new(10, 1), new(10, 1))]),
            [new ExchangeLineMapping(new ExchangeObjectMapping(11, 11, "OrderSku", "OrderSku", [new(new(11, 4), new(11, 4)), new(new(11, 5), new(11, 5))]), 3, 3)]));
        var result = Path.Combine(directory, "result.json");
        string[] args =
        [
            "run-1", Write("source-publication.json", Publication("r1")), Write("destination-publication.json", Publication("r2")),
            Write("mapping-revision.json", mapping),
            Write("source-snapshot.json", new ExchangeReconciliationSnapshot(new(new("ctx", "r1"), "s1"), true, [.. sourceOrders])),
            Write("destination-snapshot.json", new ExchangeReconciliationSnapshot(new(new("ctx", "r2"), "d1"), true, [Order("r2", 70, "SO-7", ("A", 3))])),
            result,
        ];
        using StringWriter output = new(), errors = new();
        var exit = OrderExchangeCommand.Run(args, output, errors);
        return (exit, output.ToString(), errors.ToString(), File.Exists(result) ? File.ReadAllText(result) : "");
    }

    [Fact]
    public void WritesMappedOrderAndReconciliationAndPrintsSummary()
    {
        var (exit, output, errors, result) = Run(Order("r1", 7, "SO-7", ("A", 2), ("B", 5)));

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
        var (exit, _, errors, result) = Run(Order("r1", 7, "SO-7", ("A", 2)), Order("r1", 8, "SO-8"));

        Assert.Equal(1, exit);
        Assert.Equal("EXPECTED_SINGLE_ORDER", (string?)JsonNode.Parse(errors)!["diagnostic"]!["code"]);
        Assert.Equal("", result);
    }
}
