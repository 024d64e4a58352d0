using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// These enums have no converter attribute, so their JSON form follows the serializer options in
/// use.
/// </summary>
public enum CrmEscalationCaseDisposition { NotDue, DueLevels, Closed, Cancelled, Unavailable,
    ActionDue,
    NoActionDue
}
public enum CrmEscalationReason { SlaDeadlineReached, SlaOverdueThresholdReached,
    SlaDeadline,
    SlaOverdue
}
public enum CrmEscalationAcknowledgementState { Outstanding, Acknowledged,
    Pending
}
