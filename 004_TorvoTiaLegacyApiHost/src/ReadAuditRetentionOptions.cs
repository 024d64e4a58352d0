/*
 * Turns the retention configuration section into options, returning null when retention is off and
 * throwing when any value is malformed. A missing or false Enabled key means off. Any other
 * non-boolean Enabled value throws. An enabled section needs a local directory, checked with
 * drive-path rules on Windows and absolute-path rules elsewhere, and a positive whole number of
 * retention days.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace TorvoTia.LegacyApi.Host;

/// <summary>Optional local retention for sanitized read-audit evidence segments.</summary>
internal sealed record ReadAuditRetentionOptions(string Directory, TimeSpan Retention)
{
    internal const string Section = "LegacyApi:ReadAuditRetention";

    internal static ReadAuditRetentionOptions? Read(IConfiguration configuration)
    {
        var section = configuration.GetSection(Section);
        var enabled = section["Enabled"];
        // An absent key means disabled, so the remaining keys are never read or validated.
        if (enabled is null)
            return null;
        if (!bool.TryParse(enabled, out var value))
            throw Invalid("Enabled must be true or false.");
        if (!value)
            return null;
        var directory = section["Directory"];
        if (directory is null || !IsLocalDirectory(directory))
            throw Invalid("Directory must be a dedicated directory on a local Windows drive, or an absolute local directory elsewhere.");
        // NumberStyles.None rejects "+30", " 30" and "1,000". A missing key also fails to parse.
        // The upper bound of TimeSpan.MaxValue.Days keeps TimeSpan.FromDays from overflowing, so
        // "30" gives 30 days.
        if (!int.TryParse(section["RetentionDays"], NumberStyles.None,
                CultureInfo.InvariantCulture, out var days)
            || days <= 0 || days > TimeSpan.MaxValue.Days)
            throw Invalid("RetentionDays must be an explicit positive whole number of days within the supported range.");
        return new(directory, TimeSpan.FromDays(days));
    }

    /// <summary>
    /// Produces messages such as "LegacyApi:ReadAuditRetention. Enabled must be true or false."
    /// </summary>
    private static InvalidOperationException Invalid(string reason) =>
        new($"{Section}. {reason}");

    internal static bool IsLocalDirectory(string path) =>
        OperatingSystem.IsWindows() ? IsDriveDirectory(path) : IsUnixDirectory(path);

    /// <summary>
    /// The non-Windows branch: an absolute path such as /var/audit. It rejects the root, empty
    /// segments from doubled or trailing slashes, and "." or ".." segments.
    /// </summary>
    internal static bool IsUnixDirectory(string path) =>
        path.Length >= 2 && path[0] == '/'
        && path[1..].Split('/').All(part => part.Length is > 0 and <= 255 && part is not ("." or ".."));

    /// <summary>
    /// For "C:\audit\data" the letter, colon and backslash pass, and the segments "audit" and
    /// "data" are checked. "C:\" is too short. A trailing or doubled backslash leaves an empty
    /// segment. UNC paths fail the colon check.
    /// </summary>
    internal static bool IsDriveDirectory(string path) =>
        path.Length >= 4 && char.IsAsciiLetter(path[0]) && path[1] == ':'
        && path[2] == '\\'
        && path[3..].Split('\\').All(part =>
        {
            var length = part.Length;
            // Segments ending in '.' are rejected, which also excludes "." and "..".
            return length is > 0 and <= 255 && !part.EndsWith('.')
                && !part.EndsWith(' ')
                && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        });
}
