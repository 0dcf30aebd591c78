/*
 * Row and option types that grids and pickers bind to: setters store raw English text, and getters
 * translate it through UiLocalization on every read, so the text shown follows the current
 * language. Some values skip translation, as the getters below decide. Options pair a numeric code
 * with a translated name, and their ToString adds the code in hex. The Modbus_Menu panel only
 * loads its markup.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Infrastructure;
using MelriDor.Localization;
using Microsoft.Win32;

namespace MelriDor;

public sealed class RegisterDisplayItem
{
    private string _registerName = string.Empty;
    private string _engineeringValue = string.Empty;

    public int Index { get; set; }
    public string AddressHex { get; set; } = string.Empty;
    public string RegisterName
    {
        get => UiLocalization.T(_registerName);
        set => _registerName = value;
    }
    public string UnsignedValue { get; set; } = string.Empty;
    public string SignedValue { get; set; } = string.Empty;
    public string ValueHex { get; set; } = string.Empty;
    public string EngineeringValue
    {
        // The three run-state strings are shown exactly as stored; any other text is looked up for
        // translation.
        get => _engineeringValue is "STOP" or "RUN FWD" or "RUN REV" ? _engineeringValue : UiLocalization.T(_engineeringValue);
        set => _engineeringValue = value;
    }
    public string BinaryValue { get; set; } = string.Empty;
}

public sealed class DiagnosticDisplayItem
{
    private string _name = string.Empty;
    private string? _interpretation;

    public ushort Code { get; set; }
    public string CodeHex { get; set; } = string.Empty;
    public string Name { get => UiLocalization.T(_name); set => _name = value; }
    public string Value { get; set; } = string.Empty;
    public string? Interpretation
    {
        get
        {
            // A null interpretation stays null rather than being translated.
            if (_interpretation is null) return null;
            const string prefix = "Active flags: ";
            // For "Active flags: Overcurrent, Overheat", the part after the prefix splits at ", "
            // into two names, each translated alone, then joined back into the translated "Active
            // flags: {0}" pattern. A bare prefix gives one empty flag.
            if (_interpretation.StartsWith(prefix, StringComparison.Ordinal))
            {
                var flags = _interpretation[prefix.Length..].Split(", ", StringSplitOptions.None);
                for (var index = 0; index < flags.Length; index++) flags[index] = UiLocalization.T(flags[index]);
                return UiLocalization.Format("Active flags: {0}", string.Join(", ", flags));
            }
            // Text without the prefix is translated whole.
            return UiLocalization.T(_interpretation);
        }
        set => _interpretation = value;
    }
}

public sealed class DeviceObjectDisplayItem
{
    private string _name = string.Empty;

    public string ObjectIdHex { get; set; } = string.Empty;
    public string Name { get => UiLocalization.T(_name); set => _name = value; }
    public string Value { get; set; } = string.Empty;
}

public sealed class FrameTraceDisplayItem
{
    private string _operation = string.Empty;
    private string _rxFrame = string.Empty;
    private string _status = string.Empty;

    public string Time { get; set; } = string.Empty;
    public string Operation { get => UiLocalization.T(_operation); set => _operation = value; }
    public string TxFrame { get; set; } = string.Empty;
    public string RxFrame
    {
        // Only the exact broadcast no-reply text is translated; any other received text is shown
        // unchanged.
        get => string.Equals(_rxFrame, "No reply: broadcast", StringComparison.Ordinal) ? UiLocalization.T(_rxFrame) : _rxFrame;
        set => _rxFrame = value;
    }
    public string DurationMilliseconds { get; set; } = string.Empty;
    public string Status { get => UiLocalization.T(_status); set => _status = value; }
}

public sealed class DiagnosticOption
{
    private readonly string _name;
    public ushort Code { get; private set; }
    public string Name => UiLocalization.T(_name);
    /// <summary>
    /// Returns the stored name before translation, for callers inside the assembly.
    /// </summary>
    internal string EnglishName => _name;
    public DiagnosticOption(ushort code, string name) { Code = code; _name = name; }
    /// <summary>
    /// The code is shown as four hex digits, so code 1 reads "0x0001" after the name.
    /// </summary>
    public override string ToString() => $"{Name} • 0x{Code:X4}";
}

public sealed class DeviceIdCodeOption
{
    private readonly string _name;
    public byte Code { get; private set; }
    public string Name => UiLocalization.T(_name);
    public DeviceIdCodeOption(byte code, string name) { Code = code; _name = name; }
    /// <summary>
    /// One-byte codes use two hex digits, e.g. 10 gives "0x0A".
    /// </summary>
    public override string ToString() => $"{Name} • 0x{Code:X2}";
}

public sealed class DeviceObjectOption
{
    private readonly string _name;
    public byte ObjectId { get; private set; }
    public string Name => UiLocalization.T(_name);
    public DeviceObjectOption(byte objectId, string name) { ObjectId = objectId; _name = name; }
    public override string ToString() => $"{Name} • 0x{ObjectId:X2}";
}

public partial class Modbus_Menu : InlinePanel
{
    /// <summary>
    /// InitializeComponent builds the markup's elements, here the single grid named myGrid.
    /// </summary>
    public Modbus_Menu()
    {
        InitializeComponent();
    }
}
