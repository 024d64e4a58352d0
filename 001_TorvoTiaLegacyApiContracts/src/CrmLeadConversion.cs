/*
 * Defines contracts for reading CRM lead-conversion and merge data. A read result pairs an
 * optional view with diagnostics. A static helper checks a conversion snapshot against a scope,
 * revision and published model, then indexes its records by reference. Merge types pin a scope and
 * revisions and list absorbed and survivor record ids.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionReadResult(
    CrmConversionView? View,
    ImmutableArray<CrmConversionDiagnostic> Diagnostics)
{
    /// <summary>
    /// A view with any diagnostic still counts as incomplete.
    /// </summary>
    public bool IsComplete => View is not null && Diagnostics.IsEmpty;
}

public static class CrmLeadConversionOutcome
{
    private static (Dictionary<CrmConversionRecordRef, CrmConversionRecord>? Index,
        CrmConversionDiagnostic? Diagnostic) IndexSnapshot(
        CrmConversionSnapshot? snapshot, CrmConversionScope scope, string revision,
        PublishedModelCompatibilityAnalyzer.ModelIndex model, string path)
    {
        // This check runs first, so a snapshot for another scope or revision reports
        // SnapshotMismatch rather than MissingSnapshot.
        if (snapshot is not null && (snapshot.Scope != scope || snapshot.Revision != revision))
            return (null, new CrmConversionDiagnostic(
                CrmLeadConversionIssue.SnapshotMismatch, path));
        if (snapshot is null || !snapshot.IsComplete || snapshot.Records.IsDefault)
            return (null, new CrmConversionDiagnostic(
                CrmLeadConversionIssue.MissingSnapshot, path));

        var rows = new Dictionary<CrmConversionRecordRef, CrmConversionRecord>();
        for (var index = 0; index < snapshot.Records!.Length; index++)
        {
            var entryPath = At(path + "/records", index);
            var row = snapshot.Records[index];
            // A row is rejected if it lacks values, has a zero id, or names an unknown class. It
            // is also rejected if any value key is not a field of that class or fails that field's
            // match. The first bad row ends the scan with no index.
            if (row?.Values is null || !ValidRef(row.Record) ||
                !model.Classes.ContainsKey(row.Record.ClassId) ||
                row.Values.Any(pair => !model.Fields.TryGetValue(
                    new PublishedAttributeId(row.Record.ClassId, pair.Key), out var field) ||
                    !ExchangeFieldProjection.MatchesField(field, pair.Value)))
                return (null, new CrmConversionDiagnostic(
                    CrmLeadConversionIssue.InvalidRecord, entryPath));
            // A repeated record ref is reported as ambiguous at the later row's path.
            if (!rows.TryAdd(row.Record, row))
                return (null, new CrmConversionDiagnostic(
                    CrmLeadConversionIssue.AmbiguousRecord, entryPath, Record: row.Record));
        }
        return (rows, null);
    }

    private static bool ValidRef(CrmConversionRecordRef record)
        => record.ClassId != 0 && record.RecordId != 0;

    /// <summary>
    /// For example, "s/records" and 2 give "s/records/2", formatted with invariant culture.
    /// </summary>
    private static string At(string path, int index)
        => FormattableString.Invariant($"{path}/{index}");

    /// <summary>
    /// Builds a failed result: no view and exactly one diagnostic.
    /// </summary>
    private static CrmConversionReadResult Reject(CrmLeadConversionIssue issue, string path,
        CrmConversionRole? role = null,
        CrmConversionRecordRef? record = null)
        => new(null, [new CrmConversionDiagnostic(issue, path, role, record)]);
}

public sealed record CrmMergeScope(
    ExchangePublicationPin Publication,
    int ClassId,
    LegacyDatabaseVersion DbVersion,
    int AdapterContractVersion,
    string AdapterVersion);

public sealed record CrmMergeReadPin(
    CrmMergeScope Scope,
    string EvidenceRevision,
    string BeforeRevision,
    string AfterRevision);

public sealed record CrmCompletedMerge(
    string EvidenceId,
    int AbsorbedRecordId,
    int SurvivorRecordId);

public sealed record CrmCompletedMergeEvidence(
    CrmMergeReadPin Pin,
    bool IsComplete,
    ImmutableArray<CrmCompletedMerge> Merges);

public sealed record CrmMergeRecord(
    int RecordId,
    ImmutableDictionary<int, LegacyValue> Values);
