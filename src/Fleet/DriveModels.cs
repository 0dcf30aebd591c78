/*
 * Defines the per-drive configuration record and turns 16-bit fault codes into mnemonics, keypad
 * text and descriptions. GetName and GetDescription list the same codes, and GetKeypadText defers
 * to GetName inside 0xA002 to 0xA013. A new code therefore needs entries in both switches and may
 * need that range widened.
 */
using System.Globalization;

namespace MelriDor.Fleet
{
    /// <summary>One configured Modbus drive slave.</summary>
    public sealed class DriveDefinition
    {
        public byte Address { get; set; }
        public DriveModel Model { get; set; }
        public bool ModelChosen { get; set; }
        public SpeedDisplayUnit SpeedUnit { get; set; }
        public int MotorPoles { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Copies all seven properties into a new instance, so later edits to the copy leave the
        /// original unchanged.
        /// </summary>
        public DriveDefinition Copy()
        {
            return new DriveDefinition
            {
                Address = Address, Name = Name, Enabled = Enabled,
                Model = Model, ModelChosen = ModelChosen, SpeedUnit = SpeedUnit,
                MotorPoles = MotorPoles,
            };
        }
    }

    public static class DriveFaultCatalog
    {
        public static string GetName(ushort code)
        {
            switch (code)
            {
                case 0x0000: return "NONE";
                case 0xA000: return "START";
                case 0xA001: return "STOP";
                case 0xA002: return "OCt";
                case 0xA003: return "OLt";
                case 0xA004: return "LVt";
                case 0xA005: return "OHt";
                case 0xA006: return "HWE";
                case 0xA007: return "OVt";
                case 0xA008: return "POF";
                case 0xA009: return "EST";
                case 0xA00A: return "OC2";
                case 0xA00B: return "IOL";
                case 0xA00C: return "ntC";
                case 0xA00D: return "CSE";
                case 0xA00E: return "EEP";
                case 0xA00F: return "PVt";
                case 0xA010: return "OAs";
                case 0xA011: return "CAs";
                case 0xA012: return "AtE";
                case 0xA013: return "StL";
                // Unknown codes fall back to "0x" plus four uppercase hex digits, so 0xB123 yields
                // "0xB123".
                default: return "0x" + code.ToString("X4", CultureInfo.InvariantCulture);
            }
        }

        public static string GetKeypadText(ushort code)
        {
            // Only the fault range 0xA002 to 0xA013 shows a mnemonic. Every other code, including
            // the NONE, START and STOP codes, shows four hex digits without a prefix, so 0x0000
            // gives "0000" and 0xA001 gives "A001".
            return code >= 0xA002 && code <= 0xA013
                ? GetName(code)
                : code.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string GetDescription(ushort code)
        {
            switch (code)
            {
                case 0x0000: return "No Fault";
                case 0xA000: return "Startup";
                case 0xA001: return "Stop";
                case 0xA002: return "Hardware Overcurrent";
                case 0xA003: return "Overload";
                case 0xA004: return "Undervoltage";
                case 0xA005: return "Overtemperature";
                case 0xA006: return "Hardware Fault";
                case 0xA007: return "Overvoltage";
                case 0xA008: return "Output Phase Loss";
                case 0xA009: return "Emergency Stop";
                case 0xA00A: return "Software Overcurrent";
                case 0xA00B: return "Time-dependent Overload";
                case 0xA00C: return "Temperature Sensor Fault";
                case 0xA00D: return "Current Sensor Fault";
                case 0xA00E: return "EEPROM Fault";
                case 0xA00F: return "PVt Voltage Protection Fault";
                case 0xA010: return "Open-loop Synchronization Fault";
                case 0xA011: return "Closed-loop Stall";
                case 0xA012: return "Motor Parameter Fault";
                case 0xA013: return "Stall Prevention Timeout";
                // Codes without a case, such as 0xA014, all share this one generic text.
                default: return "Unknown Fault Code";
            }
        }
    }
}
