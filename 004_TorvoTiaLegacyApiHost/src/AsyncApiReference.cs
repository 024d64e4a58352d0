/*
 * Builds an AsyncAPI 3.0.0 document for the committed-change, change-feed and replay message
 * shapes, serializes it once to indented UTF-8 JSON and hands out read-only streams over those
 * cached bytes. CreateDocument runs inside a Lazy, so the first OpenDocument call pays for the
 * reflection and serialization. Its local functions share three collections: AddMessage writes an
 * object schema per contract type from the serializer's own property metadata, AddExample writes a
 * message entry with sample payloads, and both route non-primitive types through Reference, which
 * records each referenced type. A final check requires every referenced type to have a schema
 * before the document is emitted.
 */
using System.Reflection;
using TorvoTia.LegacyApi.Contracts;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace TorvoTia.LegacyApi.Host;

/// <summary>Exposes the read-only public AsyncAPI contract document.</summary>
internal static class AsyncApiReference
{
    internal const string FileName = "asyncapi.v1.json";
    internal const string OperationId = "downloadAsyncApiV1";
    /// <summary>
    /// Prefix of the local pointer in every $ref that Reference builds; the target is the CLR type
    /// name, so schema keys must also be typeof(T).Name.
    /// </summary>
    const string SchemaPrefix = "#/components/schemas/";

    /// <summary>
    /// Shared by schema generation and example serialization, so the camelCase names listed under
    /// properties and required are the same names the example payloads carry. The explicit resolver
    /// supplies the reflection metadata that GetTypeInfo enumerates in AddMessage.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        WriteIndented = true
    };

    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs CreateDocument at most once and caches an
    /// exception it throws, so a failed reference check makes every later OpenDocument call throw
    /// the same error.
    /// </summary>
    static readonly Lazy<byte[]> Document = new(CreateDocument);

    /// <summary>
    /// Each caller gets its own stream and position over the one shared buffer; writable: false
    /// keeps callers from altering the cached bytes.
    /// </summary>
    internal static Stream OpenDocument() => new MemoryStream(Document.Value, writable: false);

    static byte[] CreateDocument()
    {
        var schemas = new JsonObject();
        var messages = new JsonObject();
        // Every type passed to Reference lands here, including the payload type of each example
        // message, and is checked against schemas once all entries are built.
        var referenced = new HashSet<Type>();

        // Each AddMessage call adds one schema keyed by the type name; JsonObject.Add throws on a
        // duplicate key, so a contract can be described only once.
        AddMessage<ExchangePublicationPin>(
            "modelContext identifies the caller-visible publication context. " +
            "modelRevision pins the exact publication in that context. " +
            "Treat both as opaque and compare by exact equality.");
        AddMessage<ChangeFeedScope>(
            "The publication pin and signed classId identify the authorized class scope. " +
            "Resolve class and field identities from that publication.");
        AddMessage<CommittedChangeScope>(
            "Pins the publication, class, exact snapshotRevision, starting position and ordered, " +
            "nonempty projection of distinct published field names. Each delta page must repeat the " +
            "same scope.");
        AddMessage<LegacyRecord>(
            "The nonzero signed record id is scoped to the class. Values are keyed by published field name. " +
            "A missing patch key leaves that field unchanged, while an explicit null represents a null value.");
        AddMessage<CommittedChangeSnapshot>(
            "Supplied snapshot and starting checkpoint for local CDC materialization. Opening it requires " +
            "isComplete and a full value projection for each distinct record.");
        AddMessage<CommittedRecordChange>(
            "One committed position link from fromPosition to toPosition. An upsert patches an existing " +
            "record or supplies the full projection for a new record. A deletion carries the record ID " +
            "with an empty values object.");
        // The trailing argument is converted to camelCase and matched against serialized property
        // names, so here the changes array is capped at 500 items; the replay page below passes
        // Events the same way.
        AddMessage<CommittedChangePage>(
            "An ordered delta for the pinned snapshot over (fromPosition, toPosition]. The local reader " +
            "advances only on a complete contiguous page. A complete empty page can also advance the " +
            "checkpoint. Conflicting repeats are rejected.", "Changes");
        AddMessage<ChangeFeedObservation>(
            "One supplied observation. position is local to its stream. eventId and contentKey use a " +
            "common identity and content scheme within the compared scope. Match by event identity and " +
            "comparable content, never by comparing outbox and CDC positions.");
        AddMessage<ChangeFeedBatch>(
            "windowId identifies the same logical business window independently of either stream's " +
            "positions. isComplete attests the local range (fromPosition, throughPosition]. An unmatched " +
            "observation is a confirmed gap only when both sides attest complete coverage of the same window.");
        AddMessage<CommittedEventObservation>(
            "An event links fromPosition to event.position. revision identifies the exact observed event " +
            "revision and aggregateId belongs to scope. The filter uses the supplied typed image, including needed values for a deletion. " +
            "A repeated event identity must preserve its revision, aggregate, content and values.");
        AddMessage<CommittedEventReplayPage>(
            "isComplete attests committed order over (fromPosition, throughPosition]. Local review " +
            "pins the publication and the separately supplied exact subscription and saved filter revisions. " +
            "The last safe position advances only over complete contiguous pages, including filtered observations.",
            "Events");

        // The enum and LegacyValue schemas are written by hand because AddMessage only describes
        // object contracts, and generated schemas reference both. The enum values are serialized
        // with the same options, so the listed values and the value-to-name pairs in the
        // description match what example payloads contain.
        schemas["CommittedRecordChangeKind"] = new JsonObject
        {
            ["type"] = "integer",
            ["enum"] = JsonSerializer.SerializeToNode(
                Enum.GetValues<CommittedRecordChangeKind>(),
                Json),
            ["description"] = string.Join(
                ", ",
                Enum.GetValues<CommittedRecordChangeKind>()
                    .Select(kind => $"{JsonSerializer.Serialize(kind, Json)} = {kind}")) + "."
        };
        // Covers each JSON form a LegacyValue may take; minimum and maximum bound the integer form
        // to the signed 64-bit range.
        schemas["LegacyValue"] = new JsonObject
        {
            ["type"] = new JsonArray("string", "integer", "boolean", "null"),
            ["minimum"] = long.MinValue,
            ["maximum"] = long.MaxValue,
            ["description"] =
                "Use the published field type to interpret values. Decimal and text are JSON strings. " +
                "Integer and reference values are signed JSON integers. Boolean and null use their JSON types."
        };

        // The sample values are linked so the examples agree with the message rules: positions
        // chain a to b to c, record id 2 and class id 1 are nonzero, and the observation at
        // position-b falls inside the batch range a to b.
        var publication = new ExchangePublicationPin("example-model", "model-r1");
        var feedScope = new ChangeFeedScope(publication, 1);
        var values = new Dictionary<string, LegacyValue>(StringComparer.Ordinal)
        {
            ["amount"] = LegacyValue.FromDecimal(12.50m),
            ["flag"] = LegacyValue.FromBoolean(true),
            ["label"] = LegacyValue.FromText("Synthetic example"),
            ["optional"] = default,
            ["quantity"] = LegacyValue.FromInteger(42)
        }.ToImmutableDictionary(StringComparer.Ordinal);
        // The projection is the ordinal sort of the sample keys, amount, flag, label, optional,
        // quantity, giving the ordered, distinct, nonempty field list the scope description
        // requires.
        var scope = new CommittedChangeScope(
            publication,
            feedScope.ClassId,
            "snapshot-r1",
            "position-a",
            values.Keys.Order(StringComparer.Ordinal).ToArray().ToImmutableArray());
        var baseRecord = new LegacyRecord(2, values);
        // The upsert patch carries only amount, showing that missing keys leave the other fields
        // unchanged.
        var delta = new LegacyRecord(baseRecord.Id, ImmutableDictionary<string, LegacyValue>.Empty.Add("amount", values["amount"]));
        var upsert = new CommittedRecordChange(
            "position-a",
            "position-b",
            CommittedRecordChangeKind.Upsert,
            delta);
        // The deletion keeps the record id and sends an empty values object.
        var deletion = new CommittedRecordChange(
            "position-b",
            "position-c",
            CommittedRecordChangeKind.Delete,
            new LegacyRecord(baseRecord.Id, ImmutableDictionary<string, LegacyValue>.Empty));
        var observation = new ChangeFeedObservation("position-b", "event-a", "content-a");
        var replayed = new CommittedEventObservation(
            feedScope,
            observation,
            "event-r1",
            baseRecord.Id,
            "position-a",
            values);

        // The snapshot is complete and holds the full projection for its single record, which is
        // what opening a snapshot requires.
        AddExample(new CommittedChangeSnapshot(
            scope,
            true,
            new[] { baseRecord }.ToImmutableArray()));
        // With an array argument T is the element type, so this call writes a
        // CommittedRecordChange message with two examples.
        AddExample(new[] { upsert, deletion });
        // The page spans position-a to position-c, exactly the links of its two changes.
        AddExample(new CommittedChangePage(
            scope,
            "position-a",
            "position-c",
            true,
            new[] { upsert, deletion }.ToImmutableArray()));
        AddExample(new[] { observation });
        AddExample(new ChangeFeedBatch(
            feedScope,
            "window-a",
            "position-a",
            "position-b",
            true,
            new[] { observation }.ToImmutableArray()));
        AddExample(new[] { replayed });
        AddExample(new CommittedEventReplayPage(
            feedScope,
            "position-a",
            "position-b",
            true,
            new[] { replayed }.ToImmutableArray()));

        // Runs after all messages and examples, so both hand-written and generated schemas are in
        // place; a $ref without a target stops the build here instead of reaching the published
        // document.
        foreach (var type in referenced)
        {
            if (!schemas.ContainsKey(type.Name))
            {
                throw new InvalidOperationException($"Missing event reference schema for {type.Name}.");
            }
        }

        // Only components are emitted; no servers or channels are defined.
        var document = new JsonObject
        {
            ["asyncapi"] = "3.0.0",
            ["info"] = new JsonObject
            {
                ["title"] = "TorvoTia Legasy API event contracts",
                ["version"] = "1.0.0",
                ["description"] =
                    "Offline JSON shapes for supplied committed-change, change-feed and subscription replay " +
                    "evidence in this API revision. Servers, channels and live delivery operations are outside " +
                    "the reference scope. Positions and revisions are opaque tokens. Compare positions only " +
                    "within their stream and scope using the supplied links and coverage."
            },
            ["defaultContentType"] = "application/json",
            ["components"] = new JsonObject
            {
                ["messages"] = messages,
                ["schemas"] = schemas
            }
        };
        return JsonSerializer.SerializeToUtf8Bytes(document, Json);

        // Builds a closed object schema for T from the serializer's property list: every
        // serialized property is required and no other property is allowed.
        void AddMessage<T>(
            string description,
            string? boundedPageProperty = null)
        {
            var properties = new JsonObject();
            var requiredProperties = new JsonArray();
            foreach (var property in Json.GetTypeInfo(typeof(T)).Properties)
            {
                var schema = Schema(property.PropertyType);
                // property.Name is the serialized name after the camelCase policy, so the argument
                // is converted the same way before comparing, for example Changes becomes changes.
                if (boundedPageProperty is not null &&
                    property.Name == JsonNamingPolicy.CamelCase.ConvertName(boundedPageProperty))
                {
                    schema["maxItems"] = 500;
                }

                properties.Add(property.Name, schema);
                requiredProperties.Add((JsonNode?)JsonValue.Create(property.Name));
            }
            schemas.Add(typeof(T).Name, new JsonObject
            {
                ["type"] = "object",
                ["description"] = description,
                ["properties"] = properties,
                ["required"] = requiredProperties,
                ["additionalProperties"] = false
            });
        }

        // Maps a CLR type to an inline schema for strings, ints, bools, immutable arrays and the
        // value dictionary, and to a $ref for anything else.
        JsonObject Schema(Type type)
        {
            if (type == typeof(string))
            {
                // The corresponding request contracts reject a null or blank string
                // after deserialization, including an empty input slot. Keep the
                // public schema and request schema equivalent.
                return new JsonObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["maxLength"] = 4096,
                    ["description"] = "Nonblank Unicode string."
                };
            }
            // The inputs do not accept JSON numbers with fractional parts,
            // exponents or overflow. Publish that boundary directly.
            if (type == typeof(int))
            {
                // The not-const-0 clause rejects zero, so every int property, such as classId or a
                // record id, must be nonzero.
                return new JsonObject
                {
                    ["type"] = "integer",
                    ["format"] = "int32",
                    ["minimum"] = int.MinValue,
                    ["maximum"] = int.MaxValue,
                    ["not"] = new JsonObject { ["const"] = 0 }
                };
            }
            if (type == typeof(bool))
            {
                return new JsonObject { ["type"] = "boolean" };
            }
            // Recurses on the element type, so ImmutableArray<string> gets nonblank string items
            // and ImmutableArray<LegacyRecord> gets items referencing LegacyRecord.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ImmutableArray<>))
            {
                // The serializer accepts either an absent member or a JSON array.
                // It cannot deserialize a JSON null into ImmutableArray<T>.
                return new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = Schema(type.GetGenericArguments()[0])
                };
            }
            if (type == typeof(ImmutableDictionary<string, LegacyValue>) ||
                type == typeof(IReadOnlyDictionary<string, LegacyValue>))
            {
                // The DTO requires a string-keyed JSON object, rejects an
                // explicit null value and cannot serialize a null dictionary.
                return new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = Reference(typeof(LegacyValue))
                };
            }
            // Any other type, including enums and nested contracts, becomes a reference and must
            // end up with a schema of the same name.
            return Reference(type);
        }

        JsonObject Reference(Type type)
        {
            // Recording here is what lets the final loop catch a reference with no schema.
            referenced.Add(type);
            return new JsonObject { ["$ref"] = SchemaPrefix + type.Name };
        }

        // Wraps each serialized example in a payload object and adds one message whose payload
        // references T's schema; messages.Add throws if T already has a message.
        void AddExample<T>(params T[] examples)
        {
            var array = new JsonArray();
            foreach (var example in examples)
            {
                array.Add(new JsonObject
                {
                    ["payload"] = JsonSerializer.SerializeToNode(example, Json)
                });
            }
            messages.Add(typeof(T).Name, new JsonObject
            {
                ["name"] = typeof(T).Name,
                ["payload"] = Reference(typeof(T)),
                ["examples"] = array
            });
        }
    }
}
