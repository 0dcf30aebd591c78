/*
 * Row for the fault history list whose display properties translate text through UiLocalization
 * each time they are read.
 */
using System.Globalization;
using MelriDor.Localization;

namespace MelriDor
{
    public sealed class FaultHistoryItem
    {
        public string? Time { get; set; }
        public string? Summary { get; set; }
        public string? Details { get; set; }
        internal byte? DisplayAddress { get; set; }
        internal string? DisplayTitleSource { get; set; }
        internal string? DisplayEventSource { get; set; }
        internal string? DisplayCode { get; set; }

        /// <summary>
        /// With address 5 and a title source set, this reads "ID 5 • " plus the translated title
        /// and "  [event code]"; otherwise the stored Summary is shown.
        /// </summary>
        public string? DisplaySummary =>
            DisplayAddress is byte address && DisplayTitleSource is not null
                ? "ID " + address.ToString(CultureInfo.InvariantCulture)
                  + " • " + UiLocalization.T(DisplayTitleSource)
                  + "  [" + DisplayEventSource + " " + DisplayCode + "]"
                : Summary;

        public string? DisplayDetails => UiLocalization.T(Details);
    }
}
