/*
 * Inline panel that asks for a file path instead of a system file dialog. An open picker accepts
 * only an existing file; a save picker accepts a path in an existing folder and, when the file
 * already exists, only after "Overwrite" is ticked, which OverwriteApproved then reports.
 */
using System.Windows;
using System.Windows.Controls;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor;

/// <summary>
/// Builds its layout once in the constructor and closes only through Accept or the shared button
/// row. Accept checks the trimmed path and shows the first failing check in the error line while
/// the panel stays open. Only a passing path fills SelectedPath and OverwriteApproved and then sets
/// DialogResult, which closes the panel through InlinePanel. CreateButtonRow is also used by
/// LanguageSelectionPanel.
/// </summary>
internal sealed class InlineFilePicker : InlinePanel
{
    private readonly bool _save;
    private readonly TextBox _path;
    private readonly CheckBox _overwrite;
    private readonly TextBlock _error;

    public string SelectedPath { get; private set; } = string.Empty;

    public bool OverwriteApproved { get; private set; }

    internal InlineFilePicker(bool save, string title, string initialFile, string filter)
    {
        _save = save;
        Title = title;
        // A null initialFile becomes empty text, and the style is applied only when the
        // application resource is found.
        _path = new TextBox { Text = initialFile ?? string.Empty, MinWidth = 480, Margin = new Thickness(0, 8, 0, 8) };
        if (Application.Current?.TryFindResource("PanelTextBoxStyle") is Style textBoxStyle)
            _path.Style = textBoxStyle;
        // For an open picker the box stays collapsed and unchecked, so OverwriteApproved can only
        // be true for a save.
        _overwrite = new CheckBox { Content = UiLocalization.T("Overwrite"), Visibility = save ? Visibility.Visible : Visibility.Collapsed };
        _error = new TextBlock { Foreground = System.Windows.Media.Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        var stack = new StackPanel { MaxWidth = 720, Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 20, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = filter, Opacity = 0.7 });
        stack.Children.Add(_path);
        stack.Children.Add(_overwrite);
        stack.Children.Add(_error);
        stack.Children.Add(CreateButtonRow(this, Accept));
        Content = stack;
    }

    private void Accept()
    {
        string path = _path.Text.Trim();
        // An empty path gives a null folder, so a save with nothing typed reports a missing
        // folder. A relative path is resolved against the current directory.
        string? folder = path.Length == 0 ? null : Path.GetDirectoryName(Path.GetFullPath(path));
        // The checks run in order and the first match wins. For an open picker an empty path fails
        // the File.Exists check.
        if (!_save && !File.Exists(path))
            _error.Text = UiLocalization.T("The file does not exist.");
        else if (_save && (folder == null || !Directory.Exists(folder)))
            _error.Text = UiLocalization.T("The folder does not exist.");
        else if (_save && File.Exists(path) && _overwrite.IsChecked != true)
            _error.Text = UiLocalization.T("The file exists. Tick Overwrite to replace it.");
        else
        {
            // The full path is stored before DialogResult is set, because setting it closes the
            // panel and completes Completion with true.
            SelectedPath = Path.GetFullPath(path);
            OverwriteApproved = _save && _overwrite.IsChecked == true;
            DialogResult = true;
        }
    }

    /// <summary>OK and Cancel for an inline panel; OK runs accept, or sets DialogResult to true when none is given.</summary>
    internal static StackPanel CreateButtonRow(InlinePanel panel, Action? accept = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, ok) in new[] { ("OK", true), ("Cancel", false) })
        {
            var button = new Button { Content = UiLocalization.T(label), MinWidth = 100, Margin = new Thickness(8, 0, 0, 0), IsDefault = ok, IsCancel = !ok };
            if (Application.Current?.TryFindResource("PanelButtonStyle") is Style buttonStyle)
                button.Style = buttonStyle;
            button.Click += (_, _) =>
            {
                // Each iteration captures its own ok. With an accept action, OK leaves closing to
                // that action; Cancel always sets false and closes.
                if (ok && accept != null) accept();
                else panel.DialogResult = ok;
            };
            row.Children.Add(button);
        }
        return row;
    }
}
