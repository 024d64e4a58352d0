/*
 * Issue codes for building a command graph, covering intent and scope, step limits and ids,
 * operation availability, arguments and parameters, and references to results of other steps.
 */
using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;

public enum CommandGraphIssue
{
    InvalidIntent, ScopeMismatch, StaleRevision, AtomicRequired, AtomicUnavailable,
    StepLimit, InvalidStep, DuplicateStepId, OperationContractRejected,
    CommandNotDeclared, OperationUnavailable, OperationNotAtomic,
    InvalidSignature, ArgumentLimit, InvalidArgument, DuplicateArgument,
    UnknownParameter, MissingRequiredArgument, ArgumentTypeMismatch,
    InvalidLiteral, UnknownResultStep, ResultStepNotEarlier, UnknownResult,
    IncompatibleResult
}
