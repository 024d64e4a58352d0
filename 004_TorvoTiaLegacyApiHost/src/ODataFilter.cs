/*
 * Parses a restricted OData $filter string into a small tree of filter records, then binds that
 * tree against an ODataModel to produce QueryCondition objects keyed by attribute id. TryParse
 * runs a recursive-descent Parser in which "or" groups hold "and" groups, which hold primaries:
 * parenthesized subexpressions, startswith/contains calls, or name-operator-literal comparisons.
 * Binding is a separate step, so a filter that parses can still bind to null when a property is
 * absent or its type does not fit the literal. IsSupported checks a bound condition against an
 * adapter descriptor and protocol number, and Probe builds a sample condition for one operator.
 */
using System.Globalization;
using System.Text;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal abstract record ODataFilter
{
    internal const string Option = "$filter";
    internal const int MaxLength = 256;
    private const int MaxPredicates = 4;
    private const int MaxParentheses = 4;
    internal abstract QueryCondition? Bind(ODataModel model);

    internal static bool TryParse(string value, out ODataFilter? filter)
    {
        filter = null;
        // Empty input and input longer than 256 characters are rejected before any parsing.
        if (value.Length is < 1 or > MaxLength)
            return false;
        Parser parser = new(value);
        filter = parser.ReadExpression();
        // Requiring AtEnd rejects trailing text: for "a eq 1 x" the parser stops at "x", so the
        // call returns false even though filter holds the partial tree.
        return filter is not null && parser.AtEnd;
    }

    /// <summary>
    /// A group needs the tree protocol version, a non-null tree status and every term supported
    /// recursively. A leaf needs the version for its kind, tested in order: text operators first,
    /// then null tests, then ranges, then equality. It also needs the condition's own descriptor
    /// check.
    /// </summary>
    internal static bool IsSupported(QueryCondition filter, AdapterDescriptor descriptor, int protocol) =>
        filter.IsGroup
            ? protocol >= Native.NativePipeProtocol.QueryConditionTreeVersion && descriptor.QueryConditionTreeStatus is not null &&
              filter.Terms.All(term => IsSupported(term, descriptor, protocol))
            : protocol >= (filter.Op switch
              {
                  "startsWith" => Native.NativePipeProtocol.QueryStartsWithVersion,
                  "contains" => Native.NativePipeProtocol.QueryContainsVersion,
                  _ when filter.IsNullTest => Native.NativePipeProtocol.QueryNullFilterVersion,
                  _ when filter.IsRange => Native.NativePipeProtocol.QueryRangeVersion,
                  _ => Native.NativePipeProtocol.QueryEqualityVersion
              }) && filter.IsSupported(descriptor);

    /// <summary>
    /// Picks the first property that can carry op: text for startsWith/contains, nullable for
    /// isNull, integer or decimal for gte, otherwise integer, decimal or boolean. The literal is
    /// "a", "null", "false" or "0" accordingly. Returns null when no property qualifies or binding
    /// fails.
    /// </summary>
    internal static QueryCondition? Probe(ODataModel model, string op)
    {
        ODataModel.Property? property = model.Properties.FirstOrDefault(property => op is "startsWith" or "contains"
            ? property.Field.Type == LegacyFieldType.Text
            : op == "isNull"
                ? property.Field.Nullable
                : op == "gte"
                    ? property.Field.Type is LegacyFieldType.Integer or LegacyFieldType.Decimal
                    : property.Field.Type is LegacyFieldType.Integer or LegacyFieldType.Decimal or LegacyFieldType.Boolean);
        if (property is null)
            return null;
        if (op is "startsWith" or "contains")
            return new TextPredicate(property.Name, op, "a").Bind(model);
        string literal = op == "isNull"
            ? "null"
            : property.Field.Type == LegacyFieldType.Boolean
                ? "false"
                : "0";
        return new Comparison(property.Name, op, literal).Bind(model);
    }

    /// <summary>
    /// Maps OData operators to action names: eq/ne with a null literal become isNull/isNotNull,
    /// le/ge become lte/gte, and lt/gt are kept. Literals must be null, true, false or an invariant
    /// decimal with at most one leading plus. Booleans pair only with eq, and null only with eq or
    /// ne.
    /// </summary>
    private static Comparison? ReadComparison(string name, string op, string literal)
    {
        if (!ODataModel.IsAttributePropertyName(name) || literal.Length == 0)
            return null;
        string? action = op switch
        {
            "eq" => literal == "null" ? "isNull" : "eq",
            "ne" => literal == "null" ? "isNotNull" : "ne",
            "lt" or "gt" => op,
            "le" => "lte",
            "ge" => "gte",
            _ => null
        };
        if (action is null)
            return null;
        // Indexing literal[0] relies on the empty-literal check above.
        ReadOnlySpan<char> decimalDigits = literal[0] == '+' ? literal.AsSpan(1) : literal.AsSpan();
        if (literal is not ("null" or "true" or "false") &&
            (!NativeReadPayload.IsInvariantDecimal(decimalDigits) || literal.StartsWith("+-", StringComparison.Ordinal)))
            return null;
        if (literal is "true" or "false" && action is not "eq")
            return null;
        if (literal == "null" && action is not ("isNull" or "isNotNull"))
            return null;
        return new Comparison(name, action, literal);
    }

    private sealed record TextPredicate(string Property, string Operator, string Literal) : ODataFilter
    {
        internal override QueryCondition? Bind(ODataModel model)
        {
            ODataModel.Property? property = model.Properties.FirstOrDefault(property => property.Name == Property);
            if (property is null || property.Field.Type != LegacyFieldType.Text)
                return null;
            QueryCondition candidate = new(Operator, property.Field.AttributeId!.Value.ToString(CultureInfo.InvariantCulture), Literal);
            // The candidate is returned only when TryGetTextAttributeId accepts it; otherwise
            // binding fails.
            return candidate.TryGetTextAttributeId(out _) ? candidate : null;
        }
    };

    private sealed record Comparison(string Property, string Operator, string Literal) : ODataFilter
    {
        internal override QueryCondition? Bind(ODataModel model)
        {
            ODataModel.Property? property = model.Properties.FirstOrDefault(property => property.Name == Property);
            if (property is null)
                return null;
            string attributeId = property.Field.AttributeId!.Value.ToString(CultureInfo.InvariantCulture);
            // A null literal binds only to a nullable field, producing a condition whose value is
            // null.
            if (Literal == "null")
                return property.Field.Nullable ? new QueryCondition(Operator, attributeId, null) : null;
            // A leading plus is dropped, so "+42" binds as "42".
            string value = Literal.TrimStart('+');
            return property.Field.Type switch
            {
                LegacyFieldType.Integer when value.Length - (value[0] == '-' ? 1 : 0) <= 19 &&
                    long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer) =>
                        QueryCondition.Compare(Operator, attributeId, integer),
                LegacyFieldType.Decimal when NativeReadPayload.IsInvariantDecimal(value.AsSpan()) => new QueryCondition(Operator, attributeId, value),
                LegacyFieldType.Boolean when Literal is "true" or "false" =>
                    QueryCondition.Equal(attributeId, Literal == "true"),
                _ => null
            };
        }
    };

    /// <summary>
    /// Binding is all-or-nothing: one unbound term makes the whole group null.
    /// </summary>
    private sealed record Group(string Operator, IReadOnlyList<ODataFilter> Terms) : ODataFilter
    {
        internal override QueryCondition? Bind(ODataModel model)
        {
            QueryCondition[] bound = new QueryCondition[Terms.Count];
            for (int i = 0; i < bound.Length; i++)
            {
                QueryCondition? condition = Terms[i].Bind(model);
                if (condition is null)
                    return null;
                bound[i] = condition;
            }
            return new QueryCondition(Operator, null, null) { Terms = bound };
        }
    };

    /// <summary>
    /// One instance parses one string, with the cursor and predicate count shared across all
    /// recursive calls.
    /// </summary>
    private sealed class Parser(string input)
    {
        private int position;
        /// <summary>
        /// Counts leaf predicates over the whole input, including those inside parentheses.
        /// </summary>
        private int predicates;

        internal bool AtEnd => position == input.Length;

        internal ODataFilter? ReadExpression()
        {
            SkipSpaces();
            ODataFilter? filter = ReadGroup("or", 0);
            SkipSpaces();
            return filter;
        }

        private ODataFilter? ReadGroup(string op, int depth)
        {
            // A lone term is returned unwrapped, so "a eq 1" yields a Comparison, not a one-term
            // Group.
            ODataFilter? first = ReadTerm();
            if (first is null || !ReadJoin(op))
                return first;
            List<ODataFilter> terms = [first];
            do
            {
                ODataFilter? term = ReadTerm();
                // A join word with no valid term after it fails the whole group.
                if (term is null)
                    return null;
                terms.Add(term);
            } while (ReadJoin(op));
            return new Group(op, terms);

            // This sets precedence: "a eq 1 or b eq 2 and c eq 3" becomes or[a, and[b, c]].
            ODataFilter? ReadTerm() => op == "or" ? ReadGroup("and", depth) : ReadPrimary(depth);
        }

        private ODataFilter? ReadPrimary(int depth)
        {
            if (Consume('('))
            {
                // depth counts enclosing parentheses, so four nested levels are accepted and a
                // fifth "(" fails.
                if (depth == MaxParentheses)
                    return null;
                SkipSpaces();
                ODataFilter? filter = ReadGroup("or", depth + 1);
                SkipSpaces();
                return Consume(')') ? filter : null;
            }
            // The count rises before the predicate is read, so a fifth predicate fails even if
            // malformed.
            if (++predicates > MaxPredicates)
                return null;
            string name = ReadWord();
            // Function names must be lowercase and followed directly by "(". A space before the
            // parenthesis makes ReadTextPredicate fail.
            if (name is "startswith" or "contains")
                return ReadTextPredicate(name == "startswith" ? "startsWith" : name);
            // At least one space is required between name, operator and literal.
            if (!SkipSpaces())
                return null;
            string op = ReadWord();
            if (!SkipSpaces())
                return null;
            // The literal ends at the next space, parenthesis or comma, so quoted strings never
            // reach a comparison.
            return ReadComparison(name, op, ReadWord());
        }

        private TextPredicate? ReadTextPredicate(string op)
        {
            if (!Consume('('))
                return null;
            SkipSpaces();
            string property = ReadWord();
            SkipSpaces();
            if (!ODataModel.IsAttributePropertyName(property) || !Consume(','))
                return null;
            SkipSpaces();
            string? literal = ReadStringLiteral();
            SkipSpaces();
            return literal is null || !Consume(')') ? null : new TextPredicate(property, op, literal);
        }

        /// <summary>
        /// A doubled quote stands for one quote, so 'O''Brien' reads as O'Brien. An empty literal,
        /// a NUL character or a missing closing quote returns null.
        /// </summary>
        private string? ReadStringLiteral()
        {
            if (!Consume('\''))
                return null;
            StringBuilder value = new();
            while (!AtEnd)
            {
                char character = input[position++];
                if (character == '\0')
                    return null;
                if (character == '\'' && !Consume('\''))
                    return value.Length == 0 ? null : value.ToString();
                value.Append(character);
            }
            return null;
        }

        /// <summary>
        /// The position is restored on a mismatch so the caller still sees the spaces. A join needs
        /// spaces on both sides of the word.
        /// </summary>
        private bool ReadJoin(string op)
        {
            int checkpoint = position;
            if (SkipSpaces() && ReadWord() == op && SkipSpaces())
                return true;
            position = checkpoint;
            return false;
        }

        /// <summary>
        /// Returns an empty string when the cursor is already at a delimiter or at the end.
        /// </summary>
        private string ReadWord()
        {
            int start = position;
            while (!AtEnd && input[position] is not (' ' or '(' or ')' or ','))
                position++;
            return input[start..position];
        }

        /// <summary>
        /// Only the ASCII space counts. The result tells callers whether at least one space was
        /// consumed.
        /// </summary>
        private bool SkipSpaces()
        {
            int start = position;
            while (Consume(' '))
            {
            }
            return position != start;
        }

        private bool Consume(char character)
        {
            if (AtEnd || input[position] != character)
                return false;
            position++;
            return true;
        }
    }
}
