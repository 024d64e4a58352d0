using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardSettingSchema(string Name, [property: JsonRequired] LegacyFieldType Type, bool Required = false);
