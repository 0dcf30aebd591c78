/*
 * Inline panel that lets the user choose the interface language (English or Persian). The
 * current language starts selected; Apply sets DialogResult to true with SelectedLanguage,
 * Cancel sets it to false.
 */
using System.Windows;
using System.Windows.Controls;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor;

internal sealed class LanguageSelectionPanel : InlinePanel
{
    public UiLanguage SelectedLanguage { get; private set; }

    internal LanguageSelectionPanel(UiLanguage current)
    {
        Title = UiLocalization.T("Language");
        SelectedLanguage = current;
        var stack = new StackPanel { MaxWidth = 420, Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
        foreach (var (language, label) in new[] { (UiLanguage.English, "English"), (UiLanguage.Persian, "فارسی") })
        {
            var option = new RadioButton { Content = label, IsChecked = language == current, FontSize = 16, Margin = new Thickness(0, 0, 0, 12) };
            option.Checked += (_, _) => SelectedLanguage = language;
            stack.Children.Add(option);
        }
        stack.Children.Add(InlineFilePicker.CreateButtonRow(this));
        Content = stack;
    }
}
