/*
 * Eight positional members; SavedFilterCatalog.RestoreCheckpoint indexes models under
 * CapturedSavedFilter.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedModelEvidenceSource
{
    CapturedSavedFilter,
    CurrentHttpModel,
    CurrentModel,
    DependencyMap,
    NativeSavedFilter,
    NewPublication,
    OldPublication,
    PreviousModel
}
