/*
 * Turns one published order plus observed fulfilment documents into per-line ordered, fulfilled,
 * open and over quantities, or into a single diagnostic with a pointer path. Calculate checks the
 * profile, coverage and each observation in turn and stops at the first failure. It also fills two
 * caches that MatchesPublication shares: model indexes keyed by model reference, and the first
 * publication profile seen for each fulfilment document profile. Only when the set of distinct
 * observed documents equals the expected set does BuildReport run. BuildReport links fulfilment
 * lines to order lines through the bound original-document and original-line fields and sums their
 * quantities.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Reconstructs linked ERP fulfilments from a complete published document plus
/// complete fulfilment observations.
/// </summary>
public static partial class ErpFulfilmentReport
{
    /// <summary>
    /// Each result carries either report data or a diagnostic. The diagnostic points at the first
    /// failing input, such as "/observations/2".
    /// </summary>
    public static ErpFulfilmentResult Calculate(
        ErpFulfilmentProfile profile,
        ErpDocumentReader original,
        ErpFulfilmentCoverage coverage,
        ImmutableArray<ErpDocumentReader> observations)
    {
        if (original?.Document is not { } order) return Reject(ErpFulfilmentIssue.IncompleteEvidence, "/order");
        if (coverage is null || coverage.ExpectedDocuments.IsDefault || observations.IsDefault) return Reject(ErpFulfilmentIssue.IncompleteEvidence, "/coverage");
        // The profile must bind an order document, list at least one fulfilment role set, and
        // carry a valid id and revision.
        if (profile is not { Order.Document: { } orderProfile } || profile.Fulfilments.IsDefaultOrEmpty || !OpaqueQueryToken.IsValid(profile.Id) || !OpaqueQueryToken.IsValid(profile.Revision)) return Reject(ErpFulfilmentIssue.InvalidProfile, "/profile");

        SavedFilterPublication originalModel = original.Publication.Model;
        // The order's model pin and document profile must both match the profile, so the role
        // attribute ids below resolve against the same model.
        if (ExchangeFieldProjection.PublicationPin(originalModel) != profile.Model || ProfileOf(original) != orderProfile) return Reject(ErpFulfilmentIssue.PublicationMismatch, "/order");
        if (coverage.Order != order.Scope || coverage.ProfileId != profile.Id || coverage.ProfileRevision != profile.Revision) return Reject(ErpFulfilmentIssue.ScopeMismatch, "/coverage");

        PublishedModelCompatibilityAnalyzer.ModelIndex? originalIndex = Index(originalModel);
        // A null index or unbindable order quantity/unit fields both count as an invalid profile,
        // not as a publication mismatch.
        if (originalIndex is null || BindQuantity(originalIndex, profile.Order) is not { } orderRoles) return Reject(ErpFulfilmentIssue.InvalidProfile, "/profile/order");
        var profilesByDocument = new Dictionary<ErpFulfilmentDocumentProfile, DocumentBinding>();
        var headerClasses = new HashSet<int>();
        foreach (ErpFulfilmentDocumentRoles roles in profile.Fulfilments)
        {
            // Two role sets that project to the same document profile are rejected by TryAdd, so
            // every observed document profile maps to exactly one binding.
            if (roles?.Line?.Document is not { } fulfilmentProfile || BindDocument(originalIndex, roles, orderProfile) is not { } binding || !profilesByDocument.TryAdd(fulfilmentProfile, binding)) return Reject(ErpFulfilmentIssue.InvalidProfile, "/profile/fulfilments");
            // Only documents whose header class belongs to some fulfilment profile may appear in
            // coverage.
            headerClasses.Add(fulfilmentProfile.HeaderClassId);
        }

        // Require a complete observation boundary before evaluating any event,
        // so a partial replay cannot create false success or false zero.
        ErpFulfilmentDocumentId orderIdentity = Identity(order.Scope);
        var expected = new HashSet<ErpFulfilmentDocumentId>();
        foreach (ErpFulfilmentDocumentId id in coverage.ExpectedDocuments)
        {
            // Record id zero, the order's own identity, and duplicate ids are all rejected, so
            // expected.Count is the number of distinct documents that must be observed.
            if (id is null || id.RecordId == 0 || !headerClasses.Contains(id.HeaderClassId) || id == orderIdentity || !expected.Add(id)) return Reject(ErpFulfilmentIssue.InvalidCoverage, "/coverage/expectedDocuments");
        }
        var observed = new Dictionary<ErpFulfilmentDocumentId, Observation>();
        // Seeded with the original model so observations that share its model reference reuse the
        // original index and skip re-binding.
        var modelIndexes = new Dictionary<SavedFilterPublication, PublishedModelCompatibilityAnalyzer.ModelIndex>(ReferenceEqualityComparer.Instance) { [originalModel] = originalIndex };
        // Seeded with the order profile, so a fulfilment profile equal to the order profile must
        // also match the order's publication profile.
        var usedProfiles = new Dictionary<ErpFulfilmentDocumentProfile, ErpDocumentProfile>(profilesByDocument.Count) { [orderProfile] = original.Publication.Profile };
        for (var index = 0; index < observations.Length; index++)
        {
            string path = At("/observations", index);
            if (observations[index]?.Document is not { } document) return Reject(ErpFulfilmentIssue.IncompleteEvidence, path);
            ErpDocumentScope scope = document.Scope;
            SavedFilterPublication model = observations[index].Publication.Model;
            // Observations must come from the same model context, model revision, snapshot
            // revision and organization as the order. Databases are compared only when both sides
            // name one.
            if (scope.ModelContext != order.Scope.ModelContext || scope.ModelRevision != order.Scope.ModelRevision ||
                scope.SnapshotRevision != order.Scope.SnapshotRevision || scope.OrganizationId != order.Scope.OrganizationId ||
                observations[index].Publication.Profile.OrganizationClassId != original.Publication.Profile.OrganizationClassId ||
                model.Database is not null && originalModel.Database is not null && model.Database != originalModel.Database) return Reject(ErpFulfilmentIssue.ScopeMismatch, path);
            ErpFulfilmentDocumentId identity = Identity(scope);
            if (!expected.Contains(identity)) return Reject(ErpFulfilmentIssue.UnexpectedDocument, path);
            var observedProfile = ProfileOf(observations[index]);
            if (!profilesByDocument.TryGetValue(observedProfile, out DocumentBinding? binding) ||
                !MatchesPublication(observations[index], observedProfile, binding, orderProfile, originalIndex, modelIndexes, usedProfiles)) return Reject(ErpFulfilmentIssue.PublicationMismatch, path);
            // The same document may be observed more than once only if every replay is identical;
            // the first copy and its path are kept.
            if (observed.TryGetValue(identity, out Observation? previous))
            {
                if (!SameSnapshot(previous.Document, document)) return Reject(ErpFulfilmentIssue.ConflictingReplay, path);
            }
            else observed.Add(identity, new Observation(document, binding, path));
        }
        // Every observed identity is in expected, so equal counts mean that every expected
        // document was seen at least once.
        if (observed.Count != expected.Count) return Reject(ErpFulfilmentIssue.IncompleteEvidence, "/observations");

        return BuildReport(coverage, order, orderProfile.LineClassId, orderRoles, observed);
    }

    private static ErpFulfilmentResult BuildReport(
        ErpFulfilmentCoverage coverage,
        ErpDocumentSnapshot order,
        int orderLineClassId,
        QuantityBinding orderRoles,
        Dictionary<ErpFulfilmentDocumentId, Observation> observed)
    {
        // Keyed by order line id; Fulfilled starts at the default AnalyticalNumber and accumulates
        // below.
        var lines = new Dictionary<int, LineTotals>(order.Lines.Count);
        // Tracks (line class, line id) pairs across the order and all fulfilment documents. A line
        // that reuses a pair already seen is treated as ambiguous lineage.
        var lineClasses = new HashSet<(int ClassId, int RecordId)>();
        for (var index = 0; index < order.Lines.Count; index++)
        {
            LegacyRecord line = order.Lines[index];
            string path = At("/order/lines", index);
            if (!ReadQuantity(line, orderRoles.Quantity, out AnalyticalNumber ordered)) return Reject(ErpFulfilmentIssue.InvalidQuantity, path);
            ErpFulfilmentUnit? unit = ReadUnit(line, orderRoles);
            if (unit is null) return Reject(ErpFulfilmentIssue.InvalidUnit, path);
            lines.Add(line.Id, new LineTotals(unit, ordered));
            lineClasses.Add((orderLineClassId, line.Id));
        }

        var evidence = ImmutableArray.CreateBuilder<ErpFulfilmentSnapshotEvidence>(observed.Count);
        // Iterating coverage rather than the dictionary gives evidence in the coverage's order.
        // The count check in Calculate guarantees that every lookup succeeds.
        foreach (ErpFulfilmentDocumentId id in coverage.ExpectedDocuments)
        {
            (ErpDocumentSnapshot document, DocumentBinding binding, string linesPath) = observed[id];
            int lineClassId = binding.Roles.Line.Document.LineClassId;
            evidence.Add(ToEvidence(document, lineClassId));
            // With header lineage, one header value names the order for every line, and it must be
            // this order.
            bool header = binding.Roles.OriginalDocumentOnHeader;
            long? orderOnHeader = header ? document.Header.Values[binding.OriginalDocument.Name].GetInteger() : null;
            if (header && orderOnHeader != order.Header.Id) return Reject(ErpFulfilmentIssue.AmbiguousLineage, linesPath + "/header");
            bool matchedOrderLine = false;
            for (var index = 0; index < document.Lines.Count; index++)
            {
                LegacyRecord line = document.Lines[index];
                string path = At(linesPath + "/lines", index);
                // Never let distinct roles evaluate as a predecessor-null join.
                long? referencedOrderId = header ? orderOnHeader : line.Values[binding.OriginalDocument.Name].GetInteger();
                // Both lineage values must be present on every line, even for lines that belong to
                // some other order.
                if (!referencedOrderId.HasValue || !line.Values[binding.OriginalLine.Name].GetInteger().HasValue || !lineClasses.Add((lineClassId, line.Id))) return Reject(ErpFulfilmentIssue.AmbiguousLineage, path);
                lines.TryGetValue((int)line.Values[binding.OriginalLine.Name].GetInteger()!, out LineTotals? totals);
                // Parsed as (refers to another order) != (no matching order line). A line that
                // names this order must hit one of its lines. A line naming another order must not
                // hit one. For example, a line naming order 7 while this order is 5 is rejected if
                // its original-line value happens to equal one of order 5's line ids.
                if (referencedOrderId != order.Header.Id != (totals is null)) return Reject(ErpFulfilmentIssue.AmbiguousLineage, path);
                // Lines of other orders are skipped; only their lineage has been checked.
                if (totals is null) continue;
                matchedOrderLine = true;
                if (!ReadQuantity(line, binding.Line.Quantity, out AnalyticalNumber quantity)) return Reject(ErpFulfilmentIssue.InvalidQuantity, path);
                ErpFulfilmentUnit? unit = ReadUnit(line, binding.Line);
                if (unit is null) return Reject(ErpFulfilmentIssue.InvalidUnit, path);
                // Units are compared as whole values, including field type and reference class, so
                // a text unit never matches a reference unit.
                if (unit != totals.Unit) return Reject(ErpFulfilmentIssue.UnitMismatch, path);
                totals.Fulfilled = totals.Fulfilled.Add(quantity);
                totals.Contributions.Add(new ErpFulfilmentContribution(id, line.Id, ToValue(quantity)));
            }
            if (!header && !matchedOrderLine) return Reject(ErpFulfilmentIssue.AmbiguousLineage, linesPath + "/lines");
        }

        var outputLines = ImmutableArray.CreateBuilder<ErpFulfilmentLine>(order.Lines.Count);
        foreach (LegacyRecord line in order.Lines)
        {
            LineTotals totals = lines[line.Id];
            // A negative difference means over-fulfilment. For example, ordered 10 and fulfilled
            // 12.5 give uncovered -2.5, so open is 0 and over is 2.5.
            AnalyticalNumber uncovered = totals.Ordered.Subtract(totals.Fulfilled);
            // Zero is padded to the difference's scale so open and over are written with the same
            // number of decimal places.
            AnalyticalNumber zero = default(AnalyticalNumber).PadToScale(uncovered.Scale);
            var (open, over) = uncovered.Coefficient.Sign < 0 ? (zero, zero.Subtract(uncovered)) : (uncovered, zero);
            outputLines.Add(new ErpFulfilmentLine(line.Id, totals.Unit, ToValue(totals.Ordered), ToValue(totals.Fulfilled), ToValue(open), ToValue(over), [.. totals.Contributions]));
        }
        return new ErpFulfilmentResult(new ErpFulfilmentReportData(coverage, ToEvidence(order, orderLineClassId), evidence.MoveToImmutable(), outputLines.MoveToImmutable()), null);
    }

    /// <summary>
    /// UnitReferenceClass is set only for reference-typed units and is null for text units.
    /// </summary>
    private sealed record QuantityBinding(ClassField Quantity, ClassField Unit, int? UnitReferenceClass);
    private sealed record DocumentBinding(ErpFulfilmentDocumentRoles Roles, QuantityBinding Line, ClassField OriginalDocument, ClassField OriginalLine);
    private sealed record Observation(ErpDocumentSnapshot Document, DocumentBinding Binding, string Path);
    /// <summary>
    /// Mutable accumulator. Fulfilled and Contributions change as matching fulfilment lines are
    /// found.
    /// </summary>
    private sealed class LineTotals(ErpFulfilmentUnit unit, AnalyticalNumber ordered)
    {
        internal ErpFulfilmentUnit Unit { get; } = unit;
        internal AnalyticalNumber Ordered { get; } = ordered;
        internal AnalyticalNumber Fulfilled { get; set; }
        internal List<ErpFulfilmentContribution> Contributions { get; } = [];
    }

    /// <summary>
    /// Returns true when an observation's publication yields the same binding and a consistent
    /// profile. Newly indexed models are cached in indexes, and the first profile for each document
    /// profile is stored in usedProfiles.
    /// </summary>
    private static bool MatchesPublication(
        ErpDocumentReader reader, ErpFulfilmentDocumentProfile profile,
        DocumentBinding binding, ErpFulfilmentDocumentProfile orderProfile,
        PublishedModelCompatibilityAnalyzer.ModelIndex originalIndex,
        Dictionary<SavedFilterPublication, PublishedModelCompatibilityAnalyzer.ModelIndex> indexes,
        Dictionary<ErpFulfilmentDocumentProfile, ErpDocumentProfile> usedProfiles)
    {
        ErpDocumentPublication publication = reader.Publication;
        if (!indexes.TryGetValue(publication.Model, out PublishedModelCompatibilityAnalyzer.ModelIndex? index))
        {
            // A model that cannot be indexed fails the match, and nothing is cached for it.
            if (Index(publication.Model) is not { } fallback) return false;
            indexes.Add(publication.Model, index = fallback);
        }
        // Record equality compares the re-derived binding, including its resolved fields, against
        // the one built from the original model.
        if (!ReferenceEquals(index, originalIndex) && BindDocument(index, binding.Roles, orderProfile) != binding) return false;
        ErpDocumentProfile effective = publication.Profile;
        // The first publication profile seen for a document profile becomes the reference for all
        // later observations of it.
        if (usedProfiles.TryAdd(profile, effective)) return true;
        ErpDocumentProfile previous = usedProfiles[profile];
        // LineOrder is taken out of the record comparison and checked element by element instead,
        // so equal orderings in separate instances still match.
        return ReferenceEquals(previous, effective) || previous with { LineOrder = default }
            == effective with { LineOrder = default } && previous.LineOrder.SequenceEqual(effective.LineOrder);
    }

    /// <summary>
    /// Resolves the quantity and unit fields on the profile's line class. Quantity must be integer
    /// or decimal. Unit must be text, or a reference whose target class is in the model; any other
    /// case returns null.
    /// </summary>
    private static QuantityBinding? BindQuantity(PublishedModelCompatibilityAnalyzer.ModelIndex index, ErpFulfilmentQuantityRoles roles)
    {
        ErpFulfilmentDocumentProfile profile = roles.Document;
        // The header class must exist even though only the line class is used afterwards.
        ClassModel? documentClass = OpaqueQueryToken.IsValid(profile.Id) && OpaqueQueryToken.IsValid(profile.Revision) && ExchangeFieldProjection.FindClass(index, profile.HeaderClassId) is not null
            ? ExchangeFieldProjection.FindClass(index, profile.LineClassId) : null;
        if (documentClass is null || !index.Fields.TryGetValue(new PublishedAttributeId(documentClass.Id, roles.QuantityAttributeId), out ClassField quantity)
            || quantity.Type is not (LegacyFieldType.Integer or LegacyFieldType.Decimal)
            || !index.Fields.TryGetValue(new PublishedAttributeId(documentClass.Id, roles.UnitAttributeId), out ClassField unit)) return null;
        if (unit.Type == LegacyFieldType.Text) return new QuantityBinding(quantity, unit, null);
        if (unit.Type == LegacyFieldType.Reference && ExchangeFieldProjection.ReferenceTarget(documentClass, unit) is { } target
            && ExchangeFieldProjection.FindClass(index, target) is not null) return new QuantityBinding(quantity, unit, target);
        return null;
    }

    private static DocumentBinding? BindDocument(PublishedModelCompatibilityAnalyzer.ModelIndex index, ErpFulfilmentDocumentRoles roles, ErpFulfilmentDocumentProfile order)
    {
        ErpFulfilmentDocumentProfile document = roles.Line.Document;
        // The original-document field lives on the header class or the line class, depending on
        // OriginalDocumentOnHeader.
        PublishedAttributeId original = new(roles.OriginalDocumentOnHeader ? document.HeaderClassId : document.LineClassId, roles.OriginalDocumentAttributeId);
        PublishedAttributeId orderLine = new(document.LineClassId, roles.OriginalLineAttributeId);
        PublishedAttributeId unit = new(document.LineClassId, roles.Line.UnitAttributeId);
        // The three role attributes must be distinct fields. The original-document field must link
        // to the order's header class, and the original-line field to the order's line class.
        if (original == orderLine || original == unit || orderLine == unit || BindQuantity(index, roles.Line) is not { } line
            || !ExchangeFieldProjection.HasParentLink(index, original, order.HeaderClassId) || !ExchangeFieldProjection.HasParentLink(index, orderLine, order.LineClassId)) return null;
        return new DocumentBinding(roles, line, index.Fields[original], index.Fields[orderLine]);
    }

    /// <summary>
    /// Negative quantities fail. An integer field whose value does not read as an integer falls
    /// through to text parsing.
    /// </summary>
    private static bool ReadQuantity(LegacyRecord record, ClassField field, out AnalyticalNumber quantity)
    {
        LegacyValue value = record.Values[field.Name];
        if (field.Type == LegacyFieldType.Integer && value.GetInteger() is { } exact)
        {
            quantity = new AnalyticalNumber(exact, 0);
            return exact >= 0;
        }
        // Decimal fields are parsed from their text form, keeping the parsed scale.
        return AnalyticalNumber.TryParse(value.GetString(), out quantity) && quantity.Coefficient.Sign >= 0;
    }

    /// <summary>
    /// The unit is the line's non-null value of the bound unit field, typed as that field; a
    /// reference unit carries its target class.
    /// </summary>
    private static ErpFulfilmentUnit? ReadUnit(LegacyRecord record, QuantityBinding binding) =>
        record.Values.TryGetValue(binding.Unit.Name, out LegacyValue value) && !value.IsNull && ExchangeFieldProjection.MatchesField(binding.Unit, value)
            ? new ErpFulfilmentUnit(binding.Unit.Type, value, binding.UnitReferenceClass) : null;

    /// <summary>
    /// Lines are matched by id, not position, so a replay with reordered but identical lines counts
    /// as the same snapshot.
    /// </summary>
    private static bool SameSnapshot(ErpDocumentSnapshot previous, ErpDocumentSnapshot current) =>
        previous.Scope == current.Scope && SameRecord(previous.Header, current.Header) && previous.Lines.Count == current.Lines.Count
        && previous.Lines.ToDictionary(static line => line.Id) is { } priorLines
        && current.Lines.All(line => priorLines.TryGetValue(line.Id, out LegacyRecord? prior) && SameRecord(prior, line));

    /// <summary>
    /// Equal when ids match and both records have the same set of field names with equal values.
    /// </summary>
    private static bool SameRecord(LegacyRecord previous, LegacyRecord current) =>
        previous.Id == current.Id && previous.Values.Count == current.Values.Count &&
        previous.Values.All(field => current.Values.TryGetValue(field.Key, out LegacyValue value) && value.Equals(field.Value));

    /// <summary>
    /// Indexing issues are collected into a throwaway list; only success or failure (null) is used.
    /// </summary>
    private static PublishedModelCompatibilityAnalyzer.ModelIndex? Index(SavedFilterPublication publication) =>
        PublishedModelCompatibilityAnalyzer.IndexModel(publication.Model, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>());

    /// <summary>
    /// Keeps only id, revision and the two class ids, so profile lookups ignore other profile
    /// settings such as LineOrder.
    /// </summary>
    private static ErpFulfilmentDocumentProfile ProfileOf(ErpDocumentReader reader)
    {
        ErpDocumentProfile profile = reader.Publication.Profile;
        return new ErpFulfilmentDocumentProfile(profile.Id, profile.Revision, profile.HeaderClassId, profile.LineClassId);
    }
    /// <summary>
    /// A document is identified by its header class and header record id.
    /// </summary>
    private static ErpFulfilmentDocumentId Identity(ErpDocumentScope scope) => new(scope.HeaderClassId, scope.HeaderRecordId);
    private static ErpFulfilmentSnapshotEvidence ToEvidence(ErpDocumentSnapshot document, int lineClassId) => new(document.Scope, lineClassId, document.QuerySnapshotRevision);
    /// <summary>
    /// Written as invariant text at the number's own scale, so 2.50 stays "2.50".
    /// </summary>
    private static LegacyValue ToValue(AnalyticalNumber quantity) => LegacyValue.FromText(quantity.ToInvariantString(quantity.Scale));
    private static string At(string path, int index) => path + "/" + index.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Rejections carry no data, only the issue and its pointer path.
    /// </summary>
    private static ErpFulfilmentResult Reject(ErpFulfilmentIssue issue, string pointer) => new(null, new ErpFulfilmentDiagnostic(issue, pointer));
}
