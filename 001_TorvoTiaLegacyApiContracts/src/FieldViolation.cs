namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One schema violation located by a JSON pointer.</summary>
public sealed record FieldViolation(string Pointer, string Message);
