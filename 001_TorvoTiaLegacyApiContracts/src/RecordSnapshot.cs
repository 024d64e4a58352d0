/*
 * The overall outcome of a command transaction, and whether a committed record change writes a
 * record or deletes it.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
namespace TorvoTia.LegacyApi.Contracts;

public enum CommandTransactionOutcome { Unknown, Committed, Rejected, InvalidEvidence }

public enum CommittedRecordChangeKind { Upsert, Delete }
