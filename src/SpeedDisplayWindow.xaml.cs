/*
 * Asks for the motor pole count of one drive and shows its name, its address and a model-specific
 * note on how mechanical speed is derived. The count is prefilled when valid, checked by
 * SpeedDisplayMath on Apply, and returned through MotorPoles and DialogResult. While the panel is
 * loaded, the note and any shown error are retranslated when the language changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor
{
    public partial class SpeedDisplayWindow : InlinePanel
    {
        /// <summary>
        /// Kept so the hint can be rebuilt in the new language.
        /// </summary>
        private readonly DriveModel _model;
        /// <summary>
        /// True only while the range error is shown, so a language change retranslates a visible
        /// error but never brings back a cleared one.
        /// </summary>
        private bool _invalidPoleCount;
        private bool _languageSubscribed;

        public SpeedDisplayWindow(DriveDefinition drive)
        {
            _model = drive.Model;
            InitializeComponent();
            // Invariant formatting keeps the address digits independent of the current culture.
            DriveNameText.Text = $"{drive.Name}   •   ID {drive.Address.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            CalculationHint.Text = SpeedCalculationHint(drive.Model);

            // An invalid stored count leaves the box empty rather than prefilled.
            if (SpeedDisplayMath.IsValidPoleCount(drive.MotorPoles))
                PoleCountInput.Text = drive.MotorPoles.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Focusing and selecting all lets typing replace the prefilled value.
            Loaded += (_, _) =>
            {
                PoleCountInput.Focus();
                PoleCountInput.SelectAll();
            };
            Loaded += Panel_Loaded;
            Unloaded += Panel_Unloaded;
            Closed += Panel_Closed;
        }

        /// <summary>
        /// Stays 0 unless Apply accepts a parsed count.
        /// </summary>
        public int MotorPoles { get; private set; }

        internal static string SpeedCalculationHint(DriveModel model)
        {
            // Induction gets the slip note, and every other model gets the frequency-and-poles note.
            return model == DriveModel.Induction
                ? UiLocalization.T("For an induction motor, this is calculated synchronous speed. Actual shaft speed may be lower because of slip.")
                : UiLocalization.T("Mechanical speed is calculated from electrical frequency and the motor pole count. This is not an independent shaft-speed measurement.");
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_languageSubscribed && !IsClosed)
            {
                UiLocalization.LanguageChanged += Language_Changed;
                _languageSubscribed = true;
            }

            RefreshLocalizedDisplay();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e) => DetachLanguage();
        private void Panel_Closed(object sender, EventArgs e) => DetachLanguage();

        private void DetachLanguage()
        {
            if (!_languageSubscribed)
                return;

            UiLocalization.LanguageChanged -= Language_Changed;
            _languageSubscribed = false;
        }

        private void Language_Changed(object sender, EventArgs e)
        {
            RefreshLocalizedDisplay();
        }

        private void RefreshLocalizedDisplay()
        {
            // Returns early if the panel is closed or the named elements are not yet connected.
            if (IsClosed || CalculationHint == null)
                return;

            CalculationHint.Text = SpeedCalculationHint(_model);
            if (_invalidPoleCount)
            {
                ErrorText.Text = UiLocalization.T("The motor pole count must be an even number from 2 to 128.");
            }
        }

        private void PoleCountInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the error and its flag. The null check covers an edit made before
            // ErrorText is connected.
            _invalidPoleCount = false;
            if (ErrorText != null)
                ErrorText.Text = string.Empty;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            if (!SpeedDisplayMath.TryParsePoleCount(PoleCountInput.Text, out int poles))
            {
                // On failure the flag is set so the message can be retranslated, and the text is
                // selected again for retyping.
                _invalidPoleCount = true;
                ErrorText.Text = UiLocalization.T("The motor pole count must be an even number from 2 to 128.");
                PoleCountInput.Focus();
                PoleCountInput.SelectAll();
                return;
            }

            // Set before DialogResult, so the value is already in place when the result is
            // reported.
            MotorPoles = poles;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
