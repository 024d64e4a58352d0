/*
 * Timing basis, case timing state and SLA deadline state, each serialized by member name.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<CrmTimingBasis>))]
public enum CrmTimingBasis { Elapsed = 1, WorkingCalendar = 2 }

[JsonConverter(typeof(JsonStringEnumConverter<CrmCaseTimingState>))]
public enum CrmCaseTimingState { Running = 1, Closed, Cancelled }

/// <summary>
/// Unlike the two enums above, this one starts at 0, so Pending is the default value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CrmSlaDeadlineState>))]
public enum CrmSlaDeadlineState { Pending, Due, Overdue }
