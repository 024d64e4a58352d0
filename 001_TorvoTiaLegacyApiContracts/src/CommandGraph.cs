/*
 * Reviews a planner's command graph against a published operation catalog and its scope, and
 * returns either an immutable plan or a single diagnostic whose pointer names the rejected field.
 * Evaluate checks the intent's scope, revision and atomicity first, then hands the steps to
 * EvaluateSteps with a resolver that looks each operation up in the catalog. ValidatePlan reuses
 * EvaluateSteps, but its resolver returns the signatures already stored in a plan. EvaluateSteps
 * makes two passes: the first gathers step ids, and the second checks each step's arguments
 * against its signature and records result types for later steps to reference. Every check returns
 * on the first failure, so at most one diagnostic is produced.
 */
using System.Collections.Immutable;


namespace TorvoTia.LegacyApi.Contracts;

//------------------------------------------------------------------------------
/// <summary>Bounded rejection for one command-graph review.</summary>
/// <param name="Issue">Fail-closed rejection code.</param>
/// <param name="Pointer">Pointer to the rejected object or field.</param>
/// <param name="ContractIssue">Operation-contract rejection, when relevant.</param>
public sealed record CommandGraphDiagnostic(
  CommandGraphIssue     Issue,
  string                Pointer,
  PublishedOperationContractIssue?
                        ContractIssue = null);

//------------------------------------------------------------------------------
/// <summary>A validated command with exact catalog provenance.</summary>
/// <param name="Step">Bounded request step.</param>
/// <param name="Signature">Published versioned signature.</param>
public sealed record CommandGraphPlannedStep(
  CommandGraphStep        Step,
  PublishedCommandSignature
                          Signature);

//------------------------------------------------------------------------------
/// <summary>Validated bounded transaction plan. No execution capability.</summary>
/// <param name="Scope">Creation-observed scope.</param>
/// <param name="Steps">Ordered planned commands.</param>
public sealed record CommandGraphPlan(
  CommandGraphScope       Scope,
  ImmutableArray<CommandGraphPlannedStep>
                          Steps);

//------------------------------------------------------------------------------
/// <summary>Structure and provenance checks for command graphs.</summary>
public static class CommandGraphReview
  {
  /// <summary>
  /// Upper bound on steps per graph; EvaluateSteps rejects zero steps or more than this with
  /// StepLimit.
  /// </summary>
  public const int MaxSteps = 64;
  /// <summary>
  /// Caps both the arguments a step supplies and the parameters and results a signature declares.
  /// </summary>
  public const int MaxSlotsPerStep = 32;
  /// <summary>
  /// Length limit passed to OpaqueQueryToken.IsValid for step ids, operation ids, argument names
  /// and result names.
  /// </summary>
  public const int MaxIdentifierCharacters = 128;
  /// <summary>
  /// Length limit for string literal arguments, which, unlike identifiers, may be blank.
  /// </summary>
  public const int MaxLiteralCharacters = 4096;

  //------------------------------------------------------------------------------
  /// <summary>Structurally validates one planner-supplied intent.</summary>
  public static CommandGraphReviewResult Evaluate(
    CommandGraphPublication publication,
    CommandGraphIntent      intent,
    DateTimeOffset          evaluatedAt)
    {
    // These hold the publication's checked catalog and scope once the match below succeeds; the
    // resolver lambda passed to EvaluateSteps reads them.
    PublishedOperationContractCatalog? catalog;
    CommandGraphScope?                 scope;

    // The intent's own scope is checked before the publication, so a malformed or null intent
    // reports InvalidIntent rather than ScopeMismatch.
    if (intent?.Scope is not { } requested || !ValidScope(requested))
    {
      return Reject(CommandGraphIssue.InvalidIntent, "/intent/scope");
    }

    // Revision is deliberately left out of this comparison so that a graph built against an older
    // revision gets the more specific StaleRevision issue below.
    if (publication is null ||
        publication.Scope is not { } currentScope ||
        publication.Operations is not { } publishedCatalog ||
        !ValidScope(currentScope) ||
        requested.PublicationScope != currentScope.PublicationScope ||
        requested.DbVersion != currentScope.DbVersion ||
        requested.AdapterContractVersion != currentScope.AdapterContractVersion ||
        requested.AdapterVersion != currentScope.AdapterVersion)
    {
      return Reject(CommandGraphIssue.ScopeMismatch, "/intent/scope");
    }

    catalog = publishedCatalog;
    scope = currentScope;

    if (requested.Revision != scope.Revision)
    {
      return Reject(CommandGraphIssue.StaleRevision, "/intent/scope/revision");
    }

    // Non-atomic graphs are refused outright; there is no partial-execution mode.
    if (!intent.Atomic)
    {
      return Reject(CommandGraphIssue.AtomicRequired, "/intent/atomic");
    }

    // Available accepts only Confirmed or Unknown status whose capability also passes its own
    // Matches check for that status.
    if (!Available(publication.AtomicCapability))
    {
      return Reject(
        CommandGraphIssue.AtomicUnavailable,
        "/publication/atomicCapability");
    }

    // A default (uninitialised) steps array counts as zero steps, which EvaluateSteps rejects as
    // StepLimit instead of throwing on Length.
    return EvaluateSteps(
      scope,
      intent.Steps.IsDefault ? 0 : intent.Steps.Length,
      index => intent.Steps[index],
      (_, step, path) =>
        {
        // The lookup is exact for the publication scope, operation id and revision, and is
        // evaluated at the caller-supplied instant rather than the current clock.
        PublishedOperationContractResolution resolution =
          catalog.ResolveExactCommand(
            scope.PublicationScope,
            step.OperationId,
            scope.Revision,
            evaluatedAt);

        // A failed lookup keeps the catalog's own issue in ContractIssue so callers can tell which
        // contract rule failed.
        if (resolution.Contract is not { } contract)
        {
          return (
            null,
            new CommandGraphDiagnostic(
              CommandGraphIssue.OperationContractRejected,
              path + "/operationId",
              resolution.Issue));
        }

        // The contract's Command may itself be null; EvaluateSteps reports that as
        // CommandNotDeclared.
        return (contract.Command, null);
      });
    }

  //------------------------------------------------------------------------------
  /// <summary>Revalidates a caller-supplied planned-command graph.</summary>
  internal static CommandGraphDiagnostic? ValidatePlan(
    CommandGraphPlan plan)
    {
    // Uses the same InvalidIntent code and pointer as Evaluate so both entry points report a bad
    // scope the same way.
    if (plan is null || plan.Scope is not { } scope || !ValidScope(scope))
    {
      return new CommandGraphDiagnostic(
        CommandGraphIssue.InvalidIntent,
        "/intent/scope");
    }

    // A null planned entry maps to a null step, which the first pass in EvaluateSteps rejects
    // before the resolver reads plan.Steps[index].Signature. Only the diagnostic is returned, so
    // null means the plan passed, and the publication's atomic capability is not checked again
    // here.
    return EvaluateSteps(
      scope,
      plan.Steps.IsDefault ? 0 : plan.Steps.Length,
      index => plan.Steps[index]?.Step,
      (index, _, _) => (plan.Steps[index].Signature, null)).Diagnostic;
    }

  //------------------------------------------------------------------------------
  /// <summary>Reviews bounded step structure, provenance and references.</summary>
  private static CommandGraphReviewResult EvaluateSteps(
    CommandGraphScope scope,
    int stepCount,
    Func<int, CommandGraphStep?> getStep,
    Func<int, CommandGraphStep, string, (PublishedCommandSignature? Signature,
      CommandGraphDiagnostic? Diagnostic)> resolve)
    {
    Dictionary<string, int> identifiers;
    ImmutableArray<CommandGraphPlannedStep>.Builder planned;
    Dictionary<string, CommandValueType>[] resultsByStep;

    // Example: 0 steps or 65 steps both yield StepLimit at "/intent/steps".
    if (stepCount is < 1 or > MaxSteps)
    {
      return Reject(CommandGraphIssue.StepLimit, "/intent/steps");
    }

    // The first pass indexes every id before any step is examined, so a reference to a later step
    // is found and then reported as ResultStepNotEarlier rather than UnknownResultStep.
    identifiers = new Dictionary<string, int>(StringComparer.Ordinal);

    for (int index = 0; index < stepCount; index++)
    {
      CommandGraphStep? step = getStep(index);
      // The pointer is zero-based, e.g. index 2 gives "/intent/steps/2".
      string path = StepPath(index);

      if (step is null || !ValidIdentifier(step.Id))
      {
        return Reject(
          CommandGraphIssue.InvalidStep,
          path + "/id");
      }

      // The stored index is what the prior-result checks use to enforce ordering and to find the
      // referenced step's result types.
      if (!identifiers.TryAdd(step.Id, index))
      {
        return Reject(CommandGraphIssue.DuplicateStepId, path + "/id");
      }
    }

    // Capacity equals stepCount, and every iteration either adds exactly one entry or returns, so
    // MoveToImmutable at the end sees a full builder.
    planned = ImmutableArray.CreateBuilder<CommandGraphPlannedStep>(stepCount);
    // Entry i stays null until step i passes; the ordering check below ensures only filled entries
    // are read.
    resultsByStep = new Dictionary<string, CommandValueType>[stepCount];

    for (int index = 0; index < stepCount; index++)
      {
      CommandGraphStep? step = getStep(index);
      string path = StepPath(index);

      // The null-forgiving operator relies on the first pass having rejected null steps for the
      // same indexes.
      if (!ValidIdentifier(step!.OperationId))
      {
        return Reject(
          CommandGraphIssue.InvalidStep,
          path + "/operationId");
      }

      // An empty argument list is allowed; only a default array or more than MaxSlotsPerStep
      // entries is refused.
      if (step.Arguments.IsDefault ||
          step.Arguments.Length > MaxSlotsPerStep)
      {
        return Reject(
          CommandGraphIssue.ArgumentLimit,
          path + "/arguments");
      }

      (PublishedCommandSignature? signature,
       CommandGraphDiagnostic? resolutionDiagnostic) =
        resolve(index, step, path);

      // Resolver diagnostics, such as catalog rejections, pass through unchanged with their own
      // pointer and contract issue.
      if (resolutionDiagnostic is not null)
      {
        return new CommandGraphReviewResult(null, resolutionDiagnostic);
      }

      if (signature is null)
      {
        return Reject(
          CommandGraphIssue.CommandNotDeclared,
          path + "/operationId");
      }

      // The signature must belong to the same scope as the graph, which catches plans whose stored
      // signatures came from another publication.
      if (signature.Scope != scope)
      {
        return Reject(
          CommandGraphIssue.ScopeMismatch,
          path + "/operationId");
      }

      if (!Available(signature.Capability))
      {
        return Reject(
          CommandGraphIssue.OperationUnavailable,
          path + "/operationId");
      }

      // Every step must support atomic transactions because the whole graph runs as one
      // transaction.
      if (!signature.SupportsAtomicTransaction)
      {
        return Reject(
          CommandGraphIssue.OperationNotAtomic,
          path + "/operationId");
      }

      // A malformed signature (too many slots, duplicate names, invalid types) rejects the step
      // rather than being partly used.
      if (!TryIndexSignature(
            signature,
            out Dictionary<string, CommandValueType> parameters,
            out Dictionary<string, CommandValueType> results))
      {
        return Reject(
          CommandGraphIssue.InvalidSignature,
          path + "/operationId");
      }

      // Ordinal set of argument names, used to reject repeats and later to confirm that required
      // parameters were supplied.
      HashSet<string> supplied = new(StringComparer.Ordinal);

      for (int argumentIndex = 0;
           argumentIndex < step.Arguments.Length;
           argumentIndex++)
      {
        CommandGraphArgument argument = step.Arguments[argumentIndex];
        // Example: step 1, argument 3 gives "/intent/steps/1/arguments/3".
        string argumentPath =
          FormattableString.Invariant($"{path}/arguments/{argumentIndex}");

        if (argument is null || !ValidIdentifier(argument.Name))
        {
          return Reject(
            CommandGraphIssue.InvalidArgument,
            argumentPath + "/name");
        }

        if (!supplied.Add(argument.Name))
        {
          return Reject(
            CommandGraphIssue.DuplicateArgument,
            argumentPath + "/name");
        }

        if (!parameters.TryGetValue(
          argument.Name,
          out CommandValueType? expected))
        {
          return Reject(
            CommandGraphIssue.UnknownParameter,
            argumentPath + "/name");
        }

        switch (argument.Source)
        {
          case CommandArgumentSource.Literal literal:
            // Literals are matched on the value type only; reference class ids are not compared
            // here.
            if (literal.Type != expected.Type)
            {
              return Reject(
                CommandGraphIssue.ArgumentTypeMismatch,
                argumentPath + "/source/type");
            }

            // String literals must be valid opaque tokens up to 4096 characters, and blank strings
            // are allowed.
            if (literal.Value.GetString() is { } text &&
                !OpaqueQueryToken.IsValid(
                  text,
                  MaxLiteralCharacters,
                  allowBlank: true))
            {
              return Reject(
                CommandGraphIssue.InvalidLiteral,
                argumentPath + "/source/value");
            }

            // The value is checked against a field built from the parameter's name, type and
            // nullability, reusing the exchange projection's value-matching rules.
            if (!ExchangeFieldProjection.MatchesField(
              new ClassField(
                argument.Name,
                expected.Type,
                expected.Nullable),
              literal.Value))
            {
              return Reject(
                CommandGraphIssue.InvalidLiteral,
                argumentPath + "/source/value");
            }

            break;

          case CommandArgumentSource.PriorResult prior:
            if (!ValidIdentifier(prior.StepId) ||
                !identifiers.TryGetValue(prior.StepId, out int resultStep))
            {
              return Reject(
                CommandGraphIssue.UnknownResultStep,
                argumentPath + "/source/stepId");
            }

            // Self-references and forward references are refused. Example: step 1 may use step 0's
            // results, but step 1 referencing step 1 or step 2 is rejected.
            if (resultStep >= index)
            {
              return Reject(
                CommandGraphIssue.ResultStepNotEarlier,
                argumentPath + "/source/stepId");
            }

            // Results come from the earlier step's indexed signature, not from any runtime value.
            if (!ValidIdentifier(prior.ResultName) ||
                !resultsByStep[resultStep].TryGetValue(
                  prior.ResultName,
                  out CommandValueType? actual))
            {
              return Reject(
                CommandGraphIssue.UnknownResult,
                argumentPath + "/source/resultName");
            }

            // Type and reference class must match exactly; a nullable result may feed only a
            // nullable parameter, while a non-null result may feed either.
            bool compatible =
              actual.Type == expected.Type &&
              actual.ReferenceClassId == expected.ReferenceClassId &&
              (!actual.Nullable || expected.Nullable);

            if (!compatible)
            {
              return Reject(
                CommandGraphIssue.IncompatibleResult,
                argumentPath + "/source/resultName");
            }

            break;

          // Any argument source other than a literal or a prior result is rejected.
          default:
            return Reject(
              CommandGraphIssue.InvalidArgument,
              argumentPath + "/source");
        }
      }

      // Checked after all arguments, so the pointer names the arguments array rather than a
      // missing entry.
      if (signature.Parameters.Any(
        parameter => parameter.Required &&
                     !supplied.Contains(parameter.Name)))
      {
        return Reject(
          CommandGraphIssue.MissingRequiredArgument,
          path + "/arguments");
      }

      // Stored only after the step fully passes, making its results visible to later steps.
      resultsByStep[index] = results;
      planned.Add(new CommandGraphPlannedStep(step, signature));
    }

    // Steps keep their input order, which the ordering rule above makes a valid execution order.
    return new CommandGraphReviewResult(
      new CommandGraphPlan(scope, planned.MoveToImmutable()),
      null);
    }

  //------------------------------------------------------------------------------
  /// <summary>Builds parameter and result indexes from a signature.</summary>
  private static bool TryIndexSignature(
    PublishedCommandSignature signature,
    out Dictionary<string, CommandValueType> parameters,
    out Dictionary<string, CommandValueType> results)
    {
    // Both dictionaries are assigned before any check so the out parameters are set even on
    // failure.
    parameters = new Dictionary<string, CommandValueType>(StringComparer.Ordinal);
    results = new Dictionary<string, CommandValueType>(StringComparer.Ordinal);

    // A signature that returns a job receipt must declare no result fields.
    if (signature.Parameters.IsDefault ||
        signature.Results.IsDefault ||
        signature.Parameters.Length > MaxSlotsPerStep ||
        signature.Results.Length > MaxSlotsPerStep ||
        (signature.ReturnsJobReceipt && signature.Results.Length > 0))
    {
      return false;
    }

    foreach (PublishedCommandParameter parameter in signature.Parameters)
    {
      // ValidType requires a nonzero ReferenceClassId for Reference types and none for others;
      // TryAdd rejects duplicate names.
      if (parameter is null ||
          !ValidIdentifier(parameter.Name) ||
          !ValidType(parameter.ValueType) ||
          !parameters.TryAdd(parameter.Name, parameter.ValueType))
      {
        return false;
      }
    }

    foreach (PublishedCommandResultField result in signature.Results)
    {
      if (result is null ||
          !ValidIdentifier(result.Name) ||
          !ValidType(result.ValueType) ||
          !results.TryAdd(result.Name, result.ValueType))
      {
        return false;
      }
    }

    // True only when every parameter and result name is unique and well-typed.
    return true;
    }

  //------------------------------------------------------------------------------
  /// <summary>Validates complete exact revision and creation provenance.</summary>
  private static bool ValidScope(CommandGraphScope scope)
    => scope is { Revision: { } revision } &&
       scope.AdapterContractVersion > 0 &&
       Enum.IsDefined(scope.DbVersion) &&
       OpaqueQueryToken.IsValid(scope.PublicationScope) &&
       OpaqueQueryToken.IsValid(scope.AdapterVersion) &&
       OpaqueQueryToken.IsValid(revision.ModelRevision) &&
       OpaqueQueryToken.IsValid(revision.ContractVersion);

  //------------------------------------------------------------------------------
  /// <summary>Validates a closed scalar or reference type.</summary>
  private static bool ValidType(CommandValueType type)
    => type is not null &&
       Enum.IsDefined(type.Type) &&
       (type.Type == LegacyFieldType.Reference
         ? type.ReferenceClassId is not (null or 0)
         : type.ReferenceClassId is null);

  //------------------------------------------------------------------------------
  /// <summary>Returns true only for a usable, self-consistent capability status.</summary>
  private static bool Available(OperationCapability? capability)
    => capability?.Status is
         LegacyCapabilityStatus.Confirmed or
         LegacyCapabilityStatus.Unknown &&
       capability.Matches(capability.Status);

  //------------------------------------------------------------------------------
  /// <summary>Validates an opaque identifier without surrounding whitespace.</summary>
  private static bool ValidIdentifier(string value)
    => OpaqueQueryToken.IsValid(value, MaxIdentifierCharacters);

  //------------------------------------------------------------------------------
  /// <summary>Creates a zero-based array pointer.</summary>
  private static string StepPath(int index)
    => FormattableString.Invariant($"/intent/steps/{index}");

  //------------------------------------------------------------------------------
  /// <summary>Creates a failed review without an executable plan.</summary>
  private static CommandGraphReviewResult Reject(
    CommandGraphIssue issue,
    string pointer,
    PublishedOperationContractIssue? contractIssue = null)
    => new(null, new CommandGraphDiagnostic(issue, pointer, contractIssue));
  }
