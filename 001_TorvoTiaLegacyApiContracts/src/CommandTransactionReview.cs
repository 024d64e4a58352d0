/*
 * Decides whether a command transaction committed, was rejected or stays unknown, using one or two
 * responses checked against a reviewed plan and the caller's request identity. Evaluate validates
 * the plan and the request, then runs Inspect on each response. For successful responses, Inspect
 * calls BindResults to match the supplied step results to the plan's steps. When both responses
 * yield observations, Compare requires them to agree. The first decisive observation supplies the
 * outcome, and the first problem found anywhere turns the whole result into InvalidEvidence, with
 * a slash-separated path to the faulty part.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Reviews an unknown transaction outcome without mutating the legacy store.</summary>
public static class CommandTransactionReview
{
    /// <param name="plan">The reviewed plan.</param>
    /// <param name="expectedRequest">The ordinary request retained by the caller.</param>
    /// <param name="response">The first observed response.</param>
    /// <param name="repeatedResponse">The later response blob for the same key and fingerprint.</param>
    /// <returns>A provable result with deterministic diagnostics.</returns>
    public static CommandTransactionReviewResult Evaluate(
        CommandGraphPlan plan,
        CommandTransactionRequestIdentity expectedRequest,
        CommandTransactionResponse response,
        CommandTransactionResponse? repeatedResponse = null)
    {
        // A plan diagnostic is rewrapped as InvalidPlan, keeping the plan's own pointer and issue,
        // so no response is examined against a bad plan.
        CommandGraphDiagnostic? planDiagnostic = CommandGraphReview.ValidatePlan(plan);
        if (planDiagnostic is not null)
        {
            return Invalid(new CommandTransactionDiagnostic(
                CommandTransactionIssue.InvalidPlan,
                planDiagnostic.Pointer,
                planDiagnostic.Issue));
        }
        // Inspect compares responses against this identity, so it must be present with well-formed
        // tokens before any response is read.
        if (expectedRequest is null ||
            !OpaqueQueryToken.IsValid(expectedRequest.IdempotencyKey) ||
            !OpaqueQueryToken.IsValid(expectedRequest.RequestFingerprint))
        {
            return Invalid(new CommandTransactionDiagnostic(
                CommandTransactionIssue.InvalidExpectedRequest,
                "/expectedRequest"));
        }

        (Observation? first, CommandTransactionDiagnostic? firstDiagnostic) =
            Inspect(plan, expectedRequest, response, "/response");
        // The first response is inspected before the repeat, so when both are faulty only the
        // first response's diagnostic is reported.
        if (firstDiagnostic is not null) return Invalid(firstDiagnostic);
        (Observation? repeat, CommandTransactionDiagnostic? repeatDiagnostic) =
            Inspect(plan, expectedRequest, repeatedResponse, "/repeatedResponse");
        if (repeatDiagnostic is not null) return Invalid(repeatDiagnostic);
        // An absent repeatedResponse yields a null observation, so the two are compared only when
        // both responses were supplied and passed inspection.
        if (first is not null && repeat is not null)
        {
            CommandTransactionDiagnostic? comparison = Compare(first, repeat);
            if (comparison is not null) return Invalid(comparison);
        }

        bool firstDecisive = first is not null && first.Outcome != CommandTransactionOutcome.Unknown;
        bool repeatDecisive = repeat is not null && repeat.Outcome != CommandTransactionOutcome.Unknown;
        // The first response is preferred when it is decisive. For example, a first 500 response
        // (Unknown) followed by a committed repeat makes the repeat the proven observation.
        Observation? proven = firstDecisive ? first : repeatDecisive ? repeat : null;
        // With no decisive observation the result is Unknown, with no steps and no diagnostic,
        // rather than InvalidEvidence.
        if (proven is null)
        {
            return new CommandTransactionReviewResult(
                CommandTransactionOutcome.Unknown,
                null,
                ImmutableArray<CommandTransactionStepResult>.Empty,
                null,
                null,
                false);
        }
        // A rejected observation may lack a transaction id, so it borrows the repeat's id when the
        // repeat is decisive. Steps are reported only for commits. The final flag is true only
        // when both responses are decisive and their ids are equal, which includes both being
        // null.
        return new CommandTransactionReviewResult(
            proven.Outcome,
            proven.TransactionId ?? (repeatDecisive ? repeat?.TransactionId : null),
            proven.Outcome == CommandTransactionOutcome.Committed
                ? proven.Steps
                : ImmutableArray<CommandTransactionStepResult>.Empty,
            proven.FailurePointer,
            null,
            firstDecisive && repeatDecisive && first!.TransactionId == repeat!.TransactionId);
    }

    /// <summary>
    /// Returns (null, null) for an absent response, (null, diagnostic) for unusable evidence, and
    /// otherwise an observation. Checks run in order and stop at the first failure.
    /// </summary>
    private static (Observation? Observation, CommandTransactionDiagnostic? Diagnostic) Inspect(
        CommandGraphPlan plan,
        CommandTransactionRequestIdentity expectedRequest,
        CommandTransactionResponse? response,
        string path)
    {
        if (response is null) return (null, null);
        if (response.Scope != plan.Scope)
            return (null, new(CommandTransactionIssue.PublicationMismatch, path + "/scope"));

        CommandTransactionRequestIdentity? request = response.Request;
        if (request is null || request.IdempotencyKey != expectedRequest.IdempotencyKey)
            return (null, new(
                CommandTransactionIssue.RequestMismatch,
                path + "/request/idempotencyKey"));
        if (request.RequestFingerprint != expectedRequest.RequestFingerprint)
            return (null, new(
                CommandTransactionIssue.RequestMismatch,
                path + "/request/requestFingerprint"));

        // Any status outside the HTTP range 100–599 is rejected before the status is interpreted.
        if (response.HttpStatus is < 100 or > 599)
            return (null, new(CommandTransactionIssue.InvalidStatus, path + "/httpStatus"));
        string? transactionId = response.TransactionId;
        if (transactionId is not null && !OpaqueQueryToken.IsValid(transactionId))
            return (null, new(
                CommandTransactionIssue.InvalidTransactionId,
                path + "/transactionId"));

        // Only 200 and 201 count as success and only 422 as conflict. Every other valid status can
        // produce no more than an Unknown outcome.
        bool success = response.HttpStatus is 200 or 201;
        bool conflict = response.HttpStatus == 422;
        // Committed is nullable, and null is accepted for both success and conflict; only an
        // explicit contradicting value is rejected.
        if ((success && response.Committed == false) || (conflict && response.Committed == true))
            return (null, new(CommandTransactionIssue.ContradictoryCommit, path + "/committed"));
        string? failurePointer = response.FailurePointer;
        // A failure pointer on a success response, or one that is not well formed, is rejected.
        if (failurePointer is not null &&
            (success || !IsFailurePointer(failurePointer)))
        {
            return (null, new(
                CommandTransactionIssue.InvalidFailurePointer,
                path + "/failurePointer"));
        }
        // Step results may accompany only a success status.
        if (!success && !response.Steps.IsDefaultOrEmpty)
            return (null, new(CommandTransactionIssue.UnexpectedResults, path + "/steps"));

        ImmutableArray<CommandTransactionStepResult> results = ImmutableArray<CommandTransactionStepResult>.Empty;
        // A success with Committed null and no steps skips binding and leaves the results empty.
        // Steps supplied with Committed null are still fully validated.
        if (success && (response.Committed == true || !response.Steps.IsDefaultOrEmpty))
        {
            (ImmutableArray<CommandTransactionStepResult> Results, CommandTransactionDiagnostic? Diagnostic) bound =
                BindResults(plan, response.Steps, path + "/steps");
            if (bound.Diagnostic is not null) return (null, bound.Diagnostic);
            results = bound.Results;
        }

        // For example, 201 with Committed true and an id gives Committed; 422 with a failure
        // pointer gives Rejected; 200 with Committed null, or 422 without a pointer, gives
        // Unknown.
        CommandTransactionOutcome outcome = (success && response.Committed == true && response.TransactionId is not null)
            ? CommandTransactionOutcome.Committed
            : (conflict && response.FailurePointer is not null)
                ? CommandTransactionOutcome.Rejected
                : CommandTransactionOutcome.Unknown;
        // A conflict is recorded as not committed even when Committed was null. The failure
        // pointer is kept only for a 422, so a pointer on another failure status is checked but
        // then dropped.
        return (new Observation(
            outcome,
            conflict ? false : response.Committed,
            response.TransactionId,
            results,
            conflict ? response.FailurePointer : null), null);
    }

    /// <summary>
    /// The first pass indexes the supplied steps by id. The second pass walks the plan's steps, so
    /// the output follows plan order whatever order the steps were supplied in.
    /// </summary>
    private static (ImmutableArray<CommandTransactionStepResult> Results, CommandTransactionDiagnostic? Diagnostic)
        BindResults(
            CommandGraphPlan plan,
            ImmutableArray<CommandTransactionStepResponse> supplied,
            string path)
    {
        // Equal counts plus the uniqueness and membership checks below mean every plan step
        // appears exactly once, so the dictionary lookup in the second pass cannot miss.
        if (supplied.IsDefault || supplied.Length != plan.Steps.Length)
            return (default, new(CommandTransactionIssue.IncompleteResults, path));
        HashSet<string> stepIds = plan.Steps.Select(step => step.Step.Id).ToHashSet(StringComparer.Ordinal);
        var observedSteps = new Dictionary<string, (CommandTransactionStepResponse Step, string Path)>(StringComparer.Ordinal);
        for (int index = 0; index < supplied.Length; index++)
        {
            string itemPath = FormattableString.Invariant($"{path}/{index}");
            CommandTransactionStepResponse? suppliedStep = supplied[index];
            // A null entry, a null id or an id not in the plan all report UnknownStep at that
            // entry's path.
            if (suppliedStep?.StepId is not { } stepId || !stepIds.Contains(stepId))
                return (default, new(CommandTransactionIssue.UnknownStep, itemPath + "/stepId"));
            if (!observedSteps.TryAdd(stepId, (suppliedStep, itemPath)))
                return (default, new(CommandTransactionIssue.DuplicateStep, itemPath + "/stepId"));
        }

        var resultsByStep = new Dictionary<string, Dictionary<string, CommandTransactionField>>(StringComparer.Ordinal);
        var builder = ImmutableArray.CreateBuilder<CommandTransactionStepResult>(plan.Steps.Length);
        foreach ((CommandGraphStep step, PublishedCommandSignature signature) in plan.Steps)
        {
            (CommandTransactionStepResponse suppliedStep, string itemPath) = observedSteps[step.Id];
            if (suppliedStep.OperationId != step.OperationId)
                return (default, new(CommandTransactionIssue.OperationMismatch, itemPath + "/operationId"));
            // Matching the count here, together with unique known names below, means every
            // signature result field is present exactly once.
            if (suppliedStep.Results.IsDefault || suppliedStep.Results.Length != signature.Results.Length)
                return (default, new(CommandTransactionIssue.IncompleteResults, itemPath + "/results"));
            // A receipt is required exactly when the signature returns one, and forbidden
            // otherwise.
            bool receiptShapeMatches = signature.ReturnsJobReceipt
                ? HasJobReceiptShape(suppliedStep.JobReceipt)
                : suppliedStep.JobReceipt is null;
            if (!receiptShapeMatches)
                return (default, new(CommandTransactionIssue.InvalidJobReceipt, itemPath + "/jobReceipt"));
            Dictionary<string, CommandValueType> expectedResults = signature.Results.ToDictionary(
                field => field.Name,
                field => field.ValueType,
                StringComparer.Ordinal);
            var fields = new Dictionary<string, CommandTransactionField>(StringComparer.Ordinal);
            for (int index = 0; index < suppliedStep.Results.Length; index++)
            {
                string fieldPath = FormattableString.Invariant($"{itemPath}/results/{index}");
                CommandTransactionField field = suppliedStep.Results[index];
                // A missing, unknown or repeated field name is reported as InvalidResultField at
                // that field's path.
                if (field?.Name is not { } name || !expectedResults.TryGetValue(name, out CommandValueType expected) ||
                    !fields.TryAdd(name, field))
                    return (default, new(CommandTransactionIssue.InvalidResultField, fieldPath + "/name"));
                // Each field must match the declared type and reference class, and its value must
                // fit a field of that type and nullability.
                if (field.Type != expected.Type || field.ReferenceClassId != expected.ReferenceClassId ||
                    !ExchangeFieldProjection.MatchesField(new ClassField(name, expected.Type, expected.Nullable), field.Value))
                    return (default, new(CommandTransactionIssue.ResultTypeMismatch, fieldPath));
            }
            Dictionary<string, PublishedCommandParameter> parameters = signature.Parameters.ToDictionary(
                parameter => parameter.Name,
                StringComparer.Ordinal);
            // Arguments are rebuilt from the plan. A literal takes the parameter's reference class
            // id, and a prior result is the earlier step's bound field renamed to this argument.
            // resultsByStep holds only steps already processed in this loop.
            CommandTransactionField[] arguments = step.Arguments.Select(argument =>
                    argument.Source switch
                    {
                        CommandArgumentSource.Literal literal => new CommandTransactionField(
                            argument.Name,
                            literal.Type,
                            literal.Value,
                            parameters[argument.Name].ValueType.ReferenceClassId),
                        CommandArgumentSource.PriorResult prior => resultsByStep[prior.StepId][prior.ResultName] with
                        {
                            Name = argument.Name,
                        },
                        _ => throw new InvalidOperationException(
                            "The reviewed plan contains an unsupported argument source."),
                    })
                .ToArray();
            // Result fields are stored in signature order, not in the order they were supplied.
            builder.Add(new CommandTransactionStepResult(
                step.Id,
                step.OperationId,
                [.. arguments],
                [.. signature.Results.Select(field => fields[field.Name])],
                suppliedStep.JobReceipt));
            resultsByStep.Add(step.Id, fields);
        }
        // MoveToImmutable needs the count to equal the capacity, which holds because one result is
        // added for every plan step.
        return (builder.MoveToImmutable(), null);
    }

    /// <summary>
    /// Each check fires only when both observations carry the value, so a value missing on one side
    /// is never a conflict. The order of the checks decides which issue is reported.
    /// </summary>
    private static CommandTransactionDiagnostic? Compare(Observation first, Observation repeat)
    {
        if (first.TransactionId is { } firstId && repeat.TransactionId is { } repeatId &&
            firstId != repeatId)
        {
            return new(
                CommandTransactionIssue.TransactionIdMismatch,
                "/repeatedResponse/transactionId");
        }
        if (first.Committed is { } committed && repeat.Committed is { } repeatCommitted &&
            committed != repeatCommitted)
        {
            return new(
                CommandTransactionIssue.ContradictoryCommit,
                "/repeatedResponse/committed");
        }
        // Both step lists were bound against the same plan, so Zip pairs the same step by
        // position. Result fields are compared element by element in signature order.
        if (!first.Steps.IsEmpty && !repeat.Steps.IsEmpty &&
            !first.Steps.Zip(repeat.Steps).All(pair =>
                pair.First.Results.AsSpan().SequenceEqual(pair.Second.Results.AsSpan()) &&
                SameJobReceipt(pair.First.JobReceipt, pair.Second.JobReceipt)))
        {
            return new(
                CommandTransactionIssue.ConflictingResults,
                "/repeatedResponse/steps");
        }
        if (first.FailurePointer is { } firstFailure && repeat.FailurePointer is { } repeatFailure &&
            firstFailure != repeatFailure)
        {
            return new(
                CommandTransactionIssue.ConflictingRejection,
                "/repeatedResponse/failurePointer");
        }
        return null;
    }

    /// <summary>
    /// A receipt counts as well shaped when its id is non-empty, its revision is positive, its
    /// parts are present and its state is a defined enum value.
    /// </summary>
    private static bool HasJobReceiptShape(JobReceipt? receipt) =>
        receipt is not null &&
        receipt.JobId != Guid.Empty &&
        receipt.Revision > 0L &&
        receipt.Input is not null &&
        receipt.Checkpoint is not null &&
        receipt.RowErrors is not null &&
        Enum.IsDefined(receipt.State);

    private static bool SameJobReceipt(JobReceipt? first, JobReceipt? repeat)
    {
        if (first is not null && repeat is not null)
        {
            // The copy takes the repeat's row errors, so the equality below compares every other
            // member. The row errors themselves are then compared element by element.
            var firstWithoutFailures = first with { RowErrors = repeat.RowErrors };
            return firstWithoutFailures == repeat &&
                first.RowErrors.SequenceEqual(repeat.RowErrors);
        }
        // If either receipt is null, they match only when both are null.
        return first == repeat;
    }

    /// <summary>
    /// Accepts the empty pointer, or a valid token starting with '/' in which every '~' is followed
    /// by '0' or '1'. For example, "/a~1b" passes, while "/a~2" and "/a~" fail.
    /// </summary>
    private static bool IsFailurePointer(string pointer)
    {
        if (pointer.Length == 0) return true;
        if (!OpaqueQueryToken.IsValid(pointer) || pointer[0] != '/') return false;
        // Each search restarts two characters past the last '~', skipping the escape digit that
        // was just checked.
        for (int index = pointer.IndexOf('~'); index >= 0; index = pointer.IndexOf('~', index + 2))
        {
            if (index + 1 == pointer.Length || pointer[index + 1] is not ('0' or '1'))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Every diagnostic leads to this single shape: InvalidEvidence with no id, no steps, no
    /// failure pointer and a false flag.
    /// </summary>
    private static CommandTransactionReviewResult Invalid(CommandTransactionDiagnostic diagnostic) =>
        new(
            CommandTransactionOutcome.InvalidEvidence,
            null,
            ImmutableArray<CommandTransactionStepResult>.Empty,
            null,
            diagnostic,
            false);

    /// <summary>
    /// An observation is one response that passed inspection, reduced to the parts that Compare and
    /// Evaluate use.
    /// </summary>
    private sealed record Observation(
        CommandTransactionOutcome Outcome,
        bool? Committed,
        string? TransactionId,
        ImmutableArray<CommandTransactionStepResult> Steps,
        string? FailurePointer);
}
