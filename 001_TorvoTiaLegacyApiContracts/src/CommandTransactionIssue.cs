/*
 * Issue codes for checking command transaction evidence against a plan: request and publication
 * matches, transaction ids, commit status, failure pointers, step results and job receipts.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

public enum CommandTransactionIssue
{
    InvalidPlan, InvalidExpectedRequest, PublicationMismatch, RequestMismatch,
    InvalidStatus, InvalidTransactionId, TransactionIdMismatch, ContradictoryCommit,
    InvalidFailurePointer, UnexpectedResults, IncompleteResults, UnknownStep,
    DuplicateStep, OperationMismatch, InvalidResultField, ResultTypeMismatch,
    InvalidJobReceipt, ConflictingResults, ConflictingRejection
}
