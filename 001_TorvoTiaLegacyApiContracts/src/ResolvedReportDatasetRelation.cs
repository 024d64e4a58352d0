/*
 * Pairs a dataset relation with its resolved link attribute, field and target class.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ResolvedReportDatasetRelation(ReportDatasetRelation Relation, PublishedAttributeId LinkAttribute, ClassField LinkField, int TargetClassId);
