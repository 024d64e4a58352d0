/*
 * Checks a declared state-selection binding on a published form against the catalog, the installed
 * component registry and one record read, then yields either a typed state snapshot or an issue
 * code. Read runs its checks in a fixed order: declaration shape, publication pin, published
 * component, slot capability, bound field, allowed states, record read and storage scope. The
 * first failing check decides the issue. Review takes two snapshots of the same target, the
 * displayed one and the current one, and classifies a proposed value as accepted, invalid,
 * inconsistent or stale without changing any record.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record PublishedFormCatalogLoad(
    PublishedFormCatalog Catalog,
    IReadOnlyList<PublishedFormDiagnostic> Diagnostics,
    IReadOnlyList<PublishedModelCompatibilityIssue> ModelIssues);

/// <summary>Declaration of the states that may be selected through one published form binding.</summary>
public sealed record PublishedFormStateDeclaration(
    PublishedFormSessionRevision Form,
    FormBindingSlot Binding,
    string ComponentRevision,
    ImmutableArray<LegacyValue> AllowedStates);

/// <summary>Typed value read by a revision-aware reviewer, with its closed storage scope attached.</summary>
public sealed class PublishedFormState
{
    /// <summary>
    /// Internal, so code outside the assembly cannot build a state directly. From the read it keeps
    /// only the scope, record id and revision.
    /// </summary>
    internal PublishedFormState(
        PublishedFormStateDeclaration declaration,
        string componentKind,
        PublishedAttributeId attribute,
        ClassField field,
        RecordMutationRead read,
        LegacyValue value)
    {
        Declaration = declaration;
        ComponentKind = componentKind;
        Attribute = attribute;
        Field = field;
        Scope = read.Scope;
        RecordId = read.Record.Id;
        RecordRevision = read.Revision;
        Value = value;
    }

    public PublishedFormStateDeclaration Declaration { get; }
    public string ComponentKind { get; }
    public PublishedAttributeId Attribute { get; }
    public LegacyFieldType FieldType => Field.Type;
    public int RecordId { get; }
    public string RecordRevision { get; }
    public LegacyValue Value { get; }
    internal ClassField Field { get; }
    internal RecordMutationScope Scope { get; }
}

public sealed record PublishedFormStateRead(PublishedFormState? State, PublishedFormStateIssue? Issue);

/// <summary>Typed review of one proposed selection. No record or revision is advanced here.</summary>
public sealed record PublishedFormStateChange(
    PublishedFormState? Base,
    LegacyValue? Proposed,
    PublishedFormState? Current,
    PublishedFormStateIssue? Issue)
{
    /// <summary>
    /// With no issue this is the proposal. Otherwise it falls back to the current value, or null
    /// when Current is null, so a StaleRevision result yields the current value rather than the
    /// proposed one.
    /// </summary>
    public LegacyValue? LocalValue => Issue is null ? Proposed : Current?.Value;
}

public static class PublishedFormStateReview
{
    public static PublishedFormStateRead Read(
        PublishedFormCatalog? catalog,
        PublishedFormStateDeclaration? declaration,
        RecordMutationRead? read)
    {
        // These shape checks run before the catalog is consulted, so a malformed declaration
        // reports InvalidDeclaration even when the catalog is null.
        if (declaration is null || declaration.Form is null ||
            declaration.Binding is null ||
            !OpaqueQueryToken.IsValid(declaration.ComponentRevision) ||
            !InstalledFormComponentRegistry.ValidToken(declaration.Binding.ComponentId) ||
            !InstalledFormComponentRegistry.ValidToken(declaration.Binding.Slot))
            return new PublishedFormStateRead(null, PublishedFormStateIssue.InvalidDeclaration);
        // A non-null result from CheckOpeningPin is treated as a mismatch between the declared
        // form and what the catalog publishes.
        if (catalog is null || catalog.CheckOpeningPin(declaration.Form) is not null)
            return new PublishedFormStateRead(null, PublishedFormStateIssue.PublicationMismatch);

        var schema = catalog.ReadForm(declaration.Form.FormId, declaration.Form.FormRevision);
        // The null-conditional operators skip null entries in the component list. If several
        // components share the id, the first one wins.
        var component = schema?.Components?.FirstOrDefault(item => item?.Id == declaration.Binding.ComponentId);
        if (schema is null || component is null)
            return new PublishedFormStateRead(null, PublishedFormStateIssue.ComponentNotPublished);
        var registry = catalog.ComponentRegistry;
        var definition = registry?.Find(component.Kind);
        // The slot must exist in the installed definition for this component kind and must allow
        // state selection. A slot that is only bindable is not enough.
        if (definition is null ||
            !definition.Bindings.TryGetValue(declaration.Binding.Slot, out var slot) ||
            !slot.SupportsStateSelection)
            return new PublishedFormStateRead(null, PublishedFormStateIssue.CapabilityUnavailable);

        var binding = component.Bindings?.FirstOrDefault(item => item?.Slot == declaration.Binding.Slot);
        // IsContainer must agree with the installed definition, and the slot must
        // accept the bound field type.
        if (binding is null ||
            !binding.AttributeId.HasValue ||
            component.IsContainer != definition.IsContainer ||
            !slot.Accepts(binding.FieldType))
            return new PublishedFormStateRead(null, PublishedFormStateIssue.InvalidStateBinding);

        var attribute = new PublishedAttributeId(binding.ClassId, binding.AttributeId.Value);
        var field = catalog.FindField(attribute);
        // The flags are compared with true, so a null ReadOnlyInSchema or IsCalculatedAttribute
        // counts as writable.
        if (field == null ||
            field.ReadOnlyInSchema == true ||
            field.IsCalculatedAttribute == true)
            return new PublishedFormStateRead(null, PublishedFormStateIssue.InvalidStateBinding);
        var states = declaration.AllowedStates;
        // IsDefaultOrEmpty also catches a default ImmutableArray before Any runs on it. Duplicates
        // are found by count: [A, B, A] has length 3 but 2 distinct values, so it is rejected.
        if (states.IsDefaultOrEmpty ||
            states.Any(value => !ExchangeFieldProjection.MatchesField(field, value)) ||
            states.Distinct().Count() != states.Length)
            return new PublishedFormStateRead(null, PublishedFormStateIssue.InvalidAllowedStates);

        // A record id of 0 is rejected, as is a missing scope or an invalid revision token.
        if (read?.Scope is not { } scope || read.Record is not { Id: not 0 } ||
            !OpaqueQueryToken.IsValid(read.Revision))
            return new PublishedFormStateRead(null, PublishedFormStateIssue.InvalidRecord);
        // The null-forgiving operator holds because definition came from registry?.Find and was
        // non-null, so registry cannot be null here.
        var adapter = registry!.Adapter;
        // The read's scope must belong to the declared model context and revision, to the bound
        // class, and to the adapter's current adapter, contract and database versions.
        if (scope.Publication != new ExchangePublicationPin(declaration.Form.ModelContext,
                declaration.Form.ModelRevision) ||
            scope.ClassId != attribute.ClassId ||
            scope.AdapterVersion != adapter.AdapterVersion ||
            scope.AdapterContractVersion != adapter.ContractVersion ||
            scope.DbVersion != adapter.DbVersion)
            return new PublishedFormStateRead(null, PublishedFormStateIssue.PublicationMismatch);
        var values = ExchangeFieldProjection.ReadRecordValues(read.Record, "/record/values");
        // The observed value must be present under the field name and fit the field type, or the
        // state is not built.
        if (values.Values is null || !values.Values.TryGetValue(field.Name, out var value) ||
            !ExchangeFieldProjection.MatchesField(field, value))
            return new PublishedFormStateRead(null, PublishedFormStateIssue.InvalidObservedState);

        return new PublishedFormStateRead(
            new PublishedFormState(declaration, component.Kind!, attribute, field, read, value), null);
    }

    public static PublishedFormStateChange Review(
        PublishedFormState displayed,
        LegacyValue proposed,
        PublishedFormState current)
    {
        if (displayed is null || current is null)
            return new PublishedFormStateChange(null, null, null, PublishedFormStateIssue.InvalidRecord);
        // Snapshots from different storage scopes are never compared further.
        if (displayed.Scope != current.Scope)
            return new PublishedFormStateChange(null, null, null, PublishedFormStateIssue.PublicationMismatch);

        var declaredBase = displayed.Declaration;
        var declaredCurrent = current.Declaration;
        // These fields define the target. If any of them differs, the two snapshots describe
        // different things and revisions are not examined.
        if (declaredBase.Form.FormId != declaredCurrent.Form.FormId ||
            declaredBase.Binding.ComponentId != declaredCurrent.Binding.ComponentId ||
            displayed.ComponentKind != current.ComponentKind ||
            displayed.RecordId != current.RecordId)
            return new PublishedFormStateChange(null, null, null,
                PublishedFormStateIssue.TargetMismatch);
        var sameComponentRevision = declaredBase.ComponentRevision == declaredCurrent.ComponentRevision;
        var sameRecordRevision = displayed.RecordRevision == current.RecordRevision;
        // Equal revisions with differing content are contradictory. Example: the same component
        // revision but a different allowed-state list, or the same record revision and attribute
        // but values 1 and 2.
        if ((sameComponentRevision &&
             (declaredBase.Binding != declaredCurrent.Binding ||
              displayed.Attribute != current.Attribute ||
              displayed.Field != current.Field ||
              !declaredBase.AllowedStates.SequenceEqual(declaredCurrent.AllowedStates))) ||
            (sameRecordRevision && displayed.Attribute == current.Attribute &&
             !displayed.Value.Equals(current.Value)))
            return new PublishedFormStateChange(null, null, null,
                PublishedFormStateIssue.InconsistentRevision);
        // The proposal is checked against the displayed declaration's states, not the current one.
        // The result keeps both snapshots but drops the proposal.
        if (!declaredBase.AllowedStates.Contains(proposed))
            return new PublishedFormStateChange(displayed, null, current,
                PublishedFormStateIssue.InvalidProposedState);
        // A change in component, record or form revision makes the proposal stale, but it is still
        // returned for the caller to inspect.
        if (!sameComponentRevision || !sameRecordRevision ||
            declaredBase.Form.FormRevision != declaredCurrent.Form.FormRevision)
            return new PublishedFormStateChange(displayed, proposed, current,
                PublishedFormStateIssue.StaleRevision);
        return new PublishedFormStateChange(displayed, proposed, current, null);
    }
}
