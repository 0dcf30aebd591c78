/*
 * Serializable record of chosen variables: a version, the map file path with its UTC write time, a
 * top-level variable list, and per-drive lists keyed by the drive's byte address.
 */
using System;
using System.Collections.Generic;

namespace MelriDor
{
    [Serializable]
    public sealed class VariableSelectionState
    {
        public int Version { get; set; }
        public string? MapFilePath { get; set; }
        public DateTime MapLastWriteUtc { get; set; }
        public List<McuVariable> Variables { get; set; } = new();
        public List<DriveVariableSelection> Drives { get; set; } = new();
    }

    [Serializable]
    public sealed class DriveVariableSelection
    {
        public byte Address { get; set; }
        public List<McuVariable> Variables { get; set; } = new();
    }
}
