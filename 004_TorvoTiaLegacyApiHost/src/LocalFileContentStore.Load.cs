using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class LocalFileContentStore
{
    /// <summary>
    /// Loads every content checkpoint with its content file, then every version history, then
    /// rebuilds the version reference counts. A checkpoint that cannot be read, or whose content
    /// is gone or damaged, is counted in unreadableCheckpoints instead of being loaded; an invalid
    /// history fails the load.
    /// </summary>
    private void LoadCheckpoints()
    {
        string[] names = directory.Names().ToArray();
        foreach (string name in names)
        {
            if (!TryGetCheckpointId(name, CheckpointSuffix, out Guid id))
                continue;
            FileStream? stream = null;
            try
            {
                Checkpoint state = ReadCheckpoint(name, id);
                stream = directory.OpenPrivateContent(id)
                    ?? throw new InvalidDataException("File content is missing.");
                RecoverContent(state, stream);
                entries.Add(id, new Entry(state) { Stream = stream });
                reservedBytes += state.Metadata.Length;
            }
            catch (Exception error) when (error is InvalidDataException or JsonException)
            {
                stream?.Dispose();
                unreadableCheckpoints++;
            }
        }
        foreach (string name in names)
        {
            if (TryGetCheckpointId(name, HistorySuffix, out Guid id))
                LoadVersionHistory(name, id);
        }
        RestoreVersionReferences();
    }

    /// <summary>
    /// Reads what SaveSealedCheckpoint wrote: the 32-byte SHA-256 of the JSON, then the JSON.
    /// Null when the file is absent; a wrong digest or size is invalid data.
    /// </summary>
    private T? ReadSealedCheckpoint<T>(string name) where T : class
    {
        using FileStream? file = directory.OpenPublishedPackage(name);
        if (file is null)
            return null;
        if (file.Length < 32 || file.Length > 32 + MaximumCheckpointBytes)
            throw new InvalidDataException("Invalid sealed checkpoint size.");
        byte[] contents = new byte[file.Length];
        file.ReadExactly(contents);
        if (!SHA256.HashData(contents.AsSpan(32)).AsSpan().SequenceEqual(contents.AsSpan(0, 32)))
            throw new InvalidDataException("Sealed checkpoint digest mismatch.");
        return JsonSerializer.Deserialize<T>(contents.AsSpan(32), CheckpointJson);
    }
}
