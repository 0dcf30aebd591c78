/*
 * Keeps the saved list's format version and the JSON fields this version does not know, and
 * Clone gives a separate copy to edit. The drive list and its rules (default list, free address,
 * placeholders, legacy names, Load, Validate, Save) are in FleetConfiguration.DriveList.cs.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelriDor.Localization;

namespace MelriDor.Fleet;

public sealed partial class FleetConfiguration
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

	    /// <summary>
	    /// When System.Text.Json deserializes this class, JSON properties that match no member are
	    /// collected here and written out again on serialization.
	    /// </summary>
	    [JsonExtensionData]
	    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

	    public FleetConfiguration Clone() => new()
	    {
	        Version = Version,
	        Drives = Drives.Select(drive => drive.Copy()).ToList(),
	        UnknownFields = UnknownFields is null ? null : new Dictionary<string, JsonElement>(UnknownFields, StringComparer.Ordinal)
	    };

}
