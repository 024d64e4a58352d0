/*
 * Records pair an operation's revision declaration with its JSON schema; a resolution carries a
 * nullable contract and an optional issue.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedOperationContract(
    PublishedOperationRevisionDeclaration Declaration,
    JsonElement Schema)
{
    /// <summary>
    /// Omitted from JSON output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PublishedCommandSignature? Command { get; init; }
}

public sealed record PublishedOperationContractResolution(
    PublishedOperationContract? Contract,
    PublishedOperationContractIssue? Issue = null);
