/*
 * Holds one accepted sample: its sequence number, a read-only copy of its cells for the preview
 * and the preformatted CSV line used by the writer.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelriDor.Recording {
    public sealed class CsvRecordedRow {
        internal CsvRecordedRow(long sequenceNumber, IEnumerable<string> cells, string csvLine) {
            SequenceNumber = sequenceNumber;
            Cells = System.Array.AsReadOnly(cells.ToArray());
            CsvLine = csvLine;
        }
        public long SequenceNumber { get; }
        public IReadOnlyList<string> Cells { get; }
        internal string CsvLine { get; }
    }
}
