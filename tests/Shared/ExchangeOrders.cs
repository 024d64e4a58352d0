// Test data linked (<Compile Include>) into TorvoTia.LegacyApi.Tests (ErpExchangeTests) and
// LegacyApi.OrderExchange.Tests: an order header class 10 (attr 1 "Number" text key) and a line
// class 11 (attr 3 "Order" reference to 10, attr 4 "Sku" text, attr 5 "Qty" integer; key
// Order+Sku), published in one model context under two revisions: r1 is the source, r2 the
// destination; the mapping carries Number, Sku and Qty across.
using TorvoTia.LegacyApi.Contracts;

internal static class ExchangeOrders
{
    public static readonly ExchangePublicationPin SourcePin = new("ctx", "r1");
    public static readonly ExchangePublicationPin DestinationPin = new("ctx", "r2");

    public static SavedFilterPublication Publication(string revision) => new("ctx", new PublishedModelRevision(revision,
    [
        new ClassModel(10, "Order", revision, [Field("Number", LegacyFieldType.Text, 1)])
        {
            UniqueConstraints = [new ClassUniqueConstraint("OrderNumber", [1])],
        },
        new ClassModel(11, "OrderLine", revision,
            [Field("Order", LegacyFieldType.Reference, 3), Field("Sku", LegacyFieldType.Text, 4), Field("Qty", LegacyFieldType.Integer, 5)])
        {
            References = [new ClassReference(3, "Order", 10)],
            UniqueConstraints = [new ClassUniqueConstraint("OrderSku", [3, 4])],
        },
    ])) { Database = "db" };

    public static ClassField Field(string name, LegacyFieldType type, int attribute) => new(name, type, false) { AttributeId = attribute };

    public static ExchangeMapping Mapping() => new(SourcePin, DestinationPin,
        new ExchangeObjectMapping(10, 10, "OrderNumber", "OrderNumber", [new(new(10, 1), new(10, 1))]),
        [new ExchangeLineMapping(new ExchangeObjectMapping(11, 11, "OrderSku", "OrderSku",
            [new(new(11, 4), new(11, 4)), new(new(11, 5), new(11, 5))]), 3, 3)]);

    public static LegacyRecord Record(int id, params (string Name, LegacyValue Value)[] values) =>
        new(id, values.ToDictionary(static pair => pair.Name, static pair => pair.Value));

    public static ExchangeSourceDocument Order(ExchangePublicationPin pin, int id, string number, params (string Sku, long Qty)[] lines) =>
        new(pin, 10, Record(id, ("Number", LegacyValue.FromText(number))),
            [new ExchangeSourceLines(new(11, 3), [.. lines.Select((line, index) => Record(id * 100 + index,
                ("Order", LegacyValue.FromInteger(id)), ("Sku", LegacyValue.FromText(line.Sku)), ("Qty", LegacyValue.FromInteger(line.Qty))))])]);
}
