using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One sheet's declared contiguous input region.</summary>
public sealed record XlsxTemplateInputRegion(int FirstRow, int FirstColumn, int LastRow, int LastColumn);
/// <summary>Request to fill exactly one retained-region XLSX import template.</summary>
public sealed record XlsxTemplateFillRequest(string Profile, BulkExportScope Selection, string SheetName, XlsxTemplateInputRegion InputRegion, ImmutableArray<XlsxImportColumn> Columns);
