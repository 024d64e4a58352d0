/*
 * Couples a dataset's calculated field with its published formula, recalculation plan and
 * attribute dependencies.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ResolvedReportCalculatedField(string DatasetId, ReportCalculatedField Field,
    PublishedFormulaDeclaration Formula, FormulaRecalculationPlan DependencyPlan,
    ImmutableArray<PublishedAttributeId> AttributeDependencies)
{
    /// <summary>
    /// Read from the formula's signature result.
    /// </summary>
    public PublishedFormulaValueType ValueType => Formula.Signature.Result;
}
