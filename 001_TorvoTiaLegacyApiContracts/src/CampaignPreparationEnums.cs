/*
 * Lifecycle states and actions for preparing a campaign; both start at 1, so 0 is not a named
 * member.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<CampaignPreparationStatus>))]
public enum CampaignPreparationStatus { Draft = 1, Scheduled, Paused, Cancelled }

[JsonConverter(typeof(JsonStringEnumConverter<CampaignPreparationAction>))]
public enum CampaignPreparationAction { Preview = 1, Schedule, Pause, Resume, Cancel }
