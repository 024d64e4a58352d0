/*
 * Serves a read-only OData 4.0 view of one class in a database: a service document, an XML
 * metadata document, a paged Records collection, and a capability probe that reuses the Records
 * path. Each request is checked in turn for a valid class id, then allowed query options, then
 * acceptable OData version and media type. It then runs inside the adapter callback from
 * ReadEndpoints.WithAdapterAsync. Records reads turn $select, $orderby, $filter, $top and $count
 * into one QueryRequest, validate the adapter's page and encode rows through the published
 * ODataModel. Paging state travels in a protected $skiptoken that ODataContinuation binds to the
 * database, class, delivery session and model fingerprint.
 */
using System.Globalization;
using System.Runtime;
using System.Linq;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal static class ODataEndpoints
{
    /// <summary>
    /// Route template shared by all three endpoints; {db} and {id} bind by name to the db and id
    /// lambda parameters.
    /// </summary>
    private const string Root = "/databases/{db}/odata/classes/{id}";
    private const string JsonType = "application/json;odata.metadata=minimal;IEEE754Compatible=true";
    private const string XmlType = "application/xml;charset=utf-8";
    private const string Top = "$top";
    private const string Select = "$select";
    private const string OrderBy = "$orderby";
    private const string Count = "$count";
    private const string SkipToken = "$skiptoken";
    /// <summary>
    /// Upper bound on rows asked of the adapter in one request, whatever $top says.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Largest $top accepted. Totals above PageSize are reached only by following next links.
    /// </summary>
    private const int MaxTop = 1000;
    private const int MaxSelect = 32;
    /// <summary>
    /// TryReadOrder splits into at most one more piece than this, so a fifth term shows up as an
    /// extra piece.
    /// </summary>
    private const int MaxOrderTerms = 4;
    private const int MaxOrderLength = 128;

    /// <summary>
    /// Registers the service document (note the trailing slash), $metadata and Records routes. The
    /// three handlers differ only in the Resource value passed to ReadAsync.
    /// </summary>
    internal static void Map(RouteGroupBuilder group)
    {
        group.MapGet(Root + "/", (string db, string id, HttpContext context,
                ILegasyAdapterProvider provider, ODataContinuation continuation) =>
            ReadAsync(db, id, context, provider, continuation, Resource.Service))
            .WithName("getODataService");
        group.MapGet(Root + "/$metadata", (string db, string id, HttpContext context,
                ILegasyAdapterProvider provider, ODataContinuation continuation) =>
            ReadAsync(db, id, context, provider, continuation, Resource.Metadata))
            .WithName("getODataMetadata");
        group.MapGet(Root + "/Records", (string db, string id, HttpContext context,
                ILegasyAdapterProvider provider, ODataContinuation continuation) =>
            ReadAsync(db, id, context, provider, continuation, Resource.Records))
            .WithName("getODataRecords");
    }

    /// <summary>
    /// Rejects the request before any adapter work if the class id, query options or headers are
    /// unacceptable. Otherwise it hands the parsed Options to ReadResourceAsync.
    /// </summary>
    private static Task<IResult> ReadAsync(
        string database,
        string id,
        HttpContext context,
        ILegasyAdapterProvider provider,
        ODataContinuation continuation,
        Resource resource)
    {
        if (!ReadEndpoints.TryParseClassId(id, out int classId))
        {
            return Task.FromResult(ReadEndpoints.InvalidClassId(context));
        }

        // Options are checked before the headers, so a request with a bad option and a bad Accept
        // header gets the option error, not 406.
        if (ReadOptions(context, resource, out Options options) is { } optionProblem)
        {
            return Task.FromResult(optionProblem);
        }
        // $metadata is negotiated as XML and the other two resources as OData JSON.
        if (CheckFormat(context, resource == Resource.Metadata ? XmlType : JsonType) is { } formatProblem)
        {
            return Task.FromResult(formatProblem);
        }
        return ReadResourceAsync(database, classId, context, provider, continuation, resource, options);
    }

    /// <summary>
    /// Entry point for capability probing. Top 1 keeps every probe query to a single row, and the
    /// request's own query string is never parsed.
    /// </summary>
    internal static Task<IResult> ReadCapabilitiesAsync(
        string database,
        int classId,
        HttpContext context,
        ILegasyAdapterProvider provider,
        ODataContinuation continuation,
        CapabilityProbes probes)
        => ReadResourceAsync(database, classId, context, provider, continuation, Resource.Capabilities,
            new Options(Top: 1), probes);

    /// <summary>
    /// Does all adapter work for every resource. The lambda receives the adapter and its advertised
    /// capabilities. It reads the published model and either returns a service or metadata
    /// document, or builds one QueryRequest for a Records page. With probe set, it builds that
    /// request and then runs probe queries to produce a capability profile.
    /// </summary>
    private static Task<IResult> ReadResourceAsync(
        string database,
        int classId,
        HttpContext context,
        ILegasyAdapterProvider provider,
        ODataContinuation continuation,
        Resource resource,
        Options options,
        CapabilityProbes probes = default)
    {
        // In probe mode a count is always requested, values are encoded during each query, and the
        // result is a capability profile rather than a records body.
        bool probe = resource == Resource.Capabilities;
        return ReadEndpoints.WithAdapterAsync(database, context, provider, async (adapter, capabilities) =>
        {
            CancellationToken requestAborted = context.RequestAborted;
            // The protocol negotiated with the adapter's binding, 0 for an adapter without one.
            int? protocol = Native.NamedPipeAdapterProvider.ReadProtocolVersion(adapter) ?? 0;
            async ValueTask<ODataModel> ReadModelAsync()
            {
                var model = await adapter.ReadClassAsync(classId, requestAborted);
                return ODataModel.From(model, classId, adapter.Descriptor, protocol);
            }
            // $orderby needs both an advertised ordering status and a negotiated protocol at or
            // above QueryOrderingVersion. The check runs before the model is read. Capability
            // probes never reach it, because their Options carry no Order.
            if (resource is Resource.Records or Resource.Capabilities
                && options.Order != null
                && !(capabilities.QueryOrderingStatus is not null
                    && protocol >= Native.NativePipeProtocol.QueryOrderingVersion))
            {
                return UnavailableOption(context, OrderBy);
            }
            var published = await ReadModelAsync();
            // Service and Metadata need only the model, so they return here without querying rows.
            if (resource is Resource.Service or Resource.Metadata)
            {
                return resource == Resource.Service
                    ? Json(ODataModel.Service(Links.ODataMetadata(context, database, classId)))
                    : Results.Bytes(published.Metadata(), XmlType);
            }
            // A $skiptoken stands alone and carries the request it continues: the selected and
            // ordered properties, the filter, the adapter's cursor and snapshot, and what is left of
            // $top. It is bound to the database, class, session and publication.
            var scope = continuation.For(database, classId,
                Native.NamedPipeAdapterProvider.DeliverySession(adapter)?.Handle ?? string.Empty);
            // A token that fails to unprotect under this scope, or one issued against a different
            // model fingerprint, is rejected as INVALID_CURSOR rather than read.
            var resumed = options.SkipToken is null ? null : ODataContinuation.Unprotect(scope, options.SkipToken);
            if (options.SkipToken != null && (resumed is null || resumed.Publication != published.Fingerprint))
            {
                return InvalidOption(context, SkipToken, "Use the unmodified next link from this collection.", "INVALID_CURSOR");
            }
            if (resumed != null)
            {
                // On resume, the token's own select, order and count request replace the options,
                // since ReadOptions allowed no other option beside $skiptoken.
                options = options with { Select = resumed.Select, Order = resumed.OrderBy, IncludeCount = resumed.TotalCount != null };
            }
            // A null Select means * or no $select, which takes every published property in model
            // order.
            string[] select = options.Select ?? published.Properties.Select(property => property.Name).ToArray();
            var fields = published.Properties.Where(property => select.Contains(property.Name, StringComparer.Ordinal)).ToArray();
            // Names in $select that are not published properties drop out of fields, so any length
            // mismatch means at least one name was unknown.
            if (fields.Length != select.Length)
            {
                return InvalidOption(context, Select, "Choose distinct public properties supported by the declared NativeWire protocol.");
            }
            // Bind returns null when the parsed filter cannot be mapped onto the published
            // properties.
            QueryCondition? filter = resumed?.Where ?? options.Filter?.Bind(published);
            // A resumed request uses the token's already bound filter, so Bind runs only for a
            // fresh $filter.
            if (options.Filter != null && filter == null)
            {
                return InvalidOption(context, "$filter",
                    "Use up to four published attribute predicates within 256 characters. Join them with 'and' or 'or'.");
            }
            if (filter != null && !ODataFilter.IsSupported(filter, adapter.Descriptor, protocol.Value))
            {
                return ApiProblems.UnsupportedCapability(context, OperationCapabilityCatalog.ODataRecordsFilter);
            }
            // The array has one spare slot at the end for the tie-break term, added after the
            // requested terms.
            QueryOrder[] requested = options.Order ?? Array.Empty<QueryOrder>();
            var order = new QueryOrder[requested.Length + 1];
            for (int index = 0; index < requested.Length; index++)
            {
                QueryOrder term = requested[index];
                // Requested terms use CSDL property names. Each one must match a published
                // property marked CanOrder and is rewritten to that property's adapter field name.
                if (published.Properties.FirstOrDefault(property => property.Name == term.Field)
                    is not { CanOrder: true } orderProperty)
                {
                    return InvalidOption(context, OrderBy,
                        "Use one to four distinct CSDL property names with optional asc or desc.");
                }
                order[index] = new QueryOrder(orderProperty.Field.Name, term.Direction);
            }
            // The last published property is always appended ascending, so rows with equal
            // requested keys still come back in a fixed order across pages. Example: $orderby=Name
            // desc gives [Name desc, <last> asc].
            string tieBreakField = published.Properties[^1].Field.Name;
            order[^1] = new QueryOrder(tieBreakField, "asc");
            // A requested term on that same property already fixes it, so the key is not repeated.
            order = order.DistinctBy(term => term.Field, StringComparer.Ordinal).ToArray();
            // A count is produced only when asked for, or when probing, and only when the
            // capability is advertised at this protocol. A continuation asks for it again, since the
            // adapter's cursor is bound to the request it was issued for.
            bool countRequested = probe || options.IncludeCount;
            // Both the advertised total-count status and a protocol at or above
            // QueryTotalCountVersion are needed. Without them no count is asked for or reported,
            // even for $count=true.
            bool countSupported = capabilities.QueryTotalCountStatus is not null
                && protocol >= Native.NativePipeProtocol.QueryTotalCountVersion;
            // On resume, top is what the token says is left of the original $top, not a fresh
            // value.
            int? top = resumed != null ? resumed.Remaining : options.Top;
            // The page size never exceeds PageSize even though $top accepts up to 1000. For
            // example, $top=200 yields 50 rows and $top=10 yields 10. $top=0 still reads one row,
            // for the count, and returns none.
            var request = new QueryRequest(Math.Clamp(top ?? PageSize, 1, PageSize), resumed?.Cursor, resumed?.SnapshotRevision)
            {
                OrderBy = order,
                Where = filter,
                Fields = fields.Select(property => property.Field.Name).ToArray(),
                IncludeTotalCount = countRequested && countSupported,
                IncludeRecordIds = true,
            };
            // Rejects a page that fails ReadEndpoints.IsValidPage, that has a next cursor but no
            // rows, or that has any row whose value count differs from the selected fields.
            async ValueTask<QueryPage> QueryAsync(QueryRequest request)
            {
                var page = await adapter.QueryAsync(classId, request, requestAborted);
                if (!ReadEndpoints.IsValidPage(page, request)
                    || (page.NextCursor != null && page.Rows.Count == 0)
                    || page.Rows.Any(row => row.Values.Count != fields.Length))
                {
                    throw NativeReadPayload.InvalidResponse();
                }
                // Probe queries encode every value but discard the result, so a value the encoders
                // cannot handle fails the probe as it would fail a records read.
                if (probe)
                {
                    foreach (var row in page.Rows)
                    {
                        foreach (var property in fields)
                        {
                            property.Encode(row.Values[property.Field.Name]);
                        }
                    }
                }
                return page;
            }
            // Reuses the main request with only its condition swapped. It reports false for a null
            // or locally unsupported condition and for a ContractBlocked adapter failure. Any
            // other failure propagates.
            async Task<bool> TryQueryProbeAsync(QueryCondition? condition)
            {
                if (condition == null || !ODataFilter.IsSupported(condition, adapter.Descriptor, protocol.Value))
                {
                    return false;
                }
                try
                {
                    await QueryAsync(request with {Where = condition});
                    return true;
                }
                catch (LegacyAdapterException concealed) when (concealed.Failure
                    is LegacyAdapterFailure.ContractBlocked)
                {
                    // A ContractBlocked refusal means the family is not verified; the probe goes
                    // on with the next one.
                    return false;
                }
            }
            // The request carries the adapter's cursor and snapshot when it continues a $skiptoken.
            var page = await QueryAsync(request);
            // A later page repeats the first page's count. If the adapter omits TotalCount, only an
            // empty final page implies zero. Anything else is an invalid response.
            long? count = countRequested && countSupported
                ? resumed?.TotalCount ?? page.TotalCount ?? (page.Rows.Count == 0 && page.NextCursor == null ? 0
                    : throw NativeReadPayload.InvalidResponse())
                : null;
            // The main query above already ran with the count requested, so count being non-null
            // here is what marks total count as verified.
            if (probe)
            {
                var filtersVerified = new HashSet<string>(StringComparer.Ordinal);
                foreach (var (family, probeValue) in probes.LeafFilters)
                {
                    if (await TryQueryProbeAsync(ODataFilter.Probe(published, probeValue)))
                    {
                        filtersVerified.Add(family);
                    }
                }
                // A condition tree is probed as the negation of the first supported leaf filter.
                if (probes.FilterTree && await TryQueryProbeAsync(OperationCapabilityCatalog.ODataFilters
                        .Select(filter => ODataFilter.Probe(published, filter.Name))
                        .FirstOrDefault(leaf => leaf != null
                            && ODataFilter.IsSupported(leaf, adapter.Descriptor, protocol.Value)) is { } leaf
                        ? new QueryCondition("not") { Terms = [leaf] } : null))
                {
                    filtersVerified.Add(OperationCapabilityCatalog.ODataFilterTree);
                }
                // Ordering is marked verified from the advertised status, the protocol and the
                // existence of an orderable property. No ordered query is issued for it.
                bool orderingVerified = capabilities.QueryOrderingStatus is not null
                    && protocol >= Native.NativePipeProtocol.QueryOrderingVersion
                    && published.Properties.Any(property => property.CanOrder);
                return DescribeProfile(capabilities, classId, LegacyCapabilityStatus.Portable,
                    probes, orderingVerified, count != null, filtersVerified);
            }
            // The next link continues only while rows of $top remain.
            int? remaining = top - page.Rows.Count;
            // With no $top, remaining is null and the null comparison is false, so links keep
            // coming until the adapter stops returning a cursor. Example: $top=120 yields pages of
            // 50, 50 and 20, with remaining 70, 20 and then 0, so the last page has no next link.
            string? next = page.NextCursor == null || remaining <= 0 ? null
                : ODataContinuation.Protect(scope, new ODataContinuation.State(
                    page.NextCursor, page.SnapshotRevision, published.Fingerprint, remaining,
                    fields.Select(property => property.Name).ToArray(), options.Order, count,
                    (resumed?.RowsRead ?? 0) + page.Rows.Count, filter));
            var records = new List<Dictionary<string, object?>>(page.Rows.Count);
            // Take trims the single row fetched for $top=0. Otherwise it caps output at top, or at
            // PageSize when no $top was given.
            foreach (var row in page.Rows.Take(top ?? PageSize))
            {
                // Every record carries the row id under ODataModel.Key, whether or not the key
                // property was selected.
                var record = new Dictionary<string, object?>(StringComparer.Ordinal) { [ODataModel.Key] = row.Id };
                foreach (var property in fields)
                {
                    record[property.Name] = property.Encode(row.Values[property.Field.Name]);
                }
                records.Add(record);
            }
            var body = new Dictionary<string, object?>
            {
                ["@odata.context"] = Links.ODataMetadata(context, database, classId) + "#" + ODataModel.EntitySet,
            };
            if (count.HasValue)
            {
                // Written as a string with invariant culture, in line with IEEE754Compatible=true
                // in JsonType.
                body["@odata.count"] = count.Value.ToString(CultureInfo.InvariantCulture);
            }
            body["value"] = records;
            if (next != null)
            {
                body["@odata.nextLink"] = Links.ODataRecords(context, database, classId, next);
            }
            return Json(body);
        }, probe);
    }

    /// <summary>
    /// Builds the capability profile. It copies the descriptor's operations and adds the OData
    /// operations with the given status. Option, filter family and filter tree entries get a real
    /// status only when verified and otherwise a null one. The result is the capabilities document
    /// with ODataClassId set.
    /// </summary>
    private static IResult DescribeProfile(
        DatabaseCapabilities capabilities,
        int classId,
        LegacyCapabilityStatus? status,
        CapabilityProbes probes,
        bool orderingVerified = false,
        bool countVerified = false,
        HashSet<string>? filtersVerified = null)
    {
        // Add throws on a duplicate key, so none of the OData operation names may already appear
        // in the descriptor's operations.
        var operations = new Dictionary<string, OperationCapability>(capabilities.Operations, StringComparer.Ordinal);
        foreach (string operation in OperationCapabilityCatalog.ODataOperations)
        {
            operations.Add(operation, OperationCapability.FromStatus(status));
        }
        if (probes.Options)
        {
            // Ordering and count get the descriptor's own status only when verified. Otherwise
            // they are recorded with a null status.
            operations.Add("getODataRecords.ordering", OperationCapability.FromStatus(
                orderingVerified ? capabilities.QueryOrderingStatus : null));
            operations.Add("getODataRecords.totalCount", OperationCapability.FromStatus(
                countVerified ? capabilities.QueryTotalCountStatus : null));
        }
        // So does each leaf filter family.
        foreach (var (family, _) in probes.LeafFilters)
        {
            // Each verified family maps to its own descriptor status. Any family not named in the
            // switch falls back to the contains status.
            operations.Add(family, OperationCapability.FromStatus(
                filtersVerified?.Contains(family) == true ? family switch
                {
                    OperationCapabilityCatalog.ODataFilterEquality => capabilities.QueryEqualityStatus,
                    OperationCapabilityCatalog.ODataFilterRange => capabilities.QueryRangeStatus,
                    OperationCapabilityCatalog.ODataFilterNull => capabilities.QueryNullFilterStatus,
                    OperationCapabilityCatalog.ODataFilterStartsWith => capabilities.QueryStartsWithStatus,
                    _ => capabilities.QueryContainsStatus,
                } : null));
        }
        if (probes.FilterTree)
        {
            // The filter tree has no descriptor status of its own, so a verified tree takes the
            // profile status passed in.
            operations.Add("getODataRecords.filterTree", OperationCapability.FromStatus(
                filtersVerified?.Contains("getODataRecords.filterTree") == true ? status : null));
        }
        return ReadResponse.Json(capabilities with {
            Operations = operations, ODataClassId = classId });
    }

    /// <summary>
    /// Serializes the body to UTF-8 JSON and labels it with JsonType.
    /// </summary>
    private static ReadResponse Json(Dictionary<string, object?> body) =>
        ReadResponse.ODataPayload(JsonSerializer.SerializeToUtf8Bytes(body), JsonType);

    /// <summary>
    /// Parsed query options. Null members mean the option was absent or, for Select, that * was
    /// given.
    /// </summary>
    private sealed record Options(
        int? Top = null,
        string[]? Select = null,
        string? SkipToken = null,
        QueryOrder[]? Order = null,
        bool IncludeCount = false,
        ODataFilter? Filter = null);

    /// <summary>
    /// Returns a problem result for the first bad option, or null with the parsed options. Only
    /// Records accepts options; any parameter on the other resources is refused. An empty query
    /// string yields default options.
    /// </summary>
    private static IResult? ReadOptions(HttpContext context, Resource resource, out Options options)
    {
        options = new();
        var raw = context.Request.QueryString;
        // The whole raw query string is bounded before any decoding.
        if (raw.Value?.Length > ODataContinuation.MaxQueryLength)
        {
            return InvalidOption(context, null, "The query string exceeds 7000 characters.",
                "INVALID_ODATA_OPTION");
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var parameter in new QueryStringEnumerable(raw.Value))
        {
            string name = parameter.DecodeName().ToString();
            if (resource != Resource.Records
                || name is not (Top or Select or OrderBy or Count or SkipToken or "$filter"))
            {
                return InvalidOption(context, name, "This query option is unsupported.", "INVALID_ODATA_OPTION");
            }
            // Names are compared after decoding, so an encoded and a plain spelling of the same
            // option count as a duplicate.
            if (!seen.Add(name))
            {
                return InvalidOption(context, name, "Supply this option once.", "INVALID_ODATA_OPTION");
            }
            string value = parameter.DecodeValue().ToString();
            switch (name)
            {
                case Top:
                    // NumberStyles.None allows digits only, so values such as "+5", " 5" and "5.0"
                    // are refused.
                    if (!int.TryParse(value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int top) || top is < 0 or > MaxTop)
                    {
                        return InvalidOption(context, Top, "Supply an integer from 0 to 1000.", "INVALID_ODATA_OPTION");
                    }
                    options = options with { Top = top };
                    break;
                case Select:
                    // * leaves Select null, the same as omitting $select.
                    if (value != "*")
                    {
                        string[] selected = value.Split(',');
                        // Each name must be 1 to 15 characters, with at most MaxSelect names and
                        // no repeats under ordinal comparison.
                        if (selected.Length > MaxSelect
                            || selected.Any(property => property.Length is < 1 or > 15)
                            || selected.Distinct(StringComparer.Ordinal).Count() != selected.Length)
                        {
                            return InvalidOption(context, Select, "Use * or one to 32 distinct exact property names.",
                                "INVALID_ODATA_OPTION");
                        }
                        options = options with { Select = selected };
                    }
                    break;
                // The when clause lets the parse result pick the case. A value that fails
                // TryReadOrder drops to the next OrderBy case, which reports the error.
                case OrderBy when TryReadOrder(value, out var order):
                    options = options with { Order = order };
                    break;
                case OrderBy:
                    return InvalidOption(context, OrderBy,
                        "Use one to four distinct CSDL property names with optional asc or desc.",
                        "INVALID_ODATA_OPTION");
                case Count when value is not ("true" or "false"):
                    return InvalidOption(context, Count, "Use true or false.", "INVALID_ODATA_OPTION");
                case Count:
                    options = options with { IncludeCount = value == "true" };
                    break;
                case "$filter" when ODataFilter.TryParse(value, out var filter):
                    options = options with { Filter = filter };
                    break;
                case "$filter":
                    return InvalidOption(context, "$filter",
                        "Use up to four published attribute predicates within 256 characters. Join them with 'and' or 'or'.");
                // A token may hold only ASCII letters, digits, '-' and '_', and may not be empty.
                // Anything else is refused before any attempt to unprotect it.
                case SkipToken when value.Length == 0 || value.Any(character =>
                    !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')):
                    return InvalidOption(context, SkipToken, "Use the unmodified next link from this collection.",
                        "INVALID_CURSOR");
                case SkipToken:
                    options = options with { SkipToken = value };
                    break;
            }
        }
        // A $skiptoken must be the only option, since the token already carries the request it
        // continues.
        return options.SkipToken != null && seen.Count != 1
            ? InvalidOption(context, SkipToken, "Do not append options to the next link.", "INVALID_CURSOR") : null;
    }

    /// <summary>
    /// Parses a comma-separated $orderby into terms with direction asc or desc, defaulting to asc.
    /// It fails on an empty or overlong value, more than MaxOrderTerms terms, an invalid property
    /// name, an unknown direction or a repeated field.
    /// </summary>
    private static bool TryReadOrder(string value, out QueryOrder[] order)
    {
        order = Array.Empty<QueryOrder>();
        if (value.Length is < 1 or > MaxOrderLength)
        {
            return false;
        }
        // Splitting into at most five pieces caps the work on long input. Five pieces mean a fifth
        // term exists.
        string[] terms = value.Split(',', MaxOrderTerms + 1);
        if (terms.Length > MaxOrderTerms)
        {
            return false;
        }
        order = new QueryOrder[terms.Length];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < terms.Length; index++)
        {
            // Only spaces are trimmed. The first inner space separates field from direction, so
            // "Name   desc" parses as Name and desc, while "Name desc x" leaves direction "desc x"
            // and fails.
            string term = terms[index].Trim(' ');
            int gap = term.IndexOf(' ');
            string field = gap < 0 ? term : term[..gap];
            string direction = gap < 0 ? "asc" : term[(gap + 1)..].TrimStart(' ');
            if (!ODataModel.IsAttributePropertyName(field) || direction is not ("asc" or "desc") || !seen.Add(field))
            {
                return false;
            }
            order[index] = new(field, direction);
        }
        return true;
    }

    /// <summary>
    /// Used when the adapter does not advertise an option the request used. The violation points at
    /// /query/ plus the option name.
    /// </summary>
    private static IResult UnavailableOption(HttpContext context, string option) =>
        ApiProblems.AdapterIncompatible(context, new FieldViolation("/query/" + option,
            "The current adapter does not advertise this option."));

    /// <summary>
    /// A 400 problem with one violation. The name enters the pointer only if it is 1 to 64
    /// characters of letters, digits or $-.@_; any other decoded name is reported against /query
    /// alone.
    /// </summary>
    private static IResult InvalidOption(HttpContext context, string? name, string message,
        string code = "INVALID_ODATA_OPTION") =>
        ApiProblems.Create(context, 400, code, "The OData query option is invalid.",
            false, violations: [new FieldViolation(
                name is { Length: > 0 and <= 64 } && name.All(c => char.IsAsciiLetterOrDigit(c)
                    || c is '$' or '-' or '.' or '@' or '_') ? "/query/" + name : "/query", message)]);

    /// <summary>
    /// Returns 400 for an unsupported OData-Version or OData-MaxVersion header, 406 when Accept
    /// rules out contentType, and otherwise null. A missing Accept header accepts any type.
    /// </summary>
    private static IResult? CheckFormat(HttpContext context, string contentType)
    {
        var headers = context.Request.Headers;
        // OData-Version, when sent, must be the single value 4.0. OData-MaxVersion, when sent,
        // must be a single 4.0 or 4.01.
        if ((headers.TryGetValue("OData-Version", out var version)
                && !(version.Count == 1 && version[0] == "4.0"))
            || (headers.TryGetValue("OData-MaxVersion", out var maxVersion) && !(maxVersion.Count == 1
                && maxVersion[0] is "4.0" or "4.01")))
        {
            return ApiProblems.Create(context, StatusCodes.Status400BadRequest, "ODATA_VERSION_UNSUPPORTED",
                "This profile serves OData 4.0.", false);
        }

        if (!headers.ContainsKey(HeaderNames.Accept))
        {
            return null;
        }

        var type = MediaTypeHeaderValue.Parse(contentType);
        var accepted = context.Request.GetTypedHeaders().Accept
            .Where(range => type.IsSubsetOf(range))
            .OrderBy(range => range.MatchesAllTypes)
            .ThenBy(range => range.MatchesAllSubTypes)
            .ThenByDescending(range => range.Parameters.Count(parameter => parameter.Name != "q"))
            .ThenByDescending(range => range.Quality ?? 1d)
            .FirstOrDefault();
        return accepted is null or { Quality: 0d }
            ? ApiProblems.Create(context, StatusCodes.Status406NotAcceptable, "ODATA_FORMAT_UNSUPPORTED",
                "The requested OData response format is unavailable.", false)
            : null;
    }

    /// <summary>
    /// Flags choosing which capability probes run. Options covers ordering and count, Filter and
    /// TextFilter select the leaf filter families, and FilterTree adds the negated-leaf probe.
    /// </summary>
    internal readonly record struct CapabilityProbes(bool Options, bool Filter, bool FilterTree,
        bool TextFilter)
    {
        /// <summary>
        /// Yields the ordinary filter families, the text families, both in that order, or nothing,
        /// according to Filter and TextFilter.
        /// </summary>
        internal IEnumerable<(string Family, string Value)> LeafFilters =>
            Filter
                ? TextFilter ? OperationCapabilityCatalog.ODataFilters
                    .Concat(OperationCapabilityCatalog.ODataTextFilters)
                    : OperationCapabilityCatalog.ODataFilters
                : TextFilter
                    ? OperationCapabilityCatalog.ODataTextFilters
                    : [];
    }

    /// <summary>
    /// Capabilities is reached only through ReadCapabilitiesAsync; the three routes map to the
    /// other three values.
    /// </summary>
    private enum Resource
    {
        Service,
        Metadata,
        Records,
        Capabilities,
    }
}
