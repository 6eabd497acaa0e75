/*
 * Tests for the license manager covering trial start, where the data folder lives, trial tamper
 * detection, refusal of malformed or mismatched keys, and deactivation. Each test builds its
 * manager through InTempDir, so trial and key files written by one test never reach another.
 * Signed-key cases make a throwaway key pair and put its public half on the manager, so a key
 * signed with the private half gets past signature checking and fails only on the field under
 * test.
 */
using System.Text;
using P6ScheduleDoctor.License;

namespace P6ScheduleDoctor.Tests;

public class LicenseTests
{
    /// <summary>
    /// The GUID in "N" form gives 32 hex digits with no dashes, so every call points at a new,
    /// unused folder; the folder is not created here.
    /// </summary>
    private static LicenseManager InTempDir() =>
        new() { DataDir = Path.Combine(Path.GetTempPath(), "p6sd-license", Guid.NewGuid().ToString("N")) };

    [Fact]
    public void FirstCheck_StartsTheTrial()
    {
        var manager = InTempDir();
        // On a fresh folder this first Check has nothing to read, so it starts the trial and
        // writes the .trial file that the last two asserts look for.
        var status = manager.Check();

        Assert.True(status.IsValid);
        Assert.True(status.IsTrial);
        Assert.Equal(14, status.DaysRemaining);
        Assert.Equal("Trial - 14 days remaining", status.DisplayStatus);
        Assert.True(File.Exists(Path.Combine(manager.DataDir, ".trial")));
        // A running trial reports IsValid, but HasValidLicense stays false, so the two must not be
        // used interchangeably.
        Assert.False(manager.HasValidLicense());
    }

    [Fact]
    public void DefaultDataDir_IsTheUsersOwn_WhenTheLocalDataFolderDoesNotExistYet()
    {
        // The folder is never created, which covers a data home that does not exist yet.
        var dataHome = Path.Combine(Path.GetTempPath(), "p6sd-xdg", Guid.NewGuid().ToString("N"));
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            Assert.Equal(Path.Combine(dataHome, "P6ScheduleDoctor"), new LicenseManager().DataDir);
        }
        finally
        {
            // Environment variables are process-wide, so the old value is put back even when the
            // assert fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void TamperedTrial_IsRefused()
    {
        var manager = InTempDir();
        manager.Check();
        var trialPath = Path.Combine(manager.DataDir, ".trial");
        // Move the first run back a year by rewriting the unscrambled date
        var key = Encoding.UTF8.GetBytes("TRIAL_SCRAMBLE_KEY");
        // The file is XORed byte by byte with the key repeated, so byte 0 uses key[0] and byte 18
        // wraps back to key[0]; running the same XOR again restores the plain JSON.
        var bytes = File.ReadAllBytes(trialPath).Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray();
        var json = Encoding.UTF8.GetString(bytes);
        var year = DateTime.UtcNow.Year.ToString();
        // Only a first_run value starting with the current year is rewritten, so the JSON changes
        // while the scramble stays in the same format.
        json = json.Replace("\"first_run\":\"" + year, "\"first_run\":\"" + (DateTime.UtcNow.Year - 1));
        File.WriteAllBytes(trialPath, Encoding.UTF8.GetBytes(json).Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray());

        // The test expects a corruption error rather than an expired trial, so Check must notice
        // that the content itself was changed.
        var status = manager.Check(force: true);

        Assert.False(status.IsValid);
        Assert.Contains("corrupted", status.ErrorMessage);
    }

    [Theory]
    [InlineData("", "License key is empty.")]
    [InlineData("not-a-key", "Invalid license key format.")]
    [InlineData("@@@.###", "License key is corrupted (bad encoding).")]
    [InlineData("eyJwcm9kdWN0IjoiUDZTY2hlZHVsZURvY3RvciJ9.AAAA", "Validation error")]
    public void BadKeys_AreRefusedAndNotSaved(string key, string error)
    {
        var manager = InTempDir();
        var status = manager.Activate(key);

        Assert.False(status.IsValid);
        // StartsWith lets the message carry details after the fixed prefix, as "Validation error"
        // may.
        Assert.StartsWith(error, status.ErrorMessage);
        // Each bad key must fail before anything is written, so no license.key file appears.
        Assert.False(File.Exists(Path.Combine(manager.DataDir, "license.key")));
    }

    [Fact]
    public void SignedKeys_ForAnotherMachineProductOrExpired_AreRefused()
    {
        // A key pair made here only to show refusals; the product's own public key is not known to the tests
        var (privateXml, publicXml) = LicenseManager.GenerateKeyPair();
        var manager = InTempDir();
        manager.PublicKeyXml = publicXml;
        // The real machine id is read so that each refused key below differs from a good one in
        // exactly one field.
        var machine = manager.GetMachineId();

        var otherMachine = manager.Activate(LicenseManager.SignLicense(
            new LicensePayload { Product = "P6ScheduleDoctor", MachineId = "0000-0000-0000-0000" }, privateXml));
        var otherProduct = manager.Activate(LicenseManager.SignLicense(
            new LicensePayload { Product = "OtherTool", MachineId = machine }, privateXml));
        var expired = manager.Activate(LicenseManager.SignLicense(
            new LicensePayload { Product = "P6ScheduleDoctor", MachineId = machine, ExpiryDate = DateTime.UtcNow.AddDays(-1) }, privateXml));
        // This second manager keeps its default public key, which cannot verify a signature made
        // with the throwaway private key.
        var wrongSigner = InTempDir().Activate(LicenseManager.SignLicense(
            new LicensePayload { Product = "P6ScheduleDoctor", MachineId = machine }, privateXml));

        Assert.True(otherMachine.IsMachineMismatch);
        Assert.True(otherProduct.IsProductMismatch);
        Assert.True(expired.IsExpired);
        Assert.False(wrongSigner.IsValid);
        // None of the refused keys may be saved, even those with a valid signature.
        Assert.False(File.Exists(Path.Combine(manager.DataDir, "license.key")));
    }

    [Fact]
    public void Deactivate_RemovesTheKeyAndFallsBackToTrial()
    {
        var manager = InTempDir();
        // The key file is written before any Check, so the directory has to exist first.
        Directory.CreateDirectory(manager.DataDir);
        var keyPath = Path.Combine(manager.DataDir, "license.key");
        File.WriteAllText(keyPath, "garbled.key");

        // An unreadable key file does not stop the trial from being reported.
        Assert.True(manager.Check().IsTrial);
        manager.Deactivate();

        Assert.False(File.Exists(keyPath));
        // After Deactivate deletes the key file, Check still falls back to the trial.
        Assert.True(manager.Check().IsTrial);
    }
}
