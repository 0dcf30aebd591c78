/*
 * Lists the models from DriveModelCatalog.All, preselects the one passed in and returns the
 * confirmed choice through ResultModel and DialogResult. Button captions and converter-bound list
 * text are refreshed on load and on every language change while the panel is subscribed, which
 * lasts from load until unload or close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor
{
    public partial class DriveModelSelectionWindow : InlinePanel
    {
        /// <summary>
        /// Set while subscribed to the static language event, so the handler is never attached or
        /// detached twice.
        /// </summary>
        private bool _languageSubscribed;

        public DriveModelSelectionWindow(DriveModel selected)
        {
            InitializeComponent();
            RefreshLocalizedActions();
            ModelChoices.ItemsSource = DriveModelCatalog.All;
            // An undefined value highlights the Induction entry, but ResultModel still takes the raw
            // value, so cancelling returns exactly what the caller passed.
            ModelChoices.SelectedItem = DriveModelCatalog.Get(Enum.IsDefined(selected) ? selected : DriveModel.Induction);
            ResultModel = selected;
            Loaded += Panel_Loaded;
            Unloaded += Panel_Unloaded;
            Closed += Panel_Closed;
        }

        public DriveModel ResultModel { get; private set; }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after the panel is shown again, so the flag stops a second
            // handler being added; a closed panel never subscribes.
            if (!_languageSubscribed && !IsClosed)
            {
                UiLocalization.LanguageChanged += Language_Changed;
                _languageSubscribed = true;
            }

            RefreshLocalizedActions();
            RefreshLocalizedBindings(ModelChoices);
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e) => DetachLanguage();
        private void Panel_Closed(object sender, EventArgs e) => DetachLanguage();

        /// <summary>
        /// Unloaded and Closed both call this, and the second call does nothing. Unsubscribing
        /// stops the static event from keeping the panel reachable.
        /// </summary>
        private void DetachLanguage()
        {
            if (!_languageSubscribed)
                return;

            UiLocalization.LanguageChanged -= Language_Changed;
            _languageSubscribed = false;
        }

        private void Language_Changed(object sender, EventArgs e)
        {
            if (IsClosed)
                return;

            RefreshLocalizedActions();
            RefreshLocalizedBindings(ModelChoices);
        }

        private void RefreshLocalizedActions()
        {
            ConfirmModelButton.Content = UiLocalization.T("Confirm model");
            CancelModelButton.Content = UiLocalization.T("Cancel");
        }

        /// <summary>
        /// Bindings rerun their converter only when the source changes, so this walks the visual
        /// tree and forces every TextBlock Text binding that uses LocalizedTextConverter to update.
        /// </summary>
        private static void RefreshLocalizedBindings(DependencyObject element)
        {
            if (element is TextBlock textBlock &&
                BindingOperations.GetBinding(textBlock, TextBlock.TextProperty)?.Converter is LocalizedTextConverter)
            {
                BindingOperations.GetBindingExpression(textBlock, TextBlock.TextProperty)?.UpdateTarget();
            }

            // VisualTreeHelper descends only through visuals, so the recursion ends at any other
            // element.
            if (element is not Visual)
                return;

            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
            {
                RefreshLocalizedBindings(VisualTreeHelper.GetChild(element, index));
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, Confirm does nothing and ResultModel stays unchanged.
            if (ModelChoices.SelectedItem is not DriveModelInfo model)
                return;

            ResultModel = model.Model;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
