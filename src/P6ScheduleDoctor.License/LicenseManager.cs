/*
 * Decides whether the tool may run by first trying a signed license key stored in the data
 * directory and, if that is absent or fails validation, falling back to a trial that starts at the
 * first run. A key is two Base64 parts, a JSON payload and its RSA SHA-256 signature, checked
 * against PublicKeyXml and then against product, machine fingerprint and expiry. The trial record
 * is JSON XOR-scrambled on disk and carries a truncated SHA-256 checksum and the fingerprint, both
 * rechecked when CheckTrial reads it. Check caches its result, which Activate replaces and
 * Deactivate clears. The static methods produce the keys that ValidateKey accepts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace P6ScheduleDoctor.License;

/// <summary>
/// License validation for P6 ScheduleDoctor.
///
/// v4.1.1 upgrade: hardware-bound machine fingerprint (CPU ID + Board Serial + Disk Serial)
///
/// Features:
/// - RSA (SHA-256, PKCS#1) digital signature verification
/// - Hardware-locked machine fingerprint (SHA-256 truncated to 16 hex chars)
/// - RSA public key supplied via PublicKeyXml (private key stays at publisher)
/// - 14-day trial period with hardware-bound tamper protection
/// - Product-specific licenses
/// - Offline validation (no phone home needed)
/// </summary>
public class LicenseManager
{
    /// <summary>
    /// Last result of DoCheck or of a successful Activate; null makes the next Check read the disk
    /// again.
    /// </summary>
    private LicenseStatus? _cached;

    /// <summary>Product identifier.</summary>
    public string ProductId { get; set; } = "P6ScheduleDoctor";

    /// <summary>Trial duration in days.</summary>
    public int TrialDays { get; set; } = 14;

    /// <summary>RSA public key (XML format).</summary>
    public string PublicKeyXml { get; set; } = "";

    /// <summary>
    /// Both paths derive from DataDir, so changing DataDir after construction moves where keys and
    /// trial state are read and written.
    /// </summary>
    private string LicenseFilePath => Path.Combine(DataDir, "license.key");
    private string TrialFilePath => Path.Combine(DataDir, ".trial");

    /// <summary>
    /// Data directory: %LOCALAPPDATA%\P6ScheduleDoctor\
    /// </summary>
    public string DataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "P6ScheduleDoctor");

    /// <summary>
    /// Check current license status. Used by every tool at startup.
    /// </summary>
    public LicenseStatus Check(bool force = false)
    {
        // Returns the cached status even if files changed since; pass force to re-read the license
        // and trial files.
        if (_cached != null && !force)
            return _cached;

        _cached = DoCheck();
        return _cached;
    }

    /// <summary>
    /// Activate/install a license key. Returns the resulting LicenseStatus.
    /// </summary>
    public LicenseStatus Activate(string licenseKey)
    {
        // Blank input is rejected before touching disk, leaving any stored key and the cache
        // unchanged.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseStatus { ErrorMessage = "License key is empty." };

        // DoCheck also trims the file contents, so the stored key validates later exactly as it
        // does now.
        licenseKey = licenseKey.Trim();

        var result = ValidateKey(licenseKey);
        // An invalid key is never written, so a previously installed key stays in place.
        if (result.IsValid)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(LicenseFilePath, licenseKey);
            _cached = result;
        }
        return result;
    }

    /// <summary>
    /// Deactivate / remove license.
    /// </summary>
    public void Deactivate()
    {
        if (File.Exists(LicenseFilePath))
            File.Delete(LicenseFilePath);
        // With the cache cleared and no key file, the next Check falls through to the trial path.
        _cached = null;
    }

    /// <summary>
    /// Get the hardware-bound machine ID (CPU ID + Board Serial + Disk Serial).
    /// </summary>
    public string GetMachineId()
    {
        return MachineFingerprint.Get();
    }

    /// <summary>
    /// Get remaining trial days.
    /// </summary>
    public int GetTrialDaysRemaining()
    {
        // Unlike CheckTrial, this neither creates the trial file nor verifies its checksum or
        // machine; with no readable file it reports the full TrialDays.
        var trial = LoadTrial();
        if (trial == null) return TrialDays;
        // Elapsed days truncate toward zero: with TrialDays 14 and 3.9 days elapsed, (int)3.9 is
        // 3, giving 11; Math.Max keeps the result at zero or above.
        var elapsed = (DateTime.UtcNow - trial.FirstRun).TotalDays;
        return Math.Max(0, TrialDays - (int)elapsed);
    }

    /// <summary>
    /// Is the tool licensed (not in trial and not expired)?
    /// </summary>
    public bool HasValidLicense()
    {
        // The second Check returns the status cached by the first, so both conditions test the
        // same result.
        return Check().IsValid && !Check().IsTrial;
    }

    // -------------------------------------------------------------------
    // Internal
    // -------------------------------------------------------------------

    private LicenseStatus DoCheck()
    {
        // 1. Check for license key
        if (File.Exists(LicenseFilePath))
        {
            // A stored key that fails validation, for example expired or for another machine, is
            // not reported; the trial result is returned instead and the key's error message does
            // not reach the caller.
            var key = File.ReadAllText(LicenseFilePath).Trim();
            var licenseResult = ValidateKey(key);
            if (licenseResult.IsValid)
                return licenseResult;
        }

        // 2. Check trial
        return CheckTrial();
    }

    private LicenseStatus ValidateKey(string licenseKey)
    {
        try
        {
            // Expects exactly one dot, payload Base64 then signature Base64; the standard Base64
            // alphabet has no dot, so the split is unambiguous.
            var parts = licenseKey.Split('.');
            if (parts.Length != 2)
                return new LicenseStatus { ErrorMessage = "Invalid license key format." };

            // Malformed Base64 throws FormatException, which the first catch turns into its own
            // message.
            var payloadBytes = Convert.FromBase64String(parts[0]);
            var sigBytes = Convert.FromBase64String(parts[1]);
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);

            // Verify signature using embedded public key
            using var rsa = RSA.Create();
            // An unusable PublicKeyXml makes this call throw, and the catch blocks turn that into
            // an error status.
            rsa.FromXmlString(PublicKeyXml);

            // The signature covers the exact payload bytes, so any change to the JSON, even
            // whitespace, fails here before it is parsed.
            if (!rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return new LicenseStatus { ErrorMessage = "Invalid license signature." };

            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson);
            if (payload == null)
                return new LicenseStatus { ErrorMessage = "Cannot parse license data." };

            // Check product
            if (!payload.Product.Equals(ProductId, StringComparison.OrdinalIgnoreCase))
                return new LicenseStatus { IsProductMismatch = true, ErrorMessage = $"License is for '{payload.Product}', not '{ProductId}'." };

            // Check machine ID (v4.1.1: hardware-bound fingerprint)
            var machineId = MachineFingerprint.Get();
            // Compared case-insensitively with the dashed 16-hex-digit fingerprint, so the payload
            // must carry that same format.
            if (!payload.MachineId.Equals(machineId, StringComparison.OrdinalIgnoreCase))
                return new LicenseStatus { IsMachineMismatch = true, ErrorMessage = $"License is for machine {payload.MachineId}, current is {machineId}." };

            // Check expiry
            if (payload.ExpiryDate.HasValue && payload.ExpiryDate.Value < DateTime.UtcNow)
                return new LicenseStatus { IsExpired = true, ExpiryDate = payload.ExpiryDate, ErrorMessage = $"License expired on {payload.ExpiryDate:yyyy-MM-dd}." };

            // Valid!
            int days = payload.ExpiryDate.HasValue ? (int)(payload.ExpiryDate.Value - DateTime.UtcNow).TotalDays : 99999;
            // Days truncate toward zero, so a key expiring in half a day reports 0 while still
            // valid; keys without an expiry report 99999.
            return new LicenseStatus
            {
                IsValid = true,
                LicensedTo = payload.Email,
                LicenseType = payload.Type,
                Product = payload.Product,
                ExpiryDate = payload.ExpiryDate,
                DaysRemaining = days
            };
        }
        catch (FormatException) { return new LicenseStatus { ErrorMessage = "License key is corrupted (bad encoding)." }; }
        catch (Exception ex) { return new LicenseStatus { ErrorMessage = "Validation error: " + ex.Message }; }
    }

    /// <summary>
    /// LoadTrial returns null for a missing file and for any read or parse error, and in both cases
    /// a new trial is created and saved.
    /// </summary>
    private LicenseStatus CheckTrial()
    {
        var trial = LoadTrial();
        if (trial == null)
        {
            // First run — create trial
            trial = CreateTrial();
        }

        // Verify trial hasn't been tampered
        if (!VerifyTrial(trial))
        {
            // Reached when the current fingerprint differs from the one stored at trial creation
            // or the stored checksum no longer matches the fields.
            return new LicenseStatus { ErrorMessage = "Trial data corrupted. Please contact support." };
        }

        var elapsed = (DateTime.UtcNow - trial.FirstRun).TotalDays;
        var remaining = Math.Max(0, TrialDays - (int)elapsed);

        // remaining is clamped at zero, so this branch covers both exactly-elapsed and overrun
        // trials; IsValid stays false here.
        if (remaining <= 0)
        {
            return new LicenseStatus
            {
                IsExpired = true,
                IsTrial = true,
                DaysRemaining = 0,
                ErrorMessage = "Trial period has ended. Please purchase a license."
            };
        }

        // Trial statuses carry no ExpiryDate, so DisplayStatus shows only the day count.
        return new LicenseStatus
        {
            IsValid = true,
            IsTrial = true,
            LicensedTo = "Trial User",
            LicenseType = "trial",
            Product = ProductId,
            DaysRemaining = remaining
        };
    }

    /// <summary>
    /// The checksum is computed only after FirstRun, Product and MachineId are set, because it
    /// covers all three; SaveTrial then writes the scrambled file.
    /// </summary>
    private TrialState CreateTrial()
    {
        var trial = new TrialState
        {
            FirstRun = DateTime.UtcNow,
            Product = ProductId,
            MachineId = MachineFingerprint.Get()
        };
        trial.Checksum = ComputeTrialChecksum(trial);
        SaveTrial(trial);
        return trial;
    }

    private TrialState? LoadTrial()
    {
        try
        {
            if (!File.Exists(TrialFilePath)) return null;
            var bytes = File.ReadAllBytes(TrialFilePath);
            // Deobfuscate
            var decrypted = Unscramble(bytes);
            // Any read, decoding or JSON error is swallowed and becomes null, the same result as a
            // missing file.
            return JsonSerializer.Deserialize<TrialState>(Encoding.UTF8.GetString(decrypted));
        }
        catch { return null; }
    }

    /// <summary>
    /// Serializes to JSON and then XORs it; LoadTrial undoes the XOR before parsing, the reverse
    /// order.
    /// </summary>
    private void SaveTrial(TrialState trial)
    {
        Directory.CreateDirectory(DataDir);
        var json = JsonSerializer.Serialize(trial);
        var scrambled = Scramble(Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(TrialFilePath, scrambled);
    }

    /// <summary>
    /// This comparison is exact and case-sensitive, unlike the license check; both sides come from
    /// MachineFingerprint.Get, so their format matches.
    /// </summary>
    private bool VerifyTrial(TrialState trial)
    {
        // Check hardware-bound machine ID
        if (trial.MachineId != MachineFingerprint.Get()) return false;
        // Check checksum
        return trial.Checksum == ComputeTrialChecksum(trial);
    }

    private static string ComputeTrialChecksum(TrialState t)
    {
        // FirstRun uses the round-trip "O" format so the same DateTime always yields the same
        // text; changing this string or its field order makes every existing trial file fail
        // VerifyTrial.
        var plaintext = $"{t.FirstRun:O}|{t.Product}|{t.MachineId}|TRIAL_CHECKSUM_SALT";
        // Only the first 16 of the 64 hex characters are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plaintext)))[..16];
    }

    // Simple lightweight obfuscation for trial file (not encryption — just prevents easy tampering)
    private static byte[] Scramble(byte[] data)
    {
        // Each byte is XORed with the key byte at i modulo the key length, so applying the same
        // operation again restores the input.
        var key = "TRIAL_SCRAMBLE_KEY"u8.ToArray();
        var result = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
            result[i] = (byte)(data[i] ^ key[i % key.Length]);
        return result;
    }

    /// <summary>
    /// XOR is its own inverse, so unscrambling is the same call.
    /// </summary>
    private static byte[] Unscramble(byte[] data) => Scramble(data);

    // -------------------------------------------------------------------
    // License generation (used by publisher, NOT by end-users)
    // -------------------------------------------------------------------

    /// <summary>Generate a new RSA key pair for signing licenses (publisher only).</summary>
    public static (string privateXml, string publicXml) GenerateKeyPair()
    {
        // Only the public XML belongs in PublicKeyXml; the private XML, which includes the private
        // parameters, is what SignLicense needs.
        using var rsa = RSA.Create(2048);
        return (rsa.ToXmlString(true), rsa.ToXmlString(false));
    }

    /// <summary>Sign a license payload with the publisher's private key.</summary>
    public static string SignLicense(LicensePayload payload, string privateKeyXml)
    {
        // The serialized bytes are both signed and encoded as-is, so ValidateKey verifies these
        // exact bytes rather than re-serializing.
        var json = JsonSerializer.Serialize(payload);
        var plaintext = Encoding.UTF8.GetBytes(json);

        using var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);
        var sig = rsa.SignData(plaintext, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Produces the payload.signature layout that ValidateKey splits on the dot.
        return Convert.ToBase64String(plaintext) + "." + Convert.ToBase64String(sig);
    }
}

/// <summary>
/// The JSON field names come from JsonPropertyName, so renaming properties leaves keys readable,
/// while changing these strings makes existing keys deserialize with default values.
/// </summary>
public class LicensePayload
{
    [System.Text.Json.Serialization.JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("product")]
    public string Product { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; set; } = "pro";
    [System.Text.Json.Serialization.JsonPropertyName("machine")]
    public string MachineId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("issued")]
    public DateTime IssuedDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null means no expiry, which ValidateKey reports as 99999 days and DisplayStatus as lifetime.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expiry")]
    public DateTime? ExpiryDate { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("seats")]
    public int Seats { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("ver")]
    public int Version { get; set; } = 1;
}

public class LicenseStatus
{
    public bool IsValid { get; set; }
    public bool IsExpired { get; set; }
    public bool IsTrial { get; set; }
    public bool IsMachineMismatch { get; set; }
    public bool IsProductMismatch { get; set; }
    public string LicensedTo { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public int DaysRemaining { get; set; }

    /// <summary>
    /// Invalid statuses show only ErrorMessage; valid non-trial ones without ExpiryDate are
    /// labelled lifetime.
    /// </summary>
    public string DisplayStatus => IsValid
        ? (IsTrial
            ? $"Trial - {DaysRemaining} days remaining"
            : (!ExpiryDate.HasValue ? $"Licensed to {LicensedTo} - Lifetime" : $"Licensed to {LicensedTo} - expires {ExpiryDate:yyyy-MM-dd} ({DaysRemaining} days)"))
        : $"Unlicensed: {ErrorMessage}";
}

/// <summary>
/// Every field except Checksum feeds ComputeTrialChecksum, so editing any of them in the file fails
/// verification.
/// </summary>
public class TrialState
{
    [System.Text.Json.Serialization.JsonPropertyName("first_run")]
    public DateTime FirstRun { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("product")]
    public string Product { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("machine")]
    public string MachineId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("check")]
    public string Checksum { get; set; } = string.Empty;
}
