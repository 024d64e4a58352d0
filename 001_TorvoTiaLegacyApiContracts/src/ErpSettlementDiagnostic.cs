using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// The closed reasons that settlement produced no statement.
/// </summary>
public enum ErpSettlementDiagnosticKind
{
    /// <summary>
    /// The consumer returned a terminal stop.
    /// </summary>
    ConsumerStop,

    /// <summary>
    /// A replay or reprojection defect is known.
    /// </summary>
    KnownDefect,

    /// <summary>
    /// Ordering, contract, or source state is inconsistent.
    /// </summary>
    Inconsistent,

    /// <summary>
    /// The RECHNUNGSA source state is unavailable.
    /// </summary>
    SourceStateMissing,

    /// <summary>
    /// Required consumer evidence is unavailable.
    /// </summary>
    EvidenceMissing
}
