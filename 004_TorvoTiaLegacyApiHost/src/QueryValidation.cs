/*
 * Checks a parsed query request and turns JSON binding errors into problem responses. Validate
 * runs its checks in a fixed order: paging and continuation faults are gathered together, and each
 * later check returns on the first failure with a violation for the field to blame. It returns
 * null when the query passes. InvalidJson reports a field location only when the failing path is
 * one the public path pattern allows.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal static partial class QueryValidation
{
    private const string PagingTitle = "Use a page size from 1 to 500 and supply cursor and snapshotRevision together for a continuation.";

    public static IResult MissingBody(HttpContext context) => ApiProblems.Create(
        context, 400, "INVALID_QUERY", "A JSON query object is required.");

    /// <summary>
    /// Paths that are null or not matched by PublicJsonPath get a bare 400 with no field location.
    /// </summary>
    public static IResult InvalidJson(HttpContext context, string? path)
    {
        if (path is null || !PublicJsonPath().IsMatch(path))
        {
            return ApiProblems.ForHttpStatus(context, 400);
        }

        // Turns the JSON path into a JSON Pointer; for example, "$.orderBy[0].field" becomes
        // "/orderBy/0/field".
        var pointer = path[1..].Replace('.', '/').Replace("[", "/", StringComparison.Ordinal).Replace("]", "", StringComparison.Ordinal);
        return ApiProblems.ForHttpStatus(context, 400, [new FieldViolation(pointer, "The JSON value is invalid at this location.")]);
    }

    /// <summary>
    /// Returns null when the query is valid, and otherwise returns the problem result for the first
    /// failing check group.
    /// </summary>
    public static IResult? Validate(HttpContext context, QueryRequest query)
    {
        var violations = new List<FieldViolation>();
        if (query.PageSize is < 1 or > 500)
        {
            violations.Add(new FieldViolation("/pageSize", "Use an integer from 1 to 500."));
        }

        // Runs once for each side with the arguments swapped, so a lone cursor or a lone
        // snapshotRevision is reported at the pointer of whichever one is missing.
        AddContinuationViolation(violations, "/cursor", query.Cursor, query.SnapshotRevision);
        AddContinuationViolation(violations, "/snapshotRevision", query.SnapshotRevision, query.Cursor);
        // Page size and continuation violations are reported together under one paging title
        // before any later check runs.
        if (violations.Count > 0)
        {
            return ApiProblems.Create(context, 400, "INVALID_QUERY", PagingTitle, violations: violations);
        }

        if (query.ModelRevision is not null && !OpaqueQueryToken.IsValid(query.ModelRevision))
        {
            return ApiProblems.Create(context, 400, "INVALID_QUERY", "Use a valid published model revision.", violations: [new FieldViolation("/modelRevision", "Supply a valid opaque model revision.")]);
        }
        if (!QueryProjection.IsValid(query.Fields))
        {
            return ApiProblems.InvalidQueryProjection(context, [new FieldViolation("/fields", "Use a nonempty list of distinct field names.")]);
        }
        if (!query.HasValidGroupCountOptions())
        {
            // Aggregates are blamed when there is no groupCountBy, or when dropping the aggregates
            // alone would make the options valid; otherwise groupCountBy is blamed.
            if (query.GroupAggregates is not null && (query.GroupCountBy is null || (query with { GroupAggregates = null }).HasValidGroupCountOptions()))
            {
                return ApiProblems.InvalidQueryProjection(context, [new FieldViolation("/groupAggregates", "Use distinct supported aggregates with a group count.")]);
            }

            return ApiProblems.InvalidQueryProjection(context, [new FieldViolation("/groupCountBy", "Use one to eight distinct group fields with compatible query options.")]);
        }
        if (!query.HasValidOrdering())
        {
            return ApiProblems.InvalidQueryOrdering(context, [new FieldViolation("/orderBy", "Use distinct eligible fields and asc or desc.")]);
        }
        if (!query.HasValidFilter())
        {
            return InvalidFilter(context, query.ReverseLink);
        }
        if (!query.HasValidDistinctOptions())
        {
            // Record IDs are blamed unless IncludeRecordIds is explicitly false, because null and
            // true both count as including them.
            return ApiProblems.Create(context, 400, "INVALID_QUERY", "A distinct query excludes record IDs and can order only by fields in its projection.", violations: query.IncludeRecordIds != false
                ? [new FieldViolation("/includeRecordIds", "Exclude record IDs from a distinct query.")]
                : [new FieldViolation("/orderBy", "Use only projected fields in a distinct query.")]);
        }

        return null;
    }

    /// <summary>
    /// Adds nothing when both tokens are absent; a token that is present is checked for format on
    /// its own.
    /// </summary>
    private static void AddContinuationViolation(List<FieldViolation> violations, string pointer, string? token, string? pairedToken)
    {
        if (token is null)
        {
            if (pairedToken is not null)
            {
                violations.Add(new FieldViolation(pointer, "Supply both continuation fields together."));
            }
        }
        else if (!OpaqueQueryToken.IsValid(token))
        {
            violations.Add(new FieldViolation(pointer, "Supply a valid opaque continuation token."));
        }
    }

    private static IResult InvalidFilter(HttpContext context, QueryReverseLink? link)
    {
        var violations = new List<FieldViolation>();
        if (link is not null)
        {
            if (link.TargetClassId == 0) violations.Add(new FieldViolation("/reverseLink/targetClassId", "Use a nonzero class ID."));
            if (link.TargetRecordId == 0) violations.Add(new FieldViolation("/reverseLink/targetRecordId", "Use a nonzero record ID."));
            if (link.LinkAttributeId == 0) violations.Add(new FieldViolation("/reverseLink/linkAttributeId", "Use a nonzero attribute ID."));
        }
        // The generic "/where" violation is used only when the reverse link has no zero IDs to
        // report.
        if (violations.Count == 0) violations.Add(new FieldViolation("/where", "Use a supported condition within the query's condition limits."));
        return ApiProblems.InvalidQueryFilter(context, violations);
    }

    /// <summary>
    /// Lists the request paths that may be named in an error, including array indexes and nested
    /// where terms.
    /// </summary>
    [GeneratedRegex(@"\A\$\.(?:pageSize|cursor|snapshotRevision|modelRevision|includeRecordIds|includeTotalCount|distinct|(?:fields|groupCountBy)(?:\[[0-9]+\])?|orderBy(?:\[[0-9]+\](?:\.(?:field|direction))?)?|groupAggregates(?:\[[0-9]+\](?:\.(?:field|operation))?)?|reverseLink(?:\.(?:targetClassId|targetRecordId|linkAttributeId))?|where(?:\.terms\[[0-9]+\])*(?:\.(?:op|attribute|value|terms|relativeDay(?:\.(?:timeZone|asOfUtc|dayOffset))?))?)\z")]
    private static partial Regex PublicJsonPath();
}
