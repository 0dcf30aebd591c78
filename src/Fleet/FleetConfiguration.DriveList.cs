/*
 * Holds the persisted drive list and the rules around it: reading JSON from a per-user
 * application-data file, validating it, and saving it. Load turns a missing, empty, unreadable or
 * invalid file into a one-drive default at address 1, with a warning for the last three cases.
 * Save validates first and normalizes names on a separately built configuration. It writes to a
 * uniquely named temporary file and moves that file over the target under a static lock.
 * CreateAdditionalDrive picks the lowest address not held by enabled drives or customized disabled
 * ones, and legacy placeholder names are rewritten to "Drive N".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelriDor.Diagnostics;

namespace MelriDor.Fleet;

/// <summary>
/// Persistent list of configured drives with address, display name and monitoring enable state.
/// </summary>
public sealed partial class FleetConfiguration
{
    /// <summary>
    /// Caps the total list length in Validate, and caps both active drives and total definitions in
    /// CreateAdditionalDrive.
    /// </summary>
    public const int MaximumDriveCount = 30;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelriDor",
        "fleet.json");

    public static FleetConfiguration CreateDefault(byte address = 1)
    {
        if (address < 1 || address > 247)
            throw new ArgumentOutOfRangeException(nameof(address), "A drive address must be between 1 and 247.");
        return new FleetConfiguration
        {
            Drives =
            [
                new DriveDefinition
                {
                    Address = address,
                    Name = DefaultDriveName(address),
                    Enabled = true
                }
            ]
        };
    }

    /// <summary>Language-neutral fallback name for automatically created drive placeholders.</summary>
    public static string DefaultDriveName(byte address)
        => "Drive " + address.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces old persisted Persian placeholders, written with Persian, Arabic-Indic or Latin
    /// digits, by the language-neutral default name.
    /// Custom drive names remain untouched.
    /// </summary>
    public static string? NormalizeLegacyDefaultName(string? name, byte address)
    {
        if (name is null) return null;
        var latinDigits = new string(name.Select(NormalizeLatinDigit).ToArray());
        // Digits are normalized only for the comparison. Example: a name ending in U+06F7 for
        // address 7 becomes "Drive 7", while a name that does not match is returned exactly as
        // stored.
        return latinDigits == "درایو " + address.ToString(CultureInfo.InvariantCulture) ? DefaultDriveName(address) : name;
    }

    /// <summary>
    /// Maps U+06F0–U+06F9 and U+0660–U+0669 to ASCII digits by offset, so U+06F3 becomes '3'.
    /// </summary>
    private static char NormalizeLatinDigit(char character)
        => character is >= '\u06F0' and <= '\u06F9' ? (char)('0' + character - '\u06F0')
        : character is >= '\u0660' and <= '\u0669' ? (char)('0' + character - '\u0660')
        : character;

    /// <summary>
    /// A placeholder is disabled, has no model chosen, uses the default model and unit with 0
    /// poles, and has a blank or default name. Placeholders do not reserve their address.
    /// </summary>
    public static bool IsUnusedDefaultPlaceholder(DriveDefinition? drive)
        => drive is { Enabled: false, ModelChosen: false, Model: DriveModel.Induction, SpeedUnit: SpeedDisplayUnit.FrequencyHz, MotorPoles: 0 }
        && (string.IsNullOrWhiteSpace(drive.Name) || NormalizeLegacyDefaultName(drive.Name, drive.Address) == DefaultDriveName(drive.Address));

    /// <summary>
    /// Adds a new enabled definition or reactivates an existing inactive one in the settings dialog.
    /// The caller must save the returned configuration before applying it to the running monitor.
    /// </summary>
    public DriveDefinition CreateAdditionalDrive(DriveDefinition? reusable = null)
    {
        if (Drives is null) throw new InvalidOperationException("The drive list is missing.");
        // Counts only enabled drives; the total list length is checked separately below when
        // nothing is reused.
        if (Drives.Count(drive => drive?.Enabled == true) >= MaximumDriveCount)
            throw new InvalidOperationException("A maximum of 30 active drives is supported.");
        if (reusable != null && (reusable.Enabled || !Drives.Contains(reusable)))
            throw new ArgumentException("Only an inactive definition from this configuration can be reused.", nameof(reusable));
        if (reusable == null && Drives.Count >= MaximumDriveCount)
            throw new InvalidOperationException("Reuse an inactive connection before adding another definition.");

        // A reused definition whose address is already taken by an enabled drive has to move to a
        // new address.
        var enabled = Drives.Where(drive => drive?.Enabled == true).Select(drive => drive.Address).ToHashSet();
        // Excludes the reused entry itself and unused placeholders, so customized disabled drives
        // keep their addresses reserved.
        var reservedAddresses = Drives
            .Where(drive => drive is not null && ReferenceEquals(drive, reusable) is false && (drive.Enabled || !IsUnusedDefaultPlaceholder(drive)))
            .Select(drive => drive.Address)
            .Where(address => address is >= 1 and <= 247)
            .ToHashSet();

        var drive = reusable?.Copy() ?? new DriveDefinition();
        var replacingPlaceholder = IsUnusedDefaultPlaceholder(reusable);
        var usesDefaultName = string.IsNullOrWhiteSpace(drive.Name) || NormalizeLegacyDefaultName(drive.Name, drive.Address) == DefaultDriveName(drive.Address);
        // Example: enabled drives at 1 and 2 plus a customized disabled drive at 3 give the new
        // drive address 4.
        if (reusable == null || replacingPlaceholder || drive.Address is < 1 or > 247 || enabled.Contains(drive.Address))
            drive.Address = Enumerable.Range(1, 247)
                .Select(value => (byte)value)
                .First(address => !reservedAddresses.Contains(address));
        // Default names follow the possibly new address. Custom names are kept, apart from legacy
        // normalization.
        drive.Name = usesDefaultName ? DefaultDriveName(drive.Address) : NormalizeLegacyDefaultName(drive.Name, drive.Address)!;
        drive.Enabled = true;
        return drive;
    }

    private void NormalizeLegacyDefaultNames()
    {
        foreach (var drive in Drives.Where(drive => drive != null))
            drive.Name = NormalizeLegacyDefaultName(drive.Name, drive.Address)!;
    }

    public static FleetConfiguration Load(out string? warning, string? path = null)
    {
        warning = null;
        var source = path ?? DefaultPath;
        try
        {
            // A missing file silently yields the default and leaves warning null.
            if (!File.Exists(source)) return CreateDefault();
            var loaded = JsonSerializer.Deserialize<FleetConfiguration>(File.ReadAllText(source));
            if (loaded is null)
            {
                warning = "Fleet configuration is empty. The default drive was loaded.";
                ApplicationErrorLog.Write(new InvalidDataException(warning), "Load fleet configuration");
                return CreateDefault();
            }
            var problems = loaded.Validate();
            if (problems.Count == 0)
            {
                // Names are normalized only after the loaded list passes validation.
                loaded.NormalizeLegacyDefaultNames();
                return loaded;
            }
            // Validation problems are joined into the warning and logged, and control falls
            // through to the default return.
            warning = string.Join(Environment.NewLine, problems);
            ApplicationErrorLog.Write(new InvalidDataException(warning), "Validate loaded fleet configuration");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            warning = "Could not load fleet configuration: " + ex.Message;
            ApplicationErrorLog.Write(ex, "Load fleet configuration");
        }
        return CreateDefault();
    }

    public IReadOnlyList<string> Validate(bool requireEnabledDrive = true)
    {
        var problems = new List<string>();
        // A null list is reported once and returns early, because the per-drive checks need the
        // list.
        if (Drives is null || Drives.Count is < 1 or > MaximumDriveCount)
            problems.Add("Configure between 1 and 30 drives.");
        if (Drives is null)
            return problems;

        var addresses = new HashSet<byte>();
        for (var index = 0; index < Drives.Count; index++)
        {
            var drive = Drives[index];
            if (drive is null) { problems.Add("Drive " + (index + 1) + " is missing."); continue; }
            if (drive.Address is < 1 or > 247)
                problems.Add("Drive " + (index + 1) + ": address must be between 1 and 247; broadcast address 0 is not supported for monitoring.");
            // Duplicates count only among enabled drives. Example: an enabled and a disabled drive
            // at 5 pass, but two enabled drives at 5 add one problem.
            if (drive.Enabled && !addresses.Add(drive.Address))
                problems.Add("Drive address " + drive.Address + " is duplicated.");
            if (string.IsNullOrWhiteSpace(drive.Name))
                problems.Add("Drive " + (index + 1) + ": enter a name.");
            if (!Enum.IsDefined(typeof(DriveModel), drive.Model))
                problems.Add("Drive " + (index + 1) + ": select a supported drive model.");
            if (!Enum.IsDefined(typeof(SpeedDisplayUnit), drive.SpeedUnit))
                problems.Add("Drive " + (index + 1) + ": select Hz or RPM for the speed display.");
            // 0 poles is allowed only with a unit other than MechanicalRpm. Example: 0 with Hertz
            // passes, 0 with MechanicalRpm fails, and 3 fails.
            if (!(drive.MotorPoles >= 2 && drive.MotorPoles <= 128 && drive.MotorPoles % 2 == 0)
                && (drive.MotorPoles != 0 || drive.SpeedUnit == SpeedDisplayUnit.MechanicalRpm))
                problems.Add("Drive " + (index + 1) + ": motor poles must be an even number from 2 to 128; RPM requires a pole count.");
        }
        if (requireEnabledDrive && !Drives.Any(drive => drive is { Enabled: true }))
            problems.Add("Enable at least one drive for monitoring.");
        return problems;
    }

    public void Save(string? path = null)
    {
        var problems = Validate();
        if (problems.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
        // Builds a separate configuration from the Copy() results and normalizes that one rather
        // than this instance's list.
        var saved = new FleetConfiguration { Drives = Drives.Select(drive => drive.Copy()).ToList() };
        saved.NormalizeLegacyDefaultNames();

        var target = Path.GetFullPath(path ?? DefaultPath);
        lock (SaveLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temporary file sits next to the target, so the target is replaced only after the
            // whole text has been written.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, target, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful Move the temporary file no longer exists. Cleanup
                    // failures are logged rather than thrown, so they do not hide the write
                    // exception.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
                catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
                {
                    ApplicationErrorLog.Write(cleanupException, "Cleaning up the temporary drive configuration file");
                }
            }
        }
    }

    /// <summary>
    /// Static, so saves from every instance in this process run one at a time.
    /// </summary>
    private static readonly object SaveLock = new();

    /// <summary>
    /// The public setter lets JSON replace the list, and deserialization can leave it null, which
    /// Validate and CreateAdditionalDrive check for.
    /// </summary>
    public List<DriveDefinition> Drives { get; set; } = new();
}
