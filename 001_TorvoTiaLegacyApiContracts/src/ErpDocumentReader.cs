/*
 * Reads an ERP document, a header record plus its line records, from a paged query API, checking
 * every step and ending with an immutable snapshot. Open checks the scope tokens, matches the
 * publication's model and profile against the scope, binds the profile to the model index,
 * validates the header and builds the first page plan. Each AppendPage call must present evidence
 * for the reader's current NextPage plan. On success it returns a new reader holding the
 * accumulated lines, ids, line keys and seen cursors, and leaves the prior reader unchanged. A
 * page without a next cursor sets Document; every failure returns a result carrying a diagnostic
 * instead of throwing.
 */
namespace TorvoTia.LegacyApi.Contracts;

using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;

public sealed class ErpDocumentReader
{
	/// <summary>
	/// Line keys are compared element by element and hashed over every element in order, so two
	/// keys built from equal values in the same order collide in the key set.
	/// </summary>
	private static readonly EqualityComparer<ImmutableArray<LegacyValue>> KeyComparer = EqualityComparer<ImmutableArray<LegacyValue>>.Create(
		(left, right) => left.SequenceEqual(right),
		values =>
		{
			var hash = new HashCode();
			foreach (var value in values)
				hash.Add(value);
			return hash.ToHashCode();
		});
	private readonly Binding binding;
	private readonly LegacyRecord header;
	/// <summary>
	/// Accepted lines from all pages, in arrival order.
	/// </summary>
	private readonly ImmutableList<LegacyRecord> lines;
	/// <summary>
	/// Record ids already accepted, so a repeated line is rejected even when it arrives on a later
	/// page.
	/// </summary>
	private readonly ImmutableHashSet<int> ids;
	/// <summary>
	/// Normalized line-key tuples already accepted, using KeyComparer.
	/// </summary>
	private readonly ImmutableHashSet<ImmutableArray<LegacyValue>> keys;
	/// <summary>
	/// Every continuation cursor seen so far; a page that hands back an earlier cursor is rejected,
	/// so a traversal cannot loop.
	/// </summary>
	private readonly ImmutableHashSet<string> cursors;

	private ErpDocumentReader(
		ErpDocumentPublication publication,
		ErpDocumentScope scope,
		Binding binding,
		LegacyRecord header,
		int pageSize)
	{
		Publication = publication;
		Scope = scope;
		this.binding = binding;
		this.header = header;
		lines = [];
		ids = [];
		keys = ImmutableHashSet.Create<ImmutableArray<LegacyValue>>(KeyComparer);
		cursors = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
		// Lines are filtered to those whose parent reference is the header record. When the
		// profile binds a line organization, this is ANDed with an organization filter.
		var where = ReferenceEqualsId(binding.Parent, scope.HeaderRecordId);
		if (binding.LineOrganization is { } lineOrganization)
			where = new QueryCondition("and") { Terms = ImmutableArray.Create(where, ReferenceEqualsId(lineOrganization, scope.OrganizationId)) };
		// The first plan has no cursor and no snapshot revision. Record ids and the total count
		// are requested because AppendPage rejects rows without an id and pages without a total.
		NextPage = new ErpDocumentPagePlan(
			scope,
			binding.LineClassId,
			new QueryRequest(PageSize: pageSize)
			{
				Where = where,
				OrderBy = binding.Order,
				IncludeRecordIds = true,
				IncludeTotalCount = true,
			});
	}

	/// <summary>
	/// Builds the successor state after a page has passed every check in AppendPage.
	/// </summary>
	private ErpDocumentReader(
		ErpDocumentReader prior,
		QueryPage page,
		long totalCount,
		LegacyRecord[] rows,
		ImmutableHashSet<int> ids,
		ImmutableHashSet<ImmutableArray<LegacyValue>> keys)
	{
		Publication = prior.Publication;
		Scope = prior.Scope;
		binding = prior.binding;
		header = prior.header;
		// AddRange returns a new list, so the prior reader's lines stay as they were.
		lines = prior.lines.AddRange(rows);
		this.ids = ids;
		this.keys = keys;
		cursors = prior.cursors;
		TotalLineCount = totalCount;
		// The next request copies the prior one and pins the snapshot revision reported by this
		// page, so every later page must report that same revision.
		if (page.NextCursor is { } next)
		{
			cursors = cursors.Add(next);
			NextPage = new ErpDocumentPagePlan(
				Scope,
				binding.LineClassId,
				prior.NextPage.Request with
				{
					Cursor = next,
					SnapshotRevision = page.SnapshotRevision,
				});
		}
		else
		{
			// NextPage stays null here, so a further AppendPage is rejected as TraversalComplete.
			// The snapshot uses the line field already extended with this page's rows.
			Document = new ErpDocumentSnapshot(Scope, header, lines, page.SnapshotRevision);
		}
	}

	/// <summary>Scope-bound committed publication evidence.</summary>
	internal ErpDocumentPublication Publication { get; }
	public ErpDocumentScope Scope { get; }
	public ErpDocumentPagePlan NextPage { get; }
	public int AcceptedLineCount => lines.Count;
	public long? TotalLineCount { get; }
	public bool IsComplete => Document != null;
	public ErpDocumentSnapshot? Document { get; }

	/// <summary>The embedding host provides scope-checked committed model and
	/// profile evidence, an already-read header page, then continues
	/// with ordered, non-overlapping line pages.</summary>
	public static ErpDocumentReadResult Open(
		ErpDocumentPublication publication,
		ErpDocumentScope scope,
		ErpDocumentHeaderEvidence evidence,
		int pageSize = 100)
	{
		// Page size must be within 1 to 500, and every scope id must be nonzero.
		if (scope == null
			|| scope.HeaderClassId == 0 || scope.HeaderRecordId == 0 || scope.OrganizationId == 0
			|| !OpaqueQueryToken.IsValid(scope.ModelContext)
			|| !OpaqueQueryToken.IsValid(scope.ModelRevision)
			|| !OpaqueQueryToken.IsValid(scope.ProfileId)
			|| !OpaqueQueryToken.IsValid(scope.ProfileRevision)
			|| !OpaqueQueryToken.IsValid(scope.SnapshotRevision)
			|| pageSize is < 1 or > 500)
		{
			return Reject(ErpDocumentReadIssue.InvalidRequest);
		}
		if (publication is not { Model: { } model, Profile: { } profile } ||
			model.ModelContext != scope.ModelContext ||
			model.Model?.ModelRevision != scope.ModelRevision ||
			profile.Id != scope.ProfileId ||
			profile.Revision != scope.ProfileRevision ||
			profile.HeaderClassId != scope.HeaderClassId)
			return Reject(ErpDocumentReadIssue.PublicationMismatch);
		var index = PublishedModelCompatibilityAnalyzer.IndexModel(model.Model,
			PublishedModelEvidenceSource.CurrentModel, []);
		if (index == null)
			return Reject(ErpDocumentReadIssue.InvalidPublication);
		if (Bind(profile, index) is not { } binding)
			return Reject(ErpDocumentReadIssue.InvalidProfile);
		if (evidence?.Record is not { } source)
			return Reject(ErpDocumentReadIssue.MissingHeader);
		if (evidence.Scope != scope || source.Id != scope.HeaderRecordId)
			return Reject(ErpDocumentReadIssue.ScopeMismatch);
		if (CopyValues(source.Values, binding.HeaderFields) is not { } headerValues)
			return Reject(ErpDocumentReadIssue.InvalidHeader);
		// CopyValues guarantees every header field is present, so the organization lookup cannot
		// miss.
		if (headerValues[binding.HeaderOrganization.Name].GetInteger() != scope.OrganizationId)
			return Reject(ErpDocumentReadIssue.OrganizationMismatch);
		var header = new LegacyRecord(source.Id, headerValues);
		return new(new ErpDocumentReader(publication, scope, binding, header, pageSize), null);
	}

	public ErpDocumentReadResult AppendPage(ErpDocumentPageEvidence evidence)
	{
		if (NextPage is not { } plan)
			return Reject(ErpDocumentReadIssue.TraversalComplete);
		if (evidence?.Page is not { } page)
			return Reject(ErpDocumentReadIssue.MissingPage);
		if (evidence.Scope != Scope)
			return Reject(ErpDocumentReadIssue.ScopeMismatch);
		// Evidence must carry the exact plan instance this reader issued; a plan from an earlier
		// reader is rejected even if it is equal by value.
		if (!ReferenceEquals(evidence.Plan, plan))
			return Reject(ErpDocumentReadIssue.ContinuationMismatch);
		if (!OpaqueQueryToken.IsValid(page.SnapshotRevision))
			return Reject(ErpDocumentReadIssue.InvalidQuerySnapshot);
		// On the first page no revision is pinned yet, so any valid revision is accepted.
		var initiallyKnown = plan.Request.SnapshotRevision;
		if (initiallyKnown != null && page.SnapshotRevision != initiallyKnown)
			return Reject(ErpDocumentReadIssue.QuerySnapshotMismatch);
		if (page.NextCursor is { } cursor &&
			(!OpaqueQueryToken.IsValid(cursor) ||
				cursors.Contains(cursor)))
			return Reject(ErpDocumentReadIssue.InvalidCursor);
		if (page.Rows is not { Count: var count } rows || count > plan.Request.PageSize)
			return Reject(ErpDocumentReadIssue.InvalidPage);
		// An empty page is allowed only as the single page of an empty document: the first
		// request, with no next cursor.
		if (count == 0 && (plan.Request.Cursor != null || page.NextCursor != null))
			return Reject(ErpDocumentReadIssue.NonProgressingPage);
		var cumulative = (long)this.lines.Count + count;
		// The total must be reported, lie within 0 to int.MaxValue, match the totals of earlier
		// pages and not fall below the accepted count. For example, 100 accepted plus 30 rows
		// against a total of 120 gives 130 and is rejected.
		if (page.TotalCount is not { } reported || reported is < 0 or > int.MaxValue
			|| TotalLineCount is { } expected && expected != reported
			|| cumulative > reported)
			return Reject(ErpDocumentReadIssue.InvalidTotalCount);
		// The last page must bring the count exactly to the total. With a total of 130, 100
		// accepted and a final page of 25, the count reaches 125 and is rejected.
		if (page.NextCursor == null && cumulative != reported)
			return Reject(ErpDocumentReadIssue.MissingContinuation);
		if (page.NextCursor != null && cumulative == reported)
			return Reject(ErpDocumentReadIssue.InvalidCursor);
		// The builders start as copies, so rejecting any row discards the whole page and leaves
		// this reader's sets unchanged.
		var next = new LegacyRecord[count];
		var nextIds = ids.ToBuilder();
		var nextKeys = keys.ToBuilder();
		for (var i = 0; i < next.Length; i++)
		{
			// A row must have a nonzero id and no grouping or aggregate data, and its values must
			// cover exactly the line class fields.
			if (rows[i] is not { Id: { } id and not 0, GroupCount: null, Aggregates: null }
				|| CopyValues(rows[i].Values, binding.LineFields) is not { } values)
			{
				return Reject(ErpDocumentReadIssue.InvalidLine, i);
			}
			if (values[binding.Parent.Name].GetInteger() != Scope.HeaderRecordId)
				return Reject(ErpDocumentReadIssue.ParentMismatch, i);
			if (binding.LineOrganization is { } organization &&
				values[organization.Name].GetInteger() != Scope.OrganizationId)
				return Reject(ErpDocumentReadIssue.OrganizationMismatch, i);
			if (!nextIds.Add(id))
				return Reject(ErpDocumentReadIssue.DuplicateLine, i);
			// The key follows the profile's key field order, with decimals normalized so that
			// "1.50" and "01.5" count as duplicates.
			if (!nextKeys.Add(
				[.. binding.LineKey.Select(field => KeyValue(field, values[field.Name]))]))
			{
				return Reject(ErpDocumentReadIssue.DuplicateLineKey, i);
			}
			next[i] = new LegacyRecord(id, values);
		}
		return new(new ErpDocumentReader(
			this,
			page,
			reported,
			next,
			nextIds.ToImmutable(),
			nextKeys.ToImmutable()), null);
	}

	/// <summary>
	/// Profile attributes resolved against the published model: field maps by name, link fields,
	/// key fields and query order.
	/// </summary>
	private sealed record Binding(
		int LineClassId,
		Dictionary<string, ClassField> HeaderFields,
		Dictionary<string, ClassField> LineFields,
		ClassField HeaderOrganization,
		ClassField Parent,
		ClassField? LineOrganization,
		ImmutableArray<ClassField> LineKey,
		ImmutableArray<QueryOrder> Order);

	/// <summary>
	/// Returns null on any unresolved class, key, link or order term, which Open reports as
	/// InvalidProfile.
	/// </summary>
	private static Binding? Bind(ErpDocumentProfile profile, PublishedModelCompatibilityAnalyzer.ModelIndex index)
	{
		// The line order must have between 1 and 16 terms. The header key is only checked to
		// exist.
		if (ExchangeFieldProjection.FindClass(index, profile.HeaderClassId) is not { } header ||
			ExchangeFieldProjection.FindClass(index, profile.LineClassId) is not { } line ||
			ExchangeFieldProjection.FindClass(index, profile.OrganizationClassId) is null ||
			!OpaqueQueryToken.IsValid(profile.HeaderKey) ||
			!OpaqueQueryToken.IsValid(profile.LineKey) ||
			ExchangeFieldProjection.FindKey(index, header, profile.HeaderKey) is null ||
			ExchangeFieldProjection.FindKey(index, line, profile.LineKey) is not { } lineKey ||
			profile.LineOrder is { IsDefaultOrEmpty: true } or { Length: > 16 })
			return null;
		// Yields the field only when the attribute on the class is a parent link to the target
		// class.
		ClassField? Link(ClassModel model, int attributeId, int targetClassId)
		{
			var id = new PublishedAttributeId(model.Id, attributeId);
			if (!ExchangeFieldProjection.HasParentLink(index, id, targetClassId))
				return null;
			return index.Fields[id];
		}
		if (Link(header, profile.HeaderOrganizationAttributeId, profile.OrganizationClassId)
			is not { } headerOrganization ||
			Link(line, profile.LineParentAttributeId, header.Id) is not { } parent)
			return null;
		ClassField? lineOrganization = null;
		if (profile.LineOrganizationAttributeId is { } organizationAttributeId)
		{
			lineOrganization = Link(line, organizationAttributeId, profile.OrganizationClassId);
			// The line organization link must be a different attribute from the parent link.
			if (lineOrganization is null || organizationAttributeId == profile.LineParentAttributeId)
				return null;
		}
		var order = ImmutableArray.CreateBuilder<QueryOrder>(profile.LineOrder.Length);
		foreach (var term in profile.LineOrder)
		{
			if (term is null || !index.Fields.TryGetValue(
				new PublishedAttributeId(line.Id, term.AttributeId), out var field))
				return null;
			order.Add(new QueryOrder(field.Name, term.Direction));
		}
		// MoveToImmutable needs the count to equal the capacity, which holds because every term
		// was either added or caused an early return.
		var finalized = order.MoveToImmutable();
		if (!QueryOrdering.IsValid(finalized))
			return null;
		return new Binding(
			line.Id,
			header.Fields.ToDictionary(field => field.Name, StringComparer.Ordinal),
			line.Fields.ToDictionary(field => field.Name, StringComparer.Ordinal),
			headerOrganization,
			parent,
			lineOrganization,
			[.. lineKey.AttributeIds.Select(
				id => index.Fields[new PublishedAttributeId(line.Id, id)])],
			finalized);
	}

	private static QueryCondition ReferenceEqualsId(ClassField field, int id)
	{
		// The condition names the field by its attribute id, formatted in invariant decimal
		// digits.
		return QueryCondition.ReferenceEqual(field.AttributeId!.Value.ToString(NumberFormatInfo.InvariantInfo), id);
	}

	/// <summary>
	/// Returns values only when the supplied names match the class fields exactly. Supplying {a, c}
	/// for fields {a, b} fails because c is not found.
	/// </summary>
	private static ImmutableDictionary<string, LegacyValue>? CopyValues(
		IReadOnlyDictionary<string, LegacyValue>? supplied,
		Dictionary<string, ClassField> fields)
	{
		if (supplied == null || supplied.Count != fields.Count)
			return null;
		var values = ImmutableDictionary.CreateBuilder<string, LegacyValue>(StringComparer.Ordinal);
		foreach (var (name, value) in supplied)
		{
			if (name is null ||
				!fields.TryGetValue(name, out var field) ||
				!ExchangeFieldProjection.MatchesField(field, value) ||
				!values.TryAdd(name, value))
				return null;
		}
		return values.Count != fields.Count ? null : values.ToImmutable();
	}

	/// <summary>
	/// Normalizes decimal text so that equal numbers give equal keys. "-007.500" becomes "-7.5",
	/// ".5" becomes "0.5", and "-0.00" becomes "0", so negative zero equals zero.
	/// </summary>
	private static LegacyValue KeyValue(ClassField field, LegacyValue value)
	{
		if (field.Type != LegacyFieldType.Decimal)
			return value;
		var span = value.GetString().AsSpan();
		var negative = span[0] == '-';
		if (negative)
			span = span[1..];
		var point = span.IndexOf('.');
		var integer = (point < 0 ? span : span[..point]).TrimStart('0');
		var fraction = point < 0 ? [] : span[(point + 1)..].TrimEnd('0');
		if (integer.IsEmpty && fraction.IsEmpty)
			return LegacyValue.FromText("0");
		if (integer.IsEmpty)
			integer = "0".AsSpan();
		return LegacyValue.FromText(string.Concat(
			negative ? "-".AsSpan() : "".AsSpan(),
			integer,
			fraction.IsEmpty ? "".AsSpan() : ".".AsSpan(),
			fraction));
	}

	/// <summary>
	/// Produces a result with no reader and a diagnostic, plus the row index when a specific line
	/// failed.
	/// </summary>
	private static ErpDocumentReadResult Reject(
		ErpDocumentReadIssue issue,
		int? rowIndex = null)
		=> new(null, new ErpDocumentDiagnostic(issue, rowIndex));
}
