/*
 * Builds the inline error report panel in code: a list of the 100 most recent error records, a
 * details box for the selected one, a log-location line, and buttons to copy, open the log folder
 * or close. Add inserts the newest record first and selects it, and the resulting SelectionChanged
 * runs ShowSelected to fill the details and location text. Copy and open-folder failures are
 * logged through ApplicationErrors.Report without a dialog and are described in the location line
 * instead.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelriDor.Diagnostics;
using MelriDor.Localization;

namespace MelriDor.Infrastructure
{
    internal sealed class ApplicationErrorWindow : InlinePanel
    {
        /// <summary>
        /// Static, so every panel instance shares the same brushes.
        /// </summary>
        private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(234, 245, 252));
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(155, 180, 199));
        private static readonly Brush SurfaceBrush = new SolidColorBrush(Color.FromRgb(16, 36, 56));
        private static readonly Brush BorderBrushValue = new SolidColorBrush(Color.FromRgb(41, 70, 93));
        /// <summary>
        /// Newest first, capped at 100; this is the list's ItemsSource.
        /// </summary>
        private readonly ObservableCollection<ErrorRecord> _records;
        private readonly ListBox _list;
        private readonly TextBox _details;
        private readonly TextBlock _location;
        private readonly TextBlock _logPath;
        private readonly TextBlock _count;
        /// <summary>
        /// Counts every record ever added, including ones trimmed from _records, so the count text
        /// can exceed 100.
        /// </summary>
        private long _total;

        internal ApplicationErrorWindow()
        {
            _records = [];
            // DisplayMemberPath makes each list row show the record's Context.
            _list = new ListBox
            {
                DisplayMemberPath = nameof(ErrorRecord.Context),
                MinHeight = 70,
                Background = SurfaceBrush,
                Foreground = TextBrush,
                BorderBrush = BorderBrushValue,
                BorderThickness = new Thickness(1)
            };
            _details = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FlowDirection = FlowDirection.LeftToRight,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                Height = double.NaN,
                MinHeight = 120,
                Background = SurfaceBrush,
                Foreground = TextBrush,
                BorderBrush = BorderBrushValue,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10)
            };
            _location = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), Foreground = MutedBrush };
            _logPath = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush, Visibility = Visibility.Collapsed };
            _count = new TextBlock { Margin = new Thickness(0, 6, 0, 6), Foreground = MutedBrush };
            Title = "Application error report";
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = new SolidColorBrush(Color.FromRgb(11, 26, 42));
            Foreground = TextBrush;
            FlowDirection = FlowDirection.LeftToRight;
            // Only the details box, the list and the log path are flagged through UiLocalization
            // to preserve text and keep left-to-right layout; the heading and buttons are not.
            foreach (FrameworkElement text in new FrameworkElement[] { _details, _list, _logPath })
            {
                UiLocalization.SetPreserveText(text, true);
                UiLocalization.SetLayoutDirection(text, UiLayoutDirection.MaintainLTR);
            }
            // The style is optional. Because WPF local values outrank style setters, it can only
            // affect properties not already set above.
            if (Application.Current?.TryFindResource("PanelTextBoxStyle") is Style detailsStyle)
            {
                _details.Style = detailsStyle;
            }
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            var grid = new Grid { Margin = new Thickness(16) };
            // Rows in order: heading, count, list at a fixed 100 px, details taking the remaining
            // height, location and path, buttons. These match the indices passed to AddTo.
            foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(100), new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = height });
            }
            AddTo(grid, new TextBlock
            {
                Text = "An operation failed. Keep these details when contacting support.",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                FontSize = 16
            }, 0);
            AddTo(grid, _count, 1);
            _list.ItemsSource = _records;
            _list.SelectionChanged += (sender, args) => ShowSelected();
            AddTo(grid, _list, 2);
            _details.Margin = new Thickness(0, 8, 0, 0);
            AddTo(grid, _details, 3);
            var paths = new StackPanel();
            paths.Children.Add(_location);
            paths.Children.Add(_logPath);
            AddTo(grid, paths, 4);
            var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
            AddButton(buttons, "Copy details", CopyDetails);
            AddButton(buttons, "Open log folder", OpenLogFolder);
            AddButton(buttons, "Close report", () => Close());
            AddTo(grid, buttons, 5);
            Content = grid;
        }

        /// <summary>
        /// Example: on the 105th record, _total becomes 105, the oldest of 101 entries is removed
        /// to leave 100, and the count reads 105. Setting SelectedIndex to 0 moves the selection to
        /// the new record, which fires SelectionChanged and refreshes the details.
        /// </summary>
        internal void Add(ErrorRecord record)
        {
            _total++;
            _records.Insert(0, record);
            while (_records.Count > 100)
            {
                _records.RemoveAt(_records.Count - 1);
            }
            _list.SelectedIndex = 0;
            _count.Text = "Errors in this report: " + _total.ToString() + " — Showing up to 100 most recent errors";
        }

        /// <summary>
        /// With nothing selected, the previous text stays. The log path is shown only for records
        /// whose log was saved.
        /// </summary>
        private void ShowSelected()
        {
            if (_list.SelectedItem is not ErrorRecord record)
            {
                return;
            }
            _details.Text = record.Details;
            _location.Text = record.Persisted
                ? "Log path"
                : "The log could not be saved. Copy the details or capture this report.";
            _logPath.Text = record.LogPath;
            _logPath.Visibility = record.Persisted ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Clipboard.SetText can throw, for example when another process holds the clipboard. The
        /// failure is logged without opening another report, and the user is told to copy manually.
        /// </summary>
        private void CopyDetails()
        {
            if (_list.SelectedItem is not ErrorRecord record)
            {
                return;
            }
            try
            {
                Clipboard.SetText(record.Details);
                _location.Text = "Details copied to the clipboard.";
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrors.Report(exception, "Copying the application error report", false);
                _location.Text = "Copy failed. Select the text and copy it manually.";
            }
        }

        /// <summary>
        /// Needs a selected record whose log was saved. With shell execute, the directory path
        /// opens in the system's file browser. On failure, the prompt points at the path that
        /// ShowSelected already displays below it.
        /// </summary>
        private void OpenLogFolder()
        {
            if (_list.SelectedItem is not ErrorRecord { Persisted: true } record)
            {
                _location.Text = "No saved log file is available.";
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(record.LogPath)!) { UseShellExecute = true });
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrors.Report(exception, "Opening the application log folder", false);
                _location.Text = "The folder could not be opened. Open this path manually:";
            }
        }

        private static void AddTo(Grid grid, UIElement element, int row)
        {
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Every button gets the same look; a click simply invokes the given action.
        /// </summary>
        private static void AddButton(Panel panel, string text, Action action)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
                Background = SurfaceBrush,
                Foreground = TextBrush,
                BorderBrush = BorderBrushValue,
                BorderThickness = new Thickness(1),
                MinHeight = 34
            };
            button.Click += (sender, args) => action();
            panel.Children.Add(button);
        }
    }
}
