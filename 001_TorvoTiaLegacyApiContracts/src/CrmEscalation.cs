using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Case disposition, trigger reason and acknowledgement state for CRM escalations, each numbered
/// implicitly from zero.
/// </summary>
public enum CrmEscalationCaseDisposition { NotDue, DueLevels, Closed, Cancelled, Unavailable }
public enum CrmEscalationReason { SlaDeadlineReached, SlaOverdueThresholdReached }
public enum CrmEscalationAcknowledgementState { Outstanding, Acknowledged }
