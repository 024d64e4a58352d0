/*
 * Holds an immutable, in-progress report definition and applies edits to it as all-or-nothing
 * operations. Each public edit first compares the caller's expected draft revision with this
 * instance's DraftRevision. A successful change returns a new draft, and so a new revision. A
 * no-op returns this same instance, and a failure returns a diagnostic with a path such as
 * "/draftRevision" while the draft stays unchanged. Content edits revalidate the whole definition
 * through the originating catalog, layout edits validate only the changed band or element and then
 * go through ApplyLayout, and filter and grouping edits patch the resolved report directly through
 * WithReport.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class ReportDefinitionDraft
{
    /// <summary>
    /// Catalog that created this draft; every new draft keeps the same reference so OriginatesFrom
    /// still matches, and it runs full content and layout validation.
    /// </summary>
    private readonly ReportDefinitionCatalog origin;
    /// <summary>
    /// Supplies the model context and model revision exposed below, and is passed to dataset filter
    /// validation.
    /// </summary>
    private readonly SavedFilterPublication publication;
    /// <summary>
    /// Model index used to resolve filter and grouping attributes; it is carried unchanged into
    /// every derived draft.
    /// </summary>
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;
    /// <summary>
    /// Validator for single bands and elements; layout edits reuse it, while content edits take the
    /// nextLayout returned by ValidateDraftContent.
    /// </summary>
    private readonly ReportDefinitionCatalog.LayoutValidator layout;

    /// <summary>
    /// A fresh 32-hex-digit GUID for each instance. Every successful edit builds a new instance, so
    /// a caller holding an older revision gets DraftRevisionMismatch instead of overwriting a newer
    /// draft.
    /// </summary>
    public string DraftRevision { get; } = Guid.NewGuid().ToString("N");

    internal ReportDefinitionDraft(
        ReportDefinitionCatalog origin,
        ResolvedReportLayout resolvedLayout,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        ReportDefinitionCatalog.LayoutValidator layout)
    {
        this.origin = origin;
        ResolvedLayout = resolvedLayout;
        this.publication = publication;
        this.model = model;
        this.layout = layout;
    }

    public ResolvedReportRevision Report => ResolvedLayout.Report;
    public ResolvedReportLayout ResolvedLayout { get; }
    public string ModelContext => publication.ModelContext;
    public string ModelRevision => publication.Model.ModelRevision;

    /// <summary>
    /// Compares by reference identity, not by content, so only the exact catalog instance that
    /// built the draft matches.
    /// </summary>
    internal bool OriginatesFrom(ReportDefinitionCatalog catalogOrigin) => ReferenceEquals(origin, catalogOrigin);

    /// <summary>
    /// Replaces the parameter list and, in the same step, lets the caller rebind element slots that
    /// used a parameter whose type changed or that was added or removed. The edit fails unless
    /// every such binding is rebound and every rebinding touches such a parameter.
    /// </summary>
    public ReportDraftEditResult ReplaceParameters(string expectedBaseReportRevision,string expectedDraftRevision,ImmutableArray<ReportParameter>parameters,ImmutableArray<ReportParameterRebinding>rebindings=default)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))return new ReportDraftEditResult(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var report=Report.Definition;
        // The base report revision is checked separately from the draft revision, so an edit made
        // against an older saved report is refused even when the draft revision matches.
        if(!string.Equals(expectedBaseReportRevision,report.Revision,StringComparison.Ordinal))return new ReportDraftEditResult(null,new(ReportDefinitionIssue.BaseReportRevisionMismatch,"/baseReportRevision",report.Id));
        var diagnostic=ReportDefinitionCatalog.IndexParameters(parameters,"/parameters",out var replacements);if(diagnostic!=null)return new ReportDraftEditResult(null,diagnostic);
        // An identical parameter list with no rebindings is a no-op and keeps the current
        // revision.
        if(report.Parameters.AsSpan().SequenceEqual(parameters.AsSpan())&&rebindings.IsDefaultOrEmpty)return new ReportDraftEditResult(this,null);
        var previous=report.Parameters.ToDictionary(parameter=>parameter.Id,StringComparer.Ordinal);

        // A parameter id counts as affected when its type before and after differ, with a missing
        // parameter giving null. If "from" is a date in both lists, it is unaffected. If "from"
        // was a date and is now a string, or is dropped, or is new, it is affected. A null id is
        // never affected.
        bool IsAffected(string?id)=>id!=null&&previous.GetValueOrDefault(id)?.Type!=replacements.GetValueOrDefault(id)?.Type;
        // Builds the diagnostic for a rebinding whose old and new parameters are both unaffected.
        // The path points at "/rebindings/N/binding" and the slot is reported.
        ReportDraftEditResult Unrelated(int index)=>new(null,new(ReportDefinitionIssue.UnrelatedParameterRebinding,ReportDefinitionCatalog.ItemPath("/rebindings",index)+"/binding",rebindings[index].Binding.Slot));

        var rebindingCount=rebindings.IsDefault?0:rebindings.Length;
        // Maps element id, then slot, to the index of the rebinding. Entries are removed as
        // elements and slots are matched, so whatever is left over refers to elements that are not
        // in the report.
        Dictionary<string,Dictionary<string,int>>pending=new(StringComparer.Ordinal);
        for(var index=0;index<rebindingCount;index++)
        {
            var rebinding=rebindings[index];
            var path=ReportDefinitionCatalog.ItemPath("/rebindings",index);
            if(rebinding==null||string.IsNullOrWhiteSpace(rebinding.ElementId))return new(null,new(ReportDefinitionIssue.UnknownElement,path+"/elementId",rebinding?.ElementId));
            var binding=rebinding.Binding;
            if(binding==null||string.IsNullOrWhiteSpace(binding.Slot))return new(null,new(ReportDefinitionIssue.InvalidBinding,path+"/binding",rebinding.ElementId));
            if(!pending.TryGetValue(rebinding.ElementId,out var slots))pending.Add(rebinding.ElementId,slots=new(StringComparer.Ordinal));
            // A second rebinding for the same element and slot is rejected rather than letting the
            // later one win.
            if(!slots.TryAdd(binding.Slot,index))return new(null,new(ReportDefinitionIssue.DuplicateBindingSlot,path+"/binding/slot",binding.Slot));
        }

        var bands=report.Bands.ToBuilder();
        for(var bandIndex=0;bandIndex<bands.Count;bandIndex++)
        {
            var band=bands[bandIndex];ImmutableArray<ReportElement>.Builder? repairedElements=null;
            for(var elementIndex=0;elementIndex<band.Elements.Length;elementIndex++)
            {
                // Removing the element's entry marks its rebindings as consumed. A bindings
                // builder is only made for elements that actually have rebindings.
                var element=band.Elements[elementIndex];pending.Remove(element.Id,out var slots);
                ImmutableArray<ReportElementBinding>.Builder? repairedBindings=slots==null?null:element.Bindings.ToBuilder();
                for(var bindingIndex=0;bindingIndex<element.Bindings.Length;bindingIndex++)
                {
                    var binding=element.Bindings[bindingIndex];
                    var oldParameterAffected=IsAffected(binding.ParameterId);
                    // An existing slot with a pending rebinding is replaced in place. Consuming
                    // the slot leaves only new slots for the append step below.
                    if(slots!=null&&slots.Remove(binding.Slot,out var rebindingIndex))
                    {
                        var replacement=rebindings[rebindingIndex].Binding;
                        // Swapping a binding is allowed only if it touches an affected parameter
                        // on either side. For example, rebinding a slot from the changed "from" to
                        // an unchanged "to" passes.
                        if(!oldParameterAffected&&!IsAffected(replacement.ParameterId))return Unrelated(rebindingIndex);
                        repairedBindings![bindingIndex]=replacement;
                    }else if(oldParameterAffected)
                    {
                        var parameterPath=ReportDefinitionCatalog.ItemPath(ReportDefinitionCatalog.ItemPath(ReportDefinitionCatalog.ItemPath("/bands",bandIndex)+"/elements",elementIndex)+"/bindings",bindingIndex)+"/parameterId";
                        return new(null,new(ReportDefinitionIssue.ParameterRebindingRequired,parameterPath,binding.ParameterId));
                    }
                }
                if(slots!=null)
                {
                    // Slots the element did not have yet are appended in the order the caller
                    // listed the rebindings, not in dictionary order. Each must bind an affected
                    // parameter.
                    foreach(var rebindingIndex in slots.Values.Order())
                    {
                        var replacement=rebindings[rebindingIndex].Binding;
                        if(!IsAffected(replacement.ParameterId))return Unrelated(rebindingIndex);
                        repairedBindings!.Add(replacement);
                    }
                    // The element builder is copied lazily, so bands without rebinding changes
                    // keep their original element arrays.
                    repairedElements??=band.Elements.ToBuilder();repairedElements[elementIndex]=element with{Bindings=repairedBindings!.ToImmutable()};
                }
            }
            if(repairedElements!=null)bands[bandIndex]=band with{Elements=repairedElements.ToImmutable()};
        }
        // Any entries still pending name elements absent from every band. The error cites the
        // lowest rebinding index, so the first offending entry in the request is reported.
        if(pending.Count!=0)
        {
            var firstRebinding=pending.Values.SelectMany(slots=>slots.Values).Min();
            return new(null,new(ReportDefinitionIssue.UnknownElement,ReportDefinitionCatalog.ItemPath("/rebindings",firstRebinding)+"/elementId",rebindings[firstRebinding].ElementId));
        }

        var definition=report with{Parameters=parameters,Bands=bands.ToImmutable()};
        // The repaired definition still goes through full catalog validation, which may fail for
        // reasons outside the rebinding checks, and it yields the resolved layout and next
        // validator.
        var validation=origin.ValidateDraftContent(definition,out var resolved,out var nextLayout);
        return validation==null?new(new(origin,resolved,publication,model,nextLayout)):new(null,validation);
    }

    /// <summary>
    /// Swaps the whole dataset and relation lists. Full validation runs first, so its diagnostics
    /// take precedence over the class check.
    /// </summary>
    public ReportDraftEditResult ReplaceDataSources(string expectedDraftRevision,ImmutableArray<ReportDataset>datasets,ImmutableArray<ReportDatasetRelation>relations)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))return new ReportDraftEditResult(null,new ReportDefinitionDiagnostic(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        // A default (uninitialized) array is rejected outright, while an empty array goes on to
        // validation.
        if(datasets.IsDefault)return new(null,new(ReportDefinitionIssue.InvalidDataset,"/datasets"));
        var report=Report.Definition;
        var definition=report with{Datasets=datasets,Relations=relations};
        var diagnostic=origin.ValidateDraftContent(definition,out var resolved,out var nextLayout);
        if(diagnostic!=null)return new(null,diagnostic);
        // A dataset that keeps an existing id must keep its class. For example, re-sending dataset
        // "orders" with a different ClassId fails at "/datasets/N/classId". New ids are not
        // constrained here.
        var classes=report.Datasets.ToDictionary(dataset=>dataset.Id,dataset=>dataset.ClassId,StringComparer.Ordinal);
        for(var index=0;index<datasets.Length;index++)
        {
            var dataset=datasets[index];
            if(classes.TryGetValue(dataset.Id,out var existing)&&existing!=dataset.ClassId)
                return new(null,new ReportDefinitionDiagnostic(ReportDefinitionIssue.DatasetClassMismatch,ReportDefinitionCatalog.ItemPath("/datasets",index)+"/classId",dataset.Id));
        }
        return new(new(origin,resolved,publication,model,nextLayout));
    }

    /// <summary>
    /// Sets or clears the filter of one dataset, found by ordinal id. Only that filter is
    /// validated, not the whole definition.
    /// </summary>
    public ReportDraftEditResult ReplaceDatasetFilter(string expectedDraftRevision,string datasetId,QueryCondition? filter)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var report=Report.Definition;
        for(var index=0;index<report.Datasets.Length;index++)
        {
            var dataset=report.Datasets[index];
            if(!string.Equals(dataset.Id,datasetId,StringComparison.Ordinal))continue;
            // Clearing a filter that is already absent is a no-op. A non-null filter is
            // revalidated even if it matches the current one.
            if(filter==null&&dataset.Filter==null)return new(this);
            var path=ReportDefinitionCatalog.ItemPath("/datasets",index);
            var diagnostic=ReportDefinitionCatalog.ValidateDatasetFilter(dataset with{Filter=filter},path,publication,model,out var updated,out var filterResults);
            if(diagnostic!=null)return new(null,diagnostic);
            // The validator returns the dataset to store, which replaces the original at the same
            // index.
            report=report with{Datasets=report.Datasets.SetItem(index,updated)};
            // WithReport swaps in the new report definition but keeps the resolved layout and
            // layout validator as they are.
            return WithReport(Report with{Definition=report});
        }
        return new(null,new(ReportDefinitionIssue.UnknownDataset,"/datasetId",datasetId));
    }

    /// <summary>
    /// Replaces the group-by attributes of one dataset and splices the matching resolved grouping
    /// fields into Report.GroupingFields.
    /// </summary>
    public ReportDraftEditResult ReplaceDatasetGrouping(
        string expectedDraftRevision,string datasetId,ImmutableArray<int>groupByAttributeIds)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var report=Report.Definition;
        // Report.GroupingFields is treated as the concatenation of each dataset's groupings in
        // dataset order. This offset is where the target dataset's block starts.
        var previousOffset=0;
        for(var datasetIndex=0;datasetIndex<report.Datasets.Length;datasetIndex++)
        {
            var dataset=report.Datasets[datasetIndex];
            var previousGroupings=dataset.GroupByAttributeIds.AsSpan();
            if(!string.Equals(dataset.Id,datasetId,StringComparison.Ordinal))
            {
                // Datasets before the target advance the offset by their grouping count. For
                // example, if A has 2 groupings and B has 1, editing B starts at offset 2.
                previousOffset+=previousGroupings.Length;
                continue;
            }
            if(previousGroupings.SequenceEqual(groupByAttributeIds.AsSpan()))
                return new(this);

            // A default array is stored as Empty, so the definition never holds an uninitialized
            // grouping list.
            var updated=dataset with{GroupByAttributeIds=groupByAttributeIds.IsDefault?ImmutableArray<int>.Empty:groupByAttributeIds};
            // Grouping attributes are checked against this dataset's class and its selected
            // attribute ids.
            var fields=new ReportDefinitionCatalog.DatasetFields(dataset.ClassId,dataset.AttributeIds.ToHashSet());
            var resolved=ImmutableArray.CreateBuilder<ResolvedReportGroupingField>();
            var path=ReportDefinitionCatalog.ItemPath("/datasets",datasetIndex)+"/groupByAttributeIds";
            var diagnostic=ReportDefinitionCatalog.ResolveGroupingFields(updated,path,model,fields,resolved);
            if(diagnostic!=null)return new(null,diagnostic);

            var definition=report with{Datasets=report.Datasets.SetItem(datasetIndex,updated)};
            // The old block is removed and the newly resolved fields are inserted at the same
            // offset. In the example above, range (2,1) is removed and the resolved fields for B
            // go in at 2. Other datasets' fields keep their positions.
            var groupingFields=Report.GroupingFields.RemoveRange(previousOffset,previousGroupings.Length)
                .InsertRange(previousOffset,resolved);
            return WithReport(Report with{Definition=definition,GroupingFields=groupingFields});
        }
        return new(null,new(ReportDefinitionIssue.UnknownDataset,"/datasetId",datasetId));
    }

    /// <summary>
    /// Replaces one dataset's calculated fields and then revalidates the whole definition, since
    /// other parts of the report may depend on them.
    /// </summary>
    public ReportDraftEditResult ReplaceDatasetCalculatedFields(
        string expectedDraftRevision,string datasetId,ImmutableArray<ReportCalculatedField>calculatedFields)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var report=Report.Definition;
        for(var index=0;index<report.Datasets.Length;index++)
        {
            var dataset=report.Datasets[index];
            if(!string.Equals(dataset.Id,datasetId,StringComparison.Ordinal))continue;
            // A sequence-equal list is a no-op and keeps the current revision.
            if(dataset.CalculatedFields.AsSpan().SequenceEqual(calculatedFields.AsSpan()))return new(this);
            var updated=dataset with{CalculatedFields=calculatedFields};
            var definition=report with{Datasets=report.Datasets.SetItem(index,updated)};
            var diagnostic=origin.ValidateDraftContent(definition,out var resolved,out var nextLayout);
            return diagnostic==null?new(new ReportDefinitionDraft(origin,resolved,publication,model,nextLayout)):new(null,diagnostic);
        }
        return new(null,new(ReportDefinitionIssue.UnknownDataset,"/datasetId",datasetId));
    }

    /// <summary>
    /// Inserts a band at targetIndex, which may range from 0 to the current band count inclusive,
    /// so a band can be appended at the end.
    /// </summary>
    public ReportDraftEditResult InsertBand(string expectedDraftRevision,int targetIndex,ReportBand band)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var bands=Report.Definition.Bands;
        if(targetIndex<0||targetIndex>bands.Length)return new(null,new(ReportDefinitionIssue.InvalidBandPosition,"/targetIndex",band?.Id));
        // Tells the validator whether the band id already exists; the flag is computed here, and
        // the validator decides what to do with it.
        var replacesBand=band!=null&&FindBand(band.Id)>=0;
        // Element ids from all bands are gathered so the validator can check the new band's
        // elements against ids already in use.
        var existingIds=bands.SelectMany(existing=>existing.Elements).Select(element=>element.Id).ToHashSet(StringComparer.Ordinal);
        var bindings=ImmutableArray.CreateBuilder<ResolvedReportBinding>();
        var diagnostic=layout.ValidateBand(band,"/band",replacesBand,existingIds,bindings,out var validated);
        // Bindings resolved for the new band are appended to the existing ones. ApplyLayout then
        // reorders them and sets their band ids.
        return diagnostic==null?ApplyLayout(bands.Insert(targetIndex,validated),Report.Bindings.Concat(bindings)):new(null,diagnostic);
    }

    /// <summary>
    /// Moves a band to a position counted after it has been removed, so a valid targetIndex is
    /// below the band count. With 4 bands, the range is 0 to 3.
    /// </summary>
    public ReportDraftEditResult MoveBand(string expectedDraftRevision,string bandId,int targetIndex)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var sourceIndex=FindBand(bandId);if(sourceIndex<0)return new(null,new(ReportDefinitionIssue.UnknownBand,"/bandId",bandId));
        var bands=Report.Definition.Bands;
        if(targetIndex<0||targetIndex>=bands.Length)
            return new(null,new(ReportDefinitionIssue.InvalidBandPosition,"/targetIndex",bandId));
        if(sourceIndex==targetIndex)return new(this);
        var band=bands[sourceIndex];
        // The band's bindings are reused as they are. ApplyLayout reorders them to follow the new
        // band order.
        return ApplyLayout(bands.RemoveAt(sourceIndex).Insert(targetIndex,band),Report.Bindings);
    }

    /// <summary>
    /// Deletes a band. A band that still has elements is refused unless removeContents is true.
    /// </summary>
    public ReportDraftEditResult RemoveBand(string expectedDraftRevision,string bandId,bool removeContents=false)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var index=FindBand(bandId);if(index<0)return new(null,new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnknownBand,"/bandId",bandId));
        var bands=Report.Definition.Bands;
        if(!removeContents&&!bands[index].Elements.IsEmpty)return new(null,new(ReportDefinitionIssue.BandNotEmpty,"/bandId",bandId));
        // The current bindings are passed unchanged. ApplyLayout drops the bindings of elements
        // that no longer appear in any band.
        return ApplyLayout(bands.RemoveAt(index),Report.Bindings);
    }

    /// <summary>
    /// Inserts a validated element into a band at a position from 0 to that band's element count,
    /// and adds its resolved bindings.
    /// </summary>
    public ReportDraftEditResult InsertElement(string expectedDraftRevision,string targetBandId,int targetIndex,ReportElement element)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var bands=Report.Definition.Bands;
        var bandIndex=FindBand(targetBandId);if(bandIndex<0)return new ReportDraftEditResult(null,new(ReportDefinitionIssue.UnknownBand,"/targetBandId",targetBandId));
        var band=bands[bandIndex];
        if(targetIndex<0||targetIndex>band.Elements.Length)
            return new(null,new ReportDefinitionDiagnostic(ReportDefinitionIssue.InvalidElementPosition,"/targetIndex",targetBandId));
        var bindings=ImmutableArray.CreateBuilder<ResolvedReportBinding>();
        // Whether the element id is already used anywhere in the report is passed to the validator
        // as its duplicate-id flag.
        var replacesElement=element!=null&&FindElement(element.Id).BandIndex>=0;
        var diagnostic=layout.ValidateElement(band.Id,element,"/element",replacesElement,bindings,out var validated);
        if(diagnostic!=null)return new(null,diagnostic);
        var definitionBands=bands.SetItem(bandIndex,band with{Elements=band.Elements.Insert(targetIndex,validated)});
        return ApplyLayout(definitionBands,Report.Bindings.Concat(bindings));
    }

    /// <summary>
    /// Copies an element under a new id by going through InsertElement. The copy is then
    /// revision-checked, id-checked and revalidated like any new element, including its bindings.
    /// </summary>
    public ReportDraftEditResult CopyElement(string expectedDraftRevision,string elementId,string targetBandId,int targetIndex,string newElementId)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var (bandIndex,elementIndex)=FindElement(elementId);
        if(bandIndex<0)return new(null,new(ReportDefinitionIssue.UnknownElement,"/elementId",elementId));
        var element=Report.Definition.Bands[bandIndex].Elements[elementIndex];
        return InsertElement(expectedDraftRevision,targetBandId,targetIndex,element with{Id=newElementId});
    }

    public ReportDraftEditResult ReplaceElementContent(
        string expectedDraftRevision,string elementId,
        ImmutableArray<ReportElementProperty>properties,ImmutableArray<ReportElementBinding>bindings)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var (bandIndex,elementIndex)=FindElement(elementId);
        if(bandIndex<0)return new(null,new(ReportDefinitionIssue.UnknownElement,"/elementId",elementId));
        var current=Report.Definition.Bands[bandIndex].Elements[elementIndex];
        // Properties and bindings are replaced as a whole, not merged, and the element keeps its
        // position.
        return ReplaceElement(bandIndex,elementIndex,current with{Properties=properties,Bindings=bindings});
    }

    public ReportDraftEditResult ReplaceNestedReport(string expectedDraftRevision,string elementId,ReportRunRevision nestedReport)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var (bandIndex,elementIndex)=FindElement(elementId);
        if(bandIndex<0)return new(null,new(ReportDefinitionIssue.UnknownElement,"/elementId",elementId));
        var current=Report.Definition.Bands[bandIndex].Elements[elementIndex];
        // Setting the same nested report again returns this draft unchanged.
        return current.NestedReport==nestedReport
            ?new(this)
            :ReplaceElement(bandIndex,elementIndex,current with{NestedReport=nestedReport});
    }

    /// <summary>
    /// Replaces an element in place. The duplicate-id flag is false because the candidate is the
    /// element already at this position. Its old resolved bindings are dropped and the new ones
    /// take their place.
    /// </summary>
    private ReportDraftEditResult ReplaceElement(int bandIndex,int elementIndex,ReportElement candidate)
    {
        var bands=Report.Definition.Bands;var band=bands[bandIndex];
        var bindings=ImmutableArray.CreateBuilder<ResolvedReportBinding>();
        var diagnostic=layout.ValidateElement(band.Id,candidate,"/element",duplicateId:false,bindings,out var validated);
        if(diagnostic!=null)return new(null,diagnostic);
        var definitionBands=bands.SetItem(bandIndex,band with{Elements=band.Elements.SetItem(elementIndex,validated)});
        // Bindings are matched by element id, so every prior binding of this element is discarded,
        // not only those whose slots changed.
        var preservedBindings=Report.Bindings.Where(binding=>binding.ElementId!=candidate.Id);
        return ApplyLayout(definitionBands,preservedBindings.Concat(bindings));
    }

    /// <summary>
    /// Moves an element to another band, or to another position in the same band.
    /// </summary>
    public ReportDraftEditResult MoveElement(string expectedDraftRevision,string elementId,string targetBandId,int targetIndex)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var bands=Report.Definition.Bands;
        var targetIndexInDefinition=FindBand(targetBandId);
        if(targetIndexInDefinition<0)return new(null,new ReportDefinitionDiagnostic(ReportDefinitionIssue.UnknownBand,"/targetBandId",targetBandId));
        var (sourceIndex,elementPosition)=FindElement(elementId);if(sourceIndex<0)return new(null,new(ReportDefinitionIssue.UnknownElement,"/elementId",elementId));
        var source=bands[sourceIndex];var target=bands[targetIndexInDefinition];
        // For a move within the same band, the element is removed before it is inserted, so the
        // band has one fewer slot. With 3 elements, an in-band target may be 0 to 2. In another
        // band of 3 elements, it may be 0 to 3.
        var remainingCount=target.Elements.Length-(targetIndexInDefinition==sourceIndex?1:0);
        if(targetIndex<0||targetIndex>remainingCount)
            return new(null,new(ReportDefinitionIssue.InvalidElementPosition,"/targetIndex",targetBandId));
        if(targetIndexInDefinition==sourceIndex&&elementPosition==targetIndex)return new(this);

        var element=source.Elements[elementPosition];
        var updatedSource=source.Elements.RemoveAt(elementPosition);
        // For an in-band move, the insert goes into the list that already has the element removed,
        // so the element is not duplicated.
        var targetElements=targetIndexInDefinition==sourceIndex?updatedSource:target.Elements;
        var updatedBands=bands.SetItem(targetIndexInDefinition,target with{Elements=targetElements.Insert(targetIndex,element)});
        // The source band is written back only when it differs from the target band; otherwise the
        // single write above already holds both changes.
        if(targetIndexInDefinition!=sourceIndex)updatedBands=updatedBands.SetItem(sourceIndex,source with{Elements=updatedSource});
        return ApplyLayout(updatedBands,Report.Bindings);
    }

    /// <summary>
    /// Deletes an element. ApplyLayout drops its bindings because no band holds its id any more.
    /// </summary>
    public ReportDraftEditResult RemoveElement(string expectedDraftRevision,string elementId)
    {
        if(!string.Equals(expectedDraftRevision,DraftRevision,StringComparison.Ordinal))
            return new(null,new(ReportDefinitionIssue.DraftRevisionMismatch,"/draftRevision"));
        var (bandIndex,elementIndex)=FindElement(elementId);if(bandIndex<0)return new(null,new(ReportDefinitionIssue.UnknownElement,"/elementId",elementId));
        var bands=Report.Definition.Bands;var band=bands[bandIndex];
        var updated=bands.SetItem(bandIndex,band with{Elements=band.Elements.RemoveAt(elementIndex)});
        return ApplyLayout(updated,Report.Bindings);
    }

    /// <summary>
    /// Returns the index of the first band whose id matches ordinally, or -1.
    /// </summary>
    private int FindBand(string id)
    {
        var bands=Report.Definition.Bands;
        for(var index=0;index<bands.Length;index++)
            if(string.Equals(bands[index].Id,id,StringComparison.Ordinal))return index;
        return -1;
    }

    /// <summary>
    /// Scans bands in order and returns the first element whose id matches ordinally, or (-1,-1).
    /// Callers test only BandIndex for absence.
    /// </summary>
    private (int BandIndex,int ElementIndex)FindElement(string id)
    {
        var bands=Report.Definition.Bands;
        for(var bandIndex=0;bandIndex<bands.Length;bandIndex++)
        {
            var elements=bands[bandIndex].Elements;
            for(var elementIndex=0;elementIndex<elements.Length;elementIndex++)
                if(string.Equals(elements[elementIndex].Id,id,StringComparison.Ordinal))return (bandIndex,elementIndex);
        }
        return (-1,-1);
    }

    /// <summary>
    /// Rebuilds the resolved binding list from the band layout. Bindings are grouped by element id
    /// and emitted in band and element order, and each binding's BandId is set to the band that now
    /// holds its element. Bindings whose element is absent are dropped. The catalog then resolves
    /// the layout, and the new draft keeps the current layout validator.
    /// </summary>
    private ReportDraftEditResult ApplyLayout(ImmutableArray<ReportBand>bands,IEnumerable<ResolvedReportBinding>bindings)
    {
        var byElement=bindings.ToLookup(binding=>binding.ElementId,StringComparer.Ordinal);
        var placed=ImmutableArray.CreateBuilder<ResolvedReportBinding>();
        foreach(var band in bands)
            foreach(var element in band.Elements)
                foreach(var binding in byElement[element.Id])
                    placed.Add(binding.BandId==band.Id?binding:binding with{BandId=band.Id});
        var report=Report with{Definition=Report.Definition with{Bands=bands},Bindings=placed.ToImmutable()};
        var diagnostic=origin.ResolveDraftLayout(report,out var resolved);
        return diagnostic==null?new(new(origin,resolved,publication,model,layout)):new(null,diagnostic);
    }

    /// <summary>
    /// Replaces only the report inside the resolved layout, without any catalog validation, and
    /// keeps the current layout validator.
    /// </summary>
    private ReportDraftEditResult WithReport(ResolvedReportRevision report)=>
        new(new(origin,ResolvedLayout with{Report=report},publication,model,layout));

}
