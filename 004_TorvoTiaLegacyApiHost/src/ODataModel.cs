/*
 * Builds the OData v4 read model for one legacy class publication. From keeps the fields that
 * carry an attribute id, names and sorts them, validates them, and hashes the result into a
 * fingerprint. Metadata renders the CSDL XML for that model, and Service builds the service
 * document that points to it. Property.Encode turns each stored value into a JSON-ready value for
 * its field type. Invalid input ends in NativeReadPayload.InvalidResponse or a
 * LegacyAdapterException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// Holds the class id, the properties in ordinal name order, and a hex SHA-256 fingerprint of the
/// published shape.
/// </summary>
internal sealed record ODataModel(
    int ClassId,
    ODataModel.Property[] Properties,
    string Fingerprint,
    string ModelRevision)
{
    /// <summary>
    /// Emitted both as the entity key and as a non-nullable Edm.Int32 property, ahead of the
    /// attribute properties.
    /// </summary>
    internal const string Key = "RecordId";
    internal const string EntitySet = "Records";

    internal static ODataModel From(ClassModel publication, int classId, AdapterDescriptor descriptor, int? protocol)
    {
        // The publication must match classId before any of its fields are read.
        if (!NativeReadPayload.IsValidClass(publication, classId))
        {
            throw NativeReadPayload.InvalidResponse();
        }

        // A field's name comes from its attribute id, so -12 becomes AttrN12 and 7 becomes AttrP7.
        // Sorting ordinally keeps the property order, and so the fingerprint, independent of field
        // order. EdmType throws for an unmapped type.
        var properties = publication.Fields.Where(field => field.AttributeId.HasValue)
            .Select(field => new Property(
                PropertyName(field.AttributeId!.Value),
                field,
                EdmType(field.Type)))
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();
        // Two fields with the same attribute id would get the same property name, so duplicates
        // are rejected.
        if (properties.Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
        {
            throw NativeReadPayload.InvalidResponse();
        }

        // Zero eligible SELECT members with snapshot fields present structurally proves every
        // selected emitted attribute was malformed and removed. Malformed-only is invalid; an
        // entirely empty class remains a valid empty metadata surface.
        if ((properties.Length == 0 && publication.Fields.Count != 0) ||
            (properties.Length > 0 && !QueryProjection.IsValid(properties.Select(property => property.Field.Name).ToArray())))
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.PublicationLimitExceeded);
        }

        // The fingerprint input covers the model revision, each property's name, field name, type
        // and nullability, the descriptor versions and the protocol. A change in any of these
        // changes the hash.
        var publicationBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            publication.ModelRevision,
            Properties = properties.Select(property => new
            {
                property.Name,
                FieldName = property.Field.Name,
                property.Field.Type,
                property.Field.Nullable
            }),
            descriptor.DbVersion,
            descriptor.ContractVersion,
            descriptor.AdapterVersion,
            protocol
        });
        // Gives 64 uppercase hex characters.
        var fingerprint = Convert.ToHexString(SHA256.HashData(publicationBytes));
        return new ODataModel(classId, properties, fingerprint, publication.ModelRevision);
    }

    /// <summary>
    /// The service document: its metadata link and the one entity set.
    /// </summary>
    internal static Dictionary<string, object?> Service(string metadata) => new()
    {
        ["@odata.context"] = metadata,
        ["value"] = new[] { new Dictionary<string, object?> { ["name"] = EntitySet, ["kind"] = "EntitySet", ["url"] = metadata[..^"$metadata".Length] + EntitySet } },
    };

    /// <summary>
    /// Returns the CSDL document as UTF-8 bytes with no indentation.
    /// </summary>
    internal byte[] Metadata()
    {
        XNamespace edmx = "http://docs.oasis-open.org/odata/ns/edmx";
        XNamespace edm = "http://docs.oasis-open.org/odata/ns/edm";
        // Class 5 yields ClassP5 and class -3 yields ClassN3. The same name is used by the
        // EntitySet's qualified EntityType.
        var entityType = "Class" + IdentifierSuffix(ClassId);
        // Decimal properties get Scale variable and Time properties get Precision 3. Other types
        // yield null, which XElement ignores as content.
        var document = new XElement(edmx + "Edmx",
            new XAttribute(XNamespace.Xmlns + "edmx", edmx.NamespaceName),
            new XAttribute("Version", "4.0"),
            new XElement(edmx + "DataServices",
                new XElement(edm + "Schema",
                    new XAttribute("Namespace", "TorvoTia.Legacy"),
                    new XElement(edm + "EntityType",
                        new XAttribute("Name", entityType),
                        new XElement(edm + "Key",
                            new XElement(edm + "PropertyRef", new XAttribute("Name", Key))),
                        new XElement(edm + "Property",
                            new XAttribute("Name", Key),
                            new XAttribute("Type", "Edm.Int32"),
                            new XAttribute("Nullable", false)),
                        Properties.Select(property => new XElement(edm + "Property",
                            new XAttribute("Name", property.Name),
                            new XAttribute("Type", property.EdmType),
                            new XAttribute("Nullable", property.Field.Nullable),
                            property.Field.Type switch
                            {
                                LegacyFieldType.Decimal => new XAttribute("Scale", "variable"),
                                LegacyFieldType.Time => new XAttribute("Precision", 3),
                                _ => null!
                            }))),
                    new XElement(edm + "EntityContainer",
                        new XAttribute("Name", "ReadService"),
                        new XElement(edm + "EntitySet",
                            new XAttribute("Name", EntitySet),
                            new XAttribute("EntityType", "TorvoTia.Legacy." + entityType))))));
        return Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
    }

    internal sealed record Property(string Name, ClassField Field, string EdmType)
    {
        /// <summary>
        /// Only Integer, Decimal and Boolean properties can be used for ordering.
        /// </summary>
        internal bool CanOrder => Field.Type is LegacyFieldType.Integer or LegacyFieldType.Decimal or LegacyFieldType.Boolean;

        /// <summary>
        /// Returns a string, an int, a bool or null, according to the field type. Any value that
        /// fails its type's check throws an invalid-response error.
        /// </summary>
        internal object? Encode(LegacyValue value)
        {
            // A null in a non-nullable field is not returned here and falls through to the type
            // switch.
            if (value.IsNull && Field.Nullable)
            {
                return null;
            }

            // Integers are written as strings, so 64-bit values keep full precision in clients
            // that read JSON numbers as doubles. Reference values must fit Edm.Int32 and must not
            // be zero.
            return Field.Type switch
            {
                LegacyFieldType.Text when value.GetString() is { } text => text,
                LegacyFieldType.Integer when value.GetInteger() is { } integer => integer.ToString(CultureInfo.InvariantCulture),
                LegacyFieldType.Decimal when value.GetString() is { } decimalText &&
                    NativeReadPayload.IsInvariantDecimal(decimalText) => decimalText,
                LegacyFieldType.Reference when value.GetInteger() is { } integer &&
                    integer is >= int.MinValue and <= int.MaxValue && integer != 0 => value.GetInteger()!.Value,
                LegacyFieldType.Boolean when value.GetBoolean() is { } boolean => boolean,
                LegacyFieldType.Date or LegacyFieldType.Time or LegacyFieldType.DateTime
                    when value.GetString() is { } temporal &&
                    NativeReadPayload.IsInvariantTemporal(Field.Type, temporal) => temporal,
                _ => throw NativeReadPayload.InvalidResponse()
            };
        }
    }

    /// <summary>
    /// Accepts Attr, then N or P, then one to ten digits, the shape PropertyName produces. For
    /// example AttrP7 (6 characters) and AttrN2147483648 (15 characters) both pass.
    /// </summary>
    internal static bool IsAttributePropertyName(string name) =>
        name.Length is >= 6 and <= 15 &&
        name.StartsWith("Attr", StringComparison.Ordinal) &&
        name[4] is 'N' or 'P' &&
        name.AsSpan(5).IndexOfAnyExceptInRange('0', '9') < 0;

    private static string PropertyName(int id) => "Attr" + IdentifierSuffix(id);

    /// <summary>
    /// Widening to long before Math.Abs avoids overflow for int.MinValue, which yields N2147483648.
    /// </summary>
    private static string IdentifierSuffix(int id) => (id < 0 ? "N" : "P") +
        Math.Abs((long)id).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// DateTime is exposed as Edm.String, while Date and Time map to Edm.Date and Edm.TimeOfDay.
    /// Integer uses Edm.Int64 and Reference uses Edm.Int32.
    /// </summary>
    private static string EdmType(LegacyFieldType type) => type switch
    {
        LegacyFieldType.Text or LegacyFieldType.DateTime => "Edm.String",
        LegacyFieldType.Integer => "Edm.Int64",
        LegacyFieldType.Reference => "Edm.Int32",
        LegacyFieldType.Decimal => "Edm.Decimal",
        LegacyFieldType.Boolean => "Edm.Boolean",
        LegacyFieldType.Date => "Edm.Date",
        LegacyFieldType.Time => "Edm.TimeOfDay",
        _ => throw NativeReadPayload.InvalidResponse()
    };
}
