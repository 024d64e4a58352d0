/*
 * Ties a dataset's grouping to one published attribute and its class field.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ResolvedReportGroupingField(string DatasetId, PublishedAttributeId Attribute, ClassField Field);
