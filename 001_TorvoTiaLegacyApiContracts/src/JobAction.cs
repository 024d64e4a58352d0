/*
 * Defines the closed set of job commands as one record hierarchy that System.Text.Json reads and
 * writes polymorphically, using a string tag per subtype.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// With no custom discriminator name set, each subtype's tag goes into a "$type" property, so
/// serializing Pause emits "$type":"pause".
/// </summary>
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Enqueue), "enqueue")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Start), "start")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Advance), "advance")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Pause), "pause")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Resume), "resume")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Finish), "finish")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(JobAction.Cancel), "cancel")]
public abstract record JobAction
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the list of actions cannot
    /// grow from outside this type.
    /// </summary>
    private JobAction() { }

    public sealed record Enqueue(JobInput Input) : JobAction;
    public sealed record Start(JobCheckpoint Checkpoint, DateTimeOffset LeaseExpiresAtUtc) : JobAction;
    public sealed record Advance(long Fence, JobBatchOutcome Outcome) : JobAction;
    public sealed record Pause(long Fence, JobCheckpoint Checkpoint, string Reason) : JobAction;
    public sealed record Resume(JobCheckpoint Checkpoint, DateTimeOffset LeaseExpiresAtUtc) : JobAction;
    /// <summary>
    /// Result and FailureCode default to null, so either can be left out.
    /// </summary>
    public sealed record Finish(long Fence, JobCheckpoint Checkpoint, JobResultMetadata? Result = null, string? FailureCode = null) : JobAction;
    public sealed record Cancel() : JobAction;
}
