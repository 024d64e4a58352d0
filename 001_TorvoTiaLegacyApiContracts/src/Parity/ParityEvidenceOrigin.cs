namespace TorvoTia.LegacyApi.Contracts.Parity;

public enum ParityEvidenceOrigin
{
    Recorded,
    Independent
}

public interface IParityApprovals
{
}
