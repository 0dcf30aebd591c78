/*
 * Choices for drive model, speed display unit, keypad display mode and the configurable control
 * algorithm.
 */
using System.Text.Json.Serialization;
using MelriDor.Localization;

namespace MelriDor.Fleet;

public enum DriveModel
{
    Induction,
    Pm300_12k0,
    Pm300_2k5,
    ConfigurablePmsm
}

public enum SpeedDisplayUnit
{
    FrequencyHz,
    MechanicalRpm
}

public enum KeypadDisplayMode
{
    Frequency,
    Current,
    OutputVoltage,
    DcBusVoltage
}

public enum ConfigurableControlAlgorithm
{
    Power,
    Speed
}
