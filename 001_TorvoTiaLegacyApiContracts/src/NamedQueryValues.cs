namespace TorvoTia.LegacyApi.Contracts;

public sealed partial class NamedQueryCatalog
{
    /// <summary>
    /// True when the argument's value has the form a record read gives its declared type.
    /// </summary>
    private static bool HasTypedValue(NamedQueryArgument argument) =>
        ExchangeFieldProjection.MatchesField(
            new ClassField(argument.Name, argument.Type, false), argument.Value);
}

internal sealed partial class NamedQueryResultState
{
    /// <summary>
    /// True when a returned value fits the column's type and nullability.
    /// </summary>
    private static bool MatchesColumn(NamedQueryResultColumn column, LegacyValue value) =>
        ExchangeFieldProjection.MatchesField(
            new ClassField(column.Field, column.Type, column.Nullable), value);
}
