using System.Security.Cryptography;
using System.Text;

namespace P6ScheduleDoctor.License;

/// <summary>
/// Hardware-bound machine fingerprint — prevents reuse of a license key on another machine.
/// Generates a SHA-256 hash truncated to 16 hex chars from CPU ID + Board Serial + Disk Serial.
///
/// v4.1.1: Upgraded from username|MachineName (trivially bypassed) to hardware-bound fingerprint.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>Get the machine's unique ID (stable across restarts, unique per machine).</summary>
    public static string Get()
    {
        // Order and separators are part of the hashed input, so changing either changes the ID on
        // every machine.
        var raw = GetCpuId() + "|" + GetBoardSerial() + "|" + GetDiskSerial();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 8 bytes of the hash as 16 hex characters, which are already uppercase.
        var hex = Convert.ToHexString(hash)[..16].ToUpperInvariant();
        // Groups the hex into four blocks of four, giving 19 characters such as
        // "ABCD-EF01-2345-6789".
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }

    /// <summary>Human-readable display version for license installation.</summary>
    public static string GetDisplay() => Get();

    // ---------------------------------------------------------------
    // Hardware identifiers
    // ---------------------------------------------------------------

    private static string GetCpuId()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var obj in searcher.Get())
            {
                // Only the first processor is read, and a null ID gives a constant rather than the
                // machine-name fallback.
                return obj["ProcessorId"]?.ToString() ?? "CPU_UNKNOWN";
            }
        }
        catch { }
        // Reached on any query failure or no rows, so renaming the machine changes the ID.
        return "CPU_FALLBACK_" + Environment.MachineName;
    }

    private static string GetBoardSerial()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (var obj in searcher.Get())
            {
                var sn = obj["SerialNumber"]?.ToString()?.Trim();
                // Skips known placeholder serials and tries the next board.
                if (!string.IsNullOrEmpty(sn) && sn != "To be filled by O.E.M." && sn != "Default string")
                    return sn;
            }
        }
        catch { }
        return "BOARD_FALLBACK_" + Environment.MachineName;
    }

    private static string GetDiskSerial()
    {
        try
        {
            // The first fixed disk with a serial wins, so enumeration order decides which disk
            // counts.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType LIKE '%fixed%'");
            foreach (var obj in searcher.Get())
            {
                var sn = obj["SerialNumber"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(sn))
                    return sn;
            }
        }
        catch { }
        return "DISK_FALLBACK_" + Environment.MachineName;
    }
}
