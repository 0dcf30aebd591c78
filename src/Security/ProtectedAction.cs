/*
 * The two actions classed as protected: clearing the service archive and selecting monitoring
 * variables.
 */
using System.Text.Json.Serialization;
using MelriDor.Fleet;
using MelriDor.Localization;

namespace MelriDor.Security;

internal enum ProtectedAction
{
    ClearServiceArchive,
    SelectMonitoringVariables
}
