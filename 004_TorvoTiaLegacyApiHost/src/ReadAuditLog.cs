using System.ComponentModel;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class ReadAuditLog(ILogger<ReadAuditLog> logger, ReadAuditRetention? retention = null) : BackgroundService, IReadAuditSink
{
    internal const int Capacity = 1024;

    internal ReadAuditQueue Queue { get; } = new ReadAuditQueue(Capacity);

    public void TryWrite(ReadAuditEntry entry)
    {
        Queue.TryWrite(entry);
        // The retention sink receives the entry even when the in-memory queue drops it.
        retention?.TryWrite(entry);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using CancellationTokenRegistration shutdown = stoppingToken.Register(Queue.Complete);
        await foreach (ReadAuditEntry entry in Queue.Reader.ReadAllAsync(CancellationToken.None))
        {
            try
            {
                LogRead(logger, entry.Utc, entry.OperationId, entry.ActorId, entry.AppId, entry.DbId,
                    entry.ClassId, entry.RecordId, entry.ApiVersion, entry.DbVersion, entry.AdapterVersion,
                    entry.ModelRevision, entry.HttpStatus, entry.Outcome, entry.ProblemCode,
                    entry.CorrelationId);
            }
            catch (Exception)
            {
                // An entry the logger rejected counts as dropped and is reported together with the
                // queue's own drops.
                Queue.Drop(1);
            }

            long drops = Queue.TakeDropReport();
            if (drops == 0)
            {
                continue;
            }

            try
            {
                LogDropped(logger, drops);
            }
            catch (Exception)
            {
                // The count is put back so that a later iteration reports it again rather than
                // losing it.
                Queue.RestoreDropReport(drops);
            }
        }
    }

    [LoggerMessage(EventId = 1, EventName = "ReadOperation", Level = LogLevel.Information,
        Message = "Read {OperationId} at {Utc:O} actor={ActorId} app={AppId} db={DbId} class={ClassId} record={RecordId} api={ApiVersion} dbVersion={DbVersion} adapter={AdapterVersion} model={ModelRevision} http={HttpStatus} outcome={Outcome} problem={ProblemCode} correlation={CorrelationId}")]
    private static partial void LogRead(ILogger logger, DateTimeOffset utc, string operationId,
        string actorId, string appId, string dbId, int? classId, int? recordId, string apiVersion,
        int? dbVersion, string adapterVersion, string modelRevision, int? httpStatus, string outcome,
        string problemCode, string correlationId);

    [LoggerMessage(EventId = 2, EventName = "ReadAuditDropped", Level = LogLevel.Warning,
        Message = "Read audit queue or logging provider rejected {Count} entries")]
    private static partial void LogDropped(ILogger logger, long count);
}

internal sealed class ReadAuditDirectory : IDisposable
{
    private const uint Traverse = 0x0000_0020; // FILE_TRAVERSE
    private const uint ReadAttributes = 0x0000_0080; // FILE_READ_ATTRIBUTES
    private const uint ListDirectory = 0x0000_0001; // FILE_LIST_DIRECTORY
    private const uint DeleteAccess = 0x0001_0000; // DELETE
    private const uint Synchronize = 0x0010_0000; // SYNCHRONIZE
    private const uint GenericRead = 0x8000_0000; // GENERIC_READ
    private const uint GenericWrite = 0x4000_0000; // GENERIC_WRITE
    private const uint OpenExisting = 3;
    private const uint FileOpen = 1;
    private const uint FileCreate = 2;
    private const uint FileOpenIf = 3;
    /// <summary>
    /// Passing DirectoryFile or NonDirectoryFile makes the open fail when the entry is of the other
    /// kind.
    /// </summary>
    private const uint DirectoryFile = 0x1;
    private const uint NonDirectoryFile = 0x40;
    /// <summary>
    /// Synchronous I/O on NtCreateFile needs SYNCHRONIZE access, which is why every relative open
    /// requests Synchronize.
    /// </summary>
    private const uint SynchronousIo = 0x20;
    private const uint OpenReparsePoint = 0x0020_0000; // FILE_OPEN_REPARSE_POINT
    private const uint BackupSemantics = 0x0200_0000; // FILE_FLAG_BACKUP_SEMANTICS
    private const uint CaseInsensitiveNoReparse = 0x40 | 0x1000; // OBJ_CASE_INSENSITIVE | OBJ_DONT_REPARSE
    private const uint DriveFixed = 3; // DRIVE_FIXED
    private const int StatusDeletePending = unchecked((int)0xC000_0056);
    private const int NoMoreFiles = 18; // ERROR_NO_MORE_FILES
    private const int FullDirectoryInfo = 14;
    private const int DispositionInfo = 4;
    private const int RenameInformation = 10;
    private const FileShare DirectoryShare = FileShare.ReadWrite;
    private readonly List<SafeFileHandle> directories = [];
    /// <summary>
    /// Set only on the non-Windows branch: the absolute directory that names are opened in.
    /// </summary>
    private string? unix;

    private ReadAuditDirectory()
    {
    }

    private SafeFileHandle Handle => directories[^1];

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveType(string rootPathName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, FileShare share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file,
        System.Text.StringBuilder path, uint length, uint flags);

    internal static ReadAuditDirectory Open(string path)
    {
        // Non-Windows branch: an existing absolute local directory, its entries opened by name.
        if (!OperatingSystem.IsWindows())
        {
            if (!ReadAuditRetentionOptions.IsUnixDirectory(path) || !System.IO.Directory.Exists(path)
                || new DirectoryInfo(path).LinkTarget is not null)
                throw new IOException("Read audit storage requires an absolute local directory.");
            return new ReadAuditDirectory { unix = path };
        }
        // The path must be a drive-rooted directory, so path[..3] is the root, e.g. "C:\".
        if (!OperatingSystem.IsWindows() || !ReadAuditRetentionOptions.IsDriveDirectory(path))
        {
            throw new IOException("Read audit storage requires a literal local drive directory.");
        }

        string root = path[..3];
        if (GetDriveType(root) != DriveFixed)
        {
            throw new IOException("Read audit storage requires a fixed local drive.");
        }

        ReadAuditDirectory directory = new();
        try
        {
            // Backup semantics is needed to get a handle to a directory.
            SafeFileHandle rootHandle = CreateFile(root,
                Traverse | ReadAttributes, FileShare.ReadWrite,
                0, OpenExisting, BackupSemantics | OpenReparsePoint, nint.Zero);
            // The handle is added before the validity check so that Dispose closes it on every
            // failure path.
            directory.directories.Add(rootHandle);
            if (rootHandle.IsInvalid)
            {
                throw new Win32Exception();
            }

            CheckDirectory(rootHandle);
            System.Text.StringBuilder physicalRoot = new(16);
            uint rootLength = GetFinalPathNameByHandle(rootHandle, physicalRoot,
                (uint)physicalRoot.Capacity, 0);
            // The final path must be exactly "\\?\" plus the root, e.g. "\\?\C:\" (7 chars). A
            // drive letter that resolves to any other path gives a longer result, which either
            // fills the 16-char buffer or fails the comparison.
            if (rootLength == 0 || rootLength >= physicalRoot.Capacity
                || !string.Equals(physicalRoot.ToString(), @"\\?\" + root,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Read audit storage requires a volume root.");
            }

            // Each component is opened relative to the previous handle and checked in turn, so no
            // link or junction anywhere along the path is followed.
            string[] parts = path[3..].Split('\\');
            for (int index = 0; index < parts.Length; index++)
            {
                uint access = Traverse | ReadAttributes | Synchronize;
                // Only the leaf needs list access, because Names enumerates it through Handle.
                if (index == parts.Length - 1)
                {
                    access |= ListDirectory;
                }

                SafeFileHandle next = directory.OpenRelative(parts[index], access,
                    FileShare.ReadWrite, FileOpen, DirectoryFile);
                directory.directories.Add(next);
                CheckDirectory(next);
            }

            return directory;
        }
        catch
        {
            directory.Dispose();
            throw;
        }
    }

    internal FileStream Create(string name)
    {
        return Stream(OpenRelative(name, GenericWrite | Synchronize, FileShare.Read,
            FileCreate, NonDirectoryFile), FileAccess.Write);
    }

    internal FileStream OpenSealedSegment(string name)
    {
        SafeFileHandle handle = OpenRelative(name, GenericRead | Synchronize, FileShare.Read,
            FileOpen, NonDirectoryFile);
        return OpenOrdinaryFile(handle) ?? throw new IOException("Invalid read audit segment file.");
    }

    /// <summary>
    /// Volume serial plus file index identifies the leaf directory independently of its path.
    /// </summary>
    internal (uint Volume, uint High, uint Low) Identity
    {
        get
        {
            // Non-Windows branch: the directory's full path identifies it within this process.
            if (unix is not null)
                return (0, 0, (uint)StringComparer.Ordinal.GetHashCode(Path.GetFullPath(unix)));
            FileInformation information = GetInformation(Handle);
            return (information.VolumeSerialNumber, information.IndexHigh, information.IndexLow);
        }
    }

    internal FileStream CreatePendingPackage(string name, FileShare share = FileShare.None)
    {
        return Stream(OpenRelative(name, GenericWrite | DeleteAccess | Synchronize, share,
            FileCreate, NonDirectoryFile), FileAccess.Write);
    }

    internal FileStream? OpenPublishedPackage(string name)
    {
        SafeFileHandle? handle = OpenRelative(name, GenericRead | Synchronize,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOpen, NonDirectoryFile,
            allowMissing: true);
        return handle is null
            ? null
            : OpenOrdinaryFile(handle) ?? throw new IOException("Invalid published package file.");
    }

    internal FileStream CreatePrivateContent(Guid fileId) => OpenPrivateContent(fileId, FileCreate);

    internal FileStream? OpenPrivateContent(Guid fileId) => OpenPrivateContent(fileId, FileOpen);

    private FileStream? OpenPrivateContent(Guid fileId, uint disposition)
    {
        // FileCreate fails if the file already exists. FileOpen with allowMissing returns null
        // when it is absent.
        SafeFileHandle? handle = OpenRelative(fileId.ToString("N") + ".blob",
            GenericRead | GenericWrite | DeleteAccess | Synchronize, share: FileShare.None, disposition,
            NonDirectoryFile, allowMissing: disposition == FileOpen);
        return handle is null
            ? null
            : OpenOrdinaryFile(handle, FileAccess.ReadWrite, bufferSize: 1)
                ?? throw new IOException("Invalid private content file.");
    }

    internal FileStream LockFileContentStore()
    {
        // FileOpenIf creates the lock file on first use. FileShare.None keeps the store exclusive
        // for as long as the stream stays open.
        SafeFileHandle handle = OpenRelative("legacyapi-file-content-v1.lock",
            GenericRead | GenericWrite | Synchronize, FileShare.None, FileOpenIf, NonDirectoryFile);
        return OpenOrdinaryFile(handle, FileAccess.ReadWrite)
            ?? throw new IOException("Invalid file content store lock.");
    }

    internal void DeletePrivateFileIfPresent(string name)
    {
        SafeFileHandle? handle = OpenRelative(name, GenericRead | DeleteAccess | Synchronize,
            FileShare.None, FileOpen, NonDirectoryFile, allowMissing: true);
        if (handle is null)
        {
            return;
        }

        using FileStream stream = OpenOrdinaryFile(handle)
            ?? throw new IOException("Invalid private file for deletion.");
        Delete(stream.SafeFileHandle);
    }

    internal static void PublishPackage(SafeFileHandle file, string name, bool replaceExisting = false)
    {
        // Non-Windows branch: the open file is renamed within its directory.
        if (!OperatingSystem.IsWindows())
        {
            string current = UnixPath(file);
            File.Move(current, Path.Combine(Path.GetDirectoryName(current)!, name), replaceExisting);
            return;
        }
        byte[] encoded = System.Text.Encoding.Unicode.GetBytes(name);
        // FILE_RENAME_INFORMATION layout: the ReplaceIfExists byte at 0, a zero RootDirectory
        // handle at nint.Size, FileNameLength at 2 * nint.Size and the name right after. On 64-bit
        // with "a.zip" (10 bytes) the length goes at 16 and the name at 20, in a 34-byte buffer.
        int lengthOffset = 2 * nint.Size;
        int nameOffset = lengthOffset + 4;
        byte[] buffer = new byte[nameOffset + 4 + encoded.Length];
        buffer[0] = replaceExisting ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(lengthOffset), encoded.Length);
        encoded.CopyTo(buffer, nameOffset);
        // The handle must have been opened with DELETE access, as CreatePendingPackage does.
        int status = NtSetInformationFile(file, out _, buffer, (uint)buffer.Length,
            RenameInformation);
        if (status < 0)
        {
            throw new Win32Exception(RtlNtStatusToDosError(status));
        }
    }

    internal FileStream? OpenForExpiration(string name)
    {
        SafeFileHandle? handle = OpenRelative(name, GenericRead | DeleteAccess | Synchronize, FileShare.None,
            FileOpen, NonDirectoryFile, allowBusyOrMissing: true);
        return handle is null ? null : OpenOrdinaryFile(handle);
    }

    private static FileStream? OpenOrdinaryFile(SafeFileHandle file,
        FileAccess access = FileAccess.Read, int bufferSize = 4096)
    {
        // Non-Windows branch: OpenUnix has already refused links.
        if (!OperatingSystem.IsWindows())
            return Stream(file, access, bufferSize);
        try
        {
            FileInformation info = GetInformation(file);
            // Accepts only a plain file with a single hard link. Anything else closes the handle
            // and returns null, so a name cannot be an alias for a file reachable elsewhere.
            if ((info.Attributes & (System.IO.FileAttributes.Directory
                    | System.IO.FileAttributes.ReparsePoint)) == 0 && info.Links == 1)
            {
                return Stream(file, access, bufferSize);
            }
        }
        catch
        {
            file.Dispose();
            throw;
        }

        file.Dispose();
        return null;
    }

    internal IEnumerable<string> Names()
    {
        // Non-Windows branch: regular entries, links left out.
        if (unix is not null)
        {
            foreach (FileInfo file in new DirectoryInfo(unix).EnumerateFiles())
                if (file.LinkTarget is null)
                    yield return file.Name;
            yield break;
        }
        byte[] buffer = new byte[16 * 1024];
        // Each call returns the next batch. The loop ends when the call fails, and only
        // ERROR_NO_MORE_FILES counts as normal completion.
        while (GetFileInformationByHandleEx(Handle, FullDirectoryInfo, buffer, (uint)buffer.Length))
        {
            int offset = 0;
            while (true)
            {
                // FILE_FULL_DIR_INFO: next-entry offset at 0, attributes at 56, name byte length
                // at 60, UTF-16 name at 68. A next offset of 0 marks the last entry in this
                // buffer.
                int next = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
                var attributes = (System.IO.FileAttributes)BinaryPrimitives.ReadUInt32LittleEndian(
                    buffer.AsSpan(offset + 56));
                int nameLength = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 60));
                // Directories, including "." and "..", and reparse points are never yielded.
                if ((attributes & (System.IO.FileAttributes.Directory
                        | System.IO.FileAttributes.ReparsePoint)) == 0)
                {
                    yield return System.Text.Encoding.Unicode.GetString(buffer, offset + 68, nameLength);
                }

                if (next == 0)
                {
                    break;
                }

                offset += next;
            }
        }

        int error = Marshal.GetLastPInvokeError();
        if (error != NoMoreFiles)
        {
            throw new Win32Exception(error);
        }
    }

    internal static void Delete(SafeFileHandle file)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.Delete(UnixPath(file));
            return;
        }
        byte value = 1;
        // Marks the file for deletion; it goes away when its last handle closes. The handle needs
        // DELETE access.
        if (!SetFileInformationByHandle(file, DispositionInfo, ref value, 1))
        {
            throw new Win32Exception();
        }
    }

    private SafeFileHandle OpenRelative(string name, uint access, FileShare share,
        uint disposition, uint kind, bool allowBusyOrMissing = false, bool allowMissing = false)
    {
        if (unix is not null)
            return OpenUnix(name, access, share, disposition, allowBusyOrMissing, allowMissing);
        nint text = Marshal.StringToHGlobalUni(name);
        nint unicode = nint.Zero;
        try
        {
            ushort length = checked((ushort)(name.Length * sizeof(char)));
            unicode = Marshal.AllocHGlobal(Marshal.SizeOf<NativeString>());
            // Length is in bytes without the terminator. MaximumLength adds the two-byte
            // terminator written by StringToHGlobalUni. The checked cast throws OverflowException
            // for names longer than 32767 chars.
            Marshal.StructureToPtr(new NativeString(length, (ushort)(length + 2), text), unicode, false);
            SafeFileHandle directory = Handle;
            var attributes = new ObjectAttributes
            {
                Length = Marshal.SizeOf<ObjectAttributes>(),
                RootDirectory = directory.DangerousGetHandle(),
                ObjectName = unicode,
                Attributes = CaseInsensitiveNoReparse,
            };
            int status = NtCreateFile(out SafeFileHandle created, access, ref attributes, out _,
                nint.Zero, 0, share, disposition, kind | OpenReparsePoint | SynchronousIo,
                nint.Zero, 0);
            // The raw handle went into the attributes struct, so the SafeFileHandle must stay
            // reachable until NtCreateFile returns.
            GC.KeepAlive(directory);
            if (status >= 0)
            {
                return created;
            }

            created?.Dispose();
            int code = RtlNtStatusToDosError(status);
            // (uint)(code - 2) > 1u is true unless code is 2 or 3.
            if (!allowMissing || (uint)(code - 2) > 1u)
            {
                HandleOpenFailure(status, code, allowBusyOrMissing);
            }

            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(unicode);
            Marshal.FreeHGlobal(text);
        }
    }

    /// <summary>
    /// The non-Windows branch of OpenRelative: a plain name in the directory, never a link. Null
    /// when the file is missing and that is allowed, or busy and allowBusyOrMissing is set.
    /// </summary>
    private SafeFileHandle? OpenUnix(string name, uint access, FileShare share, uint disposition,
        bool allowBusyOrMissing, bool allowMissing)
    {
        if (name.Length == 0 || name.Contains('/') || name is "." or "..")
            throw new IOException("Invalid read audit storage name.");
        string path = Path.Combine(unix!, name);
        try
        {
            if (new FileInfo(path).LinkTarget is not null)
                throw new IOException("Read audit storage refuses links.");
            return File.OpenHandle(path,
                disposition switch { FileCreate => FileMode.CreateNew, FileOpenIf => FileMode.OpenOrCreate, _ => FileMode.Open },
                (access & GenericWrite) == 0 ? FileAccess.Read
                    : (access & GenericRead) == 0 ? FileAccess.Write : FileAccess.ReadWrite,
                share);
        }
        catch (FileNotFoundException) when (allowMissing || allowBusyOrMissing)
        {
            return null;
        }
        catch (IOException) when (allowBusyOrMissing && File.Exists(path))
        {
            return null;
        }
    }

    /// <summary>
    /// The path an open file has now, read from /proc on Linux.
    /// </summary>
    private static string UnixPath(SafeFileHandle file) =>
        new FileInfo("/proc/self/fd/" + file.DangerousGetHandle()).LinkTarget
            ?? throw new IOException("The open file's path is unavailable.");

    internal static void HandleOpenFailure(int status, int error, bool allowBusyOrMissing)
    {
        // With allowBusyOrMissing, a pending delete, not-found (2, 3), sharing violation (32) or
        // 303 returns without throwing, and the caller gets null.
        if (allowBusyOrMissing && (status == StatusDeletePending
            || (uint)(error - 2) <= 1u || error == 32 || error == 303))
        {
            return;
        }

        throw new Win32Exception(error);
    }

    private static FileStream Stream(SafeFileHandle file, FileAccess access, int bufferSize = 4096)
    {
        try
        {
            return new FileStream(file, access, bufferSize);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    private static void CheckDirectory(SafeFileHandle directory)
    {
        if ((GetInformation(directory).Attributes
            & (System.IO.FileAttributes.Directory
                | System.IO.FileAttributes.ReparsePoint))
            != System.IO.FileAttributes.Directory)
        {
            throw new IOException("Read audit storage requires directories without filesystem redirections.");
        }
    }

    private static FileInformation GetInformation(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out FileInformation information))
        {
            throw new Win32Exception();
        }

        return information;
    }

    public void Dispose()
    {
        // Closes handles leaf first, in the reverse order they were opened.
        for (int i = directories.Count - 1; i >= 0; i--)
        {
            directories[i].Dispose();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public System.IO.FileAttributes Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME AccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME WriteTime;
        public uint VolumeSerialNumber;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle,
        out FileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int type,
        [Out] byte[] information, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int type,
        ref byte information, uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatus
    {
        public nint Status;
        public nuint Information;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeString(ushort length, ushort maximumLength, nint buffer)
    {
        public readonly ushort Length = length;
        public readonly ushort MaximumLength = maximumLength;
        public readonly nint Buffer = buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public nint ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out SafeFileHandle file, uint access,
        ref ObjectAttributes attributes, out IoStatus status, nint allocationSize,
        uint fileAttributes, FileShare share, uint disposition, uint options,
        nint extendedAttributes, uint extendedAttributesLength);

    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationFile(SafeFileHandle file, out IoStatus io,
        byte[] information, uint size, int informationClass);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);
}
