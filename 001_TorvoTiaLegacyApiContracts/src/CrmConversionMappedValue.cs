/*
 * Holds one field binding with the lead's type and before-value alongside the target's type and
 * after-value.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmConversionMappedValue(
    CrmConversionFieldBinding Binding,
    LegacyFieldType LeadType,
    LegacyValue LeadBefore,
    LegacyFieldType TargetType,
    LegacyValue TargetAfter);
