/*
 * Keeps the saved list of drive definitions and the rules that go with it. It builds a default
 * list of 30 drives and finds the lowest free bus address for a new drive. It also recognises
 * untouched default entries and rewrites legacy names. Load checks the file on disk before the
 * codec reads it, Save validates and then writes through the codec, and Clone gives a separate
 * copy to edit.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelriDor.Localization;

namespace MelriDor.Fleet;

public sealed partial class FleetConfiguration
{
    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// A newly constructed instance holds one drive at address 1; CreateDefault is the way to get
    /// the full list of 30 entries.
    /// </summary>
    public List<DriveDefinition> Drives { get; set; } = new()
    {
        new DriveDefinition { Address = 1, Name = "Drive 01" }
    };

	    /// <summary>
	    /// When System.Text.Json deserializes this class, JSON properties that match no member are
	    /// collected here and written out again on serialization.
	    /// </summary>
	    [JsonExtensionData]
	    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

	    public static FleetConfiguration CreateDefault()
	    {
	        var drives = Enumerable.Range(1, 30).Select(address =>
	            new DriveDefinition { Address = (byte)address, Name = DefaultDriveName(address) }).ToList();
	        return new FleetConfiguration { Version = CurrentVersion, Drives = drives };
	    }

	        /// <summary>
	        /// True only for a disabled drive with no chosen model whose name equals, by ordinal
	        /// comparison, DefaultDriveName of its own address. A null definition gives false.
	        /// </summary>
	        public static bool IsUnusedDefaultPlaceholder(DriveDefinition? definition)
	        {
	            return definition is not null &&
	                !definition.Enabled &&
	                !definition.ModelChosen &&
	                string.Equals(definition.Name, DefaultDriveName(definition.Address), StringComparison.Ordinal);
	        }

	        public static string DefaultDriveName(int address)
	        {
	            return UiLocalization.Format("Drive {0:00}", address);
	        }

	        /// <summary>
	        /// Blank names fall back to the default for the address, and other names are trimmed. A
	        /// leading "Elevator " is swapped for "Drive ", so " Elevator 03 " becomes "Drive 03".
	        /// </summary>
	        public static string NormalizeLegacyDefaultName(string? name, int address)
	        {
	            string normalized = string.IsNullOrWhiteSpace(name) ? DefaultDriveName(address) : name.Trim();
	            const string legacyPrefix = "Elevator ";
	            return normalized.StartsWith(legacyPrefix, StringComparison.Ordinal)
	                ? string.Concat("Drive ", normalized.AsSpan(legacyPrefix.Length))
	                : normalized;
	        }

	        /// <summary>
	        /// Takes the lowest address from 1 to 247 that no drive in Drives uses, disabled drives
	        /// included: with drives at 1, 2 and 4 it picks 3. The returned drive has that address,
	        /// its default name, Enabled set and ModelChosen cleared, and it is not added to
	        /// Drives.
	        /// </summary>
	        public DriveDefinition CreateAdditionalDrive(DriveDefinition? templateToReuse = null)
	        {
	            int address = 1;
	            while (address <= 247 && Drives.Any(item => item.Address == address))
	                address++;
	            if (address > 247)
	                throw new InvalidOperationException("No free Modbus address is available.");

	            var drive = templateToReuse?.Copy() ?? new DriveDefinition();
	            drive.Address = (byte)address;
	            drive.Name = DefaultDriveName(address);
	            drive.Enabled = true;
	            drive.ModelChosen = false;
	            FleetConfigurationNormalizer.Normalize(this);
	            return drive;
	        }

	    /// <summary>
	    /// Rejects a missing file, a symbolic link or other reparse point, and a size under 2 bytes
	    /// or over MaximumConfigurationBytes, all before any content is parsed.
	    /// </summary>
	    public static FleetConfiguration Load(string path)
    {
        FileInfo file = new(path);
        if (!file.Exists)
            throw new FileNotFoundException("Configuration file not found.", path);
        file.Refresh();
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Configuration file cannot be a symbolic link or reparse point.");
        if (file.Length is < 2 or > MaximumConfigurationBytes)
            throw new InvalidDataException("Configuration file size is outside the supported range.");
        return FleetConfigurationCodec.Read(path);
    }

    public void Save(string path)
    {
        FleetConfigurationValidator.Validate(this, true);
        FleetConfigurationCodec.Write(path, this);
    }

    public IReadOnlyList<string> Validate() => FleetConfigurationValidator.Validate(this, true);
    public IReadOnlyList<string> Validate(bool requireAtLeastOneEnabled) => FleetConfigurationValidator.Validate(this, requireAtLeastOneEnabled);

	    public FleetConfiguration Clone() => new()
	    {
	        Version = Version,
	        Drives = Drives.Select(drive => drive.Copy()).ToList(),
	        UnknownFields = UnknownFields is null ? null : new Dictionary<string, JsonElement>(UnknownFields, StringComparer.Ordinal)
	    };

}
