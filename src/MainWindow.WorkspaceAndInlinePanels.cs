/*
 * Runs the main window's workspace shell: a side list of navigation entries is kept in step with
 * the selected tab of MainWorkspaceTabs, and the header title, description and icon follow the
 * selected entry. A user's pick goes from WorkspaceNavigation_SelectionChanged to the tab control
 * and comes back through RefreshWorkspaceNavigation, and _syncingNavigation mutes the selection
 * events that this code raises itself. Inline panels form a stack in _inlinePanels; only the top
 * panel is hosted, and while any panel is open the page surface and fleet controls are disabled.
 * Notices, message boxes and file pickers are built on that stack, and the CSV handlers act only
 * on the current drive session while no recording is open on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelriDor.Localization;
using System.Windows.Shapes;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using Microsoft.Win32;
using NModbus;
using NModbus.Serial;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;

namespace MelriDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the menu, binds it and then syncs it to the current tab. AddRange appends, so a
        /// second call would duplicate every entry. Keys must equal the string Tag of a fixed tab;
        /// "dashboard" is the exception and is matched to byte-tagged tabs in
        /// RefreshWorkspaceNavigation.
        /// </summary>
        private void InitializeWorkspaceNavigation()
        {
            _workspaceNavigationItems.AddRange(new[]{
                new WorkspaceNavigationItem("drive_type","Drive type","Step 1: select the model and its features","M6,2 L18,2 L18,22 L6,22 Z M9,5 L15,5 L15,10 L9,10 Z M9,14 L10,14 M14,14 L15,14 M9,18 L15,18","#57CFDF"),
                new WorkspaceNavigationItem("connection","Connection","Step 2: serial port, baud rate and connection","M8,3 L8,8 M16,3 L16,8 M5,8 L19,8 L19,11 A7,7 0 0 1 5,11 Z M12,18 L12,22","#7EAFFF"),
                new WorkspaceNavigationItem("dashboard","Drive dashboard","Live gauges, chart and motor control","M3,19 L3,10 A9,9 0 0 1 21,10 L21,19 Z M12,16 L17,7 M7,11 L7,12 M12,7 L12,8 M17,11 L17,12","#38C9FF"),
                new WorkspaceNavigationItem("fleet","Drive overview","Status of every device at a glance","M3,3 L10,3 L10,10 L3,10 Z M14,3 L21,3 L21,10 L14,10 Z M3,14 L10,14 L10,21 L3,21 Z M14,14 L21,14 L21,21 L14,21 Z","#6ADCB8"),
                new WorkspaceNavigationItem("csv","CSV recording","Record data from the selected drive","M5,2 L15,2 L20,7 L20,22 L5,22 Z M15,2 L15,7 L20,7 M8,11 L17,11 M8,15 L17,15 M8,19 L14,19","#65D88E"),
                new WorkspaceNavigationItem("service","Service hub","Fault analysis and troubleshooting","M14,3 A6,6 0 0 0 7,10 L2,15 L2,20 L7,20 L12,15 A6,6 0 0 0 21,8 L17,12 L12,7 L16,3 Z","#F5C66C"),
                new WorkspaceNavigationItem("modbus","Modbus hub","Registers, requests and tools","M4,4 L20,4 L20,10 L4,10 Z M4,15 L20,15 L20,21 L4,21 Z M7,7 L8,7 M7,18 L8,18 M12,10 L12,15","#BAA1FF"),
                new WorkspaceNavigationItem("drive_management","Drive management","Names, addresses and network devices","M4,3 L10,3 L10,9 L4,9 Z M15,3 L21,3 L21,9 L15,9 Z M10,16 L16,16 L16,22 L10,22 Z M7,9 L7,12 L18,12 L18,9 M13,12 L13,16","#E5A276"),
                new WorkspaceNavigationItem("communication","Communication log","Frames, timing and connection status","M3,5 L21,5 L21,19 L3,19 Z M6,12 L9,12 L11,8 L14,16 L16,12 L19,12","#8CA9BD"),
                new WorkspaceNavigationItem("help","Help and support","Quick start and the QuateVex RENREDEX © website","M12,2 A10,10 0 1 1 11.99,2 M8,8 A4,4 0 0 1 16,8 C16,11 12,11 12,14 M12,17 L12,18","#95B5D3")
            });
            WorkspaceNavigation.ItemsSource = _workspaceNavigationItems;
            // The ready flag must be true before RefreshWorkspaceNavigation runs, because that
            // method returns early without it.
            _navigationReady = true;
            RefreshWorkspaceNavigation(false);
        }

        /// <summary>
        /// Re-renders the menu items after a language change. Any SelectionChanged raised by
        /// Items.Refresh is ignored through _syncingNavigation, and the selection is then restored
        /// to the current tab without animation.
        /// </summary>
        private void RefreshLocalizedWorkspaceNavigation()
        {
            if (!_navigationReady)
                return;
            _syncingNavigation = true;
            try { WorkspaceNavigation.Items.Refresh(); } finally { _syncingNavigation = false; }
            RefreshWorkspaceNavigation(false);
        }

        private void WorkspaceNavigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so comparing e.Source drops selections that
            // bubble up from other selectors inside the menu.
            if (e.Source != WorkspaceNavigation || !_navigationReady || _syncingNavigation || _closing)
                return;
            if (WorkspaceNavigation.SelectedItem is not WorkspaceNavigationItem item)
                return;
            // An open inline panel that refuses to close vetoes the move: the menu is pointed back
            // at the tab that is still showing and the drawer is dismissed.
            if (InlineOverlay.Visibility == Visibility.Visible && !TryCloseInlineWorkspace()) {
                RefreshWorkspaceNavigation(false);
                CloseWorkspaceDrawer();
                return;
            }
            CloseWorkspaceDrawer();
            // The dashboard has no fixed tab and is handed to ShowSelectedDriveDetails. Any other
            // key selects the fixed tab with the same Tag; when none matches, no tab changes and
            // the refresh below puts the menu back on the current tab.
            if (item.Key == "dashboard") {
                ShowSelectedDriveDetails();
            } else if (GetFixedWorkspaceTabs().FirstOrDefault(tab => Equals(tab.Tag, item.Key)) is TabItem tab) {
                MainWorkspaceTabs.SelectedItem = tab;
            }
            RefreshWorkspaceNavigation(true);
        }

        /// <summary>
        /// Derives the menu entry from the selected tab. A tab whose Tag is a byte counts as the
        /// dashboard, so Tag "csv" shows "CSV recording" and Tag (byte)3 shows "Drive dashboard". A
        /// tag with no matching entry leaves the header unchanged.
        /// </summary>
        private void RefreshWorkspaceNavigation(bool animate)
        {
            if (!_navigationReady || MainWorkspaceTabs.SelectedItem is not TabItem selectedTab)
                return;
            string key = selectedTab.Tag is byte ? "dashboard" : selectedTab.Tag as string;
            var item = _workspaceNavigationItems.FirstOrDefault(entry => entry.Key == key);
            if (item == null)
                return;
            // Setting SelectedItem here would otherwise re-enter the selection handler and select
            // a tab a second time.
            _syncingNavigation = true;
            try {
                WorkspaceNavigation.SelectedItem = item;
                WorkspacePageTitle.Text = item.Title;
                WorkspacePageDescription.Text = item.Description;
                WorkspacePageIcon.Data = item.Icon;
                WorkspacePageIcon.Stroke = item.Accent;
            } finally { _syncingNavigation = false; }
            // Animation runs only when the key changes, so moving between two byte-tagged tabs,
            // which both map to "dashboard", does not replay the slide.
            bool surfaceChanged = _visibleWorkspaceKey != key;
            _visibleWorkspaceKey = key;
            if (animate && surfaceChanged)
                AnimateWorkspacePage();
        }

        /// <summary>
        /// Passing null stops any running animation so that the base values set next take effect at
        /// once. The fade from 0.35 and 14 px slide then last 180 ms, and only when the system
        /// allows client-area animation and the window is loaded.
        /// </summary>
        private void AnimateWorkspacePage()
        {
            WorkspacePageSurface.BeginAnimation(UIElement.OpacityProperty, null);
            WorkspacePageTranslation.BeginAnimation(TranslateTransform.XProperty, null);
            WorkspacePageSurface.Opacity = 1;
            WorkspacePageTranslation.X = 0;
            if (!SystemParameters.ClientAreaAnimation || !IsLoaded)
                return;
            var duration = new Duration(TimeSpan.FromMilliseconds(180));
            WorkspacePageSurface.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.35, 1, duration) { FillBehavior = FillBehavior.Stop });
            WorkspacePageTranslation.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(14, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
        }

        private async void WorkspaceChooseDriveType_Click(object sender, RoutedEventArgs e)
            => await ChooseSelectedDriveModelAsync();

        private void WorkspaceContinueToConnection_Click(object sender, RoutedEventArgs e)
            => ContinueToSelectedDriveConnection();

        /// <summary>
        /// Moves to the connection page only once a drive model is in place; otherwise
        /// EnsureSelectedDriveModel decides what happens and the page stays as it is.
        /// </summary>
        private void ContinueToSelectedDriveConnection()
        {
            if (_closing || !EnsureSelectedDriveModel())
                return;
            MainWorkspaceTabs.SelectedItem = ConnectionTab;
            RefreshWorkspaceNavigation(true);
            cmbComPort.Focus();
        }

        /// <summary>
        /// The null checks cover SizeChanged firing before these named elements are assigned.
        /// </summary>
        private void WorkspaceHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (WorkspacePickerColumn == null || WorkspaceHeaderRow == null || WorkspaceDriveChooser == null || WorkspacePageDescription == null)
                return;
            WorkspaceHeaderRow.Height = new GridLength(38);
            // Example: at a header width of 900 the picker column is 320 wide and the description
            // is collapsed; below 760 the column shrinks to 260; from 1040 upward the description
            // shows.
            WorkspacePickerColumn.Width = new GridLength(WorkspaceHeaderGrid.ActualWidth < 760 ? 260 : 320);
            WorkspacePageDescription.Visibility = WorkspaceHeaderGrid.ActualWidth < 1040
                ? Visibility.Collapsed : Visibility.Visible;
        }
        
        /// <summary>
        /// Toggles the drawer. Opening it clears old animations, then slides the panel in from 300
        /// px while fading from 0.3. Focus moves to the menu so arrow keys work at once.
        /// </summary>
        private void WorkspaceMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (WorkspaceDrawerOverlay.Visibility == Visibility.Visible) {
                CloseWorkspaceDrawer();
                return;
            }
            WorkspaceDrawerOverlay.Visibility = Visibility.Visible;
            WorkspaceDrawerPanel.BeginAnimation(UIElement.OpacityProperty, null);
            WorkspaceDrawerTranslation.BeginAnimation(TranslateTransform.XProperty, null);
            WorkspaceDrawerPanel.Opacity = 1;
            WorkspaceDrawerTranslation.X = 0;
            if (SystemParameters.ClientAreaAnimation && IsLoaded)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(180));
                WorkspaceDrawerPanel.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0.3, 1, duration) { FillBehavior = FillBehavior.Stop });
                WorkspaceDrawerTranslation.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(300, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
            }
            WorkspaceNavigation.Focus();
        }

        private void CloseWorkspaceDrawer(bool restoreFocus = true)
        {
            if (WorkspaceDrawerOverlay == null || WorkspaceDrawerOverlay.Visibility != Visibility.Visible)
                return;
            // Read before collapsing, because hiding the overlay takes keyboard focus out of it.
            bool focusInDrawer = WorkspaceDrawerOverlay.IsKeyboardFocusWithin;
            WorkspaceDrawerPanel.BeginAnimation(UIElement.OpacityProperty, null);
            WorkspaceDrawerTranslation.BeginAnimation(TranslateTransform.XProperty, null);
            WorkspaceDrawerOverlay.Visibility = Visibility.Collapsed;
            // Focus goes back to whichever menu button can reopen the drawer: the inline panel's
            // button while a panel is shown, otherwise the main one. Window deactivation passes
            // false so that focus is left alone.
            if (restoreFocus && focusInDrawer) {
                if (InlineOverlay.Visibility == Visibility.Visible)
                    InlinePanelMenuButton.Focus();
                else
                    WorkspaceMenuButton.Focus();
            }
        }

        private void WorkspaceDrawerClose_Click(object sender, RoutedEventArgs e) => CloseWorkspaceDrawer();

        private void WorkspaceDrawerScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseWorkspaceDrawer();
            e.Handled = true;
        }

        private void WorkspaceNavigation_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem. A click
            // on empty space or the scrollbar keeps the drawer open, while a click on the already
            // selected entry, which raises no SelectionChanged, still closes it.
            var item = ItemsControl.ContainerFromElement(WorkspaceNavigation, e.OriginalSource as DependencyObject);
            if (item is ListBoxItem)
                CloseWorkspaceDrawer();
        }

        private void WorkspaceWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (WorkspaceDrawerOverlay.Visibility != Visibility.Visible)
                return;
            // Escape always closes the open drawer; Enter and Space close it only while focus is
            // in the menu, where they confirm a keyboard choice. Marking the key handled stops it
            // from reaching controls further in.
            if (e.Key == Key.Escape || ((e.Key == Key.Enter || e.Key == Key.Space) && WorkspaceNavigation.IsKeyboardFocusWithin)) {
                CloseWorkspaceDrawer();
                e.Handled = true;
            }
        }

        private void WorkspaceWindow_Deactivated(object sender, EventArgs e) => CloseWorkspaceDrawer(false);

        private void WorkspaceOpenDashboard_Click(object sender, RoutedEventArgs e) => ShowSelectedDriveDetails();
        
        /// <summary>
        /// True only when there is no application error, the window is not closing, _connected
        /// is true, no disconnect is in progress and the port exists and is open; a null port gives
        /// false.
        /// </summary>
        private bool AreDeviceToolsConnected
            => !_blockedByApplicationError && !_closing
               && _connected && !DisconnectInProgress && (_port?.IsOpen ?? false);

        /// <summary>
        /// Pushes the current port, lock and connection state to every hosted service or Modbus
        /// panel. Iterating a copy keeps the loop valid if the list changes during an update.
        /// </summary>
        private void RefreshConnectedPanelActions()
        {
            if (BtnServiceIntelligence != null)
                BtnServiceIntelligence.IsEnabled = !_closing;
            if (BtnModbusStudio != null)
                BtnModbusStudio.IsEnabled = !_closing;
            foreach (var panel in _inlinePanels.ToArray())
            {
                if (panel is ServiceIntelligenceWindow service)
                    service.UpdateConnectionSession(_port, _modbusLock, AreDeviceToolsConnected);
                else if (panel is ModbusStudioWindow studio)
                    studio.UpdateConnectionSession(_port, _modbusLock, AreDeviceToolsConnected);
            }
        }

        /// <summary>
        /// The disconnected hint is set whenever the tools are not connected. While connected, only
        /// the direction and send buttons receive their own texts.
        /// </summary>
        private void RefreshDisconnectedControlHints()
        {
            string disconnectedTip = _blockedByApplicationError
                ? "Application error; drive controls are disabled. Restart the application."
                : "Connect to drive first.";
            foreach (var button in new[] { FWD_Dir, Rev_Dir, Sendbtn_Freq, Sendbtn_ACC, Sendbtn_DEC, PmsmReadButton, PmsmApplyButton })
            {
                if (button == null)
                    continue;
                // Disabled controls show no tooltip by default; this keeps the hint visible
                // exactly when it matters.
                ToolTipService.SetShowOnDisabled(button, true);
                if (!AreDeviceToolsConnected)
                    button.ToolTip = disconnectedTip;
                else if (button == FWD_Dir)
                    button.ToolTip = "FORWARD";
                else if (button == Rev_Dir)
                    button.ToolTip = "REVERSE";
                else if (button == Sendbtn_Freq || button == Sendbtn_ACC || button == Sendbtn_DEC)
                    button.ToolTip = "Apply this value to the selected drive";
                else
                    button.ToolTip = null;
            }
        }

        /// <summary>
        /// Pushes a panel onto the inline stack and returns a task that ends when the panel closes.
        /// Must be called on the UI thread. A closing window or an already closed panel yields null
        /// at once. Showing the same panel twice returns its existing task instead of stacking it
        /// again, and a panel owned by another host is refused.
        /// </summary>
        public Task<bool?> ShowInlinePanelAsync(InlinePanel panel, string title = null)
        {
            Dispatcher.VerifyAccess();
            if (panel == null)
                throw new ArgumentNullException(nameof(panel));
            if (_closing || Dispatcher.HasShutdownStarted || panel.IsClosed)
                return Task.FromResult<bool?>(null);
            if (_inlinePanels.Contains(panel))
                return panel.Completion;
            if (panel.Owner != null && !ReferenceEquals(panel.Owner, this))
                throw new InvalidOperationException("An inline panel belongs to another host.");
            panel.Owner = this;
            if (panel is ServiceIntelligenceWindow service)
                service.UpdateConnectionSession(_port, _modbusLock, AreDeviceToolsConnected);
            else if (panel is ModbusStudioWindow studio)
                studio.UpdateConnectionSession(_port, _modbusLock, AreDeviceToolsConnected);
            if (!string.IsNullOrWhiteSpace(title))
                panel.Title = title!;
            panel.Closed += InlinePanel_Closed;
            _inlinePanels.Add(panel);
            // If presenting fails, the panel is taken off the stack, dismissed and the previous
            // panel is shown again before the exception is rethrown, so the stack never holds a
            // panel that was not displayed.
            try
            {
                PresentInlinePanel();
            }
            catch
            {
                panel.Closed -= InlinePanel_Closed;
                _inlinePanels.Remove(panel);
                panel.DismissForShutdown();
                PresentInlinePanel();
                throw;
            }
            return panel.Completion;
        }

        /// <summary>
        /// Removes a closed panel and dismisses every panel stacked above it, top first, because
        /// those were opened over it. Example: stack A, B, C and B closes, so C is dismissed and A
        /// is shown again. The first error is kept unless a later fatal error replaces it, and it
        /// is rethrown with its original stack trace.
        /// </summary>
        private void InlinePanel_Closed(object sender, EventArgs e)
        {
            if (sender is not InlinePanel panel)
                return;
            panel.Closed -= InlinePanel_Closed;
            int index = _inlinePanels.IndexOf(panel);
            if (index < 0)
                return;
            var childrenAboveClosedParent = _inlinePanels.Skip(index + 1).ToArray();
            _inlinePanels.Remove(panel);
            Exception failure = null;
            foreach (var child in childrenAboveClosedParent.Reverse())
            {
                try { child.DismissForShutdown(); }
                catch (Exception ex) { if (failure == null || FailurePolicy.IsFatal(ex)) failure = ex; }
            }
            try { PresentInlinePanel(); }
            catch (Exception ex) { if (failure == null || FailurePolicy.IsFatal(ex)) failure = ex; }
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Shows only the top panel and disables the page and fleet controls while any panel is
        /// open. Localization is applied once now and again after the dispatcher has loaded the
        /// panel's visuals; the deferred pass also moves focus to the panel's first control, and
        /// skips both if another panel has replaced it meanwhile.
        /// </summary>
        private void PresentInlinePanel()
        {
            InlinePanelHost.Content = null;
            var current = _inlinePanels.LastOrDefault();
            InlineOverlay.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;
            WorkspacePageSurface.IsEnabled = current == null;
            FleetDrivePicker.IsEnabled = current == null;
            FleetConfigureButton.IsEnabled = current == null;
            if (current == null)
                return;
            RefreshLocalizedInlinePanelHeading();
            InlinePanelHost.Content = current;
            UiLocalization.Apply(current);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(InlinePanelHost.Content, current))
                {
                    UiLocalization.Apply(current);
                    current.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
            }));
        }

        private void RefreshLocalizedInlinePanelHeading()
        {
            var current = _inlinePanels.LastOrDefault();
            if (current != null)
                InlinePanelTitle.Text = UiLocalization.T(current.Title);
        }

        private void InlinePanelClose_Click(object sender, RoutedEventArgs e) => _inlinePanels.LastOrDefault()?.Close();

        /// <summary>
        /// Escape closes only the top panel. An Escape already handled by an outer preview handler
        /// is left alone.
        /// </summary>
        private void InlinePanelHost_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || e.Key != Key.Escape || _inlinePanels.Count == 0)
                return;
            e.Handled = true;
            _inlinePanels.Last().Close();
        }

        /// <summary>
        /// Dismisses all panels from the top down with the same error policy as InlinePanel_Closed:
        /// every panel is attempted before the kept error is rethrown.
        /// </summary>
        private void DismissInlinePanels()
        {
            Exception failure = null;
            foreach (var panel in _inlinePanels.ToArray().Reverse())
            {
                try { panel.DismissForShutdown(); }
                catch (Exception ex) { if (failure == null || FailurePolicy.IsFatal(ex)) failure = ex; }
            }
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Closes panels from the top until the stack is empty. A panel that is still listed after
        /// Close refused to close, and the method reports false, leaving it and the panels below it
        /// open.
        /// </summary>
        private bool TryCloseInlineWorkspace()
        {
            while (_inlinePanels.Count > 0) {
                var panel = _inlinePanels.Last();
                panel.Close();
                if (_inlinePanels.Contains(panel))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// May be called from any thread: off the UI thread it queues itself without waiting and is
        /// dropped once dispatcher shutdown has begun. The untranslated text and title are stored
        /// so that a language change can translate them again.
        /// </summary>
        public void ShowNotice(string text, string title = "Drive Studio")
        {
            if (!Dispatcher.CheckAccess()) {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(() => ShowNotice(text, title)));
                return;
            }
            if (_closing || InlineNoticeText == null)
                return;
            _inlineNoticeSourceText = text;
            _inlineNoticeSourceTitle = title;
            RefreshLocalizedInlineNotice();
            InlineNoticeBorder.Visibility = Visibility.Visible;
        }

        private void RefreshLocalizedInlineNotice()
        {
            if (InlineNoticeText == null || _inlineNoticeSourceText == null)
                return;
            // Example: title "Drive Studio" and text "Saved" become "Drive Studio — Saved", each
            // part translated; a blank title shows the text alone.
            InlineNoticeText.Text = string.IsNullOrWhiteSpace(_inlineNoticeSourceTitle)
                ? UiLocalization.T(_inlineNoticeSourceText)
                : UiLocalization.T(_inlineNoticeSourceTitle) + " — " + UiLocalization.T(_inlineNoticeSourceText);
        }

        private void InlineNoticeClose_Click(object sender, RoutedEventArgs e) => InlineNoticeBorder.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Returns the panel's own Result after it closes, whatever the completion value, so a
        /// panel that was never shown still yields a value.
        /// </summary>
        public async Task<MessageBoxResult> ShowInlineMessageAsync(
            string text,
            string title = "Drive Studio",
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.Information,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            var panel = new InlineMessagePanel(text, title, buttons, defaultResult);
            await ShowInlinePanelAsync(panel, title);
            return panel.Result;
        }

        public async Task<string> ShowInlineFilePickerAsync(
            bool save,
            string title,
            string initialFile = null,
            string filter = "All files (*.*)|*.*")
            => (await ChooseInlineFileAsync(save, title, initialFile, filter))?.Path;

        /// <summary>
        /// Only a true result produces a selection; false or the null returned when nothing was
        /// shown both give null. The overwrite approval travels with the path.
        /// </summary>
        private async Task<InlineFileSelection> ChooseInlineFileAsync(
            bool save,
            string title,
            string initialFile,
            string filter)
        {
            var panel = new InlineFilePicker(save, title, initialFile, filter);
            var result = await ShowInlinePanelAsync(panel, title);
            return result == true ? new InlineFileSelection(panel.SelectedPath, panel.OverwriteApproved) : null;
        }

        private bool HasActiveRecordings
            => _detailSessions.Values.Any(HasOpenCsv);

        /// <summary>
        /// A session counts as recording while it is stopping or while its writer's Completion has
        /// not finished.
        /// </summary>
        private static bool HasOpenCsv(DriveDetailSession session)
            => session.CsvStopping || (session.Csv != null && !session.Csv.Completion.IsCompleted);

        /// <summary>
        /// The interval is stored only when no recording is open, so a running recording keeps the
        /// interval it was started with.
        /// </summary>
        private void CsvSettingsChanged(object sender, EventArgs e)
        {
            if (CurrentDriveSession != null && !HasOpenCsv(CurrentDriveSession))
                CurrentDriveSession.CsvInterval = CsvPanel.IntervalText;
        }

        /// <summary>
        /// Works on the session captured at entry even if the current session changes during the
        /// await. Non-fatal errors are reported to the user; fatal ones propagate.
        /// </summary>
        private async void CsvBrowseRequested(object sender, EventArgs e)
        {
            var session = CurrentDriveSession;
            if (_blockedByApplicationError || _closing || session == null || HasOpenCsv(session))
                return;
            try {
                await ChooseCsvPathAsync(session);
                RefreshCsvPanel();
            } catch (Exception ex) when (!FailurePolicy.IsFatal(ex)) {
                ApplicationErrors.Report(ex, "Select CSV recording file", true);
            }
        }
    }
}
