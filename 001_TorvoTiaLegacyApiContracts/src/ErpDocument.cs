/*
 * Immutable contracts describe a header-and-lines document. A profile names the header and line
 * classes, their keys, organization and parent attributes and line sort order. A publication pairs
 * a profile with a saved filter model. A scope pins one header record, organization and snapshot
 * revision, which header evidence and page plans then carry.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpDocumentOrder(int AttributeId, string Direction);

public sealed record ErpDocumentProfile(
    string Id,
    string Revision,
    int HeaderClassId,
    int LineClassId,
    string HeaderKey,
    string LineKey,
    int OrganizationClassId,
    int HeaderOrganizationAttributeId,
    int LineParentAttributeId,
    int? LineOrganizationAttributeId,
    ImmutableArray<ErpDocumentOrder> LineOrder);

public sealed record ErpDocumentPublication(
    SavedFilterPublication Model,
    ErpDocumentProfile Profile);

public sealed record ErpDocumentScope(
    string ModelContext,
    string ModelRevision,
    string ProfileId,
    string ProfileRevision,
    int HeaderClassId,
    int HeaderRecordId,
    int OrganizationId,
    string SnapshotRevision);

public sealed record ErpDocumentHeaderEvidence(
    ErpDocumentScope Scope,
    LegacyRecord Record);

public sealed class ErpDocumentPagePlan
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a plan, and it stores
    /// the arguments without checking them.
    /// </summary>
    internal ErpDocumentPagePlan(ErpDocumentScope scope, int lineClassId, QueryRequest request)
    {
        Scope = scope;
        LineClassId = lineClassId;
        Request = request;
    }

    public ErpDocumentScope Scope { get; }
    public int LineClassId { get; }
    public QueryRequest Request { get; }
}
