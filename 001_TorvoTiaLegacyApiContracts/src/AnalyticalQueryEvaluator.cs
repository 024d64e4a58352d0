/*
 * Runs an analytical query over rows already projected for one class of a published model, and
 * also builds reusable three-valued predicates for saved literal filters. Evaluate creates an
 * Execution that holds the budget, the cancellation token, the timers and a shared registry of
 * used fields, where each field gets a slot index that is also its position in every cell array.
 * Run checks the publication and the projection scope, reads the class's fields, and binds the
 * query into a Plan of output slots, sort keys, measures, columns and predicate. It then scans the
 * rows into a sorted row map or sorted groups. Bind must register every field before ReadCells
 * runs, because cell arrays are sized by that registry, and any rule failure throws a Rejection
 * that Evaluate turns into a diagnostic.
 */
namespace TorvoTia.LegacyApi.Contracts;

using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Evaluates an analytical query against compatible projected rows of a published model.
/// </summary>
public static class AnalyticalQueryEvaluator
{
    /// <summary>
    /// Validates, filters, sorts, groups, and aggregates rows of one class.
    /// The projection must match the scope of the selected publication.
    /// </summary>
    public static AnalyticalQueryEvaluation Evaluate(
        SavedFilterPublication? publication, AnalyticalRowProjection? projection,
        AnalyticalQuery? query, IReadOnlyList<NamedQueryArgument>? arguments,
        AnalyticalQueryBudget? budget, CancellationToken cancellation = default,
        TimeProvider? clock = null)
    {
        // The budget is checked before Execution exists because every deadline and limit check
        // reads it, and an invalid budget returns a diagnostic without throwing.
        if (budget is null || !budget.IsValid())
            return new(null, new(AnalyticalQueryIssue.InvalidBudget));
        // Execution reads the stopwatch when it is built, so the time limit covers all work from
        // here on.
        Execution execution = new(budget, cancellation, clock);
        try
        {
            // A token that is already cancelled is reported as Cancelled before the publication is
            // even looked at.
            execution.CheckDeadline();
            // Only Rejection is caught and turned into a diagnostic; any other exception leaves
            // this method.
            return new(execution.Run(
                publication, projection, query, arguments), null);
        }
        catch (Rejection rejection) { return new(null, rejection.Diagnostic); }
    }

    // Reuses the analytical value/null/group comparison semantics for literal filters.
    // Filters that use a relative day are not bound.
    internal static Func<IReadOnlyDictionary<string, LegacyValue>, bool?>? BindLiteralFilter(
        SavedFilterValidation validation, IReadOnlyDictionary<string, ClassField> fields)
    {
        // Returns null, meaning no predicate, when the validation cannot be reused or reports
        // model issues.
        if (!validation.CanReuse || validation.ModelIssues.Count != 0) return null;
        QueryCondition condition = validation.GetReusableCondition();
        // A condition with a relative day produces no predicate.
        if (condition.UsesRelativeDay) return null;
        // Holds one field per distinct attribute in the order the expressions first use it, so
        // each field's index in this array is its cell position.
        ClassField[] used = [
            ..validation.Expressions.Select(expression => expression.CurrentField)
                .DistinctBy(field => field.Attribute)
                .Select(field => fields[field.Name]),
        ];
        // Maps each attribute id to its cell index; leaf conditions use this map to find their
        // cell.
        Dictionary<int, int> slots = used
            .Select((field, index) => (Attribute: field.AttributeId!.Value, Index: index))
            .ToDictionary(slot => slot.Attribute, slot => slot.Index);
        // Binding happens once, and a single leaf that cannot be bound makes the whole filter
        // unbindable.
        Func<Cell[], bool?>? predicate = BindPredicate(condition);
        if (predicate is null) return null;
        // Each call builds a fresh cell array. If a used field is missing or its value has the
        // wrong kind, the call returns null instead of a verdict.
        return values =>
        {
            Cell[] cells = new Cell[used.Length];
            for (int index = 0; index < used.Length; index++)
            {
                // validate is false here, so only the value's kind is checked against the field
                // type, not its stored form.
                if (!values.TryGetValue(used[index].Name, out LegacyValue value) ||
                    !TryReadCell(used[index], value, out cells[index], validate: false))
                    return null;
            }
            // An unknown result counts as no match; for example, comparing a null cell makes the
            // predicate null, and this returns false.
            return predicate(cells) ?? false;
        };

        // Binds group nodes by binding every child first; if any child returns null, the whole
        // group returns null.
        Func<Cell[], bool?>? BindPredicate(QueryCondition node)
        {
            IReadOnlyList<QueryCondition>? terms = node.Terms;
            if (terms is not null)
            {
                Func<Cell[], bool?>[] children = new Func<Cell[], bool?>[terms.Count];
                for (int i = 0; i < children.Length; i++)
                {
                    Func<Cell[], bool?>? child = BindPredicate(terms[i]);
                    if (child is null) return null;
                    children[i] = child;
                }
                return BindGroup(node.Op, children);
            }
            // A leaf must name an attribute that is among the used fields, otherwise the filter is
            // unbindable.
            if (!node.TryGetAttributeId(out int id) || !slots.TryGetValue(id, out int slot))
                return null;
            // Null tests never give unknown: isNull is true exactly when the cell is null, and the
            // other null test is the opposite.
            if (node.IsNullTest)
                return cells => cells[slot].Value.IsNull == (node.Op == "isNull");
            // Text operators compare ordinally, and a cell with no string value gives unknown
            // rather than false.
            if (node.Op is "startsWith" or "contains")
                return cells => cells[slot].Value.GetString() is { } text
                    ? node.Op == "startsWith" ? text.StartsWith(
                        node.Value!, StringComparison.Ordinal) : text.Contains(
                        node.Value!, StringComparison.Ordinal)
                    : default(bool?);
            // The operand is built from the literal by the field type: a JSON number for integer
            // and reference fields, a JSON boolean for boolean fields, and the node's text value
            // for every other type.
            ClassField field = used[slot];
            JsonElement literal = node.Literal!.Value;
            LegacyValue operand = field.Type switch
            {
                LegacyFieldType.Integer or LegacyFieldType.Reference =>
                    LegacyValue.FromInteger(literal.GetInt64()),
                LegacyFieldType.Boolean => LegacyValue.FromBoolean(literal.GetBoolean()),
                _ => LegacyValue.FromText(node.Value!),
            };
            // The literal must read as a value the field could hold; if it does not, no predicate
            // is produced instead of one that can never match.
            if (!TryReadCell(field, operand, out Cell expected, validate: true))
                return null;
            // A null cell gives unknown; otherwise the cell is compared with the operand and the
            // operator is applied to the sign of the result.
            return cells => cells[slot].Value.IsNull is false
                ? Matches(node.Op, Compare(cells[slot], expected, field.Type))
                : default(bool?);
        }
    }

    /// <summary>
    /// A name must be a valid token of at most 512 characters and must not contain a NUL character.
    /// </summary>
    private static bool ValidName(string? name) =>
        OpaqueQueryToken.IsValid(name, 512, false) && !name!.Contains('\0');

    /// <summary>
    /// Pairs the raw value with its exact number, which is only set for non-null integer and
    /// decimal cells and stays default otherwise.
    /// </summary>
    private readonly record struct Cell(LegacyValue Value, AnalyticalNumber Number);

    /// <summary>
    /// Nulls sort before any value: for a null left and non-null right, false.CompareTo(true) gives
    /// -1. Two nulls compare equal. Numbers compare as exact numbers, references as integers,
    /// booleans with false first, and every other type, including dates and times, by ordinal text.
    /// </summary>
    private static int Compare(Cell left, Cell right, LegacyFieldType type) =>
        left.Value.IsNull || right.Value.IsNull
            ? right.Value.IsNull.CompareTo(left.Value.IsNull)
            : type switch
            {
                LegacyFieldType.Integer or LegacyFieldType.Decimal =>
                    left.Number.CompareTo(right.Number),
                LegacyFieldType.Reference => left.Value.GetInteger()!.Value
                    .CompareTo(right.Value.GetInteger()!.Value),
                LegacyFieldType.Boolean => left.Value.GetBoolean()!.Value
                    .CompareTo(right.Value.GetBoolean()!.Value),
                _ => string.CompareOrdinal(left.Value.GetString(), right.Value.GetString()),
            };

    /// <summary>
    /// Any operator other than the four range forms is treated as equality, which covers both eq
    /// and refEq.
    /// </summary>
    private static bool Matches(string operation, int comparison) => operation switch
    {
        "lt" => comparison < 0,
        "lte" => comparison <= 0,
        "gt" => comparison > 0,
        "gte" => comparison >= 0,
        _ => comparison == 0,
    };

    /// <summary>
    /// not keeps unknown as unknown, and stops at the first false child, and any other operator
    /// acts as or and stops at the first true child.
    /// </summary>
    private static Func<Cell[], bool?> BindGroup(
        string op, Func<Cell[], bool?>[] children) => op switch
        {
            "not" => cells => children[0](cells) is { } value ? !value : null,
            "and" => cells => Combine(children, cells, decisive: false),
            _ => cells => Combine(children, cells, decisive: true),
        };

    /// <summary>
    /// Implements three-valued and/or: decisive is the value that ends the evaluation at once,
    /// false for and and true for or.
    /// </summary>
    private static bool? Combine(Func<Cell[], bool?>[] children, Cell[] cells,
        bool decisive)
    {
        bool unknown = false;
        foreach (Func<Cell[], bool?> child in children)
        {
            bool? value = child(cells);
            // For and, the children true, null, false return false at the third child, without
            // regard to the earlier unknown.
            if (value == decisive) return decisive;
            unknown |= value is null;
        }
        // If no child was decisive, the result is unknown when any child was null; for example,
        // and over true and null gives null. Otherwise it is the non-decisive value.
        return unknown ? null : !decisive;
    }

    /// <summary>
    /// Returns a new array whose entries follow the order of positions, each indexing the full cell
    /// array by slot.
    /// </summary>
    private static Cell[] SelectCells(Cell[] cells, int[] positions) =>
        Array.ConvertAll(positions, position => cells[position]);

    /// <summary>
    /// Pairs cells[i] with columns[i]. Measure columns come after the output columns and there are
    /// no cells for them, so they are never filled here.
    /// </summary>
    private static ReadOnlyDictionary<string, LegacyValue> Project(
        Cell[] cells, NamedQueryResultColumn[] columns)
    {
        Dictionary<string, LegacyValue> values = new(cells.Length, StringComparer.Ordinal);
        for (int i = 0; i < cells.Length; i++) values.Add(columns[i].Field, cells[i].Value);
        return new(values);
    }

    /// <summary>
    /// Holds the state of one evaluation: the timers, and the registry where usedFields is indexed
    /// by slot and slots maps a field name to that slot.
    /// </summary>
    private sealed class Execution(AnalyticalQueryBudget budget,
        CancellationToken cancellation, TimeProvider? clock)
    {
        /// <summary>
        /// Elapsed time is always measured by the stopwatch and, when a clock is given, also by the
        /// clock; exceeding the limit on either one is enough to fail.
        /// </summary>
        private readonly long started = Stopwatch.GetTimestamp();
        /// <summary>
        /// Stays zero without a clock and is then never read, because CheckDeadline skips the clock
        /// check.
        /// </summary>
        private readonly long clockStarted = clock?.GetTimestamp() ?? 0;
        private readonly List<ClassField> usedFields = [];
        private readonly Dictionary<string, int> slots = new(StringComparer.Ordinal);

        internal AnalyticalQueryResult Run(
            SavedFilterPublication? publication, AnalyticalRowProjection? projection,
            AnalyticalQuery? query, IReadOnlyList<NamedQueryArgument>? arguments)
        {
            // A class id of zero is treated as no class.
            if (query is null || query.ClassId == 0)
                throw new Rejection(AnalyticalQueryIssue.InvalidQuery);
            // The publication must supply a model context, a class list and a model revision, and
            // both tokens must be valid.
            if (publication?.ModelContext is not { } context
                || publication.Model?.Classes is not { } classes
                || publication.Model.ModelRevision is not { } revision
                || !OpaqueQueryToken.IsValid(context)
                || !OpaqueQueryToken.IsValid(revision))
                throw new Rejection(AnalyticalQueryIssue.InvalidPublication);

            // The projection has to carry exactly this context, revision and class id; any
            // difference is a scope mismatch.
            AnalyticalQueryScope scope = new(context, revision, query.ClassId);
            if (projection is null || projection.Scope != scope || projection.Rows is null)
                throw new Rejection(AnalyticalQueryIssue.ProjectionScopeMismatch);

            // Fields must be read before binding, because binding resolves names and attribute ids
            // against these maps.
            var (fields, fieldsById) = ReadFields(classes, revision, query.ClassId);
            Plan plan = Bind(query, arguments, fields, fieldsById);
            CheckDeadline();
            // Rejects early when the row count already exceeds the limit, before any row is read.
            if (projection.Rows.Count > budget.MaxScannedRows)
                throw new Rejection(AnalyticalQueryIssue.ScanLimitExceeded);

            List<QueryRow> rows = [];
            int sourceRows = 0;
            // Tracks row ids so that a repeated id is rejected as an invalid row.
            HashSet<int> rowIds = [];
            // Rows are ordered by their sort-key cells, and then by row id, so rows with tied keys
            // come out in ascending id order and no two entries collide.
            SortedDictionary<(Cell[] Values, int Id), QueryRow> ordinary = new(
                Comparer<(Cell[] Values, int Id)>.Create((left, right) =>
                {
                    int comparison = CompareKeys(left.Values, right.Values, plan.Order);
                    if (comparison != 0) return comparison;
                    return left.Id.CompareTo(right.Id);
                }));
            // Groups are matched with the plan's order keys; in grouped mode those keys cover
            // every output position, so two keys are equal only when all their output cells
            // compare equal.
            SortedDictionary<Cell[], Group> groups = new(
                Comparer<Cell[]>.Create((left, right) => CompareKeys(left, right, plan.Order)));
            // A query with measures but no group-by fields gets one empty-key group in advance, so
            // it returns one row even when no row matches.
            if (plan.IsGrouped && plan.Output.Length == 0)
                groups.Add(Array.Empty<Cell>(), new(
                    Array.Empty<Cell>(), plan.Measures.Length, 0));
            foreach (LegacyRecord row in projection.Rows)
            {
                CheckDeadline();
                // This also counts during the scan: with a limit of 2, the first two rows see 0
                // and 1, and a third row sees 2 and is rejected.
                if (sourceRows++ == budget.MaxScannedRows)
                    throw new Rejection(AnalyticalQueryIssue.ScanLimitExceeded);
                // A row is invalid when it is null, has id zero, has no values, or repeats an
                // earlier id.
                if (row is null || row.Id == 0 || row.Values is null || !rowIds.Add(row.Id))
                    throw new Rejection(AnalyticalQueryIssue.InvalidRow);
                // Cells are read and validated before filtering, so a malformed row fails the
                // query even if the filter would drop it.
                Cell[] cells = ReadCells(row.Values);
                // Only a true result keeps the row; false and unknown both drop it.
                if (plan.Predicate is not null && plan.Predicate(cells) != true) continue;
                if (plan.IsGrouped)
                {
                    Cell[] output = SelectCells(cells, plan.Output);
                    if (!groups.TryGetValue(output, out Group? group))
                    {
                        // The output limit is checked only when a new group would be added; rows
                        // that join an existing group do not count.
                        CheckOutputLimit(groups.Count);
                        groups.Add(output, group = new(output, plan.Measures.Length, row.Id));
                    }
                    // Every row is added, including the one that created the group, because a new
                    // group starts with a count of zero.
                    group.Add(row.Id, output, cells, plan.Measures);
                }
                else
                {
                    // Checked before each insert: with a limit of 3, the fourth kept row throws.
                    CheckOutputLimit(ordinary.Count);
                    // In row mode the sort key holds only the order-by cells, so each order key's
                    // position indexes this key array.
                    Cell[] key = SelectCells(cells, plan.SortFields);
                    ordinary.Add((key, row.Id), new(Project(
                        SelectCells(cells, plan.Output), plan.Columns)) { Id = row.Id });
                }
            }
            if (plan.IsGrouped)
                foreach (Group group in groups.Values)
                {
                    CheckDeadline();
                    // Measure results are listed in query order and are omitted when the query has
                    // no measures.
                    ReadOnlyCollection<string>? rowMeasures = plan.Measures.Length == 0
                        ? null
                        : Array.AsReadOnly([
                            ..plan.Measures.Select((measure, i) =>
                                group.Measures[i].Result(measure.Operation)),
                        ]);
                    rows.Add(new(Project(group.DisplayKey, plan.Columns)) {
                        GroupCount = group.Count,
                        Aggregates = rowMeasures,
                    });
                }
            else
                foreach (QueryRow row in ordinary.Values)
                {
                    CheckDeadline();
                    rows.Add(row);
                }
            // The source row count includes rows the filter dropped, because it counts every row
            // scanned.
            AnalyticalQueryResult result = new(
                scope, sourceRows, Array.AsReadOnly(plan.Columns), rows.AsReadOnly());
            CheckDeadline();
            return result;
        }

        private (Dictionary<string, ClassField> Fields, Dictionary<int, ClassField> ById)
            ReadFields(IReadOnlyList<ClassModel> classes, string revision, int classId)
        {
            // Exactly one class must carry the query's class id, and it must have the
            // publication's revision; a second match or a different revision rejects the
            // publication.
            ClassModel? schema = null;
            foreach (ClassModel? candidate in classes)
            {
                CheckDeadline();
                if (candidate is null || candidate.Id != classId) continue;
                if (schema is not null || candidate.ModelRevision != revision)
                    throw new Rejection(AnalyticalQueryIssue.InvalidPublication);
                schema = candidate;
            }
            IReadOnlyList<ClassField>? schemaFields = schema?.Fields;
            // A missing class or a class without fields rejects the publication.
            if (schemaFields is null) throw new Rejection(AnalyticalQueryIssue.InvalidPublication);
            Dictionary<string, ClassField> fields = new(StringComparer.Ordinal);
            Dictionary<int, ClassField> ids = [];
            foreach (ClassField? item in schemaFields)
            {
                CheckDeadline();
                // Each field needs a nonzero attribute id, a valid name, a defined type, and a
                // name and id that no earlier field uses.
                if (item?.AttributeId is not { } id || id == 0 || !ValidName(item.Name)
                    || !Enum.IsDefined(item.Type) || !fields.TryAdd(item.Name, item)
                    || !ids.TryAdd(id, item))
                    throw new Rejection(AnalyticalQueryIssue.InvalidPublication);
            }
            return (fields, ids);
        }

        private Plan Bind(
            AnalyticalQuery query, IReadOnlyList<NamedQueryArgument>? arguments,
            Dictionary<string, ClassField> fields, Dictionary<int, ClassField> fieldsById)
        {
            // A query is grouped when it has group-by fields or measures, and Select must be
            // present exactly when it is not grouped.
            bool grouped = query.GroupBy is not null || query.Measures is not null;
            // Also limits group-by to 8 fields, and requires between one and MaxTerms measures,
            // each valid, with no two measures equal.
            if (grouped == (query.Select is not null)
                || !QueryProjection.IsValid(query.Select)
                || !QueryProjection.IsValid(query.GroupBy)
                || query.GroupBy?.Count > 8 || !QueryOrdering.IsValid(query.OrderBy)
                || query.Measures is { } measures && (
                    measures.Count is < 1 or > QueryAggregate.MaxTerms || Enumerable.Any(
                        measures, term => term is null || !term.IsValid())
                    || measures.Distinct().Count() != measures.Count))
                throw new Rejection(AnalyticalQueryIssue.InvalidQuery);

            // Output slots follow the group-by or select order; each name is registered by
            // UseField, which rejects unpublished names.
            int[] output = [.. (query.GroupBy ?? query.Select ?? []).Select(UseField)];
            // The column list starts with one column per output field; measure columns are
            // appended after them.
            List<NamedQueryResultColumn> columns = [.. output.Select(slot => usedFields[slot])
                .Select(field => new NamedQueryResultColumn(
                    field.Name, field.Type, field.Nullable))];
            List<Measure> aggregates = [];
            foreach (QueryAggregate measure in query.Measures ?? [])
            {
                // A measure field is registered even when it is not an output field, so every row
                // must then provide it.
                int slot = UseField(measure.Field);
                LegacyFieldType type = usedFields[slot].Type;
                // Only integer and decimal fields can be aggregated.
                if (type is not LegacyFieldType.Integer and not LegacyFieldType.Decimal)
                    throw new Rejection(AnalyticalQueryIssue.InvalidQuery, measure.Field);
                aggregates.Add(new(slot, measure.Operation));
                // A measure column is a nullable decimal named after its field and operation,
                // because a measure over only null values has no result.
                columns.Add(new(measure.Field, LegacyFieldType.Decimal, true, measure.Operation));
            }

            List<int> sortFields = [];
            List<OrderKey> order = [];
            foreach (QueryOrder item in query.OrderBy ?? [])
            {
                int slot = UseField(item.Field);
                // In grouped mode the position indexes the output key, so an order-by field must
                // be a group-by field. For example, with group-by [a, b], ordering by b gives 1
                // and ordering by c gives -1, which is rejected. In row mode it indexes the
                // sort-key array.
                int position = grouped ? Array.IndexOf(output, slot) : sortFields.Count;
                if (position < 0) throw new Rejection(AnalyticalQueryIssue.InvalidQuery, item.Field);
                sortFields.Add(slot);
                order.Add(new(position, usedFields[slot].Type, item.Direction == "desc"));
            }
            // Output fields not named in order-by are appended ascending, so the group comparator
            // compares every output cell.
            if (grouped)
                for (int i = 0; i < output.Length; i++)
                    if (!sortFields.Contains(output[i]))
                        order.Add(new(i, usedFields[output[i]].Type, false));

            // Filter fields are registered after the output and measure fields, so fields used
            // only by the filter get the later slots.
            Func<Cell[], bool?>? predicate = BindPredicate(
                query, arguments, fieldsById, UseField);
            return new(grouped, output, [.. sortFields], [.. order], [.. aggregates],
                columns.ToArray(), predicate);

            // Each distinct name gets one slot, issued in order of first use, so repeated uses of
            // a field share one cell.
            int UseField(string name)
            {
                if (!fields.TryGetValue(name, out ClassField? field))
                    throw new Rejection(AnalyticalQueryIssue.FieldNotPublished, name);
                if (slots.TryGetValue(name, out int slot)) return slot;
                slot = usedFields.Count;
                slots.Add(name, slot);
                usedFields.Add(field);
                return slot;
            }
        }

        private Func<Cell[], bool?>? BindPredicate(AnalyticalQuery query,
            IReadOnlyList<NamedQueryArgument>? arguments, Dictionary<int, ClassField> fieldsById,
            Func<string, int> useField)
        {
            // Arguments are required even when the query has no filter, and at most 16 arguments
            // and 16 operands are accepted.
            if (arguments is null || arguments.Count > 16 || query.Operands?.Count > 16)
                throw new Rejection(AnalyticalQueryIssue.InvalidParameter);
            // Maps each operand's condition path to the name of the argument that supplies its
            // value; each comparison removes its entry when bound.
            Dictionary<string, string> bindings = new(StringComparer.Ordinal);
            if (query.Operands is not null)
                foreach (var (name, slot) in query.Operands)
                    if (!OpaqueQueryToken.IsValid(name, 64, true)
                        || !ValidName(slot) || !bindings.TryAdd(name, slot))
                        throw new Rejection(AnalyticalQueryIssue.InvalidParameter);
            Dictionary<string, NamedQueryArgument> supplied = new(StringComparer.Ordinal);
            foreach (NamedQueryArgument item in arguments)
                if (item is null || !ValidName(item.Name) || !supplied.TryAdd(item.Name, item))
                    throw new Rejection(AnalyticalQueryIssue.InvalidParameter);
            // The node budget is shared by the whole condition tree, and each visited node uses
            // one unit.
            int remaining = QueryCondition.MaxNodes;
            HashSet<string> used = new(StringComparer.Ordinal);
            // The root condition has the empty path and depth 1.
            Func<Cell[], bool?>? predicate = query.Where is { } condition
                ? Bind(condition, "", 1) : null;
            // Every operand must be consumed by a comparison, and every supplied argument must be
            // used. Because used holds argument names, two operands may share one argument.
            if (bindings.Count != 0 || used.Count != supplied.Count)
                throw new Rejection(AnalyticalQueryIssue.InvalidParameter);
            return predicate;

            Func<Cell[], bool?> Bind(QueryCondition node, string path, int depth)
            {
                CheckDeadline();
                // Depth counts from 1 at the root, so MaxDepth is the deepest level allowed.
                if (depth > budget.MaxDepth)
                    throw new Rejection(AnalyticalQueryIssue.DepthLimitExceeded, path);
                // Nodes past the budget, null nodes and nodes with a relative day are all
                // rejected.
                if (--remaining < 0 || node is null || node.RelativeDay is not null)
                    throw new Rejection(AnalyticalQueryIssue.InvalidQuery, path);
                if (node.IsGroup)
                {
                    // A group may not carry an attribute, value or literal. Its terms must fit the
                    // remaining budget, not needs exactly one term, and the other operators need
                    // at least two.
                    if (node.Attribute is not null || node.Value is not null
                        || node.Literal is not null || node.Terms is not { Count: var count }
                        || count > remaining || (node.Op == "not" ? count != 1 : count < 2))
                        throw new Rejection(AnalyticalQueryIssue.InvalidQuery, path);
                    Func<Cell[], bool?>[] children = [.. node.Terms.Select((term, i) =>
                        Bind(term, QueryCondition.TermPath(path, i), depth + 1))];
                    return BindGroup(node.Op, children);
                }
                if (node.Terms is not null)
                    throw new Rejection(AnalyticalQueryIssue.InvalidQuery, path);
                // Null tests take their attribute directly. Comparisons must name an operand slot
                // with an attribute and be typed comparisons.
                if ((node.IsNullTest ? !node.TryGetAttributeId(out int attributeId)
                    : !node.TryGetOperandSlotAttributeId(out attributeId)
                        || !node.IsTypedComparison))
                    throw new Rejection(AnalyticalQueryIssue.InvalidQuery, path);
                if (!fieldsById.TryGetValue(attributeId, out ClassField? field))
                    throw new Rejection(
                        AnalyticalQueryIssue.FieldNotPublished, node.Attribute);
                int slot = useField(field.Name);
                if (node.IsNullTest)
                    return cells => cells[slot].Value.IsNull == (node.Op == "isNull");
                // refEq applies only to references, eq never to references, and range operators
                // only to numeric, date, date-time and time fields.
                if (node.Op == "refEq" && field.Type != LegacyFieldType.Reference
                   || node.Op == "eq" && field.Type == LegacyFieldType.Reference
                   || node.IsRange && field.Type is not LegacyFieldType.Integer
                       and not LegacyFieldType.Decimal and not LegacyFieldType.Date
                       and not LegacyFieldType.DateTime and not LegacyFieldType.Time)
                    throw new Rejection(AnalyticalQueryIssue.InvalidQuery, path);
                // The argument is found through this node's path. It must match the field type
                // exactly, be non-null, be text of at most 512 characters without NUL, and read as
                // a valid value of the field.
                if (!bindings.Remove(path, out string? slotName) ||
                    !supplied.TryGetValue(slotName, out NamedQueryArgument? argument)
                    || argument.Type != field.Type || argument.Value.IsNull
                    || argument.Value.GetString() is { } text
                    && (text.Length > 512 || text.Contains('\0')) || !TryReadCell(field,
                        argument.Value, out Cell operand, validate: true))
                    throw new Rejection(AnalyticalQueryIssue.InvalidParameter, path);
                used.Add(slotName);
                // A null cell gives unknown, so a comparison never matches a null value.
                return cells => cells[slot].Value.IsNull is false
                    ? Matches(node.Op, Compare(cells[slot], operand, field.Type))
                    : default(bool?);
            }
        }

        /// <summary>
        /// Names not used by the plan are ignored. Each used field must appear once with a valid
        /// value, and a missing field makes the row invalid.
        /// </summary>
        private Cell[] ReadCells(IReadOnlyDictionary<string, LegacyValue> values)
        {
            Cell[] cells = new Cell[usedFields.Count];
            bool[] seen = new bool[cells.Length];
            int present = 0;
            foreach (var (name, value) in values)
            {
                CheckDeadline();
                if (!slots.TryGetValue(name, out int slot)) continue;
                if (seen[slot] || !TryReadCell(usedFields[slot], value, out cells[slot], validate: true))
                    throw new Rejection(AnalyticalQueryIssue.InvalidRow, name);
                seen[slot] = true;
                present++;
            }
            if (present != cells.Length)
                throw new Rejection(AnalyticalQueryIssue.InvalidRow);
            return cells;
        }

        /// <summary>
        /// Checks the deadline on every comparison, so a long sort still respects the time limit.
        /// </summary>
        private int CompareKeys(Cell[] left, Cell[] right, OrderKey[] order)
        {
            CheckDeadline();
            foreach (OrderKey key in order)
            {
                int comparison = Compare(left[key.Position], right[key.Position], key.Type);
                if (comparison != 0)
                    return key.Descending ? -Math.Sign(comparison) : comparison;
            }
            return 0;
        }

        internal void CheckDeadline()
        {
            // Cancellation is checked before time, so it wins when both apply.
            if (cancellation.IsCancellationRequested)
                throw new Rejection(AnalyticalQueryIssue.Cancelled);
            if (Stopwatch.GetElapsedTime(started) >= budget.MaxElapsed
                || clock is not null && clock.GetElapsedTime(clockStarted) >= budget.MaxElapsed)
                throw new Rejection(AnalyticalQueryIssue.TimeLimitExceeded);
        }

        private void CheckOutputLimit(int count)
        {
            // The count is taken before adding, so the limit is the largest number of output rows
            // allowed.
            if (count >= budget.MaxOutputRows)
                throw new Rejection(AnalyticalQueryIssue.OutputLimitExceeded);
        }
    }

    /// <summary>
    /// Order positions index the output key when grouped and the sort-field key otherwise.
    /// </summary>
    private sealed record Plan(
        bool IsGrouped, int[] Output, int[] SortFields, OrderKey[] Order, Measure[] Measures,
        NamedQueryResultColumn[] Columns, Func<Cell[], bool?>? Predicate);
    private readonly record struct Measure(int Slot, string Operation);
    private readonly record struct OrderKey(int Position, LegacyFieldType Type, bool Descending);

    /// <summary>
    /// The display key always comes from the group's row with the lowest id, so the output does not
    /// depend on the order rows are scanned.
    /// </summary>
    private sealed class Group(Cell[] displayKey, int measureCount, int firstId)
    {
        private int representativeId = firstId;

        public Cell[] DisplayKey { get; private set; } = displayKey;
        public long Count { get; private set; }
        public Accumulator[] Measures { get; } = new Accumulator[measureCount];

        public void Add(int id, Cell[] key, Cell[] cells, Measure[] measures)
        {
            // The count includes rows whose measure fields are null.
            Count++;
            if (id < representativeId) { representativeId = id; DisplayKey = key; }
            for (int i = 0; i < measures.Length; i++)
            {
                Measure measure = measures[i];
                Cell cell = cells[measure.Slot];
                // Field aggregates skip NULL values.
                if (cell.Value.IsNull is not true)
                    Measures[i].Add(cell.Number, measure.Operation);
            }
        }
    }

    /// <summary>
    /// The first non-null value seeds the accumulator. sum and avg add each later value, and the
    /// other operations keep the smaller value for min or the larger one for any other operation.
    /// </summary>
    private struct Accumulator
    {
        private long count;
        private int scale;
        private AnalyticalNumber value;

        public void Add(AnalyticalNumber input, string operation)
        {
            if (count++ == 0) value = input;
            else if (operation is "sum" or "avg") value = value.Add(input);
            else if (operation == "min" ? input.CompareTo(value) < 0 : input.CompareTo(value) > 0)
                value = input;
            // Tracks the largest input scale for formatting: adding 1.5 and 2.25 gives scale 2.
            scale = Math.Max(scale, input.Scale);
        }

        /// <summary>
        /// Returns null when no value was added; avg divides the running sum by the count.
        /// </summary>
        public readonly string? Result(string operation) => count == 0 ? null :
            operation == "avg" ? value.Average(count) : value.ToInvariantString(scale);
    }

    /// <summary>
    /// Thrown anywhere during evaluation and caught only in Evaluate, which returns its diagnostic.
    /// </summary>
    private sealed class Rejection(
        AnalyticalQueryIssue issue, string? subject = null) : Exception
    {
        public AnalyticalQueryDiagnostic Diagnostic { get; } = new(issue, subject);
    }

    /// <summary>
    /// Reads a value into a cell, with its exact number for integer and decimal fields. A value of
    /// another kind than the field's type is unreadable. With validate, the value must also have
    /// the form a record read gives the field (nullability, text length, decimal and temporal
    /// formats).
    /// </summary>
    private static bool TryReadCell(
        ClassField field, LegacyValue value, out Cell cell, bool validate)
    {
        // The cell starts with a default number, which null values and non-numeric types keep.
        cell = new(value, default);
        // With validate, the value must also match the field's stored form before its kind is
        // checked.
        if (validate && !ExchangeFieldProjection.MatchesField(field, value))
            return false;
        if (value.IsNull)
            return true;
        // Integers take their number with scale 0, decimals are parsed from text, and other types
        // only need a value of the matching kind.
        switch (field.Type)
        {
            case LegacyFieldType.Integer:
                if (value.GetInteger() is not { } integer) return false;
                cell = new(value, new AnalyticalNumber(integer, 0));
                return true;
            case LegacyFieldType.Decimal:
                if (value.GetString() is not { } text ||
                    !AnalyticalNumber.TryParse(text, out AnalyticalNumber number)) return false;
                cell = new(value, number);
                return true;
            case LegacyFieldType.Reference:
                return value.GetInteger() is not null;
            case LegacyFieldType.Boolean:
                return value.GetBoolean() is not null;
            default:
                return value.GetString() is not null;
        }
    }
}
