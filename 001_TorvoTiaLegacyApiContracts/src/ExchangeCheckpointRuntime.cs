/*
 * Tracks how far a one-way exchange between two publications has progressed, as a position cursor
 * plus receipts for finished batches and at most one interrupted batch. Open validates the scope
 * against a mapping history and builds the first checkpoint, and Apply then takes each supplied
 * batch, optionally with transfer and echo evidence. Apply never mutates a checkpoint: it returns
 * the same instance for rejected, out-of-order and duplicate batches and a new instance when a
 * receipt is recorded. ReconcileInterrupted compares the two sides only for the batch the
 * checkpoint currently holds as interrupted.
 */
namespace TorvoTia.LegacyApi.Contracts;
using System.Collections.Immutable;

/// <summary>
/// Either Checkpoint or Diagnostic is set, never both.
/// </summary>
public sealed record ExchangeCheckpointOpen(ExchangeBatchCheckpoint? Checkpoint, ExchangeProjectionDiagnostic? Diagnostic);
/// <summary>
/// Next is the checkpoint to keep using; Receipt is null whenever a Diagnostic is returned.
/// </summary>
public sealed record ExchangeCheckpointResult(ExchangeBatchDisposition Disposition, ExchangeBatchCheckpoint Next, ExchangeBatchReceipt? Receipt, ExchangeProjectionDiagnostic? Diagnostic);
/// <summary>
/// Interrupted is null when the supplied batch did not match the pending one.
/// </summary>
public sealed record ExchangeInterruptedReconciliation(ExchangeBatchReceipt? Interrupted, ExchangeReconciliationResult Comparison);
public sealed class ExchangeBatchCheckpoint
{
    /// <summary>
    /// Mapping revision resolved once in Open and reused by ReconcileInterrupted.
    /// </summary>
    readonly ExchangeMappingRevision mapping;
    /// <summary>
    /// Receipts of completed batches keyed by BatchId with ordinal comparison, consulted so that a
    /// resubmitted batch is matched instead of treated as new.
    /// </summary>
    readonly ImmutableDictionary<string,ExchangeBatchReceipt> completed;
    /// <summary>
    /// Every position the cursor has stood on, so a batch ending on an earlier position is refused.
    /// </summary>
    readonly ImmutableHashSet<string> visited;
    /// <summary>
    /// Private so that every instance comes from Open or from Apply advancing an existing
    /// checkpoint.
    /// </summary>
    ExchangeBatchCheckpoint(ExchangeBatchScope scope,ExchangeMappingRevision mapping,string position,
        ImmutableDictionary<string,ExchangeBatchReceipt> completed,ImmutableHashSet<string> visited,
        ExchangeBatchReceipt? interrupted)
    { Scope=scope;this.mapping=mapping;Position=position;this.completed=completed;this.visited=visited;Interrupted=interrupted; }
    public ExchangeBatchScope Scope { get; }
    public string Position { get; }
    public ExchangeBatchReceipt? Interrupted { get; }
    /// <summary>
    /// Checks run in order and the first failure becomes the diagnostic, so a bad scope is reported
    /// before a bad position or missing revision.
    /// </summary>
    public static ExchangeCheckpointOpen Open(ExchangeBatchScope scope,string initialPosition,
        ExchangeMappingHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        if(scope is null||!scope.HasValidIdentity())
            return new(null,new("INVALID_BATCH_SCOPE","/scope"));
        if(!OpaqueQueryToken.IsValid(initialPosition))
            return new(null,new("INVALID_POSITION","/initialPosition"));
        var revision=history.Find(scope.MappingRevision);
        if(revision is null)
            return new(null,new("MAPPING_REVISION_NOT_FOUND","/scope/mappingRevision"));
        if(!scope.MatchesPublications(revision.Mapping))
            return new(null,new("BATCH_PUBLICATION_MISMATCH","/scope"));
        return new(new(scope,revision,initialPosition,
            ImmutableDictionary.Create<string,ExchangeBatchReceipt>(StringComparer.Ordinal),
            ImmutableHashSet.Create(StringComparer.Ordinal,initialPosition),null),null);
    }
    /// <summary>
    /// Returns Conflict for malformed input or contradictory evidence, OutOfOrder for a new batch
    /// that does not continue the cursor, and otherwise New, Replay or ExactDuplicate with its
    /// receipt.
    /// </summary>
    public ExchangeCheckpointResult Apply(ExchangeSuppliedBatch? batch,
        ExchangeBatchObservation? observation=null)
    {
        var identity=batch?.Identity;
        if(identity is null||identity.Scope!=Scope||!ValidIdentity(identity))
            return Reject("INVALID_BATCH_IDENTITY","/batch/identity");
        if(!batch!.IsComplete||batch.Items.IsDefault)
            return Reject("INCOMPLETE_BATCH","/batch/items");
        if(observation is not null&&(observation.Batch!=identity||observation.Outcomes.IsDefault||
            observation.ReverseAcknowledgements.IsDefault))
            return Reject("INVALID_BATCH_OBSERVATION","/observation");
        // Sorting rows by ordinal key makes receipt order independent of the order items were
        // supplied in.
        var rows=new SortedDictionary<string,ExchangeBatchItemReceipt>(StringComparer.Ordinal);
        foreach(var item in batch.Items)
        {
            if(item is null||item.Source is null||!OpaqueQueryToken.IsValid(item.ExternalKey)||
                !OpaqueQueryToken.IsValid(item.Source.Revision)||
                !OpaqueQueryToken.IsValid(item.Source.CausationId)||
                (item.Source.Origin!=Scope.Source&&item.Source.Origin!=Scope.Destination))
                return Reject("INVALID_BATCH_ITEM","/batch/items");
            // Rows start with no outcome, acknowledgement or echo; evidence is filled in later by
            // MergeObservation.
            if(!rows.TryAdd(item.ExternalKey,new(item,null,null,null)))
                return Reject("AMBIGUOUS_EXTERNAL_KEY","/batch/items");
        }
        // A batch still pending as interrupted is found by BatchId just like a completed one.
        var prior=completed.GetValueOrDefault(identity.BatchId);
        if(prior is null&&Interrupted?.Batch.BatchId==identity.BatchId)
            prior=Interrupted;
        if(prior is not null)
        {
            // A resubmission must repeat the same identity and the same items; both sequences are
            // key-sorted, so supplied order does not matter.
            if(prior.Batch!=identity||
                !prior.Items.Select(row=>row.Item).SequenceEqual(rows.Values.Select(row=>row.Item)))
                return Reject("BATCH_IDENTITY_CONFLICT","/batch");
            // Carry earlier evidence forward so new observations merge onto it rather than
            // replacing it.
            foreach(var item in prior.Items)
                rows[item.Item.ExternalKey]=item;
        }
        else if(identity.FromPosition!=Position||visited.Contains(identity.ToPosition)||Interrupted is not null)
            return new(ExchangeBatchDisposition.OutOfOrder,this,null,
                new(Interrupted is null?"POSITION_OUT_OF_ORDER":"INTERRUPTED_BATCH_PENDING",
                "/batch/identity"));
        if(observation is not null)
        {
            // MergeObservation edits rows in place, but on a conflict they are discarded and this
            // checkpoint is returned.
            var mergeConflict=MergeObservation(identity,observation,rows);
            if(mergeConflict is not null)
                return new(ExchangeBatchDisposition.Conflict,this,null,mergeConflict);
        }
        var receipt=new ExchangeBatchReceipt(identity,ImmutableArray.CreateRange(rows.Values));
        // Unchanged evidence returns the earlier receipt. It counts as Replay only when the
        // checkpoint has already moved past that batch.
        if(prior is not null&&prior.Items.SequenceEqual(receipt.Items))
            return new(prior.IsComplete&&Position!=prior.Batch.ToPosition?
                ExchangeBatchDisposition.Replay:ExchangeBatchDisposition.ExactDuplicate,
                this,prior,null);
        // Only a complete receipt moves the cursor, records the batch and clears the interrupted
        // slot; otherwise the cursor stays and the receipt becomes the interrupted batch, which
        // blocks new batches until it is resubmitted.
        var advanced=receipt.IsComplete
            ?new ExchangeBatchCheckpoint(Scope,mapping,identity.ToPosition,
                completed.Add(identity.BatchId,receipt),visited.Add(identity.ToPosition),null)
            :new ExchangeBatchCheckpoint(Scope,mapping,Position,completed,visited,receipt);
        // A prior batch whose evidence changed counts as Replay even when the checkpoint has not
        // moved past it.
        return new(prior is null?ExchangeBatchDisposition.New:
            ExchangeBatchDisposition.Replay,advanced,receipt,null);
    }
    public ExchangeInterruptedReconciliation ReconcileInterrupted(ExchangeBatchIdentity batch,
        SavedFilterPublication sourcePublication,SavedFilterPublication destinationPublication,
        ExchangeReconciliationSnapshot source,ExchangeReconciliationSnapshot destination)
    {
        var interrupted=Interrupted;
        // Only the exact identity of the pending batch is accepted; any other input yields an
        // IncompatibleInput issue.
        if(interrupted is null||batch!=interrupted.Batch)
            return new(null,new(null,new(
                ExchangeReconciliationIssue.IncompatibleInput,
                "INTERRUPTED_BATCH_MISMATCH","/batch")));
        return new(interrupted,ExchangeReconciliation.Compare(batch.BatchId,sourcePublication,
            destinationPublication,mapping,source,destination));
    }
    ExchangeCheckpointResult Reject(string code,string pointer)
        =>new(ExchangeBatchDisposition.Conflict,this,null,new(code,pointer));
    /// <summary>
    /// A batch must move the cursor, so equal from and to positions are invalid.
    /// </summary>
    static bool ValidIdentity(ExchangeBatchIdentity identity)
        =>OpaqueQueryToken.IsValid(identity.BatchId)&&OpaqueQueryToken.IsValid(identity.FromPosition)&&
          OpaqueQueryToken.IsValid(identity.ToPosition)&&identity.FromPosition!=identity.ToPosition;
    /// <summary>
    /// Returns null when all evidence merges, or the first diagnostic found. The evidence set is
    /// shared across both loops, so a key may carry one outcome or one echo per observation, not
    /// both.
    /// </summary>
    static ExchangeProjectionDiagnostic? MergeObservation(ExchangeBatchIdentity batch,
        ExchangeBatchObservation observation,SortedDictionary<string,ExchangeBatchItemReceipt> items)
    {
        var evidence=new HashSet<string>(StringComparer.Ordinal);
        foreach(var outcome in observation.Outcomes)
        {
            // Transfer outcomes may only concern items that came from the scope's source, and an
            // acknowledgement id is allowed only with a Transferred outcome.
            if(outcome?.Item is not {ExternalKey:{} key}||!items.TryGetValue(key,out var row)||
                row.Item!=outcome.Item||row.Item.Source.Origin!=batch.Scope.Source||
                !Enum.IsDefined(outcome.Outcome)||!evidence.Add(key)||
                (outcome.AcknowledgementId is not null&&(outcome.Outcome!=ExchangeTransferOutcome.Transferred||
                !OpaqueQueryToken.IsValid(outcome.AcknowledgementId))))
                return new("INVALID_TRANSFER_EVIDENCE","/observation/outcomes");
            // An item already recorded as Transferred cannot later be reported Failed, and a
            // second acknowledgement must repeat the first receipt id.
            if(row.Outcome is ExchangeTransferOutcome.Transferred&&
                outcome.Outcome==ExchangeTransferOutcome.Failed||
                outcome.AcknowledgementId is {}receiptId&&
                row.Acknowledgement is not null&&row.Acknowledgement.ReceiptId!=receiptId)
                return new("TRANSFER_EVIDENCE_CONFLICT","/observation/outcomes");
            // Transferred is sticky; any other stored outcome is overwritten by the newer report.
            var mergedOutcome=row.Outcome==ExchangeTransferOutcome.Transferred?row.Outcome:
                outcome.Outcome;
            var acknowledgement=outcome.AcknowledgementId is null?row.Acknowledgement:
                new ExchangeTransferAcknowledgement(batch,row.Item,outcome.AcknowledgementId);
            items[key]=row with {Outcome=mergedOutcome,Acknowledgement=acknowledgement};
        }
        var scope=batch.Scope;
        // The reverse scope swaps source and destination and both mapping revisions; without a
        // reverse revision any echo evidence is invalid.
        var reverse=scope.ReverseMappingRevision is null?null:scope with
        {
            Source=scope.Destination,Destination=scope.Source,
            MappingRevision=scope.ReverseMappingRevision,ReverseMappingRevision=scope.MappingRevision
        };
        foreach(var acknowledgement in observation.ReverseAcknowledgements)
        {
            // Echoes must come from a batch in the reverse scope and concern items whose origin is
            // this scope's destination.
            if(acknowledgement?.Batch is not {} echoBatch||acknowledgement.Item is not {ExternalKey:{} key}||
                reverse is null||echoBatch.Scope!=reverse||!ValidIdentity(echoBatch)||
                !OpaqueQueryToken.IsValid(acknowledgement.ReceiptId)||
                !items.TryGetValue(key,out var row)||row.Item!=acknowledgement.Item||
                row.Item.Source.Origin!=reverse.Source||!evidence.Add(key))
                return new("INVALID_ECHO_EVIDENCE","/observation/reverseAcknowledgements");
            // An item's echo, once recorded, can only be restated identically.
            if(row.EchoOf is {} echo&&echo!=acknowledgement)
                return new("ECHO_EVIDENCE_CONFLICT","/observation/reverseAcknowledgements");
            items[key]=row with {EchoOf=acknowledgement};
        }
        return null;
    }
}
