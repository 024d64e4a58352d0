/*
 * Checks a multi-line quotation document against its scope, the saved filter publication and
 * exactly one document policy. It then prices each line through the single-line quotation
 * calculation and sums the lines' exact and rounded amounts into a document amount with a
 * reconciliation. Checking stops at the first failure and returns a diagnostic whose pointer names
 * the failing part.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpQuotationDocumentDiagnostic(
    ErpQuotationDocumentIssue Issue,
    string Pointer,
    ErpQuotationDiagnostic? LineDiagnostic = null);

/// <summary>
/// In every return path exactly one member is set: a quote with a null diagnostic on success, or a
/// null quote with a diagnostic on rejection.
/// </summary>
public sealed record ErpQuotationDocumentCalculationResult(
    ErpQuotationDocumentResult? Quote,
    ErpQuotationDocumentDiagnostic? Diagnostic);

public static class ErpQuotationDocumentCalculation
{
    public static ErpQuotationDocumentCalculationResult Calculate(
        SavedFilterPublication publication,
        ErpQuotationDocumentEvidence document,
        ImmutableArray<ErpQuotationDocumentPolicy> applicablePolicies)
    {
        if (document is null)
        {
            return Reject(ErpQuotationDocumentIssue.MissingEvidence, "/document");
        }

        var scope = document.Scope;
        if (scope?.Policy is null ||
            !OpaqueQueryToken.IsValid(scope.DocumentId) ||
            !OpaqueQueryToken.IsValid(scope.ModelContext) ||
            !OpaqueQueryToken.IsValid(scope.ModelRevision) ||
            !OpaqueQueryToken.IsValid(scope.SnapshotRevision) ||
            !OpaqueQueryToken.IsValid(scope.Currency) ||
            !OpaqueQueryToken.IsValid(scope.Policy.Id) ||
            !OpaqueQueryToken.IsValid(scope.Policy.Revision))
        {
            return Reject(ErpQuotationDocumentIssue.InvalidRequest, "/document/scope");
        }

        if (publication is null ||
            publication.ModelContext != scope.ModelContext ||
            publication.Model?.ModelRevision != scope.ModelRevision)
        {
            return Reject(ErpQuotationDocumentIssue.PublicationMismatch, "/publication");
        }

        // IsDefaultOrEmpty also catches a default array, whose Length would throw on the next
        // check.
        if (applicablePolicies.IsDefaultOrEmpty)
        {
            return Reject(ErpQuotationDocumentIssue.MissingPolicy, "/policies");
        }

        if (applicablePolicies.Length != 1)
        {
            return Reject(ErpQuotationDocumentIssue.AmbiguousPolicy, "/policies");
        }

        var documentPolicy = applicablePolicies[0];
        // DocumentScale must lie in 0..512. SumRoundedLines requires a null Rounding, because its
        // total is only padded. RoundExactTotal requires ToEven or AwayFromZero. Any other rule is
        // rejected.
        if (documentPolicy is null ||
            documentPolicy.DocumentScale is null || documentPolicy.DocumentScale is < 0 or > 512 ||
            documentPolicy.Identity != scope.Policy ||
            documentPolicy.ModelContext != scope.ModelContext ||
            documentPolicy.ModelRevision != scope.ModelRevision ||
            documentPolicy.Currency != scope.Currency ||
            documentPolicy.Rule switch
            {
                ErpQuotationDocumentRounding.SumRoundedLines => documentPolicy.Rounding is not null,
                ErpQuotationDocumentRounding.RoundExactTotal => documentPolicy.Rounding is not
                    (MidpointRounding.ToEven or MidpointRounding.AwayFromZero),
                _ => true
            })
        {
            return Reject(ErpQuotationDocumentIssue.InvalidPolicy, "/policies/0");
        }

        var sumRoundedLines = documentPolicy.Rule == ErpQuotationDocumentRounding.SumRoundedLines;
        // The line count must match the declared count; for example, three lines with
        // ExpectedLineCount 4 are rejected as missing evidence.
        if (document.Lines.IsDefaultOrEmpty || document.Lines.Length != document.ExpectedLineCount)
        {
            return Reject(ErpQuotationDocumentIssue.MissingEvidence, "/document/lines");
        }

        var lineIds = new HashSet<string>(StringComparer.Ordinal);
        var policies = new Dictionary<string, ErpQuotationPolicy>(StringComparer.Ordinal);
        var lines = document.Lines;
        var builder = ImmutableArray.CreateBuilder<ErpQuotationDocumentLineResult>(lines.Length);
        var exactTotal = default(AnalyticalNumber);
        var roundedTotal = default(AnalyticalNumber);

        for (var index = 0; index < document.Lines.Length; index++)
        {
            lines = document.Lines;
            var evidence = lines[index];
            var pointer = "/document/lines/" + index.ToString(CultureInfo.InvariantCulture);
            if (evidence?.Scope is not { } lineScope || evidence.Line is not { } line)
            {
                return Reject(ErpQuotationDocumentIssue.MissingEvidence, pointer);
            }

            if (!OpaqueQueryToken.IsValid(evidence.LineId))
            {
                return Reject(ErpQuotationDocumentIssue.InvalidRequest, pointer + "/lineId");
            }

            // Add returns false for an id already seen, using ordinal comparison, so "A" and "a"
            // count as different lines.
            if (!lineIds.Add(evidence.LineId))
            {
                return Reject(ErpQuotationDocumentIssue.DuplicateLine, pointer + "/lineId");
            }

            // Each line must point back to this document's scope and share its model context,
            // model revision and snapshot revision.
            if (evidence.Document != scope ||
                lineScope.ModelContext != scope.ModelContext ||
                lineScope.ModelRevision != scope.ModelRevision ||
                lineScope.SnapshotRevision != scope.SnapshotRevision)
            {
                return Reject(ErpQuotationDocumentIssue.ScopeMismatch, pointer + "/scope");
            }

            if (line.Currency != scope.Currency)
            {
                return Reject(ErpQuotationDocumentIssue.CurrencyMismatch, pointer + "/line/currency");
            }

            var lineCalculation = ErpQuotationCalculation.Calculate(
                publication,
                lineScope,
                line,
                evidence.ApplicablePolicies,
                evidence.Item,
                evidence.Stock,
                evidence.Reservations);
            var lineQuote = lineCalculation.Quote;
            // A line that fails its own calculation is reported as InvalidLine at the line's
            // pointer, carrying that calculation's diagnostic.
            if (lineQuote is null)
            {
                return new ErpQuotationDocumentCalculationResult(
                    null,
                    new ErpQuotationDocumentDiagnostic(
                        ErpQuotationDocumentIssue.InvalidLine,
                        pointer,
                        lineCalculation.Diagnostic));
            }

            var linePolicy = lineQuote.Policy;
            // Lines may use different policies, but any one policy id must resolve to an equal
            // policy on every line that uses it.
            if (policies.TryGetValue(linePolicy.Identity.Id, out var previous) && previous != linePolicy)
            {
                return Reject(ErpQuotationDocumentIssue.InvalidLine, pointer + "/policies/0");
            }

            policies.TryAdd(linePolicy.Identity.Id, linePolicy);
            // When rounded lines are summed, the document scale must be at least each line's
            // scale; LineScale 4 with DocumentScale 2 is rejected.
            if (sumRoundedLines && linePolicy.LineScale > documentPolicy.DocumentScale)
            {
                return Reject(ErpQuotationDocumentIssue.InvalidPolicy, "/policies/0/documentScale");
            }

            // Each line's adjustment is its rounded total minus its exact subtotal; for example,
            // exact 10.005 rounded to 10.01 gives 0.005.
            var lineExact = AnalyticalNumber.ParseCalculated(lineQuote.Price.ExactSubtotal.GetString());
            var lineRounded = AnalyticalNumber.ParseCalculated(lineQuote.Price.RoundedTotal.GetString());
            exactTotal = exactTotal.Add(lineExact);
            roundedTotal = roundedTotal.Add(lineRounded);
            builder.Add(new ErpQuotationDocumentLineResult(
                evidence.LineId,
                lineQuote,
                ToValue(lineRounded.Subtract(lineExact))));
        }

        // The intermediate is the total that the document amount is derived from, so the document
        // adjustment below is measured against it.
        var intermediate = sumRoundedLines ? roundedTotal : exactTotal;
        // Suppose the lines are exact 1.005 and 2.005, rounded to 1.01 and 2.01. With scale 2,
        // SumRoundedLines pads 3.02 and yields 3.02, while RoundExactTotal rounds 3.010 and yields
        // 3.01.
        var documentAmount = sumRoundedLines
            ? roundedTotal.PadToScale(documentPolicy.DocumentScale!.Value)
            : exactTotal.Round(documentPolicy.DocumentScale!.Value, documentPolicy.Rounding!.Value);
        // The values are, in order: exact total, rounded total, line rounding drift, document
        // adjustment, document amount, and the document amount's differences from the exact and
        // rounded totals. Under SumRoundedLines, for example, the drift is 3.02 - 3.010 = 0.010.
        var reconciliation = new ErpQuotationDocumentReconciliation(
            ToValue(exactTotal),
            ToValue(roundedTotal),
            ToValue(roundedTotal.Subtract(exactTotal)),
            ToValue(documentAmount.Subtract(intermediate)),
            ToValue(documentAmount),
            ToValue(documentAmount.Subtract(exactTotal)),
            ToValue(documentAmount.Subtract(roundedTotal)));
        // MoveToImmutable needs the count to equal the capacity; the builder was sized to the line
        // count and gets one entry per line.
        return new ErpQuotationDocumentCalculationResult(new ErpQuotationDocumentResult(
            scope,
            documentPolicy,
            builder.MoveToImmutable(),
            reconciliation), null);
    }

    /// <summary>
    /// Formats with the invariant culture at the number's own scale, so the digits after the point
    /// set by padding or rounding are kept.
    /// </summary>
    private static LegacyValue ToValue(AnalyticalNumber number)
        => LegacyValue.FromText(number.ToInvariantString(number.Scale));

    private static ErpQuotationDocumentCalculationResult Reject(ErpQuotationDocumentIssue issue, string pointer)
        => new(null, new ErpQuotationDocumentDiagnostic(issue, pointer));
}
