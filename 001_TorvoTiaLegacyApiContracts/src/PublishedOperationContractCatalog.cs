/*
 * The catalog keeps only the contracts whose declaration carries its own publication scope, copies
 * their schemas, and answers lookups by operation id and model contract revision. Resolve serves a
 * declared major transition. It accepts only the previous or candidate revision of an affected
 * operation, requires the overlap evaluator to report DeclaredAndProven over the stored
 * declarations, and then checks validity windows against the candidate release time and the
 * previous support deadline. ResolveExactCommand skips the release checks but also requires
 * equivalent command signatures and an ordered interval. Both look contracts up through FindExact,
 * and rule failures come back as a resolution with a null contract and an issue.
 */
using System.Linq;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class PublishedOperationContractCatalog
{
    private readonly string publicationScope;
    private readonly PublishedOperationRevisionDeclaration[] declarations;
    /// <summary>
    /// Several contracts may share one key, and a lookup yields every duplicate so that FindExact
    /// and ResolveExactCommand can check they agree.
    /// </summary>
    private readonly ILookup<(string OperationId, PublishedModelContractRevision Revision),
        PublishedOperationContract> contracts;

    public PublishedOperationContractCatalog(
        string publicationScope,
        IReadOnlyList<PublishedOperationContract> publishedContracts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicationScope);
        ArgumentNullException.ThrowIfNull(publishedContracts);

        this.publicationScope = publicationScope;
        // Null contracts and null declarations drop out through the null-conditional scope test.
        // Object and boolean schemas are cloned so the stored JsonElement no longer depends on the
        // caller's JsonDocument. Any other kind becomes default, whose ValueKind is Undefined, and
        // FindExact later reports it as InvalidSchema.
        var copied = publishedContracts
            .Where(contract => contract?.Declaration?.PublicationScope == publicationScope)
            .Select(contract => contract with
            {
                Schema = contract.Schema.ValueKind is JsonValueKind.Object or
                    JsonValueKind.True or JsonValueKind.False
                    ? contract.Schema.Clone()
                    : default,
            })
            .ToArray();
        // Duplicates are kept in input order, and this array is what the overlap evaluation in
        // Resolve sees.
        declarations = copied.Select(contract => contract.Declaration).ToArray();
        contracts = copied.ToLookup(contract =>
            (contract.Declaration.OperationId, contract.Declaration.Revision));
    }

    /// <summary>
    /// Checks run in a fixed order: scope, transition shape, revision and operation membership,
    /// FindExact, overlap proof, and then the time window. The caller sees only the first rule that
    /// fails.
    /// </summary>
    public PublishedOperationContractResolution Resolve(
        PublishedModelReleaseDecision release,
        string operationId,
        PublishedModelContractRevision requestedRevision,
        DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(release);
        if (release.PublicationScope != publicationScope)
            // Declared operation revisions are bound only to the publication
            // scope of the supplied model-overlap declaration.
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.PublicationScopeMismatch);
        // Both the candidate release time and the previous support deadline must be set, and at
        // least one operation must be affected. The captured times are used in the window checks
        // below.
        if (release.DeclaredMajorTransition is not
            { CandidateReleaseAt: { } candidateReleaseAt, PreviousSupportUntil: { } previousSupportUntil } ||
            release.AffectedOperationIds.Count == 0)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.OverlapNotEstablished);

        // A request counts as legacy only when it equals Previous, and any other revision must
        // equal Candidate. Operation ids are compared ordinally, so case must match.
        var previousRequested = requestedRevision == release.Previous;
        if (string.IsNullOrWhiteSpace(operationId) || requestedRevision is null ||
            (!previousRequested && requestedRevision != release.Candidate) ||
            !release.AffectedOperationIds.Contains(operationId, StringComparer.Ordinal))
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.RevisionNotPublished);

        var resolution = FindExact(operationId, requestedRevision);
        if (resolution.Contract is not { } contract)
            return resolution;
        // The overlap is proven against every stored declaration at evaluatedAt, not only this
        // contract's own declaration.
        if (PublishedModelContractOverlap.Evaluate(release, declarations, evaluatedAt).Status !=
            PublishedModelOverlapStatus.DeclaredAndProven)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.OverlapNotEstablished);

        // Every declared compatibility period must be effective. A legacy
        // revision may continue past its release until its support deadline.
        if (evaluatedAt < contract.Declaration.ValidFrom ||
            (!previousRequested && evaluatedAt < candidateReleaseAt))
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.NotYetEffective);
        // The comparisons are strict, so the boundary instants are accepted. Example: with
        // ValidThrough on day 10 and previousSupportUntil on day 8, a previous-revision request on
        // day 9 is Expired, while a candidate request on day 9 passes.
        if (evaluatedAt > contract.Declaration.ValidThrough ||
            (previousRequested && evaluatedAt > previousSupportUntil))
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.Expired);
        return resolution;
    }

    /// <summary>
    /// This is an exact lookup for commands in a named scope, without release or overlap checks.
    /// </summary>
    internal PublishedOperationContractResolution ResolveExactCommand(
        string requestedScope,
        string operationId,
        PublishedModelContractRevision revision,
        DateTimeOffset evaluatedAt)
    {
        if (requestedScope != publicationScope)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.PublicationScopeMismatch);
        var resolution = FindExact(operationId, revision);
        if (resolution.Contract is not { } selected)
            return resolution;
        // A false boolean schema accepts no instance, so such a contract is refused.
        if (selected.Schema.ValueKind == JsonValueKind.False)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.InvalidSchema);

        // FindExact already required equal declarations and schemas. This loop also requires each
        // duplicate's command signature to be equivalent to the first one's.
        foreach (var other in contracts[(operationId, revision)].Skip(1))
        {
            if (!PublishedCommandSignature.Equivalent(selected.Command, other.Command))
                return new PublishedOperationContractResolution(null,
                    PublishedOperationContractIssue.ConflictingContracts);
        }
        // An inverted window could never be effective. Checking it first reports it as
        // InvalidInterval rather than NotYetEffective or Expired.
        if (selected.Declaration.ValidFrom > selected.Declaration.ValidThrough)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.InvalidInterval);
        if (evaluatedAt < selected.Declaration.ValidFrom)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.NotYetEffective);
        if (evaluatedAt > selected.Declaration.ValidThrough)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.Expired);
        return resolution;
    }

    private PublishedOperationContractResolution FindExact(
        string operationId,
        PublishedModelContractRevision revision)
    {
        // A missing key yields an empty sequence rather than throwing.
        var matches = contracts[(operationId, revision)];
        if (matches.FirstOrDefault() is not { } selected)
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.RevisionNotPublished);
        // Undefined means the constructor discarded a schema that was neither an object nor a
        // boolean. One such duplicate fails the whole key.
        if (matches.Any(other => other.Schema.ValueKind == JsonValueKind.Undefined))
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.InvalidSchema);
        // Duplicates must have declarations equal under == and structurally equal schemas. The
        // first entry is the one returned.
        if (matches.Skip(1).Any(other => other.Declaration != selected.Declaration ||
            !JsonElement.DeepEquals(selected.Schema, other.Schema)))
            return new PublishedOperationContractResolution(null,
                PublishedOperationContractIssue.ConflictingContracts);

        return new PublishedOperationContractResolution(selected);
    }
}
