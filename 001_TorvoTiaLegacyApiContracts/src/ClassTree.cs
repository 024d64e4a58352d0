using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One node in the TorvoTia class hierarchy, in-memory mirror of one row
/// from the Class_ table.
/// </summary>
/// <param name="Id">Class.id_ - the value used by Field_.class_i/class_h.</param>
/// <param name="Name">Class.Name - the legacy display name.</param>
/// <param name="ParentId">Class.parentId, or null when the class has no parent.</param>
public sealed record ClassTreeNode(int Id, string Name, int? ParentId);

/// <summary>
/// All classes in registry order, plus the per-deployment Model_rev_no.
/// </summary>
/// <param name="ModelRevision">Admin_.Model_rev_no as a free-form string.</param>
/// <param name="Classes">One entry per Class_ row.</param>
public sealed record ClassTree(string ModelRevision, IReadOnlyList<ClassTreeNode> Classes);
