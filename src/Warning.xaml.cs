/*
 * Fault dialog for one drive. SetFaultContent stores the address, description and explanation, and
 * RefreshLocalizedContent turns them into the title, identity line, label and scrollable text. It
 * re-runs on load and on every language change while subscribed. The language subscription is made
 * on load and removed on unload or close. Closing records whether the user or CloseForShutdown
 * closed the window, and clears Variable.WarningWindow_Show.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using MelriDor.Localization;
using Microsoft.Win32;

namespace MelriDor
{
    public partial class Warning : Window
    {
        /// <summary>
        /// Set once the window has closed; every public entry point and refresh checks it first, so
        /// a closed window is never touched again.
        /// </summary>
        private bool _closed;
        private bool _closingForShutdown;
        private bool _languageSubscribed;
        private byte? _driveAddress;
        public bool IsClosed => _closed;
        public bool WasDismissedByUser { get; private set; }

        private string _faultDescription = "Drive warning";
        private string _explanation = "Review the drive status before continuing.";

        public Warning()
        {
            UiLocalization.Initialize();
            InitializeComponent();
            // Sizes are clamped to the work area: on 1920×1040, MaxWidth is 1888, Width 620,
            // MaxHeight min(560, 992) = 560 and the scroll area 370. On tiny screens Math.Max
            // keeps every limit at least 1 (32 for the scroll area).
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(1, workArea.Width - 32);
            MinWidth = Math.Min(360, MaxWidth);
            Width = Math.Min(620, MaxWidth);
            MaxHeight = Math.Max(1, Math.Min(560, workArea.Height - 48));
            MinHeight = Math.Min(220, MaxHeight);
            // Leaves 190 units of the window height for the identity line, label, button and
            // margins, so a long explanation scrolls instead of pushing the OK button off screen.
            FaultExplanationScroll.MaxHeight = Math.Max(32, MaxHeight - 190);

            Loaded += Window_Loaded;
            Unloaded += (_, _) => DetachLanguage();
            Closed += Window_Closed;
        }

        /// <summary>
        /// Must run on the window's UI thread, because VerifyAccess throws otherwise; calls after
        /// close are ignored. A null description falls back to the default title text and a null
        /// explanation becomes empty.
        /// </summary>
        public void SetFaultContent(byte driveAddress, string faultDescription, string explanation)
        {
            Dispatcher.VerifyAccess();
            if (_closed)
            {
                return;
            }

            _driveAddress = driveAddress;
            _faultDescription = faultDescription ?? "Drive warning";
            _explanation = explanation ?? string.Empty;
            RefreshLocalizedContent();
        }

        /// <summary>
        /// The flag tells Window_Closed that the close was not a user dismissal. If Close returns
        /// without closing the window or throws, the flag is reset so a later close by the user
        /// still counts as dismissal.
        /// </summary>
        public void CloseForShutdown()
        {
            if (_closed)
            {
                return;
            }

            _closingForShutdown = true;
            try
            {
                Close();
            }
            finally
            {
                if (!_closed)
                {
                    _closingForShutdown = false;
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag stops a repeated Loaded from adding a second handler; a window that has
            // already closed never subscribes.
            if (!_languageSubscribed && !_closed)
            {
                UiLocalization.LanguageChanged += Language_Changed;
                _languageSubscribed = true;
            }
            RefreshLocalizedContent();
        }

        private void Language_Changed(object sender, EventArgs e)
        {
            RefreshLocalizedContent();
        }

        /// <summary>
        /// The stored texts are passed to the localizer as keys on every refresh, so a language
        /// switch retranslates them. Address 3, for example, gives the title "Drive 3 — Fault" and
        /// the identity line "Device ID 3".
        /// </summary>
        private void RefreshLocalizedContent()
        {
            if (_closed)
            {
                return;
            }

            Title = _driveAddress.HasValue
                ? UiLocalization.Format("Drive {0} — Fault", _driveAddress.Value)
                : UiLocalization.T("Drive warning");
            UiLocalization.SetDisplayText(
                DriveIdentityText,
                _driveAddress.HasValue
                    ? UiLocalization.Format("Device ID {0}", _driveAddress.Value)
                    : UiLocalization.T("Drive warning"));
            Warning_lbl.Content = UiLocalization.T(_faultDescription);
            UiLocalization.SetDisplayText(TextBlockWarning, UiLocalization.T(_explanation));
            UiLocalization.Apply(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Escape closes the dialog just like OK; marking it handled keeps the key from reaching
        /// other handlers.
        /// </summary>
        private void Warning_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Close();
        }

        private void DetachLanguage()
        {
            if (!_languageSubscribed)
            {
                return;
            }

            UiLocalization.LanguageChanged -= Language_Changed;
            _languageSubscribed = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // _closed is set first so late SetFaultContent or language events return early.
            // WasDismissedByUser is false only when CloseForShutdown started this close.
            _closed = true;
            WasDismissedByUser = !_closingForShutdown;
            DetachLanguage();
            Variable.WarningWindow_Show = false;
        }
    }
}
