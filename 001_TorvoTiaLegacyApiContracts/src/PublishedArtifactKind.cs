/*
 * Declares six published artifact kinds, with Form as 0 and the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedArtifactKind
{
    Form,
    Report,
    Exchange,
    Filter,
    Operation,
    NamedQuery
}
