/*
 * Describes one recorded variable by key, name, unit and RAM address. The constructor rejects a
 * blank key or name and turns a null unit or address into empty text. IsDqName normalizes a name
 * and looks it up in a fixed set of d/q-axis current and voltage names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Input;

namespace MelriDor.Recording;

/// <summary>
/// Immutable input to the variable recorder.
/// </summary>
public sealed class CsvVariableDefinition
{
    /// <summary>
    /// Entries hold only lowercase letters and digits because IsDqName compacts its input to that
    /// form, so ordinal comparison is enough.
    /// </summary>
    private static readonly HashSet<string> DqNames = new(StringComparer.Ordinal)
    {
        "iq", "id", "vq", "vd",
        "iqaxis", "idaxis", "vqaxis", "vdaxis",
        "qaxiscurrent", "daxiscurrent", "qaxisvoltage", "daxisvoltage",
        "currentqaxis", "currentdaxis", "voltageqaxis", "voltagedaxis",
        "currentq", "currentd", "voltageq", "voltaged",
        "iqref", "idref", "vqref", "vdref",
        "iqreference", "idreference", "vqreference", "vdreference",
        "iqfeedback", "idfeedback", "vqfeedback", "vdfeedback",
        "iqactual", "idactual", "vqactual", "vdactual"
    };

    public CsvVariableDefinition(string key, string name, string unit = "", string ramAddress = "")
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A variable key is required.", nameof(key));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A variable name is required.", nameof(name));
        }

        Key = key;
        Name = name;
        Unit = unit ?? string.Empty;
        RamAddress = ramAddress ?? string.Empty;
    }

    public string Key { get; }
    public string Name { get; }
    public string Unit { get; }
    public string RamAddress { get; }

    /// <summary>
    /// Detects d/q-axis current and voltage variable names, ignoring a trailing unit
    /// suffix and any dotted prefix.
    /// </summary>
    public static bool IsDqName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string normalized = name.Trim();
        // Only the first matching suffix is removed. "Motor.Iq_Ref (A)" becomes "Motor.Iq_Ref",
        // then "Iq_Ref" after the dot, then "iqref", which matches.
        foreach (var suffix in new[] { "(A)", "(V)", "[A]", "[V]" })
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[..^suffix.Length].TrimEnd();
                break;
            }
        }

        // LastIndexOf keeps only the final dotted segment, so "a.b.Vd" is tested as "Vd".
        int dot = normalized.LastIndexOf('.');
        if (dot >= 0)
        {
            normalized = normalized[(dot + 1)..];
        }

        // Drops underscores, spaces and other punctuation and lowercases with invariant rules, so
        // "Id_Feedback" and "idfeedback" compare equal.
        var compact = new StringBuilder(normalized.Length);
        foreach (char c in normalized)
        {
            if (char.IsLetterOrDigit(c))
            {
                compact.Append(char.ToLowerInvariant(c));
            }
        }

        return DqNames.Contains(compact.ToString());
    }
}
