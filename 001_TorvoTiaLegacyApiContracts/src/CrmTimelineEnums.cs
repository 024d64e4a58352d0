/*
 * Timeline entry origins as combinable flags, plus the issues that can stop a CRM timeline being
 * built.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Flags give Activity 1 and Communication 2, so an entry from both is 3. No member is named for 0.
/// </summary>
[Flags]
public enum CrmTimelineOrigin
{
    Activity = 1 << 0,
    Communication = 1 << 1
}

public enum CrmTimelineIssue
{
    InvalidRequest, PublicationMismatch, InvalidPublication,
    ClassNotPublished, MissingActivity, IncompleteActivity,
    MissingCommunicationHistory, ScopeMismatch, InvalidEvent,
    AmbiguousEventIdentity
}
