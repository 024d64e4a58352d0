/*
 * Turns JSON payloads from a legacy adapter into contract models: adapter descriptors, class
 * models, class trees, single records and query pages. Each public reader first deserializes into
 * private wire records through Read<T>, which uses strict serializer options, then checks the
 * result and throws the InvalidResponse failure on any violation. Optional wire members are kept
 * as JsonElement so that an absent member (Undefined) can be told apart from an explicit null or a
 * value of the wrong kind. All page readers go through one private ReadPage that is told which
 * extras to expect (record ids, total count, group counts, aggregate count) and rejects any extra
 * that is missing or was not asked for. Row values pass through ReadRowValues and ReadValue, which
 * check each value against its published field type when a class model is supplied.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class NativeReadPayload
{
    /// <summary>
    /// Upper bound for the extensions array in ReadExtensions; a present array must hold between 1
    /// and this many entries.
    /// </summary>
    private const int MaxExtensions = 16;
    private const int MaxExtensionBytes = 4096;
    /// <summary>
    /// Length of the padded Base64 form of MaxExtensionBytes bytes: (4096 + 2) / 3 = 1366 groups of
    /// three bytes, times 4 characters = 5464.
    /// </summary>
    private const int MaxExtensionEncodedLength =
        ((MaxExtensionBytes + 2) / 3) * 4;
    /// <summary>
    /// A revision encodes its major version in the thousands, so revision 8023 divided by 1000
    /// gives 8 and matches a major whose enum value is 8.
    /// </summary>
    public const uint DatabaseRevisionScale = 1000;
    /// <summary>
    /// Used by IsTargetName both as a character limit and as a UTF-8 byte limit.
    /// </summary>
    public const int MaxTargetNameBytes = 1024;
    private const int MaxLocalizedLabelCharacters = 512;
    private const int MaxConstraintNameCharacters = 512;
    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so a lone surrogate throws EncoderFallbackException
    /// instead of being replaced. IsTargetName relies on that to reject malformed strings, and
    /// TargetFingerprint throws on them.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Rejects duplicate and unknown JSON properties, requires every non-optional constructor
    /// parameter of the wire records to be present, and limits nesting to 16 levels. With camelCase
    /// naming, a wire member such as DbVersion is read from "dbVersion".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
    };

    /// <summary>
    /// Undefined majors never match, because an integer cast to the enum would otherwise compare
    /// like any other number. Integer division drops the lower three digits.
    /// </summary>
    public static bool MatchesDatabaseRevision(
        uint revision,
        LegacyDatabaseVersion major) =>
        Enum.IsDefined(major) &&
        revision / DatabaseRevisionScale == (uint)major;

    /// <summary>
    /// Accepts a non-blank name with no control characters whose UTF-8 form fits in
    /// MaxTargetNameBytes. The character-count test comes first as a cheap bound, because every
    /// char adds at least one byte. For example, 600 two-byte characters pass that test but encode
    /// to 1200 bytes and are rejected.
    /// </summary>
    public static bool IsTargetName(string? value)
    {
        if (
            string.IsNullOrWhiteSpace(value) ||
            value.Length > MaxTargetNameBytes ||
            value.Any(char.IsControl))
        {
            return false;
        }
        try
        {
            return StrictUtf8.GetByteCount(value) <= MaxTargetNameBytes;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// The NUL separator keeps pairs apart that would otherwise concatenate the same way, such as
    /// ("ab","c") and ("a","bc"). The result is SHA-256 as 64 lowercase hex characters, the exact
    /// form ReadTargetFingerprint accepts.
    /// </summary>
    public static string TargetFingerprint(
        string server,
        string catalog) =>
        Convert.ToHexStringLower(
            SHA256.HashData(StrictUtf8.GetBytes(
                server + "\0" + catalog)));

    /// <summary>
    /// Unlike the other readers, this returns null instead of throwing when the element is not a
    /// string of exactly 64 lowercase hex digits.
    /// </summary>
    public static string? ReadTargetFingerprint(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        try
        {
            var text = value.GetString();
            return text?.Length == 64 &&
                   text.All(char.IsAsciiHexDigitLower)
                ? text
                : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks run in a fixed order, so callers can tell the failures apart. A contract version
    /// mismatch gives IncompatibleAdapter, an undefined database version gives
    /// IncompatibleDatabaseVersion, and every other problem gives InvalidAdapterResponse. The
    /// required status string and each optional capability status are mapped before the combined
    /// HasValidCapabilities check.
    /// </summary>
    public static AdapterDescriptor ReadDescriptor(JsonElement? value)
    {
        var wire = Read<WireDescriptor>(value);
        if (wire.ContractVersion != ILegasyAdapter.CurrentContractVersion)
        {
            throw new LegacyAdapterException(
                LegacyAdapterFailure.IncompatibleAdapter);
        }
        // Any integer converts to the enum, so the cast alone proves nothing; the IsDefined test
        // below does the checking.
        var version = (LegacyDatabaseVersion)wire.DbVersion;
        if (!Enum.IsDefined(version))
        {
            throw new LegacyAdapterException(
                LegacyAdapterFailure.IncompatibleDatabaseVersion);
        }
        if (string.IsNullOrWhiteSpace(wire.AdapterVersion))
        {
            throw InvalidResponse();
        }
        var descriptor = new AdapterDescriptor(
            wire.ContractVersion,
            wire.AdapterVersion,
            version,
            ReadCapabilityStatus(wire.Status))
        {
            MetadataStatus = ReadOptionalCapabilityStatus(wire.MetadataStatus),
            ClassTreeStatus = ReadOptionalCapabilityStatus(
                wire.ClassTreeStatus),
            QueryOrderingStatus = ReadOptionalCapabilityStatus(
                wire.QueryOrderingStatus),
            QueryStartsWithStatus = ReadOptionalCapabilityStatus(
                wire.QueryStartsWithStatus),
            QueryContainsStatus = ReadOptionalCapabilityStatus(
                wire.QueryContainsStatus),
            QueryNullFilterStatus = ReadOptionalCapabilityStatus(
                wire.QueryNullFilterStatus),
            QueryConditionTreeStatus = ReadOptionalCapabilityStatus(
                wire.QueryConditionTreeStatus),
            QueryEqualityStatus = ReadOptionalCapabilityStatus(
                wire.QueryEqualityStatus),
            QueryRangeStatus = ReadOptionalCapabilityStatus(
                wire.QueryRangeStatus),
            QueryReferenceEqualityStatus = ReadOptionalCapabilityStatus(
                wire.QueryReferenceEqualityStatus),
            QueryTemporalComparisonStatus = ReadOptionalCapabilityStatus(
                wire.QueryTemporalComparisonStatus),
            QueryRecordIdsStatus = ReadOptionalCapabilityStatus(
                wire.QueryRecordIdsStatus),
            ReadRecordStatus = ReadOptionalCapabilityStatus(
                wire.ReadRecordStatus),
            QueryGroupCountStatus = ReadOptionalCapabilityStatus(
                wire.QueryGroupCountStatus),
            QueryGroupAggregatesStatus = ReadOptionalCapabilityStatus(
                wire.QueryGroupAggregatesStatus),
            QueryGroupOrderingStatus = ReadOptionalCapabilityStatus(
                wire.QueryGroupOrderingStatus),
            QueryDistinctStatus = ReadOptionalCapabilityStatus(
                wire.QueryDistinctStatus),
            QueryTotalCountStatus = ReadOptionalCapabilityStatus(
                wire.QueryTotalCountStatus),
            QueryNativeProjectionStatus = ReadOptionalCapabilityStatus(
                wire.QueryNativeProjectionStatus),
        };
        // Runs only after every status has been mapped, so a bad status string fails as an invalid
        // response first.
        if (!descriptor.HasValidCapabilities())
        {
            throw InvalidResponse();
        }
        return descriptor;
    }

    /// <summary>
    /// An absent member means the capability is not reported (null). An explicit JSON null, a
    /// number or any other non-string kind is rejected.
    /// </summary>
    private static LegacyCapabilityStatus? ReadOptionalCapabilityStatus(
        JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Undefined => null,
            JsonValueKind.String => ReadCapabilityStatus(value.GetString()),
            _ => throw InvalidResponse(),
        };

    /// <summary>
    /// Matching is exact and case-sensitive; null or any other spelling throws.
    /// </summary>
    private static LegacyCapabilityStatus ReadCapabilityStatus(
        string? value) =>
        value switch
        {
            "native" => LegacyCapabilityStatus.Native,
            "adapter" => LegacyCapabilityStatus.Adapter,
            "migration-required" =>
                LegacyCapabilityStatus.MigrationRequired,
            "unavailable" => LegacyCapabilityStatus.Unavailable,
            _ => throw InvalidResponse(),
        };

    /// <summary>
    /// Fields are decoded in wire order. Each field's default value is decoded against that field's
    /// own type and nullability, the optional collections and extensions are read, and the finished
    /// model must pass IsValidClass for classId. Names are passed with null-forgiving operators
    /// because IsValidClass rejects null or blank class and field names afterwards.
    /// </summary>
    public static ClassModel ReadClass(
        JsonElement? value,
        int classId)
    {
        var wire = Read<WireClass>(value);
        // The serializer can still set a required constructor parameter to null when the JSON
        // holds an explicit null, so this check is needed.
        if (wire.Fields is null)
        {
            throw InvalidResponse();
        }
        var fields = new List<ClassField>(wire.Fields.Length);
        foreach (var field in wire.Fields)
        {
            if (field is null)
            {
                throw InvalidResponse();
            }
            // The wire type names are exact strings; an unknown or null type aborts the whole
            // class.
            var type = field.Type switch
            {
                "text" => LegacyFieldType.Text,
                "integer" => LegacyFieldType.Integer,
                "decimal" => LegacyFieldType.Decimal,
                "boolean" => LegacyFieldType.Boolean,
                "date" => LegacyFieldType.Date,
                "time" => LegacyFieldType.Time,
                "dateTime" => LegacyFieldType.DateTime,
                "reference" => LegacyFieldType.Reference,
                _ => throw InvalidResponse(),
            };
            // The optional members throw on a wrong JSON kind. Whether they are consistent with
            // each other is left to IsValidClass.
            var parsed = new ClassField(
                field.Name!,
                type,
                field.Nullable)
            {
                AttributeId = ReadOptionalInt32(field.AttributeId),
                DeclaringClassId = ReadOptionalInt32(
                    field.DeclaringClassId),
                LocalizedLabel = ReadOptionalLocalizedLabel(
                    field.LocalizedLabel),
                RequiredInCard = ReadOptionalBoolean(
                    field.RequiredInCard),
                IsCalculatedAttribute = ReadOptionalBoolean(
                    field.IsCalculatedAttribute),
                ReadOnlyInSchema = ReadOptionalBoolean(
                    field.ReadOnlyInSchema),
                MaxTextLength = ReadOptionalInt32(field.MaxTextLength),
            };
            // Only presence is tested here. An explicit JSON null reaches ReadValue, which accepts
            // it only when the field is nullable.
            if (field.DefaultValue.ValueKind != JsonValueKind.Undefined)
            {
                try
                {
                    // Decoding against parsed means a Decimal field's default must be an invariant
                    // decimal string and a Reference default a non-zero int32, just like row
                    // values.
                    parsed = parsed with
                    {
                        DefaultValue = ReadValue(
                            field.DefaultValue,
                            parsed),
                    };
                }
                catch (InvalidOperationException)
                {
                    throw InvalidResponse();
                }
            }
            fields.Add(parsed);
        }
        // For References, ReverseReferences and UniqueConstraints, an absent member stays null and
        // an array is deserialized with the same strict options. Explicit null and every other
        // kind are rejected.
        var model = new ClassModel(
            wire.Id,
            wire.Name!,
            wire.ModelRevision!,
            fields)
        {
            LocalizedLabel = ReadOptionalLocalizedLabel(
                wire.LocalizedLabel),
            References = wire.References.ValueKind switch
            {
                JsonValueKind.Undefined => null,
                JsonValueKind.Array => Read<ClassReference[]>(wire.References),
                _ => throw InvalidResponse(),
            },
            ReverseReferences = wire.ReverseReferences.ValueKind switch
            {
                JsonValueKind.Undefined => null,
                JsonValueKind.Array =>
                    Read<ClassReverseReference[]>(wire.ReverseReferences),
                _ => throw InvalidResponse(),
            },
            UniqueConstraints = wire.UniqueConstraints.ValueKind switch
            {
                JsonValueKind.Undefined => null,
                JsonValueKind.Array =>
                    Read<ClassUniqueConstraint[]>(wire.UniqueConstraints),
                _ => throw InvalidResponse(),
            },
            Extensions = ReadExtensions(wire.Extensions),
        };
        // The caller's classId must equal the id the adapter returned, so a response for another
        // class is refused.
        if (!IsValidClass(model, classId))
        {
            throw InvalidResponse();
        }
        return model;
    }

    /// <summary>
    /// The number must fit in an Int32 exactly, so 3.5 or 3000000000 throw instead of being
    /// truncated.
    /// </summary>
    private static int? ReadOptionalInt32(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Undefined => null,
            JsonValueKind.Number when value.TryGetInt32(
                out var result) => result,
            _ => throw InvalidResponse(),
        };

    /// <summary>
    /// When the member is present it must be an array of 1 to MaxExtensions non-null entries. Kind,
    /// version and payload are checked later by IsValidExtensions inside IsValidClass.
    /// </summary>
    private static IReadOnlyList<ClassModelExtension>? ReadExtensions(
        JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        // The length is checked before deserializing, so an oversized array is refused without
        // being materialized.
        if (
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() is < 1 or > MaxExtensions)
        {
            throw InvalidResponse();
        }
        var wire = Read<WireExtension[]>(value);
        // The collection expression enumerates the Select right away, so a null entry throws here
        // rather than when the list is later read.
        return
        [
            ..wire.Select(extension =>
            {
                if (extension is null)
                {
                    throw InvalidResponse();
                }
                return new ClassModelExtension(
                        extension.Kind,
                        extension.Version,
                        extension.Payload)
                {
                    AttributeId = ReadOptionalInt32(extension.AttributeId),
                };
            }),
        ];
    }

    /// <summary>
    /// Only absent, true and false are allowed; an explicit null or the strings "true" and "false"
    /// throw.
    /// </summary>
    private static bool? ReadOptionalBoolean(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Undefined => null,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw InvalidResponse(),
        };

    /// <summary>
    /// Only the JSON kind is checked here. Length and content are checked by IsValidLocalizedLabel
    /// from IsValidClass.
    /// </summary>
    private static string? ReadOptionalLocalizedLabel(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw InvalidResponse();
        }
        try
        {
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// A missing label is valid. A present one must pass OpaqueQueryToken.IsValid with a limit of
    /// MaxLocalizedLabelCharacters.
    /// </summary>
    internal static bool IsValidLocalizedLabel(string? value) =>
        value is null || OpaqueQueryToken.IsValid(
            value,
            MaxLocalizedLabelCharacters,
            false);

    /// <summary>
    /// Returns false instead of throwing, so it can check a model from any source. Checks run in
    /// this order: class header, each field, extensions, forward references, reference-typed
    /// fields, reverse references, unique constraints. The fields dictionary built first is
    /// consumed by the reference step and then inspected again.
    /// </summary>
    public static bool IsValidClass(ClassModel model, int classId)
    {
        if (
            model is null ||
            model.Id != classId ||
            string.IsNullOrWhiteSpace(model.Name) ||
            string.IsNullOrWhiteSpace(model.ModelRevision) ||
            model.Fields is null ||
            !IsValidLocalizedLabel(model.LocalizedLabel))
        {
            return false;
        }

        // Maps each field name, compared ordinally, to its attribute id. TryAdd below makes names
        // unique, and the reference loop removes the entries it claims.
        var fields = new Dictionary<string, int?>(
            model.Fields.Count,
            StringComparer.Ordinal);
        foreach (var field in model.Fields)
        {
            // A zero attribute or declaring-class id is never valid. A declaring class needs an
            // attribute id. The schema-only members (RequiredInCard, IsCalculatedAttribute,
            // ReadOnlyInSchema, MaxTextLength) are allowed only when an attribute id is present.
            // MaxTextLength must be positive and is allowed only on Text fields.
            if (
                field is null ||
                string.IsNullOrWhiteSpace(field.Name) ||
                field.AttributeId == 0 ||
                field.DeclaringClassId == 0 ||
                (
                    field.DeclaringClassId.HasValue &&
                    field.AttributeId is null
                ) ||
                (
                    field.AttributeId is null &&
                    (
                        field.RequiredInCard.HasValue ||
                        field.IsCalculatedAttribute.HasValue ||
                        field.ReadOnlyInSchema.HasValue ||
                        field.MaxTextLength.HasValue
                    )
                ) ||
                (
                    field.MaxTextLength is <= 0 ||
                    (
                        field.MaxTextLength.HasValue &&
                        field.Type != LegacyFieldType.Text
                    )
                ) ||
                !IsValidDefaultValue(field) ||
                !IsValidLocalizedLabel(field.LocalizedLabel) ||
                !Enum.IsDefined(field.Type) ||
                !fields.TryAdd(field.Name, field.AttributeId))
            {
                return false;
            }
        }
        // The extension check gets the attribute ids of all fields; null stands for fields without
        // one.
        if (!IsValidExtensions(model.Extensions, fields.Values))
        {
            return false;
        }
        // Each reference must name an existing field and claims it by removing it, so a second
        // reference to the same field fails on Remove. When the field has an attribute id, the
        // reference must carry the same one.
        if (model.References is not null)
        {
            foreach (var reference in model.References)
            {
                if (
                    reference is null ||
                    reference.AttributeId == 0 ||
                    reference.TargetClassId == 0 ||
                    reference.FieldName is null ||
                    !fields.Remove(
                        reference.FieldName,
                        out var expectedAttribute) ||
                    (
                        expectedAttribute.HasValue &&
                        expectedAttribute != reference.AttributeId
                    ))
                {
                    return false;
                }
            }
        }
        // Every Reference-typed field must have a unique attribute id and must have been claimed
        // by a reference entry. A class with a Reference field but no References list therefore
        // fails, because the field is still in the dictionary.
        var publishedReferences = model.Fields
            .Where(static field =>
                field.Type == LegacyFieldType.Reference)
            .ToArray();
        if (publishedReferences.Length > 0)
        {
            // Only ids carried by exactly one field count; if two fields share attribute 7, a
            // reference field with attribute 7 is rejected.
            var uniqueAttributeIds = model.Fields
                .Where(static field => field.AttributeId.HasValue)
                .GroupBy(static field => field.AttributeId)
                .Where(static group => group.Count() == 1)
                .Select(static group => group.Key)
                .ToHashSet();
            if (publishedReferences.Any(field =>
                    !uniqueAttributeIds.Contains(field.AttributeId) ||
                    fields.ContainsKey(field.Name)))
            {
                return false;
            }
        }
        // Duplicates are detected by attribute id, not by source class; the set named sources
        // holds attribute ids.
        if (model.ReverseReferences is not null)
        {
            var sources = new HashSet<int>();
            foreach (var reference in model.ReverseReferences)
            {
                if (
                    reference is null ||
                    reference.AttributeId == 0 ||
                    reference.SourceClassId == 0 ||
                    !sources.Add(reference.AttributeId))
                {
                    return false;
                }
            }
        }
        // A null or empty constraint list is valid without further checks.
        return
            model.UniqueConstraints is not { Count: > 0 } constraints ||
            AreValidUniqueConstraints(constraints, model.Fields);
    }

    /// <summary>
    /// Each constraint needs a valid, ordinally unique name and between one and the known-id count
    /// of attribute ids. Every id must belong to a field and appear only once within that
    /// constraint. The same id may appear in different constraints, because the per-constraint set
    /// is cleared after each one.
    /// </summary>
    private static bool AreValidUniqueConstraints(
        IReadOnlyList<ClassUniqueConstraint> constraints,
        IReadOnlyList<ClassField> fields)
    {
        // Fields without an attribute id map to 0. IsValidClass has already rejected a real id of
        // 0, so removing 0 drops exactly those fields.
        var knownAttributeIds = fields
            .Select(static field => field.AttributeId ?? 0)
            .ToHashSet();
        knownAttributeIds.Remove(0);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var referencedAttributeIds = new HashSet<int>();
        foreach (var constraint in constraints)
        {
            var attributeIds = constraint?.AttributeIds;
            // A null constraint or a null id list fails the first test, so the null-forgiving
            // access to Name is reached only for a non-null constraint.
            if (
                attributeIds is not { Count: > 0 } ||
                attributeIds.Count > knownAttributeIds.Count ||
                !OpaqueQueryToken.IsValid(
                    constraint!.Name,
                    MaxConstraintNameCharacters,
                    false) ||
                !names.Add(constraint.Name))
            {
                return false;
            }
            foreach (var attributeId in attributeIds)
            {
                if (
                    !knownAttributeIds.Contains(attributeId) ||
                    !referencedAttributeIds.Add(attributeId))
                {
                    return false;
                }
            }
            referencedAttributeIds.Clear();
        }
        return true;
    }

    /// <summary>
    /// ClassTree is deserialized directly with the strict options. Node ids must be non-zero and
    /// unique, and a parent id, when given, must be non-zero. The second pass proves that every
    /// node reaches a root through parents that exist in the tree.
    /// </summary>
    public static ClassTree ReadClassTree(JsonElement? value)
    {
        var tree = Read<ClassTree>(value);
        if (
            string.IsNullOrWhiteSpace(tree.ModelRevision) ||
            tree.Classes is null)
        {
            throw InvalidResponse();
        }

        // A root's missing parent is stored as 0, which the walk below treats as an already known
        // sentinel.
        var parentsById = new Dictionary<int, int>(tree.Classes.Count);
        foreach (var node in tree.Classes)
        {
            if (
                node is null ||
                node.Id == 0 ||
                node.ParentId == 0 ||
                string.IsNullOrWhiteSpace(node.Name) ||
                !parentsById.TryAdd(node.Id, node.ParentId ?? 0))
            {
                throw InvalidResponse();
            }
        }

        // Each node's parent chain is walked until it reaches a known id, and every step removes
        // the id from parentsById. A cycle revisits a removed id and an unknown parent was never
        // added, so either case fails Remove and throws. For 5→6 and 6→5, the walk removes 5, then
        // 6, then fails on 5. Each id is removed once, so the walk is linear.
        var knownIds = new HashSet<int> { 0 };
        var path = new List<int>();
        foreach (var node in tree.Classes)
        {
            var id = node.Id;
            while (!knownIds.Contains(id))
            {
                if (!parentsById.Remove(id, out var parentId))
                {
                    throw InvalidResponse();
                }
                path.Add(id);
                id = parentId;
            }

            // The whole walked path becomes known, so later nodes stop as soon as they meet it.
            knownIds.UnionWith(path);
            path.Clear();
        }

        return tree;
    }

    /// <summary>
    /// The decoded record's id must equal expectedId, so a record for another id is refused.
    /// </summary>
    public static LegacyRecord ReadRecord(
        JsonElement? value,
        int expectedId)
    {
        var wire = Read<WireRow>(value);
        var record = DecodeRecord(wire);
        if (record.Id != expectedId)
        {
            throw InvalidResponse();
        }
        return record;
    }

    /// <summary>
    /// Only a non-zero class id and a present record are required; no expected record id is
    /// compared.
    /// </summary>
    public static RelatedRecord ReadRelatedRecord(JsonElement? value)
    {
        var wire = Read<WireRelatedRecord>(value);
        if (wire.ClassId == 0 || wire.Record is null)
        {
            throw InvalidResponse();
        }
        return new RelatedRecord(
            wire.ClassId,
            DecodeRecord(wire.Record));
    }

    /// <summary>
    /// A single record must not carry the page-only groupCount or aggregates members, and its id
    /// must be a non-zero Int32. Values are decoded without a publication, so any string, integer,
    /// boolean or null is taken as is. A fractional number still fails, because it is neither an
    /// Int64 nor a boolean.
    /// </summary>
    private static LegacyRecord DecodeRecord(WireRow wire) =>
        wire.GroupCount.ValueKind != JsonValueKind.Undefined ||
        wire.Aggregates.ValueKind != JsonValueKind.Undefined ||
        wire.Id.ValueKind != JsonValueKind.Number ||
        !wire.Id.TryGetInt32(out var recordId) ||
        recordId == 0
            ? throw InvalidResponse()
            : new LegacyRecord(
                recordId,
                ReadRowValues(wire, null, false, null));

    /// <summary>
    /// The public page readers only fill in defaults and forward to the private ReadPage. This one
    /// expects no record ids, total count, group counts or aggregates, and no publication is
    /// checked.
    /// </summary>
    public static QueryPage ReadPage(JsonElement? value) =>
        ReadPage(value, null);

    public static QueryPage ReadPage(
        JsonElement? value,
        bool includeRecordIds) =>
        ReadPage(value, includeRecordIds, false, false);

    public static QueryPage ReadPage(
        JsonElement? value,
        bool includeRecordIds,
        bool includeTotalCount) =>
        ReadPage(
            value,
            includeRecordIds,
            includeTotalCount,
            false);

    public static QueryPage ReadPage(
        JsonElement? value,
        bool includeRecordIds,
        bool includeTotalCount,
        bool includeGroupCounts) =>
        ReadPage(
            value,
            null,
            false,
            null,
            includeRecordIds,
            includeTotalCount,
            includeGroupCounts,
            0);

    /// <summary>
    /// The expected extras come from the request: group counts when GroupCountBy is set, and as
    /// many aggregates as GroupAggregates holds, or none when it is null.
    /// </summary>
    public static QueryPage ReadQueryPage(
        JsonElement? value,
        QueryRequest request) =>
        ReadPage(
            value,
            null,
            false,
            null,
            request.IncludeRecordIds,
            request.IncludeTotalCount,
            request.GroupCountBy is not null,
            request.GroupAggregates?.Count ?? 0);

    /// <summary>
    /// With a publication, every value name must be a published field and is type-checked, but a
    /// row may hold only a subset. A null publication behaves like the untyped readers.
    /// </summary>
    public static QueryPage ReadPage(
        JsonElement? value,
        ClassModel? publication) =>
        ReadPage(value, publication, false);

    /// <summary>
    /// Exact mode requires each row to have as many values as the publication has fields. Every
    /// name must also be published and dictionary keys are unique, so each row carries exactly the
    /// published set.
    /// </summary>
    public static QueryPage ReadExactPage(
        JsonElement? value,
        ClassModel publication) =>
        ReadPage(value, publication, true);

    /// <summary>
    /// All row values are still decoded and validated; outputFields only chooses which of them are
    /// kept.
    /// </summary>
    public static QueryPage ReadExactPage(
        JsonElement? value,
        ClassModel publication,
        IReadOnlySet<string> outputFields) =>
        ReadExactPage(value, publication, outputFields, false);

    public static QueryPage ReadExactPage(
        JsonElement? value,
        ClassModel publication,
        IReadOnlySet<string> outputFields,
        bool includeRecordIds) =>
        ReadExactPage(
            value,
            publication,
            outputFields,
            includeRecordIds,
            false);

    public static QueryPage ReadExactPage(
        JsonElement? value,
        ClassModel publication,
        IReadOnlySet<string> outputFields,
        bool includeRecordIds,
        bool includeTotalCount) =>
        ReadExactPage(
            value,
            publication,
            outputFields,
            includeRecordIds,
            includeTotalCount,
            false);

    public static QueryPage ReadExactPage(
        JsonElement? value,
        ClassModel publication,
        IReadOnlySet<string> outputFields,
        bool includeRecordIds,
        bool includeTotalCount,
        bool includeGroupCounts) =>
        ReadPage(
            value,
            publication,
            true,
            outputFields,
            includeRecordIds,
            includeTotalCount,
            includeGroupCounts,
            0);

    public static QueryPage ReadExactQueryPage(
        JsonElement? value,
        ClassModel publication,
        IReadOnlySet<string> outputFields,
        QueryRequest request) =>
        ReadPage(
            value,
            publication,
            true,
            outputFields,
            request.IncludeRecordIds,
            request.IncludeTotalCount,
            request.GroupCountBy is not null,
            request.GroupAggregates?.Count ?? 0);

    /// <summary>
    /// Validates the page header, then the total count, then each row's values, id, group count and
    /// aggregates. The assembled page must finally pass HasExpectedRecordIds.
    /// </summary>
    private static QueryPage ReadPage(
        JsonElement? value,
        ClassModel? publication,
        bool requireExactProjection,
        IReadOnlySet<string>? outputFields = null,
        bool includeRecordIds = false,
        bool includeTotalCount = false,
        bool includeGroupCounts = false,
        int aggregateCount = 0)
    {
        var wire = Read<WirePage>(value);
        if (
            wire.SnapshotRevision is null ||
            wire.Rows is null)
        {
            throw InvalidResponse();
        }
        long? totalCount = null;
        // A requested total must be an Int64 no smaller than the rows on this page; 3 rows with
        // totalCount 2 are rejected. When not requested, the member must be absent, and even an
        // explicit null is refused.
        if (includeTotalCount)
        {
            if (
                wire.TotalCount.ValueKind != JsonValueKind.Number ||
                !wire.TotalCount.TryGetInt64(out var total) ||
                total < wire.Rows.Length
            )
            {
                throw InvalidResponse();
            }
            totalCount = total;
        }
        else if (wire.TotalCount.ValueKind != JsonValueKind.Undefined)
        {
            throw InvalidResponse();
        }
        var publishedFields = publication?.Fields.ToDictionary(
            static field => field.Name,
            StringComparer.Ordinal);
        var rows = new List<QueryRow>(wire.Rows.Length);
        foreach (var row in wire.Rows)
        {
            if (row is null)
            {
                throw InvalidResponse();
            }
            var values = ReadRowValues(
                row,
                publishedFields,
                requireExactProjection,
                outputFields);
            int? id = null;
            // When ids are requested each row needs an Int32 id. When they are not, any id member
            // is rejected.
            if (includeRecordIds)
            {
                if (
                    row.Id.ValueKind != JsonValueKind.Number ||
                    !row.Id.TryGetInt32(out var result))
                {
                    throw InvalidResponse();
                }
                id = result;
            }
            else if (row.Id.ValueKind != JsonValueKind.Undefined)
            {
                throw InvalidResponse();
            }
            long? groupCount = null;
            // A requested group count must be a positive Int64, so 0 is rejected.
            if (includeGroupCounts)
            {
                if (
                    row.GroupCount.ValueKind != JsonValueKind.Number ||
                    !row.GroupCount.TryGetInt64(out var result) ||
                    result <= 0
                )
                {
                    throw InvalidResponse();
                }
                groupCount = result;
            }
            else if (row.GroupCount.ValueKind != JsonValueKind.Undefined)
            {
                throw InvalidResponse();
            }
            rows.Add(new QueryRow(values)
            {
                Id = id,
                GroupCount = groupCount,
                Aggregates = ReadAggregates(
                    row.Aggregates,
                    aggregateCount),
            });
        }
        var page = new QueryPage(
            wire.SnapshotRevision,
            wire.NextCursor,
            rows)
        {
            TotalCount = totalCount,
        };
        if (!page.HasExpectedRecordIds(includeRecordIds))
        {
            throw InvalidResponse();
        }
        return page;
    }

    /// <summary>
    /// A count of 0 means the member must be absent. Otherwise the array must have exactly count
    /// entries, each an invariant decimal string or null. With count 2, ["12.50", null] passes,
    /// while [12.5, null] fails because numbers must arrive as strings.
    /// </summary>
    private static string?[]? ReadAggregates(
        JsonElement value,
        int count)
    {
        if (count == 0)
        {
            if (value.ValueKind != JsonValueKind.Undefined)
            {
                throw InvalidResponse();
            }
            return null;
        }
        if (
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() != count)
        {
            throw InvalidResponse();
        }
        var result = new string?[count];
        var index = 0;
        foreach (var aggregate in value.EnumerateArray())
        {
            // index cannot run past the array, because its length was checked to equal count.
            result[index++] = aggregate.ValueKind switch
            {
                JsonValueKind.String when aggregate.GetString() is
                { } text && IsInvariantDecimal(text.AsSpan()) => text,
                JsonValueKind.Null => null,
                _ => throw InvalidResponse(),
            };
        }
        return result;
    }

    /// <summary>
    /// Exact mode compares value counts before anything is decoded. Every value is decoded and
    /// validated, even one that outputFields will drop. The test `!= false` keeps a value when
    /// outputFields is null or contains its name.
    /// </summary>
    private static Dictionary<string, LegacyValue> ReadRowValues(
        WireRow row,
        IReadOnlyDictionary<string, ClassField>? publishedFields,
        bool requireExactProjection,
        IReadOnlySet<string>? outputFields)
    {
        if (row.Values is null
            || (requireExactProjection &&
                row.Values.Count != publishedFields!.Count))
        {
            throw InvalidResponse();
        }
        // The capacity is only a size hint; outputFields may list names the row does not have.
        var values = new Dictionary<string, LegacyValue>(
            outputFields?.Count ?? row.Values.Count,
            StringComparer.Ordinal);
        foreach (var (name, value) in row.Values)
        {
            ClassField? published = null;
            // A blank name is always rejected. An unpublished name is rejected only when a
            // publication is supplied.
            if (
                string.IsNullOrWhiteSpace(name) ||
                publishedFields is not null &&
                !publishedFields.TryGetValue(name, out published))
            {
                throw InvalidResponse();
            }
            var decoded = ReadValue(value, published);
            if (outputFields?.Contains(name) != false)
            {
                values.Add(name, decoded);
            }
        }
        return values;
    }

    /// <summary>
    /// Without a published field, any string, null, Int64 or boolean is accepted. With one, the
    /// JSON kind must fit the field type: strings for Text, Decimal, Date, Time and DateTime,
    /// numbers for Integer and Reference, and true or false for Boolean. Anything else, such as
    /// arrays, objects, fractions, or a number for a Decimal field, throws.
    /// </summary>
    private static LegacyValue ReadValue(
        JsonElement value,
        ClassField? published)
    {
        var type = published?.Type;
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
            {
                var text = value.GetString();
                if (type is { } stringType && !IsPublishedString(
                        stringType,
                        text))
                {
                    throw InvalidResponse();
                }
                return LegacyValue.FromText(text);
            }
            // The result is the default LegacyValue when null is allowed: an unpublished value or
            // a nullable field.
            case JsonValueKind.Null:
                return published?.Nullable ?? true
                    ? default
                    : throw InvalidResponse();
            case JsonValueKind.Number
                when (type is null || type == LegacyFieldType.Integer) &&
                     value.TryGetInt64(out var integer):
                return LegacyValue.FromInteger(integer);
            // A Reference must be a non-zero Int32; 0 or 3000000000 falls through to the default
            // branch and throws.
            case JsonValueKind.Number
                when type == LegacyFieldType.Reference &&
                     value.TryGetInt32(out var reference) &&
                     reference != 0:
                return LegacyValue.FromInteger(reference);
            case JsonValueKind.True or JsonValueKind.False
                when type is null || type == LegacyFieldType.Boolean:
                return LegacyValue.FromBoolean(value.GetBoolean());
            default:
                throw InvalidResponse();
        }
    }

    /// <summary>
    /// Integer, Boolean and Reference reach IsInvariantTemporal, whose default arm returns false,
    /// so a string for those types is rejected.
    /// </summary>
    private static bool IsPublishedString(
        LegacyFieldType type,
        string? text) =>
        type switch
        {
            LegacyFieldType.Text => true,
            LegacyFieldType.Decimal =>
                IsInvariantDecimal(text.AsSpan()),
            _ => IsInvariantTemporal(type, text),
        };

    /// <summary>
    /// Formats are exact and culture-invariant, with no offset or zone. Times and date-times need
    /// exactly three millisecond digits, so a time written without them is rejected.
    /// </summary>
    internal static bool IsInvariantTemporal(
        LegacyFieldType type,
        string? text) =>
        type switch
        {
            LegacyFieldType.Date => DateOnly.TryParseExact(
                text,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _),
            LegacyFieldType.Time => TimeOnly.TryParseExact(
                text,
                "HH:mm:ss.fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _),
            LegacyFieldType.DateTime => DateTime.TryParseExact(
                text,
                "yyyy-MM-dd'T'HH:mm:ss.fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _),
            _ => false,
        };

    /// <summary>
    /// Accepts an optional leading minus, at least one digit, and optionally one dot followed by at
    /// least one digit. "-12.50" passes; ".5", "5.", "+1", "1e3", "-" and "1.2.3" fail, the last
    /// because "2.3" contains a non-digit.
    /// </summary>
    internal static bool IsInvariantDecimal(ReadOnlySpan<char> text)
    {
        if (!text.IsEmpty && text[0] == '-')
        {
            text = text[1..];
        }
        var dot = text.IndexOf('.');
        return IsDigits(dot < 0 ? text : text[..dot]) &&
               (dot < 0 || IsDigits(text[(dot + 1)..]));
    }

    /// <summary>
    /// Only ASCII 0 to 9 count, and an empty span is never digits.
    /// </summary>
    internal static bool IsDigits(ReadOnlySpan<char> digits) =>
        !digits.IsEmpty && digits.IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Returns the exception instead of throwing it, so callers can use it in throw statements and
    /// throw expressions inside switch arms.
    /// </summary>
    public static LegacyAdapterException InvalidResponse() =>
        new(LegacyAdapterFailure.InvalidAdapterResponse);

    /// <summary>
    /// A missing element or a JSON null both end as InvalidResponse. So does any JsonException,
    /// which includes unknown or duplicate properties, missing required parameters and exceeding
    /// MaxDepth.
    /// </summary>
    private static T Read<T>(JsonElement? value)
        where T : class
    {
        try
        {
            var parsed = value.HasValue
                ? JsonSerializer.Deserialize<T>(value.Value, Json)
                : null;
            return parsed ?? throw InvalidResponse();
        }
        catch (JsonException)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// Constructor parameters are required by the serializer options. The JsonElement properties
    /// stay Undefined when absent, and ReadOptionalCapabilityStatus maps that to null.
    /// </summary>
    private sealed record WireDescriptor(
        int ContractVersion,
        string? AdapterVersion,
        int DbVersion,
        string? Status)
    {
        public JsonElement MetadataStatus { get; init; }
        public JsonElement ClassTreeStatus { get; init; }
        public JsonElement QueryOrderingStatus { get; init; }
        public JsonElement QueryStartsWithStatus { get; init; }
        public JsonElement QueryContainsStatus { get; init; }
        public JsonElement QueryNullFilterStatus { get; init; }
        public JsonElement QueryConditionTreeStatus { get; init; }
        public JsonElement QueryEqualityStatus { get; init; }
        public JsonElement QueryRangeStatus { get; init; }
        public JsonElement QueryReferenceEqualityStatus { get; init; }
        public JsonElement QueryTemporalComparisonStatus { get; init; }
        public JsonElement QueryRecordIdsStatus { get; init; }
        public JsonElement ReadRecordStatus { get; init; }
        public JsonElement QueryGroupCountStatus { get; init; }
        public JsonElement QueryGroupAggregatesStatus { get; init; }
        public JsonElement QueryGroupOrderingStatus { get; init; }
        public JsonElement QueryDistinctStatus { get; init; }
        public JsonElement QueryTotalCountStatus { get; init; }
        public JsonElement QueryNativeProjectionStatus { get; init; }
    }

    /// <summary>
    /// Fields is required, but the class must still check it for an explicit null. The JsonElement
    /// members let ReadClass tell absent apart from null for each optional collection.
    /// </summary>
    private sealed record WireClass(
        int Id,
        string? Name,
        string? ModelRevision,
        WireField[] Fields)
    {
        public JsonElement LocalizedLabel { get; init; }
        public JsonElement References { get; init; }
        public JsonElement ReverseReferences { get; init; }
        public JsonElement UniqueConstraints { get; init; }
        public JsonElement Extensions { get; init; }
    }

    /// <summary>
    /// Version is a required number. AttributeId, when present, must be an Int32.
    /// </summary>
    private sealed record WireExtension(
        string? Kind,
        int Version,
        string? Payload)
    {
        public JsonElement AttributeId { get; init; }
    }

    /// <summary>
    /// Nullable is required, and it controls whether ReadValue accepts a null value or default for
    /// this field.
    /// </summary>
    private sealed record WireField(
        string? Name,
        string? Type,
        bool Nullable)
    {
        public JsonElement AttributeId { get; init; }
        public JsonElement DeclaringClassId { get; init; }
        public JsonElement LocalizedLabel { get; init; }
        public JsonElement RequiredInCard { get; init; }
        public JsonElement IsCalculatedAttribute { get; init; }
        public JsonElement ReadOnlyInSchema { get; init; }
        public JsonElement MaxTextLength { get; init; }
        public JsonElement DefaultValue { get; init; }
    }

    /// <summary>
    /// Rows and SnapshotRevision may be deserialized as null and are then rejected in ReadPage;
    /// NextCursor may stay null.
    /// </summary>
    private sealed record WirePage(
        string? SnapshotRevision,
        string? NextCursor,
        WireRow[]? Rows)
    {
        public JsonElement TotalCount { get; init; }
    }

    private sealed record WireRelatedRecord(int ClassId, WireRow? Record);

    /// <summary>
    /// Shared by single records and page rows. Which of Id, GroupCount and Aggregates must be
    /// present is decided by DecodeRecord or ReadPage.
    /// </summary>
    private sealed record WireRow(Dictionary<string, JsonElement>? Values)
    {
        public JsonElement Id { get; init; }
        public JsonElement GroupCount { get; init; }
        public JsonElement Aggregates { get; init; }
    }
}
