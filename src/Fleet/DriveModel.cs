/*
 * Holds the drive model catalog, the speed display conversion and the register decoding for the
 * two PMSM settings blocks and the motor catalog. Decoders take arrays of 16-bit register words. A
 * wrong length, signature or version throws NotSupportedException, out-of-range values throw
 * FormatException, and only valid input yields an object with private setters. PmsmSettingsDraft
 * layers unsaved user choices over successive PmsmSettings reads. ConfigurablePmsmSettings scales
 * raw tenths to Hz or percent and back, and checks its selected motor against a catalog built by
 * ConfigurablePmsmMotor and ConfigurablePmsmMotorCatalog.
 */
using System;
using System.Collections.Generic;

namespace MelriDor.Fleet
{
    /// <summary>
    /// Display data for one model. The capability flags are not stored but asked of
    /// DriveModelCatalog on each read, and IsConfigurable is the same test as HasSelectableControl.
    /// </summary>
    public sealed class DriveModelInfo
    {
        internal DriveModelInfo(DriveModel model, string name, string description)
        {
            Model = model;
            DisplayName = name;
            Description = description;
        }

        public DriveModel Model { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public bool IsPmsm => DriveModelCatalog.IsPmsm(Model);
        public bool HasSelectableControl =>
            DriveModelCatalog.HasSelectableControl(Model);
        public bool IsConfigurable => HasSelectableControl;
    }

    public static class DriveModelCatalog
    {
        public static DriveModelInfo Get(DriveModel model)
        {
            // All is indexed by the enum's integer value, so each entry must sit at the index
            // equal to its model's value. Undefined values throw before the lookup.
            if (!Enum.IsDefined(typeof(DriveModel), model))
                throw new ArgumentOutOfRangeException(nameof(model));
            return All[(int)model];
        }

        public static bool IsPmsm(DriveModel model)
        {
            // Three models count as PMSM, and of those only ConfigurablePmsm also reports a
            // selectable control mode.
            return model == DriveModel.Pm300_12k0 ||
                   model == DriveModel.Pm300_2k5 ||
                   model == DriveModel.ConfigurablePmsm;
        }

        public static bool HasSelectableControl(DriveModel model)
        {
            return model == DriveModel.ConfigurablePmsm;
        }

        public static bool IsConfigurable(DriveModel model)
        {
            return HasSelectableControl(model);
        }

        public static IReadOnlyList<DriveModelInfo> All { get; } = Array.AsReadOnly(
            new[]
            {
                new DriveModelInfo(DriveModel.Induction, "Induction Drive",
                                   "Induction motor control · QuateVex VSES © keypad"),
                new DriveModelInfo(DriveModel.Pm300_12k0, "PM300-12k0",
                                   "PMSM / BLDC motor · PWM and random carrier frequency settings"),
                new DriveModelInfo(DriveModel.Pm300_2k5, "PM300-2k5",
                                   "PMSM / BLDC motor · PWM and random carrier frequency settings"),
                new DriveModelInfo(DriveModel.ConfigurablePmsm, "BD-V110",
                                   "Selectable speed or power control · Motor selection from the controller catalog"),
            });
    }

    public static class SpeedDisplayMath
    {
        /// <summary>
        /// Upper end of the speed gauge in Hz. GaugeMaximum converts it to the chosen unit, giving
        /// 18000 rpm for 4 poles.
        /// </summary>
        public const double FrequencyGaugeMaximumHz = 600.0;

        public static bool IsValidPoleCount(int motorPoles)
        {
            // Only even counts from 2 to 128 pass, so 3 and 130 are rejected.
            return motorPoles >= 2 && motorPoles <= 128 && motorPoles % 2 == 0;
        }

        public static bool TryParsePoleCount(string text, out int motorPoles)
        {
            string trimmed = (text ?? string.Empty).Trim();

            // Normalize ASCII and Arabic-Indic digits into one invariant decimal form.
            var normalized = new System.Text.StringBuilder(trimmed.Length);
            foreach (char ch in trimmed)
            {
                if (ch >= '\u0660' && ch <= '\u0669')      // Arabic-Indic → Latin
                    normalized.Append((char)('0' + ch - '\u0660'));
                else if (ch >= '۰' && ch <= '۹') // Extended Arabic-Indic → Latin
                    normalized.Append((char)('0' + ch - '۰'));
                else
                    normalized.Append(ch);
            }

            // NumberStyles.None accepts digits only, so "+4" and "1,0" fail. An Arabic-Indic four
            // normalizes to "4" and passes. "3" parses but is odd, so it is rejected and
            // motorPoles is set to 0.
            if (int.TryParse(normalized.ToString(),
                             System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out int parsed) && IsValidPoleCount(parsed))
            {
                motorPoles = parsed;
                return true;
            }

            motorPoles = 0;
            return false;
        }

        public static bool TryConvert(
            double frequencyHz,
            SpeedDisplayUnit unit,
            int motorPoles,
            out double value)
        {
            value = double.NaN;
            if (!double.IsFinite(frequencyHz))
                return false;
            if (unit == SpeedDisplayUnit.FrequencyHz)
            {
                // Frequency passes through unchanged and ignores motorPoles.
                value = frequencyHz;
                return double.IsFinite(value);
            }
            if (unit != SpeedDisplayUnit.MechanicalRpm || !IsValidPoleCount(motorPoles))
                return false;

            // Mechanical rpm is 120 × Hz / poles, so 50 Hz on a 4-pole motor gives 1500 rpm. Any
            // other unit value or an invalid pole count returns false with value left as NaN.
            value = frequencyHz * (120.0 / motorPoles);
            return double.IsFinite(value);
        }

        public static double GaugeMaximum(SpeedDisplayUnit unit, int motorPoles)
        {
            return TryConvert(FrequencyGaugeMaximumHz, unit, motorPoles, out double value)
                ? value
                : double.NaN;
        }
    }

    public sealed class PmsmSettings
    {
        /// <summary>
        /// Seven-word block starting at BaseRegister. ModeRegister is BaseRegister + 2, the address
        /// of the mode word at index 2.
        /// </summary>
        public const ushort BaseRegister = 0x0100;
        public const ushort ModeRegister = 0x0102;
        public const ushort RegisterCount = 7;
        public const ushort Signature = 0x504D; // "PM"
        public const ushort InterfaceVersion = 1;

        public ushort Mode { get; private set; }
        public bool RandomFrequency { get; private set; }
        public ushort MinimumCarrierHz { get; private set; }
        public ushort MaximumCarrierHz { get; private set; }
        public ushort CurrentCarrierHz { get; private set; }

        public static PmsmSettings FromRegisters(ushort[] words)
        {
            // Indexes 0 and 1 must equal Signature and InterfaceVersion. A mismatch or a wrong
            // length is reported as unsupported firmware, not as bad data.
            if (words == null || words.Length != RegisterCount ||
                words[0] != Signature || words[1] != InterfaceVersion)
                throw new NotSupportedException(
                    "The current firmware does not support the PMSM settings interface. Install the Core supplied with this release.");
            // Mode must be 1 or 2 and the random flag 0 or 1. The minimum carrier must be nonzero
            // and the maximum at least the minimum. The current carrier at index 6 is taken as
            // read.
            if ((words[2] != 1 && words[2] != 2) || words[3] > 1 ||
                words[4] == 0 || words[5] < words[4])
                throw new FormatException("The received PMSM settings are invalid.");
            return new PmsmSettings
            {
                Mode = words[2],
                RandomFrequency = words[3] == 1,
                MinimumCarrierHz = words[4],
                MaximumCarrierHz = words[5],
                CurrentCarrierHz = words[6],
            };
        }
    }

    internal sealed class PmsmSettingsDraft
    {
        /// <summary>
        /// Edit flags record which fields the user changed since the last read. Mode stays null
        /// until SetMode or MergeRead supplies it, while RandomFrequency starts false.
        /// </summary>
        private bool _modeEdited;
        private bool _randomEdited;

        public ushort? Mode { get; private set; }
        public bool RandomFrequency { get; private set; }
        public bool IsDirty => _modeEdited || _randomEdited;
        public bool ModeEdited => _modeEdited;
        public bool RandomEdited => _randomEdited;

        public void SetMode(ushort mode)
        {
            if (mode != 1 && mode != 2)
                throw new ArgumentOutOfRangeException(nameof(mode));
            Mode = mode;
            _modeEdited = true;
        }

        public void SetRandomFrequency(bool enabled)
        {
            RandomFrequency = enabled;
            _randomEdited = true;
        }

        public void MergeRead(PmsmSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            // Preserve unsaved user intent, while adopting all untouched hardware fields.
            if (!_modeEdited) Mode = settings.Mode;
            if (!_randomEdited) RandomFrequency = settings.RandomFrequency;
            // Edit flags survive only where the draft still differs from hardware. If the user
            // chose mode 2 and the device now reports 2, the flag clears. If it reports 1, Mode
            // stays 2 and IsDirty stays true.
            _modeEdited = Mode != settings.Mode;
            _randomEdited = RandomFrequency != settings.RandomFrequency;
        }
    }

    /// <summary>Thirteen-register selective PMSM settings interface.</summary>
    public sealed class ConfigurablePmsmSettings
    {
        public const ushort BaseRegister = 0x0120;
        public const ushort RegisterCount = 13;
        public const ushort Signature = 0x4350; // "CP"
        public const ushort InterfaceVersion = 1;
        /// <summary>
        /// Each address is BaseRegister plus the word index FromRegisters reads: 0x0122 is index 2,
        /// 0x0123 index 3, 0x0124 index 4, 0x012B index 11 and 0x012C index 12.
        /// </summary>
        public const ushort AlgorithmRegister = 0x0122;
        public const ushort MotorRegister = 0x0123;
        public const ushort ReferenceRegister = 0x0124;
        public const ushort ProfileRegister = 0x012B;
        public const ushort CommandRegister = 0x012C;
        /// <summary>
        /// The motor catalog holds CatalogRecordWordCount words per motor from this address, so at
        /// most 634 × 25 = 15850 words.
        /// </summary>
        public const ushort CatalogBaseRegister = 0x0200;
        public const ushort CatalogRecordWordCount = 25;
        public const ushort MaximumMotorCount = 634;

        private ConfigurablePmsmSettings() { }

        public ConfigurableControlAlgorithm Algorithm { get; private set; }
        public ushort MotorId { get; private set; }
        public ushort ReferenceRaw { get; private set; }
        public ushort MaximumReferenceRaw { get; private set; }
        public ushort MaximumPowerWatts { get; private set; }
        public ushort MeasuredDcLinkPowerWatts { get; private set; }
        public ushort State { get; private set; }
        public ushort MotorCount { get; private set; }
        public ushort MinimumSpeedRaw { get; private set; }
        public bool ProfileEnabled { get; private set; }

        public bool IsPowerControl =>
            Algorithm == ConfigurableControlAlgorithm.Power;
        /// <summary>
        /// Raw words are tenths: a ReferenceRaw of 425 reads as 42.5, in % under power control and
        /// in Hz otherwise.
        /// </summary>
        public double ReferenceValue => ReferenceRaw / 10.0;
        public double MaximumReferenceValue => MaximumReferenceRaw / 10.0;
        public double MinimumSpeedHz => MinimumSpeedRaw / 10.0;
        public string ReferenceUnit => IsPowerControl ? "%" : "Hz";

        /// <summary>
        /// Applies the reference, in tenths of a percent, to the power limit: 2000 W with
        /// ReferenceRaw 500 gives 1000 W. Outside power control the result is NaN.
        /// </summary>
        public double RequestedPowerWatts =>
            IsPowerControl ? MaximumPowerWatts * ReferenceRaw / 1000.0 : double.NaN;

        public static ConfigurablePmsmSettings FromRegisters(ushort[] words)
        {
            if (words == null || words.Length != RegisterCount ||
                words[0] != Signature || words[1] != InterfaceVersion)
                throw new NotSupportedException(
                    "The current firmware does not support the configurable PMSM interface. Install the Core supplied with this release.");
            // Common checks: algorithm 0 or 1, nonzero motor id, state at most 2, motor count from
            // 1 to MaximumMotorCount, and profile flag 0 or 1. The command word must be 0, and the
            // power limit must be nonzero when the profile is enabled.
            bool profileEnabled = words[11] == 1;
            if (words[2] > 1 || words[3] == 0 || words[8] > 2 ||
                words[9] == 0 || words[9] > MaximumMotorCount || words[11] > 1 ||
                words[12] != 0 || (profileEnabled && words[6] == 0))
                throw InvalidSettings();
            // With algorithm word 0, the maximum reference must be 1000, or 0 only while the
            // profile is off. The minimum speed must be 0 and the reference at most 1000.
            if (words[2] == 0)
            {
                // Power exposes no speed range; an inactive range is zero.
                if ((words[5] != 1000 && (profileEnabled || words[5] != 0)) ||
                    words[10] != 0 || words[4] > 1000)
                    throw InvalidSettings();
            }
            else if ((profileEnabled && (words[5] == 0 || words[10] == 0)) ||
                words[10] > words[5] || (words[5] != 0 && words[4] > words[5]) ||
                (words[4] != 0 && words[4] < words[10]))
            {
                // Reached when algorithm 1's limits are inconsistent. An enabled profile needs
                // both limits nonzero, and the minimum must not exceed the maximum. A nonzero
                // reference must lie within the limits, so limits 100 and 500 accept 300 or 0 but
                // reject 50 or 600.
                throw InvalidSettings();
            }
            return new ConfigurablePmsmSettings
            {
                Algorithm = (ConfigurableControlAlgorithm)words[2],
                MotorId = words[3],
                ReferenceRaw = words[4],
                MaximumReferenceRaw = words[5],
                MaximumPowerWatts = words[6],
                MeasuredDcLinkPowerWatts = words[7],
                State = words[8],
                MotorCount = words[9],
                MinimumSpeedRaw = words[10],
                ProfileEnabled = words[11] == 1,
            };
        }

        public void ValidateCatalog(IReadOnlyList<ConfigurablePmsmMotor> motors)
        {
            // FromRecords fails first on a wrong count or a duplicate id or name; after that,
            // MotorId must appear among the records.
            foreach (ConfigurablePmsmMotor motor in ConfigurablePmsmMotorCatalog.FromRecords(motors, MotorCount))
            {
                if (motor.Id == MotorId)
                    return;
            }
            throw new FormatException("The selected motor is missing from the firmware motor catalog.");
        }

        public bool TryEncodeReference(double value, out ushort raw)
        {
            raw = 0;
            // Negative or non-finite input fails with raw 0. Zero then succeeds as raw 0 before
            // any range check.
            if (!double.IsFinite(value) || value < 0)
                return false;
            if (value == 0)
                return true; // Stop/release command, independent of the active algorithm.

            // Converts to tenths, rounding halves away from zero, so 12.25 becomes 123.
            double scaled = Math.Round(value * 10.0, MidpointRounding.AwayFromZero);
            if (!double.IsFinite(scaled) || scaled > ushort.MaxValue)
                return false;

            if (IsPowerControl)
            {
                // Power accepts 0 to 100 %, i.e. at most 1000 tenths.
                if (value > 100 || scaled > 1000)
                    return false;
            }
            else
            {
                // Speed range is dependent on a selectable profile.
                if (MaximumReferenceRaw == 0 || MinimumSpeedRaw == 0 ||
                    value > MaximumReferenceValue ||
                    (value != 0 && value < MinimumSpeedHz))
                    return false;
                // The Hz comparison above rejects values outside the range before rounding, and
                // this one rejects values that round past it. With limits 10.0 to 50.0 Hz, 9.96
                // fails the first check even though it would round to 100.
                if (scaled > MaximumReferenceRaw ||
                    (scaled != 0 && scaled < MinimumSpeedRaw))
                    return false;
            }
            // The scaled value has passed the ushort bound and the mode's range, so the cast
            // cannot wrap.
            raw = (ushort)scaled;
            return true;
        }

        private static FormatException InvalidSettings()
        {
            return new FormatException("The received configurable PMSM settings are invalid.");
        }
    }

    public sealed class ConfigurablePmsmMotor
    {
        public const ushort RegisterCount = 25;
        public const int MaximumNameLength = 48;

        private ConfigurablePmsmMotor(ushort id, string name)
        {
            Id = id;
            Name = name;
        }

        public ushort Id { get; }
        public string Name { get; }

        public static ConfigurablePmsmMotor FromRegisters(ushort[] words)
        {
            // Word 0 is the nonzero motor id. Words 1 to 24 carry the name as two ASCII bytes per
            // word, high byte first, for at most MaximumNameLength characters.
            if (words == null || words.Length != RegisterCount || words[0] == 0)
                throw new FormatException("The received PMSM motor record is invalid.");
            var name = new System.Text.StringBuilder(MaximumNameLength);
            var terminated = false;

            for (int index = 1; index < words.Length; index++)
            {
                Append((byte)(words[index] >> 8), name, ref terminated);
                Append((byte)(words[index] & 0xFF), name, ref terminated);
            }
            string text = name.ToString();
            // Rejects a name that is all padding and any name with leading or trailing whitespace.
            if (text.Length == 0 || text != text.Trim())
                throw new FormatException("The received PMSM motor name is empty or invalid.");
            return new ConfigurablePmsmMotor(words[0], text);
        }

        public override string ToString()
        {
            return Name;
        }

        private static void Append(byte character, System.Text.StringBuilder name, ref bool terminated)
        {
            // A zero byte ends the name, and every later byte must also be zero. Any nonzero byte
            // outside printable ASCII 32 to 126 fails.
            if (character == 0)
            {
                terminated = true;
                return;
            }
            if (terminated || character < 32 || character > 126)
                throw new FormatException("The PMSM motor name must contain printable ASCII followed by zero padding.");
            name.Append((char)character);
        }
    }

    public static class ConfigurablePmsmMotorCatalog
    {
        public static IReadOnlyList<ConfigurablePmsmMotor> FromRegisters(ushort[] words, ushort expectedCount)
        {
            ValidateCount(expectedCount);
            // The block must hold exactly expectedCount records: 3 motors need 75 words, with the
            // third record starting at word 50.
            if (words == null || words.Length != expectedCount * ConfigurablePmsmMotor.RegisterCount)
                throw new FormatException("The received PMSM motor catalog has an unexpected length.");

            var records = new List<ConfigurablePmsmMotor>(expectedCount);
            for (int index = 0; index < expectedCount; index++)
            {
                var recordWords = new ushort[ConfigurablePmsmMotor.RegisterCount];
                Array.Copy(words, index * ConfigurablePmsmMotor.RegisterCount,
                           recordWords, 0, recordWords.Length);
                records.Add(ConfigurablePmsmMotor.FromRegisters(recordWords));
            }
            return FromRecords(records, expectedCount);
        }

        public static IReadOnlyList<ConfigurablePmsmMotor> FromRecords(IEnumerable<ConfigurablePmsmMotor> records, ushort expectedCount)
        {
            ValidateCount(expectedCount);
            if (records == null)
                throw new FormatException("The PMSM motor catalog is missing.");

            var catalog = new List<ConfigurablePmsmMotor>(expectedCount);
            var ids = new HashSet<ushort>();
            // Names are compared ordinally ignoring case, so two names differing only in letter
            // case count as duplicates.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ConfigurablePmsmMotor record in records)
            {
                // A null record, a repeated id or name, or a record beyond expectedCount throws
                // inside the loop; too few records is caught after it.
                if (record == null || !ids.Add(record.Id) || !names.Add(record.Name) ||
                    catalog.Count >= expectedCount)
                    throw new FormatException("The PMSM motor catalog contains missing, duplicate or extra records.");
                catalog.Add(record);
            }
            if (catalog.Count != expectedCount)
                throw new FormatException("The received PMSM motor catalog has an unexpected record count.");
            return catalog.AsReadOnly();
        }

        private static void ValidateCount(ushort count)
        {
            // Counts of 0 or above MaximumMotorCount are rejected on both decoding paths.
            if (count == 0 || count > ConfigurablePmsmSettings.MaximumMotorCount)
                throw new FormatException("The received PMSM motor catalog count is invalid.");
        }
    }
}
