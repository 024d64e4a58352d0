/*
 * Reminder lifecycle, serialized by name; values start at 1, so 0 is unnamed.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<CrmReminderState>))]
public enum CrmReminderState { Pending = 1, Completed, Cancelled }
