/*
 * Builds a catalog of connector manifests from raw manifest strings and checks whether a given
 * connector release fits a database version and the operation and event capabilities a caller
 * supplies. Load passes each string to ConnectorManifestReader, rejects repeated ID and release
 * pairs and IDs whose releases disagree on kind or origin, and returns a catalog only when no
 * diagnostic was produced. CheckCompatibility then looks a release up by ID and version and checks
 * its declared business commands and events against the capability maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts.Catalog
{
    public sealed class ConnectorCatalog
    {
        /// <summary>
        /// Keyed by (Id, ReleaseVersion), so one ID can have several releases. Find and
        /// CheckCompatibility read from here.
        /// </summary>
        readonly Dictionary<(string, string), ConnectorManifest> releases;
        ConnectorCatalog(Dictionary<(string, string), ConnectorManifest> releases)
        {
            this.releases = releases;
            // Ordinal by ID, then by parsed version rather than text, so release "1.9" comes
            // before "1.10".
            Entries = Array.AsReadOnly(
                releases.Values.OrderBy(item => item.Id, StringComparer.Ordinal)
                    .ThenBy(item => Version.Parse(item.ReleaseVersion)).ToArray());
        }

        public IReadOnlyList<ConnectorManifest> Entries { get; }

        public static ConnectorCatalogLoadResult Load(IEnumerable<string> manifests)
        {
            ArgumentNullException.ThrowIfNull(manifests);
            var diagnostics = new List<ConnectorManifestDiagnostic>();
            var releases = new Dictionary<(string, string), ConnectorManifest>();
            var identities = new Dictionary<string, (ConnectorKind, ConnectorOrigin)>(StringComparer.Ordinal);
            // Counts every input, including ones that yield no manifest, so each diagnostic's
            // index matches the input's position.
            var index = 0;
            foreach (var value in manifests)
            {
                var manifest = ConnectorManifestReader.Read(value, index, diagnostics);
                // A null manifest is skipped without adding anything here.
                if (manifest is not null)
                {
                    var identity = (manifest.Kind, manifest.Origin);
                    // The ID's kind and origin are recorded only once a release is accepted. For
                    // example, "a" 1.0 as one kind followed by "a" 2.0 as another kind gives
                    // CONFLICTING_IDENTITY at the second index.
                    if (!releases.TryAdd((manifest.Id, manifest.ReleaseVersion), manifest))
                    {
                        diagnostics.Add(new(index, "DUPLICATE_RELEASE", "releaseVersion", "The ID and release version already occur in the catalog."));
                    }
                    else if (!identities.TryAdd(manifest.Id, identity) && (identities[manifest.Id] != identity))
                    {
                        diagnostics.Add(new(index, "CONFLICTING_IDENTITY", "id", "Releases of the same ID must agree on kind and origin."));
                    }
                }
                index++;
            }
            // All or nothing: a single diagnostic from any manifest means no catalog is returned.
            return diagnostics.Count is 0
                ? new(new(releases), [])
                : new(null, diagnostics.AsReadOnly());
        }

        /// <summary>
        /// Returns null when the pair is absent.
        /// </summary>
        public ConnectorManifest Find(string id, string releaseVersion)
            => releases.GetValueOrDefault((id, releaseVersion));

        public ConnectorCompatibility CheckCompatibility(string id, string releaseVersion,
            LegacyDatabaseVersion dbVersion,
            IReadOnlyDictionary<string, OperationCapability> operationCapabilities = null,
            IReadOnlyDictionary<string, OperationCapability> eventCapabilities = null)
        {
            var manifest = Find(id, releaseVersion);
            // These two checks return a single issue at once, so declarations are not examined for
            // an unknown release or an unsupported database.
            if (manifest is null)
            {
                return new([new(
                    "UNKNOWN_RELEASE",
                    null, null)]);
            }
            if (!manifest.SupportedDatabaseVersions.Contains(dbVersion))
            {
                return new([new(
                    "UNSUPPORTED_DATABASE_VERSION",
                    null, null)]);
            }
            var issues = new List<ConnectorCompatibilityIssue>();
            CheckDeclarations(
                manifest.BusinessCommands,
                operationCapabilities, "OPERATION", issues);
            CheckDeclarations(
                manifest.Events,
                eventCapabilities, "EVENT", issues);
            return new(issues.AsReadOnly());
        }

        static void CheckDeclarations(IReadOnlyList<string> declarations,
            IReadOnlyDictionary<string, OperationCapability> metadata, string category,
            List<ConnectorCompatibilityIssue> issues)
        {
            // With nothing declared, no issue is raised even when the metadata map is null.
            if (declarations.Count is 0)
            {
                return;
            }
            // Copied so lookups are ordinal, whatever comparer the caller's map uses.
            var byName = metadata is null
                ? null
                : new Dictionary<string, OperationCapability>(metadata, StringComparer.Ordinal);
            // Sorted so the issues come out in the same order for the same input.
            foreach (var name in declarations.Order(StringComparer.Ordinal))
            {
                if (byName is null)
                {
                    issues.Add(new(category + "_METADATA_MISSING", name, null));
                }
                else if (!byName.TryGetValue(name, out var capability))
                {
                    issues.Add(new(
                        "UNKNOWN_" + category,
                        name, null));
                }
                else if (capability is null || !Enum.IsDefined(capability.Status))
                {
                    issues.Add(new(category + "_METADATA_INVALID", name, null));
                }
                else if (capability.Status is not (LegacyCapabilityStatus.Stable
                    or LegacyCapabilityStatus.Experimental))
                {
                    issues.Add(new(category + "_UNAVAILABLE", name, capability.Status));
                }
            }
        }
    }
}
