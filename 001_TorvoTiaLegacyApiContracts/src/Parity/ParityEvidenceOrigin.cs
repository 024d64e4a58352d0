namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>Who produced a piece of parity evidence. Only Independent evidence can accept an assessment.</summary>
public enum ParityEvidenceOrigin
{
    Recorded,
    Independent
}

/// <summary>
/// Independent registry and scope approvals, kept outside the registry file: a reference written
/// in the registry is only a pin, never an approval by itself.
/// </summary>
public interface IParityApprovals
{
    /// <summary>The approved evidence recorded under an assessment's approval reference, or null.</summary>
    ApprovedParityEvidence? FindEvidence(string approvalRef);

    /// <summary>Whether the profile's scope for this version of this registry revision is approved under approvalRef.</summary>
    bool IsScopeApproved(string registryRevision, string profileId, LegacyDatabaseVersion version, string approvalRef);
}
