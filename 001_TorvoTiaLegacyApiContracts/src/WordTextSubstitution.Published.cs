using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// Fills a prepared template from one published record: each mapping reads the value of its
    /// published attribute and hands it to its text binding under the binding's value key.
    /// </summary>
    public static WordTemplateRunResult RunPublishedRecord(
        DocumentTemplateRunPlan plan,
        ReadOnlyMemory<byte> template,
        ImmutableArray<WordPublishedAttributeBinding> mappings,
        WordPublishedRecord record,
        ReadOnlyMemory<byte>? pictureImage)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var invalid = ReadPublishedRecord(plan, mappings, record, out var bindings, out var values);
        // The digest is still checked first, so a failed run carries the same template evidence.
        return invalid is not null
            ? RunVerified(plan, template, (_, _) => new WordTextSubstitutionResult(null, invalid))
            : Run(plan, template, bindings, values, null, null, pictureImage);
    }

    /// <summary>
    /// Repeats the prototype row once per row of the prepared detail dataset named by the repeat's
    /// binding, and optionally a nested row per supplied child item.
    /// </summary>
    public static WordTemplateRunResult RunPublishedDetail(
        DocumentTemplateRunPlan plan,
        ReadOnlyMemory<byte> template,
        WordPublishedDetailRepeat repeat)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var invalid = ReadPublishedDetail(plan, repeat, out var rows);
        return invalid is not null
            ? RunVerified(plan, template, (_, _) => new WordTextSubstitutionResult(null, invalid))
            : Run(plan, template, ImmutableArray<WordTextBinding>.Empty, null, rows, null, null);
    }

    static WordTextDiagnostic? ReadPublishedRecord(
        DocumentTemplateRunPlan plan,
        ImmutableArray<WordPublishedAttributeBinding> mappings,
        WordPublishedRecord record,
        out ImmutableArray<WordTextBinding> bindings,
        out Dictionary<string, LegacyValue> values)
    {
        bindings = default;
        values = new Dictionary<string, LegacyValue>(StringComparer.Ordinal);
        // The record must be the current row of the prepared selection, read from the same source.
        if (plan.PreparedSelection is not { } selected || record?.Record?.Values is null ||
            record.Source != plan.Source || record.ClassId != plan.Template.ClassId ||
            record.Record.Id != plan.Context.CurrentRowId)
            return new(WordTextIssue.PreparedSelectionMismatch);
        if (ReadPublishedBindings(mappings, plan.Template.ClassId, selected.Fields, out bindings, out var fields)
            is { } invalid)
            return invalid;
        for (var index = 0; index < fields.Length; index++)
        {
            var key = bindings[index].ValueKey;
            // A value the record holds must have its field's published form; an absent one is
            // empty and left to the binding's empty policy.
            if (record.Record.Values.TryGetValue(fields[index].Name, out var value) &&
                !ExchangeFieldProjection.MatchesField(fields[index], value))
                return new(WordTextIssue.InvalidValue, index) { Field = key };
            values[key] = value;
        }
        return null;
    }

    static WordTextDiagnostic? ReadPublishedDetail(
        DocumentTemplateRunPlan plan,
        WordPublishedDetailRepeat repeat,
        out WordTableRowRepeat rows)
    {
        rows = null!;
        if (plan.Details is null || plan.PreparedSelection?.Details is not { } prepared ||
            !ReferenceEquals(prepared, plan.Details))
            return new(WordTextIssue.PreparedSelectionMismatch);
        if (repeat?.Binding is null ||
            prepared.Datasets.FirstOrDefault(item => item.Binding == repeat.Binding) is not { } dataset)
            return new(WordTextIssue.InvalidRepeatProfile);
        if (ReadPublishedBindings(repeat.Mappings, dataset.DetailClassId, dataset.PublishedFields,
            out var bindings, out var fields) is { } invalid)
            return invalid;

        // Detail values were checked against the publication when the plan was prepared.
        var items = ImmutableArray.CreateBuilder<IReadOnlyDictionary<string, LegacyValue>>(dataset.Rows.Length);
        foreach (var row in dataset.Rows)
        {
            var item = new Dictionary<string, LegacyValue>(StringComparer.Ordinal);
            for (var index = 0; index < fields.Length; index++)
            {
                row.Values.TryGetValue(fields[index].Name, out var value);
                item[bindings[index].ValueKey] = value;
            }
            items.Add(item);
        }

        WordTableRowDetailRepeat? detail = null;
        if (repeat.Detail is { } nested)
        {
            // Nested groups belong to rows of this same dataset, at most one group per row. A row
            // without a group keeps a default list, which the expansion reports for that row.
            if (!ReferenceEquals(nested.ParentDataset, dataset))
                return new(WordTextIssue.PreparedSelectionMismatch);
            if (nested.Groups.IsDefault)
                return new(WordTextIssue.InvalidRepeatProfile);
            var groups = new Dictionary<int, ImmutableArray<IReadOnlyDictionary<string, LegacyValue>>>();
            foreach (var group in nested.Groups)
                if (group is null || !dataset.Rows.Any(row => row.Id == group.ParentRecordId) ||
                    !groups.TryAdd(group.ParentRecordId, group.Items))
                    return new(WordTextIssue.InvalidRepeatProfile);
            detail = new WordTableRowDetailRepeat(
                nested.PrototypeTag,
                nested.Bindings,
                [.. dataset.Rows.Select(row => groups.GetValueOrDefault(row.Id))],
                nested.EmptyPolicy);
        }

        rows = new WordTableRowRepeat(repeat.PrototypeTag, bindings, items.MoveToImmutable(), repeat.EmptyPolicy)
        {
            Detail = detail
        };
        return null;
    }

    /// <summary>
    /// Every mapping names an attribute of the given class that the publication holds. Two
    /// mappings may share a value key only when they read the same attribute.
    /// </summary>
    static WordTextDiagnostic? ReadPublishedBindings(
        ImmutableArray<WordPublishedAttributeBinding> mappings,
        int classId,
        IReadOnlyList<ClassField> published,
        out ImmutableArray<WordTextBinding> bindings,
        out ImmutableArray<ClassField> fields)
    {
        bindings = default;
        fields = default;
        if (mappings.IsDefault)
            return new(WordTextIssue.InvalidBinding);
        var bindingBuilder = ImmutableArray.CreateBuilder<WordTextBinding>(mappings.Length);
        var fieldBuilder = ImmutableArray.CreateBuilder<ClassField>(mappings.Length);
        var attributes = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < mappings.Length; index++)
        {
            var mapping = mappings[index];
            if (mapping?.Binding is not { ValueKey: { } key } binding ||
                mapping.Attribute.ClassId != classId ||
                published?.FirstOrDefault(field => field?.AttributeId == mapping.Attribute.AttributeId) is not { } field ||
                attributes.TryGetValue(key, out var attribute) && attribute != mapping.Attribute.AttributeId)
                return new(WordTextIssue.InvalidBinding, index) { Field = mapping?.Binding?.ValueKey };
            attributes[key] = mapping.Attribute.AttributeId;
            bindingBuilder.Add(binding);
            fieldBuilder.Add(field);
        }
        bindings = bindingBuilder.MoveToImmutable();
        fields = fieldBuilder.MoveToImmutable();
        return null;
    }
}
