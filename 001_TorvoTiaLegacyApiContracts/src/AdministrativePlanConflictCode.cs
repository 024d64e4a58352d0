/*
 * Codes for conflicts found when checking an administrative plan; implicit numbering gives
 * InvalidPlan 0 and InventoryConflict 14, so reordering members changes every stored or compared
 * number.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

public enum AdministrativePlanConflictCode
{
    InvalidPlan,
    MissingPlanDigest,
    InvalidPlanDigest,
    PlanDigestMismatch,
    MissingConfirmation,
    InvalidConfirmationDigest,
    ConfirmationDigestMismatch,
    ActorReferenceMismatch,
    MissingCurrentState,
    PublicationMismatch,
    ModelChanged,
    SnapshotChanged,
    OperationChanged,
    OperationOutsideValidity,
    InventoryConflict
}
