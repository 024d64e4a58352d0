/*
 * Validates a formula publication against a saved model and keeps its declarations in an ordinal
 * map that is looked up under a matching scope. Open checks the scope fields, requires the
 * publication pin to equal the model's pin, indexes the model and marks repeated identifiers as
 * ambiguous rather than choosing one. Read and PlanRecalculation both go through Resolve, which
 * validates a declaration only when it is requested or reached. PlanRecalculation walks item
 * dependencies depth first with an explicit stack, emits each item after its dependencies, and
 * returns the cycle path when it finds one.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Builds a catalog snapshot from a formula publication checked against its model.</summary>
/// <remarks>Declarations with equal identifiers are fail closed rather than selecting either value.</remarks>
public sealed class PublishedFormulaCatalog
{
 /// <summary>
 /// A null value marks an identifier that appeared more than once in the publication; the model
 /// index supplies the classes and fields that the type and attribute checks consult.
 /// </summary>
 readonly Dictionary<string,PublishedFormulaDeclaration?> items; readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;
 /// <summary>
 /// Private, so instances come only from Open after its checks pass.
 /// </summary>
 PublishedFormulaCatalog(FormulaPublicationScope scope, Dictionary<string,PublishedFormulaDeclaration?> items,PublishedModelCompatibilityAnalyzer.ModelIndex model){Scope=scope;this.items=items;this.model=model;}
 public FormulaPublicationScope Scope{get;}
 /// <summary>Opens catalog.</summary>
 /// <param name="model">Model input.</param>
 /// <param name="publication">Publication input.</param>
 /// <returns>The computed result.</returns>
 public static FormulaCatalogOpenResult Open(SavedFilterPublication? model,FormulaCatalogPublication? publication)
 {
  // Every failure here returns the same InvalidPublication diagnostic with no identifier, so the
  // caller cannot tell which scope field was rejected.
  var scope=publication?.Scope; if(scope is null||scope.Publication is not {} pin||scope.AdapterContractVersion<=0||publication.Items.IsDefault||!Enum.IsDefined(scope.DbVersion)||!OpaqueQueryToken.IsValid(scope.AdapterVersion)||!OpaqueQueryToken.IsValid(scope.CatalogRevision)) return new(null,new(FormulaCatalogIssue.InvalidPublication,null,null,null));
  // A null model pin counts as a mismatch even when the publication pin is set.
  var modelPin=ExchangeFieldProjection.PublicationPin(model); if(modelPin is null||pin!=modelPin) return new(null,new(FormulaCatalogIssue.PublicationMismatch,null,null,null));
  // A null index rejects the whole catalog before any item is copied.
  var index=PublishedModelCompatibilityAnalyzer.IndexModel(model?.Model,PublishedModelEvidenceSource.CurrentModel,[]); if(index is null) return new(null,new(FormulaCatalogIssue.InvalidModel,null,null,null));
  var copied=new Dictionary<string,PublishedFormulaDeclaration?>(StringComparer.Ordinal);
  // A null or badly formed identifier stops the open at once, but a duplicate does not. With ids
  // A, B, A the map ends as A→null and B→declaration, and a third A keeps A null, so Resolve
  // reports A as ambiguous.
  foreach(var raw in publication.Items) { if(raw is null||!OpaqueQueryToken.IsValid(raw.Id)) return new(null,new(FormulaCatalogIssue.InvalidDeclaration,raw?.Id,null,null)); if(!copied.TryAdd(raw.Id,raw)) copied[raw.Id]=null; }
  return new(new(scope,copied,index),null);
 }
 /// <summary>Performs list IDs for the verification flow.</summary>
 /// <param name="expectedScope">Expected scope input.</param>
 /// <returns>The inventory result.</returns>
 public FormulaCatalogInventory ListIds(FormulaPublicationScope expectedScope)=>expectedScope==Scope ? new(items.Keys.Order(StringComparer.Ordinal).ToArray().ToImmutableArray(),null) : new(ImmutableArray<string>.Empty,new(FormulaCatalogIssue.PublicationMismatch,null,null,null));
 /// <summary>Performs read for the verification flow.</summary>
 /// <param name="expectedScope">Expected scope input.</param>
 /// <param name="itemId">Item id input.</param>
 /// <returns>The computed result.</returns>
 public FormulaCatalogReadResult Read(FormulaPublicationScope expectedScope,string itemId)=>expectedScope!=Scope ? new(null,new(FormulaCatalogIssue.PublicationMismatch,null,null,null)) : itemId is null||!OpaqueQueryToken.IsValid(itemId) ? new(null,new(FormulaCatalogIssue.InvalidSelection,null,null,null)) : Resolve(itemId,null);
 /// <summary>Creates or performs plan recalculation.</summary>
 /// <param name="expectedScope">Expected scope input.</param>
 /// <param name="itemId">Item id input.</param>
 /// <returns>Every traversed item dependency in evaluation order followed by the item itself; shared dependencies are listed once.</returns>
 public FormulaRecalculationResult PlanRecalculation(FormulaPublicationScope expectedScope,string itemId)
 {
  // Read applies the scope and selection checks and resolves the root with no requiring item, so
  // its diagnostic is passed back unchanged.
  var first=Read(expectedScope,itemId); if(first.Declaration is null) return new(null,first.Diagnostic,ImmutableArray<string>.Empty);
  // path is the explicit stack, active maps each item on the stack to its stack position, and
  // complete holds items already emitted, so a shared dependency is planned once.
  var path=new List<TraversalFrame>(); var active=new Dictionary<string,int>(StringComparer.Ordinal); var complete=new HashSet<string>(StringComparer.Ordinal); var plan=ImmutableArray.CreateBuilder<string>();
  if(Push(first.Declaration,path,active) is {} rootDiagnostic) return new(null,rootDiagnostic,ImmutableArray<string>.Empty);
  while(path.Count>0)
  {
   // A frame whose cursor has passed its last dependency is finished. Popping it and appending it
   // here gives post-order, so every item comes after all the items it depends on.
   var frame=path[^1]; if(frame.Next==frame.Dependencies.Length) { path.RemoveAt(path.Count-1); active.Remove(frame.Id); complete.Add(frame.Id); plan.Add(frame.Id); continue; }
   // The cursor advances before the dependency is handled, so the frame resumes at the following
   // dependency once a child frame finishes.
   var dependency=frame.Dependencies[frame.Next++];
   // This also skips a dependency that the same item lists twice.
   if(complete.Contains(dependency)) continue;
   // A dependency already on the stack closes a cycle. The returned path runs from that
   // dependency's stack position to the top and then repeats it: for A→B→A the stack is [A,B],
   // startIndex is 0 and the path is A, B, A, while a self-dependency gives A, A.
   if(active.TryGetValue(dependency,out var startIndex)) { var cycleDiag=new FormulaCatalogDiagnostic(FormulaCatalogIssue.DependencyCycle,dependency,frame.Id,null); return new(null,cycleDiag,[..path.Skip(startIndex).Select(step=>step.Id),dependency]); }
   // Passing frame.Id records which item required the missing or invalid dependency.
   var result=Resolve(dependency,frame.Id);
   if(result.Declaration is null) return new(null,result.Diagnostic,ImmutableArray<string>.Empty);
   if(Push(result.Declaration,path,active) is {} dependencyDiagnostic) return new(null,dependencyDiagnostic,ImmutableArray<string>.Empty);
  }
  return new(new(Scope,plan.ToImmutable()),null,ImmutableArray<string>.Empty);
 }
 FormulaCatalogReadResult Resolve(string itemId,string? requiredBy)
 {
  if(!items.TryGetValue(itemId,out var item)) return new(null,new(FormulaCatalogIssue.ItemNotPublished,itemId,requiredBy,null));
  // Null is the duplicate marker set by Open.
  if(item is null) return new(null,new(FormulaCatalogIssue.AmbiguousItem,itemId,requiredBy,null));
  // Default dependency arrays pass this check, and Push later reports them as incomplete rather
  // than invalid.
  if(!Enum.IsDefined(item.Kind)||(item.Locale is not null&&!OpaqueQueryToken.IsValid(item.Locale))||!ValidSignature(item.Signature)||(!item.ItemDependencies.IsDefault&&item.ItemDependencies.Any(id=>!OpaqueQueryToken.IsValid(id)))||(!item.AttributeDependencies.IsDefault&&item.AttributeDependencies.Any(id=>id.ClassId==0||id.AttributeId==0))) return new(null,new(FormulaCatalogIssue.InvalidDeclaration,itemId,requiredBy,null));
  return new(item,null);
 }
 /// <summary>
 /// Parameter names must be valid tokens and distinct under ordinal comparison, and All stops at
 /// the first failing parameter.
 /// </summary>
 bool ValidSignature(PublishedFormulaSignature? signature){if(signature is null||signature.Parameters.IsDefault||!ValidType(signature.Result))return false;var names=new HashSet<string>(StringComparer.Ordinal);return signature.Parameters.All(p=>p is not null&&OpaqueQueryToken.IsValid(p.Name)&&names.Add(p.Name)&&ValidType(p.ValueType));}
 /// <summary>
 /// A reference type needs a class id present in the model, and other types must not carry one.
 /// Decimal precision and scale are optional, but precision must be positive, scale non-negative
 /// and precision at least scale, so 7,5 passes and 5,7 fails. Non-decimal types must leave both
 /// unset.
 /// </summary>
 bool ValidType(PublishedFormulaValueType? type)=>type is not null&&Enum.IsDefined(type.Type)&&!(type.Type==LegacyFieldType.Reference?!type.ReferenceClassId.HasValue||!model.Classes.ContainsKey(type.ReferenceClassId.Value):type.ReferenceClassId is not null)&&(type.Type==LegacyFieldType.Decimal?type.Precision is null or > 0&&type.Scale is null or >= 0&&!(type.Precision.HasValue&&type.Scale.HasValue&&type.Precision.Value<type.Scale.Value):type.Precision is null&&type.Scale is null);
 /// <summary>
 /// Dependencies are sorted ordinally, so the traversal and the resulting plan are deterministic
 /// for a given catalog; Next is the cursor into that array.
 /// </summary>
 sealed class TraversalFrame(PublishedFormulaDeclaration item){public string Id{get;}=item.Id;public string[] Dependencies{get;}=item.ItemDependencies.Order(StringComparer.Ordinal).ToArray();public int Next{get;set;}}
 FormulaCatalogDiagnostic? Push(PublishedFormulaDeclaration item,List<TraversalFrame> path,Dictionary<string,int> active)
 {
  // This must run before a TraversalFrame is built, because ordering a default ImmutableArray
  // throws.
  if(item.ItemDependencies.IsDefault||item.AttributeDependencies.IsDefault) return new(FormulaCatalogIssue.IncompleteDependencies,item.Id,null,null);
  // The diagnostic carries the first attribute dependency that is missing from the model's fields.
  foreach(var attribute in item.AttributeDependencies) if(!model.Fields.ContainsKey(attribute)) return new(FormulaCatalogIssue.AttributeNotPublished,item.Id,null,attribute);
  // Recording path.Count before the add makes the stored index equal the new frame's position,
  // which the cycle slice in PlanRecalculation relies on.
  active.Add(item.Id,path.Count); path.Add(new(item)); return null;
 }
}
/// <param name="ModelRevision">Model revision input.</param>
/// <param name="Classes">Classes input.</param>
public sealed record PublishedModelRevision(string ModelRevision,IReadOnlyList<ClassModel> Classes);
/// <param name="ClassId">Class id input.</param>
/// <param name="AttributeId">Attribute id input.</param>
public readonly record struct PublishedAttributeId(int ClassId,int AttributeId);
/// <param name="IsComplete">Is complete input.</param>
/// <param name="Attributes">Attributes input.</param>
public sealed record PublishedOperationDependencies(bool IsComplete,IReadOnlyList<PublishedAttributeId> Attributes);
/// <param name="SchemaVersion">Schema version input.</param>
/// <param name="ContractVersion">Contract version input.</param>
/// <param name="ModelRevision">Model revision input.</param>
/// <param name="PublishedOperationIds">Published operation ids input.</param>
/// <param name="Dependencies">Dependencies input.</param>
public sealed record PublishedOperationDependencyMap(int SchemaVersion,string ContractVersion,string ModelRevision,IReadOnlyList<string> PublishedOperationIds,IReadOnlyDictionary<string,PublishedOperationDependencies> Dependencies){public const int CurrentSchemaVersion=1;}
