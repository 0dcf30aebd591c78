/*
 * Runs a Modbus RTU register workbench panel. Each request button parses its text boxes and hands
 * a lambda to RunOperationAsync, which awaits one or more DriveModbusRtuClient calls and then
 * fills an observable collection bound to a grid. RunOperationAsync pins the current client and
 * _connectionVersion and sets _isBusy. As a result, CanUseDevice, which is checked again after
 * each await, turns false if UpdateConnectionSession swaps the port or revokes access mid-request,
 * and the stale result is dropped. Writes must pass EnsureWritableDriveRange, while counter clears
 * and broadcasts go through a dialog and then CanContinueConfirmedRequest. Trace frames arrive
 * through FrameTraced and are queued onto the dispatcher into a capped, newest-first list. Status,
 * write result and device summary are kept as English source plus arguments so a language change
 * can render them again.
 */
using MelriDor.Localization;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelriDor
{
    /// <summary>
    /// Interactive Modbus RTU workbench. FC03 and FC04 are read-only; FC06 and FC16 are always
    /// limited to the documented drive range 0x0001-0x0004, and broadcasts require explicit confirmation.
    /// </summary>
    public partial class ModbusStudioWindow : Infrastructure.InlinePanel
    {
        /// <summary>
        /// Caps the trace grid. Client_FrameTraced inserts each new row at index 0 and trims from
        /// the end, so the 151st frame evicts the oldest one.
        /// </summary>
        private const int MaximumTraceEntries = 150;

        /// <summary>
        /// _port and _client are replaced together by UpdateConnectionSession. A null port leaves
        /// _client null, which makes CanUseDevice false and keeps every request button disabled.
        /// </summary>
        private SerialPort _port;
        private DriveModbusRtuClient _client;

        // These fields are read exclusively on the Dispatcher/WPF owner thread.
        private bool _connectionAllowed = true;
        /// <summary>
        /// Incremented by UpdateConnectionSession whenever access or the port object changes.
        /// RunOperationAsync and the confirmation helpers capture it, so a later mismatch marks
        /// their request as belonging to an older session.
        /// </summary>
        private int _connectionVersion;

        /// <summary>
        /// Backing lists for the five grids, bound as ItemsSource in the constructor. WPF requires
        /// a bound ObservableCollection to be changed on the dispatcher thread, which is why trace
        /// rows are added through BeginInvoke.
        /// </summary>
        private readonly ObservableCollection<RegisterDisplayItem> _registerResults =
            new ObservableCollection<RegisterDisplayItem>();
        private readonly ObservableCollection<RegisterDisplayItem> _atomicResults =
            new ObservableCollection<RegisterDisplayItem>();
        private readonly ObservableCollection<DiagnosticDisplayItem> _diagnosticResults =
            new ObservableCollection<DiagnosticDisplayItem>();
        private readonly ObservableCollection<DeviceObjectDisplayItem> _deviceObjects =
            new ObservableCollection<DeviceObjectDisplayItem>();
        private readonly ObservableCollection<FrameTraceDisplayItem> _traceItems =
            new ObservableCollection<FrameTraceDisplayItem>();

        /// <summary>
        /// Set by RunOperationAsync for the whole request. It stops a second request from starting
        /// and greys out the request buttons through UpdateConnectionBadge.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Declared volatile because Client_FrameTraced reads it before marshalling, on the thread
        /// that raised the trace event.
        /// </summary>
        private volatile bool _isClosed;
        /// <summary>
        /// Together with _operationConnectionVersion, records the session the running request
        /// started on. CanUseDevice stays true during a request only while both still match _client
        /// and _connectionVersion.
        /// </summary>
        private DriveModbusRtuClient _operationClient;
        private int _operationConnectionVersion;
        /// <summary>
        /// English message and format arguments of the last status line.
        /// RefreshLocalizedOperationStatus translates them again after a language change.
        /// </summary>
        private string _operationMessageSource;
        private object[] _operationMessageValues = System.Array.Empty<object>();
        /// <summary>
        /// Rebuilds the last write-result line in the current language. ShowWriteResult sets it,
        /// and RefreshLocalizedResults invokes it again when the language changes.
        /// </summary>
        private System.Func<string> _writeResultDisplay;
        /// <summary>
        /// The identification currently shown, or null before the first successful read.
        /// RefreshLocalizedDeviceSummary reformats the summary from it.
        /// </summary>
        private ModbusDeviceIdentification _displayedDeviceIdentification;

        /// <summary>
        /// A missing Owner counts as not faulted. When the owner is faulted, CanUseDevice turns
        /// false and status updates, notices and dialogs are suppressed.
        /// </summary>
        private bool IsOwnerFaulted
        {
            get { return Owner?.IsApplicationFaulted ?? false; }
        }

        /// <summary>Creates the workbench for an existing serial connection.</summary>
        public ModbusStudioWindow(SerialPort port, SemaphoreSlim communicationLock)
            : this(port, communicationLock, 1)
        {
        }

        /// <summary>Creates the workbench with the Studio's saved Modbus slave address.</summary>
        public ModbusStudioWindow(SerialPort port, SemaphoreSlim communicationLock, byte initialSlaveAddress)
        {
            // Closed and Unloaded are hooked here, while Loaded is wired in XAML. A null port
            // produces no client, leaving the panel disconnected until UpdateConnectionSession
            // supplies one.
            InitializeComponent();

            Closed += ModbusStudioWindow_Closed;
            Unloaded += ModbusStudioWindow_Unloaded;
            _port = port;
            _client = port == null ? null : new DriveModbusRtuClient(port, communicationLock);
            if (_client != null)
            {
                _client.FrameTraced += Client_FrameTraced;
            }

            RegisterResultDataGrid.ItemsSource = _registerResults;
            AtomicResultDataGrid.ItemsSource = _atomicResults;
            DiagnosticsDataGrid.ItemsSource = _diagnosticResults;
            // Grows the Advanced tab's minimum height by 46 for each diagnostic row beyond nine.
            // With twelve rows it is 880 + 3 × 46 = 1018; with nine or fewer rows it stays at 880.
            _diagnosticResults.CollectionChanged += (sender, args) =>
                AdvancedTabViewport.MinimumContentHeight =
                    880 + System.Math.Max(0, _diagnosticResults.Count - 9) * 46;
            DeviceObjectDataGrid.ItemsSource = _deviceObjects;
            TraceDataGrid.ItemsSource = _traceItems;
            // Written as invariant decimal text, which is the form ParseSlaveAddress reads back.
            // The two-argument constructor passes 1.
            SlaveAddressTextBox.Text = initialSlaveAddress
                .ToString(CultureInfo.InvariantCulture);
            // Each fill ends by setting SelectedIndex to 0, which raises the SelectionChanged
            // handlers. These set the test-data box and the object picker for the first option.
            InitializeDiagnosticOptions();
            InitializeDeviceIdOptions();
            // Sets badge colours and button states before the first render. Without an open port,
            // the buttons start disabled and carry the explanatory tooltip.
            UpdateConnectionBadge();
        }

        private void ModbusStudioWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can run more than once when the panel is re-added to the visual tree.
            // Removing the handler before adding it keeps the static event from holding duplicate
            // subscriptions to this panel.
            UiLocalization.LanguageChanged -= ModbusStudioWindow_LanguageChanged;
            UiLocalization.LanguageChanged += ModbusStudioWindow_LanguageChanged;
            // Re-applies the current language, since it may have changed while the panel was
            // unloaded and unsubscribed.
            RefreshLocalizedResults();
            UpdateConnectionBadge();
            SlaveAddressTextBox.Focus();
            SlaveAddressTextBox.SelectAll();
        }

        private void ModbusStudioWindow_Closed(object sender, System.EventArgs e)
        {
            // Set first, so trace callbacks and operation continuations that run afterwards treat
            // the panel as gone and leave the UI alone.
            _isClosed = true;
            UiLocalization.LanguageChanged -= ModbusStudioWindow_LanguageChanged;
            if (_client != null)
            {
                // Detaching the handler means the client no longer calls into a closed panel
                // through FrameTraced.
                _client.FrameTraced -= Client_FrameTraced;
            }
        }

        private void ModbusStudioWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Only the language subscription is dropped here. The trace handler and _isClosed stay
            // as they are, so a panel that is loaded again resumes, and Loaded resubscribes.
            UiLocalization.LanguageChanged -= ModbusStudioWindow_LanguageChanged;
        }

        private void ModbusStudioWindow_LanguageChanged(object sender, System.EventArgs e)
        {
            // The static event can fire for a panel that is closed, detached from the tree or on a
            // dispatcher that is shutting down. Each of these cases is ignored.
            if (_isClosed || !IsLoaded || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            RefreshLocalizedResults();
            UpdateConnectionBadge();
        }

        /// <summary>
        /// Renders every piece of visible text again in the new language: the five grids, the
        /// status line, the last write result, the device summary and both sets of combo-box
        /// options.
        /// </summary>
        private void RefreshLocalizedResults()
        {
            RefreshLocalizedGrid(RegisterResultDataGrid);
            RefreshLocalizedGrid(AtomicResultDataGrid);
            RefreshLocalizedGrid(DiagnosticsDataGrid);
            RefreshLocalizedGrid(DeviceObjectDataGrid);
            RefreshLocalizedGrid(TraceDataGrid);
            RefreshLocalizedOperationStatus();
            if (_writeResultDisplay != null)
            {
                WriteResultText.Text = _writeResultDisplay();
            }
            RefreshLocalizedDeviceSummary();

            // The Initialize methods clear the items and reset each selection to 0, so the indices
            // are saved first and restored afterwards. Restoring level index 3 raises
            // SelectionChanged, which re-enables the object picker that InitializeDeviceIdOptions
            // just disabled.
            int diagnosticIndex = DiagnosticSubFunctionComboBox.SelectedIndex;
            int deviceIdIndex = DeviceIdCodeComboBox.SelectedIndex;
            int deviceObjectIndex = DeviceObjectComboBox.SelectedIndex;
            InitializeDiagnosticOptions();
            InitializeDeviceIdOptions();
            DiagnosticSubFunctionComboBox.SelectedIndex = diagnosticIndex;
            DeviceIdCodeComboBox.SelectedIndex = deviceIdIndex;
            DeviceObjectComboBox.SelectedIndex = deviceObjectIndex;
        }

        private static void RefreshLocalizedGrid(DataGrid grid)
        {
            // Items.Refresh regenerates the rows so their cell text is produced again. The
            // previously selected item is put back only if the list still contains it.
            object selectedItem = grid.SelectedItem;
            grid.Items.Refresh();
            if (selectedItem != null && grid.Items.Contains(selectedItem))
            {
                grid.SelectedItem = selectedItem;
            }
        }

        /// <summary>
        /// Each option pairs an FC08 sub-function code with its English label, and BtnRunDiagnostic
        /// sends the code, not the position. RefreshLocalizedResults restores the selection by
        /// index, so the order must stay identical between rebuilds.
        /// </summary>
        private void InitializeDiagnosticOptions()
        {
            DiagnosticSubFunctionComboBox.Items.Clear();
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(0, "Loopback test"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(2, "Read diagnostic register"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(10, "Clear counters and diagnostic register"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(11, "Bus message count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(12, "Bus communication error count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(13, "Slave exception error count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(14, "Slave message count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(15, "Slave no-response count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(16, "Slave NAK count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(17, "Slave busy count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(18, "Receive overrun count"));
            DiagnosticSubFunctionComboBox.Items.Add(new DiagnosticOption(20, "Clear receive overrun"));
            DiagnosticSubFunctionComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Level codes 0x01 to 0x04 are passed as-is to ReadDeviceIdentificationAsync. The object
        /// picker matters only for 0x04, so it starts disabled and
        /// DeviceIdCodeComboBox_SelectionChanged turns it on.
        /// </summary>
        private void InitializeDeviceIdOptions()
        {
            DeviceIdCodeComboBox.Items.Clear();
            DeviceIdCodeComboBox.Items.Add(new DeviceIdCodeOption(0x01, "Basic information"));
            DeviceIdCodeComboBox.Items.Add(new DeviceIdCodeOption(0x02, "Regular information"));
            DeviceIdCodeComboBox.Items.Add(new DeviceIdCodeOption(0x03, "Extended information"));
            DeviceIdCodeComboBox.Items.Add(new DeviceIdCodeOption(0x04, "Individual object"));
            DeviceIdCodeComboBox.SelectedIndex = 0;

            DeviceObjectComboBox.Items.Clear();
            DeviceObjectComboBox.Items.Add(new DeviceObjectOption(0x00, "Vendor name"));
            DeviceObjectComboBox.Items.Add(new DeviceObjectOption(0x01, "Product code"));
            DeviceObjectComboBox.Items.Add(new DeviceObjectOption(0x02, "Firmware version"));
            DeviceObjectComboBox.SelectedIndex = 0;
            DeviceObjectComboBox.IsEnabled = false;
        }

        private bool CanUseDevice
        {
            get
            {
                // True when the panel is open, the owner is not faulted, access is allowed, a
                // client exists and the port is open. During a request it also requires the pinned
                // client and version to still be current. For example, a reconnect mid-read bumps
                // _connectionVersion, so the check after the await returns false and the reply is
                // discarded.
                return !_isClosed
                       && !IsOwnerFaulted
                       && _connectionAllowed
                       && _client != null
                       && _port?.IsOpen == true
                       && (!_isBusy || (ReferenceEquals(_operationClient, _client)
                                        && _operationConnectionVersion == _connectionVersion));
            }
        }

        internal void UpdateConnectionSession(SerialPort port, SemaphoreSlim communicationLock, bool allowed)
        {
            // VerifyAccess throws when called from any thread other than the dispatcher, which
            // keeps every session field on one thread.
            Dispatcher.VerifyAccess();
            // Bumping the version before any field changes invalidates an in-flight request and
            // any open confirmation, because their captured versions no longer match.
            if (_connectionAllowed != allowed || !ReferenceEquals(_port, port))
            {
                _connectionVersion++;
            }

            _connectionAllowed = allowed;
            // The client is rebuilt only when the port object itself changes. The old client's
            // trace handler is removed first so its frames stop reaching this grid.
            if (!ReferenceEquals(_port, port))
            {
                if (_client != null)
                {
                    _client.FrameTraced -= Client_FrameTraced;
                }

                _port = port;
                _client = port == null ? null : new DriveModbusRtuClient(port, communicationLock);
                if (_client != null)
                {
                    _client.FrameTraced += Client_FrameTraced;
                }
            }

            UpdateConnectionBadge();
        }

        /// <summary>
        /// Derives the badge and every request button's state from CanUseDevice. RunOperationAsync
        /// calls it at the start of each request and FinishOperation calls it at the end.
        /// </summary>
        private void UpdateConnectionBadge()
        {
            bool connected = CanUseDevice;
            if (connected)
            {
                // During a request CanUseDevice can still be true, so the badge stays green while
                // the buttons are greyed out by _isBusy.
                ConnectionText.Text = string.Format("{0} • {1} bps", _port.PortName, _port.BaudRate);
                ConnectionText.Foreground = (Brush)FindResource("StudioSuccessBrush");
                ConnectionLed.Fill = (Brush)FindResource("StudioSuccessBrush");
                ConnectionBadge.BorderBrush = (Brush)FindResource("StudioSuccessBrush");
                ConnectionBadge.Background = new SolidColorBrush(Color.FromArgb(34, 54, 211, 153));
            }
            else
            {
                ConnectionText.Text = "Disconnected";
                ConnectionText.Foreground = (Brush)FindResource("StudioDangerBrush");
                ConnectionLed.Fill = (Brush)FindResource("StudioDangerBrush");
                ConnectionBadge.BorderBrush = (Brush)FindResource("StudioDangerBrush");
                ConnectionBadge.Background = new SolidColorBrush(Color.FromArgb(34, 255, 93, 115));
            }

            // The tooltip explains why a button is disabled. It is cleared whenever the connection
            // is usable, so a button disabled only by _isBusy shows no tooltip.
            string disabledReason = IsOwnerFaulted
                ? "Application error; drive controls are disabled. Restart the application."
                : "Connect to drive first.";
            foreach (Button button in new[]
            {
                ReadHoldingButton, ReadInputButton,
                WriteSingleButton, WriteMultipleButton, ReadWriteButton,
                RunDiagnosticButton, ReadAllDiagnosticsButton,
                ClearDiagnosticsButton, ClearOverrunButton,
                ReadDeviceInformationButton
            })
            {
                button.IsEnabled = connected && !_isBusy;
                button.ToolTip = connected ? null : disabledReason;
                // WPF hides tooltips on disabled controls unless ShowOnDisabled is set.
                ToolTipService.SetShowOnDisabled(button, true);
            }
        }

        private async void BtnReadHolding_Click(object sender, RoutedEventArgs e)
        {
            // Parsing happens inside the lambda, so an ArgumentException from bad input reaches
            // RunOperationAsync's input-error handler and is shown as a notice.
            await RunOperationAsync("Reading holding registers…", async operationClient =>
            {
                byte slaveAddress = ParseSlaveAddress();
                ushort startAddress = ParseUInt16(HoldingStartAddressTextBox.Text, "Holding-register start address");
                // The count is not range-checked in this panel; it is passed as typed to the
                // client.
                ushort count = ParseUInt16(HoldingCountTextBox.Text, "Holding-register count");

                ushort[] values = await operationClient.ReadHoldingRegistersAsync(slaveAddress, startAddress, count);
                // The session may have changed or the window closed during the await. Returning
                // here leaves the earlier rows untouched instead of showing data from an older
                // connection.
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Holding and live-value reads share one result grid, so each read replaces the
                // other's rows. The title line records which function code produced them.
                FillRegisterResults(_registerResults, startAddress, values);
                RegisterResultTitleText.Text = "Holding-register results • FC03";
                RegisterResultSummaryText.Text = string.Format("{0} registers from slave {1}", values.Length, slaveAddress);
                SetOperationStatus("Holding registers read successfully.", true);
            });
        }

        private async void BtnReadInput_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Reading live values…", async operationClient =>
            {
                byte slaveAddress = ParseSlaveAddress();
                ushort startAddress = ParseUInt16(InputStartAddressTextBox.Text, "Live-value start address");
                ushort count = ParseUInt16(InputCountTextBox.Text, "Live-value count");

                ushort[] values = await operationClient.ReadInputRegistersAsync(slaveAddress, startAddress, count);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Rows are labelled from startAddress, so the live-value preset at 0x0005 shows
                // names from Output current onwards.
                FillRegisterResults(_registerResults, startAddress, values);
                RegisterResultTitleText.Text = "Live-value results • FC04";
                RegisterResultSummaryText.Text = string.Format("{0} registers from slave {1}", values.Length, slaveAddress);
                SetOperationStatus("Live values received from the drive.", true);
            });
        }

        private async void BtnWriteSingle_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Writing one register…", async operationClient =>
            {
                ushort startAddress = ParseUInt16(WriteStartAddressTextBox.Text, "Write address");
                IList<ushort> values = ParseRegisterValues(WriteValuesTextBox.Text);

                // FC06 carries exactly one register. Input such as "500, 2" gives two values and
                // is refused here, before any range check or dialog.
                if (values.Count != 1)
                {
                    throw new System.ArgumentException("FC06 accepts exactly one value. Use FC16 to send multiple values.");
                }

                // The range check runs before ResolveWriteSlaveAddressAsync, so an out-of-range
                // write is refused without ever showing the broadcast confirmation.
                EnsureWritableDriveRange(startAddress, values.Count);
                byte slaveAddress = await ResolveWriteSlaveAddressAsync(startAddress, values, "FC06");
                await operationClient.WriteSingleRegisterAsync(slaveAddress, startAddress, values[0]);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // A slave address of 0 means the broadcast path was confirmed, and ShowWriteResult
                // then reports the write as unverified.
                ShowWriteResult("FC06", startAddress, values.Count, slaveAddress == 0);
            });
        }

        private async void BtnWriteMultiple_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Writing multiple registers…", async operationClient =>
            {
                ushort startAddress = ParseUInt16(WriteStartAddressTextBox.Text, "Write start address");
                IList<ushort> values = ParseRegisterValues(WriteValuesTextBox.Text);

                // Limits FC16 to the writable block. For example, start 0x0001 with five values
                // reaches 0x0005 and is refused.
                EnsureWritableDriveRange(startAddress, values.Count);
                byte slaveAddress = await ResolveWriteSlaveAddressAsync(startAddress, values, "FC16");
                await operationClient.WriteMultipleRegistersAsync(slaveAddress, startAddress, values);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                ShowWriteResult("FC16", startAddress, values.Count, slaveAddress == 0);
            });
        }

        private async void BtnReadWrite_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Writing and reading registers…", async operationClient =>
            {
                // FC23 takes its address from ParseSlaveAddress and never goes through the
                // broadcast path, so address zero is rejected for it.
                byte slaveAddress = ParseSlaveAddress();
                ushort writeStart = ParseUInt16(AtomicWriteStartTextBox.Text, "FC23 write start address");
                IList<ushort> writeValues = ParseRegisterValues(AtomicWriteValuesTextBox.Text);
                ushort readStart = ParseUInt16(AtomicReadStartTextBox.Text, "FC23 read start address");
                ushort readCount = ParseUInt16(AtomicReadCountTextBox.Text, "FC23 read register count");

                // Only the write half is limited to 0x0001 to 0x0004. The read start and count are
                // sent as typed.
                EnsureWritableDriveRange(writeStart, writeValues.Count);
                ushort[] readValues = await operationClient.ReadWriteMultipleRegistersAsync(
                    slaveAddress,
                    readStart,
                    readCount,
                    writeStart,
                    writeValues);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Results go into the Advanced tab's own grid, labelled from readStart. The
                // written values are counted in the summary but are not listed.
                FillRegisterResults(_atomicResults, readStart, readValues);
                AtomicResultSummaryText.Text = string.Format(
                    "Wrote {0} registers and read {1} registers from slave {2}",
                    writeValues.Count,
                    readValues.Length,
                    slaveAddress);
                SetOperationStatus("Combined write and read completed successfully.", true);
            });
        }

        private async void BtnRunDiagnostic_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Running communication diagnostic…", async operationClient =>
            {
                // The combo box holds DiagnosticOption objects; a missing selection is treated as
                // an input error.
                var option = DiagnosticSubFunctionComboBox.SelectedItem as DiagnosticOption;
                if (option == null)
                {
                    throw new System.ArgumentException("Select a communication diagnostic.");
                }

                // Sub-functions 10 and 20 clear drive state and need confirmation. Declining
                // throws OperationCanceledException, which RunOperationAsync reports as a
                // cancelled operation without a notice.
                if ((option.Code == 10 || option.Code == 20)
                    && !await ConfirmDiagnosticClearAsync(option.Code))
                {
                    throw new System.OperationCanceledException();
                }

                // The address is parsed after the dialog. ConfirmDiagnosticClearAsync has already
                // checked that the address text is unchanged, and the box is locked for the rest
                // of the request.
                byte slaveAddress = ParseSlaveAddress();
                // Only the loopback test (code 0) sends user data, and every other sub-function
                // sends 0x0000. For example, "0x1234" parses to 4660.
                ushort data = option.Code == 0 ? ParseUInt16(DiagnosticDataTextBox.Text, "Diagnostic test data") : (ushort)0;
                // Checked again because the confirmation dialog may have been open across a
                // reconnect or a panel close.
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                ushort value = await operationClient.RunDiagnosticsAsync(slaveAddress, option.Code, data);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // AddOrReplaceDiagnosticResult keeps one row per sub-function code, so running a
                // diagnostic again updates its row instead of appending a new one.
                AddOrReplaceDiagnosticResult(CreateDiagnosticDisplayItem(option.Code, option.EnglishName, value));

                // The value is formatted twice, as decimal and as hex; a reply of 10 shows as "10
                // (0x000A)".
                DiagnosticResultText.Text = string.Format("Diagnostic 0x{0:X4}: value {1} (0x{1:X4})", option.Code, value);
                SetOperationStatus("Communication diagnostic completed successfully.", true);
            });
        }

        private async Task<bool> ConfirmDiagnosticClearAsync(ushort subFunction)
        {
            // Captures the target text, client and version before the dialog and compares them
            // after it, so a Yes cannot authorize a clear on a different slave or session. A
            // closed or faulted panel makes ShowStudioMessageAsync return Cancel, which counts as
            // No.
            string targetAddress = SlaveAddressTextBox.Text.Trim();
            var confirmedClient = _client;
            int confirmedVersion = _connectionVersion;
            // Code 10 gets the full-clear wording. Any other code, which the callers pass only as
            // 20 (0x0014), gets the overrun wording.
            string scope = subFunction == 10
                ? "All counters and the diagnostic register"
                : "The receive-overrun counter and flag";
            return await ShowStudioMessageAsync(
                UiLocalization.Format(
                    "{0} will be cleared. Continue?",
                    UiLocalization.T(scope)),
                "Confirm counter clear",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes
                && CanContinueConfirmedRequest(targetAddress, confirmedClient, confirmedVersion);
        }

        private async void BtnReadAllDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Reading communication counters…", async operationClient =>
            {
                byte slaveAddress = ParseSlaveAddress();
                // Polls nine read-only sub-functions one request at a time in this order: the
                // diagnostic register (0x0002), then counters 0x000B to 0x0012. The clearing codes
                // 0x000A and 0x0014 are not in the list.
                var subFunctionsToRead = new ushort[] { 0x0002, 0x000B, 0x000C, 0x000D, 0x000E, 0x000F, 0x0010, 0x0011, 0x0012 };
                // The grid is emptied before the first request. If the session changes mid-loop,
                // the handler returns with only the counters read so far.
                _diagnosticResults.Clear();
                foreach (ushort subFunction in subFunctionsToRead)
                {
                    ushort value = await operationClient.RunDiagnosticsAsync(slaveAddress, subFunction, 0);
                    if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }

                    _diagnosticResults.Add(
                        CreateDiagnosticDisplayItem(subFunction, GetDiagnosticName(subFunction), value));
                }

                // Reports the planned count of nine, which is reached only when the loop finishes.
                DiagnosticResultText.Text = string.Format(
                    "Received {0} diagnostic values from slave {1}.",
                    subFunctionsToRead.Length,
                    slaveAddress);
                SetOperationStatus("All communication counters updated.", true);
            });
        }

        private async void BtnClearDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation happens before RunOperationAsync, so this handler repeats the busy and
            // connection guard itself; otherwise a dialog could open for a busy or disconnected
            // panel.
            if (_isBusy || !CanUseDevice)
            {
                return;
            }

            // The address box is still editable while this dialog is open. The trimmed text,
            // client and version are therefore captured now and compared after the answer.
            string targetAddress = SlaveAddressTextBox.Text.Trim();
            var confirmedClient = _client;
            int confirmedVersion = _connectionVersion;
            MessageBoxResult result = await ShowStudioMessageAsync(
                "Clear every counter and the diagnostic register?\n\n" +
                "Record the current values before clearing them.",
                "Clear communication counters",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // A No, the Cancel returned by a closed or faulted panel, or any change of address
            // text, client or session cancels the clear.
            if (result != MessageBoxResult.Yes
                || !CanContinueConfirmedRequest(targetAddress, confirmedClient, confirmedVersion))
            {
                SetOperationStatus("Counter clear canceled.", false);
                return;
            }

            await RunOperationAsync("Clearing communication counters…", async operationClient =>
            {
                byte slaveAddress = ParseSlaveAddress();
                // Sub-function 0x000A with data 0x0000; the value in the reply is not used.
                await operationClient.RunDiagnosticsAsync(slaveAddress, 0x000A, 0x0000);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // The local rows are emptied so the grid no longer shows counter values from
                // before the clear.
                _diagnosticResults.Clear();
                DiagnosticResultText.Text = "Counters cleared. Subsequent exchanges will be counted again.";
                SetOperationStatus("Counters and diagnostic register cleared.", true);
            });
        }

        private async void BtnClearOverrun_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || !CanUseDevice)
            {
                return;
            }

            string targetAddress = SlaveAddressTextBox.Text.Trim();
            var confirmedClient = _client;
            int confirmedVersion = _connectionVersion;
            // Uses the same confirmation text as option 20, since 0x0014 is the same sub-function
            // code.
            if (!await ConfirmDiagnosticClearAsync(0x0014)
                || !CanContinueConfirmedRequest(targetAddress, confirmedClient, confirmedVersion))
            {
                SetOperationStatus("Receive-overrun clear canceled.", false);
                return;
            }

            await RunOperationAsync("Clearing receive overrun…", async operationClient =>
            {
                byte slaveAddress = ParseSlaveAddress();
                ushort response = await operationClient.RunDiagnosticsAsync(slaveAddress, 0x0014, 0x0000);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // The reply is stored as the 0x0014 row, replacing any earlier row for that code.
                AddOrReplaceDiagnosticResult(
                    CreateDiagnosticDisplayItem(0x0014, "Clear receive overrun", response));

                DiagnosticResultText.Text = "Receive-overrun counter and flag cleared.";
                SetOperationStatus("Receive-overrun state cleared.", true);
            });
        }

        private async void BtnReadDeviceId_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Reading device information…", async operationClient =>
            {
                byte slaveAddress = ParseSlaveAddress();
                var level = DeviceIdCodeComboBox.SelectedItem as DeviceIdCodeOption;
                var objectOption = DeviceObjectComboBox.SelectedItem as DeviceObjectOption;
                if (level == null || objectOption == null)
                {
                    throw new System.ArgumentException("Select an information level and object.");
                }

                // Only the individual-object level 0x04 uses the picked object id; the other
                // levels send 0x00. For example, level 0x04 with the firmware option sends object
                // 0x02.
                byte objectId = level.Code == 0x04 ? objectOption.ObjectId : (byte)0x00;
                ModbusDeviceIdentification identification = await operationClient.ReadDeviceIdentificationAsync(
                    slaveAddress,
                    level.Code,
                    objectId);
                if (!CanUseDevice || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                DisplayDeviceIdentification(identification);
                SetOperationStatus("Device information received.", true);
            });
        }

        private void DisplayDeviceIdentification(ModbusDeviceIdentification identification)
        {
            // Stored first so the summary can be rendered again later. Blank or whitespace-only
            // fields show a dash placeholder.
            _displayedDeviceIdentification = identification;
            VendorNameValueText.Text = string.IsNullOrWhiteSpace(identification.VendorName) ? "—" : identification.VendorName;
            ProductCodeValueText.Text = string.IsNullOrWhiteSpace(identification.ProductCode) ? "—" : identification.ProductCode;
            RevisionValueText.Text = string.IsNullOrWhiteSpace(identification.Revision) ? "—" : identification.Revision;

            _deviceObjects.Clear();
            // Object ids are sorted so rows appear in id order whatever order the keys come back
            // in.
            var objectIds = new List<byte>(identification.Objects.Keys);
            objectIds.Sort();
            foreach (byte objectId in objectIds)
            {
                _deviceObjects.Add(new DeviceObjectDisplayItem
                {
                    ObjectIdHex = string.Format("0x{0:X2}", objectId),
                    Name = GetDeviceObjectName(objectId),
                    Value = identification.Objects[objectId]
                });
            }

            RefreshLocalizedDeviceSummary();
        }

        private void RefreshLocalizedDeviceSummary()
        {
            // Leaves the summary text alone until an identification has been displayed.
            ModbusDeviceIdentification identification = _displayedDeviceIdentification;
            if (identification == null)
            {
                return;
            }

            // The MoreFollows flag is passed as "Yes" or "No" through the translator, so it
            // follows the UI language like the rest of the line.
            DeviceIdSummaryText.Text = UiLocalization.Format(
                "Conformity level 0x{0:X2} • {1} objects • More follows: {2}",
                identification.ConformityLevel,
                identification.Objects.Count,
                UiLocalization.T(identification.MoreFollows ? "Yes" : "No"));
        }

        private void Client_FrameTraced(object sender, ModbusFrameTraceEventArgs e)
        {
            // Runs on the thread that raised FrameTraced. It only schedules work with BeginInvoke
            // and touches no UI controls itself.
            if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                // The state is checked again inside the queued callback, because the panel may
                // close between scheduling and execution.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
                    {
                        return;
                    }

                    try
                    {
                        string responseDisplay;
                        // A broadcast gets no reply, so its empty RX column is labelled as such. A
                        // non-broadcast exchange with an empty response frame shows a dash.
                        if (e.IsBroadcast)
                        {
                            responseDisplay = "No reply: broadcast";
                        }
                        else if (e.ResponseFrame.Length == 0)
                        {
                            responseDisplay = "—";
                        }
                        else
                        {
                            responseDisplay = DriveModbusRtuClient.FormatFrame(e.ResponseFrame);
                        }

                        // Inserting at index 0 keeps the newest exchange at the top of the grid. A
                        // successful broadcast is labelled as unverified rather than as a valid
                        // response.
                        _traceItems.Insert(0, new FrameTraceDisplayItem
                        {
                            Time = e.Timestamp.ToString("HH:mm:ss.fff"),
                            Operation = e.Operation,
                            TxFrame = DriveModbusRtuClient.FormatFrame(e.RequestFrame),
                            RxFrame = responseDisplay,
                            DurationMilliseconds = e.Duration.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture),
                            Status = e.IsSuccessful
                                ? (e.IsBroadcast ? "Sent, execution unverified" : "Valid response")
                                : "Error"
                        });

                        // Removes rows from the tail, where the oldest entries are, until no more
                        // than MaximumTraceEntries remain.
                        while (_traceItems.Count > MaximumTraceEntries)
                        {
                            _traceItems.RemoveAt(_traceItems.Count - 1);
                        }
                    }
                    catch (System.Exception exception) when (!FailurePolicy.IsFatal(exception))
                    {
                        // A failure while building a row is reported and swallowed here, so it
                        // does not escape from the queued callback.
                        ApplicationErrors.Report(exception, "Modbus panel: displaying a communication trace", true);
                    }
                }));
            }
            catch (System.Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                // Dispatcher can be unavailable during shutdown. A trace must never disturb protocol work.
                ApplicationErrors.Report(exception, "Modbus panel: scheduling a communication trace", !_isClosed);
            }
        }

        private async Task RunOperationAsync(string busyMessage, System.Func<DriveModbusRtuClient, Task> operation)
        {
            // Serves as the single entry point for every request. It refuses to start while busy
            // or disconnected, then pins the current client and session version and sets _isBusy
            // before the first await, so a second click is ignored.
            if (_isBusy || !CanUseDevice)
            {
                return;
            }

            // The client is handed to the lambda as a parameter, so the lambda keeps using it even
            // if UpdateConnectionSession replaces _client meanwhile. The post-await CanUseDevice
            // checks then detect the mismatch.
            DriveModbusRtuClient operationClient = _client;
            _operationClient = operationClient;
            _operationConnectionVersion = _connectionVersion;
            _isBusy = true;
            try
            {
                // Locking the address box keeps the parsed slave address consistent with the text
                // shown for the duration of the request.
                SlaveAddressTextBox.IsEnabled = false;
                OperationProgressBar.Visibility = Visibility.Visible;
                SetOperationStatus(busyMessage, false);
                // Overrides the warning colour that SetOperationStatus chose, marking the message
                // as in progress.
                OperationStatusText.Foreground = (Brush)FindResource("StudioAccentBrush");
                UpdateConnectionBadge();

                // With _isBusy now set, CanUseDevice passes only if the pinned client and version
                // are current; otherwise the request fails with a connection message.
                if (!CanUseDevice)
                {
                    throw new ModbusCommunicationException(
                        "The serial port is not open.",
                        "Connect the serial port from the dashboard before using the Modbus workspace.");
                }

                await operation(operationClient);
            }
            catch (System.OperationCanceledException canceledException) when (!FailurePolicy.IsFatal(canceledException))
            {
                // Raised by declined or invalidated confirmations. It is treated as a normal
                // outcome and shows no notice.
                SetOperationStatus("Operation canceled.", false);
            }
            catch (ModbusProtocolException protocolException) when (!FailurePolicy.IsFatal(protocolException))
            {
                // Each failure kind gets its own status line and notice. C# tries these catch
                // clauses in order, so an exception type that derives from a later one must stay
                // above it.
                ApplicationErrors.Report(protocolException, "Modbus panel: protocol response rejected", _isClosed || IsOwnerFaulted);
                // ExceptionName is a string argument, so RefreshLocalizedOperationStatus
                // translates it together with the format text.
                SetOperationStatus(
                    "Drive exception: 0x{0:X2} • {1}",
                    false,
                    protocolException.ExceptionCode,
                    protocolException.ExceptionName);
                ShowStudioNotice(
                    UiLocalization.Format(
                        "Function 0x{0:X2} returned exception 0x{1:X2}.\n{2}\n\n{3}",
                        protocolException.FunctionCode,
                        protocolException.ExceptionCode,
                        UiLocalization.T(protocolException.ExceptionName),
                        UiLocalization.T("Inspect the communication trace for request and response details.")),
                    "Drive exception response");
            }
            catch (ModbusCommunicationException communicationException) when (!FailurePolicy.IsFatal(communicationException))
            {
                ApplicationErrors.Report(communicationException, "Modbus panel: communication failed", _isClosed || IsOwnerFaulted);
                SetOperationStatus("Communication failed. Inspect the transmit and receive trace.", false);
                ShowStudioNotice(communicationException.Message, "Drive communication error");
            }
            catch (System.ArgumentException inputException) when (!FailurePolicy.IsFatal(inputException))
            {
                // Parse and range errors from the helpers below arrive here. Their English
                // messages are shown through LocalizeStudioMessage.
                ApplicationErrors.Report(inputException, "Modbus panel: invalid request input", _isClosed || IsOwnerFaulted);
                SetOperationStatus("Request inputs are invalid.", false);
                ShowStudioNotice(inputException.Message, "Check request inputs");
            }
            catch (System.Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrors.Report(exception, "Modbus panel operation", _isClosed || IsOwnerFaulted);
                SetOperationStatus("The operation could not be completed.", false);
                ShowStudioNotice(exception.Message, "Modbus workspace");
            }
            finally
            {
                // The finally block runs on every path, including early returns from the lambda,
                // so the busy flag and the pinned client are cleared when the request ends.
                _isBusy = false;
                _operationClient = null;
                FinishOperation();
            }
        }

        private void FinishOperation()
        {
            // Once the panel is closed or the dispatcher is shutting down, the controls are left
            // as they are.
            if (_isClosed || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            try
            {
                SlaveAddressTextBox.IsEnabled = true;
                OperationProgressBar.Visibility = Visibility.Collapsed;
                UpdateConnectionBadge();
            }
            catch (System.Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrors.Report(
                    exception,
                    "Modbus panel: restoring controls after an operation",
                    true);
            }
        }

        private async Task<MessageBoxResult> ShowStudioMessageAsync(
            string text,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult = MessageBoxResult.OK)
        {
            // This panel may continue to drain responses after its Owner enters the
            // application-error state, but it must not initiate new user confirmation inside that
            // already disabled UI.
            if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted || Owner == null)
            {
                // Returns Cancel instead of showing a dialog. Every caller compares the result
                // with Yes, so this counts as declining.
                return MessageBoxResult.Cancel;
            }

            // Both the text and the caption are translated here, so callers pass English.
            return await Owner.ShowInlineMessageAsync(
                LocalizeStudioMessage(text),
                UiLocalization.T(caption),
                buttons,
                icon,
                defaultResult);
        }

        private void ShowStudioNotice(string text, string title)
        {
            if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
            {
                return;
            }

            // A null Owner silently drops the notice.
            Owner?.ShowNotice(LocalizeStudioMessage(text), UiLocalization.T(title));
        }

        private static string LocalizeStudioMessage(string english)
        {
            // Tries to translate the whole message first. If no translation exists, it splits off
            // the fixed suffix that ParseUInt16 appends, translates the field name alone and
            // rebuilds the sentence. For "Write address must be between 0 and 65535…" the prefix
            // is "Write address". If the prefix has no translation either, the English text is
            // returned.
            string localized = UiLocalization.T(english);
            // Text that comes back unchanged means the translator had no entry for the whole
            // message.
            if (english != null && string.Equals(english, localized, System.StringComparison.Ordinal))
            {
                const string registerRangeSuffix =
                    " must be between 0 and 65535. Enter a decimal number or hexadecimal value such as 0x0000.";
                if (english.EndsWith(registerRangeSuffix, System.StringComparison.Ordinal))
                {
                    string prefix = english.Substring(
                        0,
                        english.Length - registerRangeSuffix.Length);
                    string localizedPrefix = UiLocalization.T(prefix);
                    if (!string.Equals(
                            prefix,
                            localizedPrefix,
                            System.StringComparison.Ordinal))
                    {
                        return UiLocalization.Format(
                            "{0} must be between 0 and 65535. Enter a decimal number or hexadecimal value such as 0x0000.",
                            localizedPrefix);
                    }
                }
            }

            return localized;
        }

        private bool CanContinueConfirmedRequest(
            string targetAddress,
            DriveModbusRtuClient confirmedClient,
            int confirmedVersion)
        {
            // Lets a confirmed request proceed only while the connection is usable and the client,
            // session version and trimmed address text all match what was captured before the
            // dialog. The comparison is ordinal, so changing "5" to "05" counts as a different
            // target.
            return CanUseDevice
                   && !Dispatcher.HasShutdownStarted
                   && ReferenceEquals(confirmedClient, _client)
                   && confirmedVersion == _connectionVersion
                   && string.Equals(
                       SlaveAddressTextBox.Text.Trim(),
                       targetAddress,
                       System.StringComparison.Ordinal);
        }

        private void SetOperationStatus(string message, bool isSuccessful, params object[] values)
        {
            // Stores the English source and arguments, renders them, and picks the success or
            // warning colour. When the panel is closed or the owner faulted, nothing changes and
            // the last message stays.
            if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
            {
                return;
            }

            _operationMessageSource = message;
            // A null params array becomes empty so RefreshLocalizedOperationStatus can read its
            // Length safely.
            _operationMessageValues = values ?? System.Array.Empty<object>();
            RefreshLocalizedOperationStatus();
            OperationStatusText.Foreground = isSuccessful
                ? (Brush)FindResource("StudioSuccessBrush")
                : (Brush)FindResource("StudioWarningBrush");
        }

        private void RefreshLocalizedOperationStatus()
        {
            if (_operationMessageSource == null)
            {
                return;
            }

            // A message without arguments is translated as-is and never passed to Format.
            if (_operationMessageValues.Length == 0)
            {
                OperationStatusText.Text = UiLocalization.T(_operationMessageSource);
                return;
            }

            var localizedValues = new object[_operationMessageValues.Length];
            for (int index = 0; index < localizedValues.Length; index++)
            {
                // String arguments such as an exception name are translated one by one, while
                // numbers pass through. For example, "Drive exception: 0x{0:X2} • {1}" with 2 and
                // a name renders "Drive exception: 0x02 • " followed by the translated name.
                localizedValues[index] = _operationMessageValues[index] is string value
                    ? UiLocalization.T(value)
                    : _operationMessageValues[index];
            }
            OperationStatusText.Text = UiLocalization.Format(_operationMessageSource, localizedValues);
        }

        private async Task<byte> ResolveWriteSlaveAddressAsync(
            ushort startAddress,
            IList<ushort> values,
            string functionName)
        {
            // Chooses the slave address for FC06 and FC16: the typed address when broadcast is
            // off, otherwise 0 after confirmation. The captures are taken before the checkbox test
            // so CanContinueConfirmedRequest can detect a change while the dialog is open.
            string targetAddress = SlaveAddressTextBox.Text.Trim();
            var confirmedClient = _client;
            int confirmedVersion = _connectionVersion;
            if (BroadcastWriteCheckBox.IsChecked != true)
            {
                // With broadcast off, ParseSlaveAddress rejects zero and anything outside 1 to
                // 247.
                return ParseSlaveAddress();
            }

            bool affectsRunCommand = false;
            // Looks for a RUN value written to the control register: address 0x0002 holding 2 or
            // 4, the codes FormatEngineeringValue shows as RUN FWD and RUN REV. For start 0x0001
            // with values 500 and 2, index 1 maps to 0x0002 with value 2, so the extra warning is
            // added.
            for (int index = 0; index < values.Count; index++)
            {
                if (startAddress + index == 0x0002 && (values[index] == 2 || values[index] == 4))
                {
                    affectsRunCommand = true;
                    break;
                }
            }

            string extraWarning = affectsRunCommand
                ? UiLocalization.T("Warning: this frame contains a RUN command and can start every connected motor at the same time.\n\n")
                : string.Empty;

            MessageBoxResult result = await ShowStudioMessageAsync(
                extraWarning
                + UiLocalization.Format("Send {0} with address zero to every drive on the network?\n\n", functionName)
                + UiLocalization.T("Broadcast requests receive no reply or execution confirmation. Read each drive at its own address afterward to verify its state."),
                "Confirm broadcast",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // The checkbox is read again after the dialog, so unticking it while the dialog was
            // open cancels the broadcast instead of sending it.
            if (result != MessageBoxResult.Yes
                || !CanContinueConfirmedRequest(targetAddress, confirmedClient, confirmedVersion)
                || BroadcastWriteCheckBox.IsChecked != true)
            {
                throw new System.OperationCanceledException();
            }

            // Zero is the Modbus broadcast address, and the write methods then send it as the
            // slave address.
            return 0;
        }

        private void ShowWriteResult(string functionName, ushort startAddress, int count, bool isBroadcast)
        {
            // A broadcast changes both the wording and the colour, because no reply confirms that
            // the drives executed it.
            if (isBroadcast)
            {
                SetOperationStatus("Broadcast command sent. No response or execution confirmation is available.", true);
            }
            else
            {
                SetOperationStatus(
                    "{0}: write acknowledgment received from the drive.",
                    true,
                    functionName);
            }

            // The time is fixed as text here. Later renders after a language change keep the
            // original write time and translate only the rest.
            string writeTime = System.DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            _writeResultDisplay = () => writeTime
                                        + " • " + functionName + " • "
                                        + UiLocalization.Format(
                                            isBroadcast
                                                ? "Broadcast sent • Address 0x{0:X4} • {1} registers • Execution unverified"
                                                : "Write acknowledgment received • Address 0x{0:X4} • {1} registers",
                                            startAddress,
                                            count);
            WriteResultText.Text = _writeResultDisplay();
            WriteResultText.Foreground = (Brush)FindResource(
                isBroadcast ? "StudioWarningBrush" : "StudioSuccessBrush");
        }

        private static void FillRegisterResults(
            ObservableCollection<RegisterDisplayItem> destination,
            ushort startAddress,
            IList<ushort> values)
        {
            // Replaces the grid contents with one row per value. Row addresses count up from
            // startAddress and wrap through the ushort cast, so start 0xFFFF with two values
            // labels the second row 0x0000.
            destination.Clear();
            for (int index = 0; index < values.Count; index++)
            {
                ushort value = values[index];
                ushort address = (ushort)(startAddress + index);
                // Shows each value five ways: unsigned, signed through the short cast (65535 shows
                // as -1), hex, the scaled engineering value, and a 16-bit binary string padded
                // with leading zeros.
                destination.Add(new RegisterDisplayItem
                {
                    Index = index,
                    AddressHex = string.Format("0x{0:X4}", address),
                    RegisterName = GetRegisterName(address),
                    UnsignedValue = value.ToString(CultureInfo.InvariantCulture),
                    SignedValue = ((short)value).ToString(CultureInfo.InvariantCulture),
                    ValueHex = string.Format("0x{0:X4}", value),
                    EngineeringValue = FormatEngineeringValue(address, value),
                    BinaryValue = System.Convert.ToString(value, 2).PadLeft(16, '0')
                });
            }
        }

        private static string GetRegisterName(ushort address)
        {
            // Names are tied to fixed addresses, not to row positions, so a read that starts at
            // 0x0005 labels its first row "Output current".
            switch (address)
            {
                case 1: return "Target frequency";
                case 2: return "Control command";
                case 3: return "Acceleration time";
                case 4: return "Deceleration time";
                case 5: return "Output current";
                case 6: return "Motor frequency";
                case 7: return "Output voltage";
                case 8: return "DC-link voltage";
                case 9: return "Drive temperature";
                case 10: return "Iq current";
                case 11: return "Id current";
                case 12: return "Encoded Vq value";
                case 13: return "Encoded Vd value";
                case 14: return "Fault code";
                default:
                    if (address >= 100 && address <= 107)
                    {
                        // Addresses 100-107 map to programmable inputs I66 through I73.
                        return "Programmable input I" + (66 + (address - 100)).ToString(CultureInfo.InvariantCulture);
                    }

                    // Addresses 241 to 244 map to display values 1 to 4; for example, 243 gives
                    // "Display value 3".
                    if (address >= 241 && address <= 244)
                    {
                        return "Display value " + (1 + (address - 241)).ToString(CultureInfo.InvariantCulture);
                    }

                    // Any other address gets a dash placeholder.
                    return "—";
            }
        }

        private static string FormatEngineeringValue(ushort address, ushort value)
        {
            // Most quantities are in tenths: a frequency of 500 shows as "50.0 Hz" and a time of
            // 25 as "2.5 s". Invariant culture keeps the decimal point fixed.
            switch (address)
            {
                case 1:
                case 6:
                    return (value / 10.0).ToString("0.0 Hz", CultureInfo.InvariantCulture);
                case 2:
                    // Only the three listed command codes get a name; any other value in the
                    // control register is marked as raw.
                    if (value == 1) return "STOP";
                    if (value == 2) return "RUN FWD";
                    if (value == 4) return "RUN REV";
                    return "Command / raw";
                case 3:
                case 4:
                    return (value / 10.0).ToString("0.0 s", CultureInfo.InvariantCulture);
                case 5:
                case 10:
                case 11:
                {
                    // Address 5 is plain tenths, while addresses 10 and 11 subtract 100 before
                    // scaling. So 85 gives -1.5 A and 120 gives 2.0 A.
                    double amperes = address == 5 ? value / 10.0 : (value - 100) / 10.0;
                    return amperes.ToString("0.0 A", CultureInfo.InvariantCulture);
                }
                case 7:
                case 8:
                    return (value / 10.0).ToString("0.0 V", CultureInfo.InvariantCulture);
                case 9:
                    return (value / 10.0).ToString("0.0 °C", CultureInfo.InvariantCulture);
                case 14:
                    // Fault codes are shown as raw four-digit hex, with no lookup of their
                    // meaning.
                    return string.Format("Fault 0x{0:X4}", value);
                default:
                    return "—";
            }
        }

        private void AddOrReplaceDiagnosticResult(DiagnosticDisplayItem newItem)
        {
            // Matches rows by numeric Code. Replacing the row in place keeps its position in the
            // grid, and a code not yet present is appended at the end.
            for (int index = 0; index < _diagnosticResults.Count; index++)
            {
                if (_diagnosticResults[index].Code == newItem.Code)
                {
                    _diagnosticResults[index] = newItem;
                    return;
                }
            }

            _diagnosticResults.Add(newItem);
        }

        private static DiagnosticDisplayItem CreateDiagnosticDisplayItem(ushort subFunction, string name, ushort value)
        {
            // Code keeps the numeric key that AddOrReplaceDiagnosticResult matches on, and the
            // remaining fields are display strings.
            return new DiagnosticDisplayItem
            {
                Code = subFunction,
                CodeHex = string.Format("0x{0:X4}", subFunction),
                Name = name,
                Value = value.ToString(CultureInfo.InvariantCulture),
                Interpretation = InterpretDiagnosticValue(subFunction, value)
            };
        }

        private static string InterpretDiagnosticValue(ushort subFunction, ushort value)
        {
            // Turns a diagnostic reply into a sentence. The loopback line is fixed text and does
            // not depend on the returned value.
            if (subFunction == 0x0000)
            {
                return "Test data was returned correctly.";
            }

            if (subFunction == 0x0002)
            {
                if (value == 0)
                {
                    return "No communication-error or receive-overrun flag is active.";
                }

                // Bit 0 is reported as a communication error and bit 1 as a receive overrun, so a
                // value of 3 lists both flags.
                var flags = new System.Collections.Generic.List<string>();
                if ((value & 0x0001) != 0) flags.Add("Communication error");
                if ((value & 0x0002) != 0) flags.Add("Receive overrun");
                return "Active flags: " + string.Join(", ", flags.ToArray());
            }

            if (subFunction == 0x000A)
            {
                return "All counters and diagnostic flags cleared.";
            }

            if (subFunction == 0x0014)
            {
                return "Receive-overrun counter and flag cleared.";
            }

            if (subFunction == 0x000F)
            {
                // A non-zero count on the no-response counter notes that broadcasts are included.
                return value == 0 ? "No no-response event or broadcast has been recorded."
                    : "May include broadcasts, which intentionally have no response.";
            }

            // Every other counter shows its count, or a no-events line for zero.
            return value == 0 ? "No event has been recorded for this counter."
                : "Recorded events: " + value.ToString(CultureInfo.InvariantCulture);
        }

        private static string GetDiagnosticName(ushort subFunction)
        {
            // Provides labels for the Read all counters loop, which has codes but no
            // DiagnosticOption. Unknown codes get a generic label.
            switch (subFunction)
            {
                case 0x0000: return "Loopback test";
                case 0x0002: return "Diagnostic register";
                case 0x000A: return "Clear counters";
                case 0x000B: return "Bus message count";
                case 0x000C: return "Bus communication error count";
                case 0x000D: return "Slave exception error count";
                case 0x000E: return "Slave message count";
                case 0x000F: return "Slave no-response count";
                case 0x0010: return "Slave NAK count";
                case 0x0011: return "Slave busy count";
                case 0x0012: return "Receive overrun count";
                case 0x0014: return "Clear receive overrun";
                default: return "Communication diagnostic";
            }
        }

        private static string GetDeviceObjectName(byte objectId)
        {
            switch (objectId)
            {
                case 0x00: return "Vendor name";
                case 0x01: return "Product code";
                case 0x02: return "Firmware version";
                default: return "Object";
            }
        }

        private byte ParseSlaveAddress()
        {
            // Parses decimal only after digit normalisation, since NumberStyles.Integer has no 0x
            // form. Anything outside 1 to 247 is rejected, including 0 and values such as 300 that
            // do not fit a byte.
            if (!byte.TryParse(NormalizeNumericText(SlaveAddressTextBox.Text).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte address)
                || address < 1 || address > 247)
            {
                throw new System.ArgumentException("The slave address must be between 1 and 247. Address zero is reserved for confirmed broadcasts.");
            }

            return address;
        }

        private static string NormalizeNumericText(string text)
        {
            // Accept Persian and Arabic-Indic digits so localized keyboards cannot silently change
            // the requested slave, address, or register into an invalid non-ASCII value.
            var characters = (text ?? string.Empty).ToCharArray();
            for (int index = 0; index < characters.Length; index++)
            {
                char character = characters[index];
                // Extended Arabic-Indic digits (U+06F0 to U+06F9) are mapped by offset, so '۳'
                // becomes '3'. The next branch does the same for Arabic-Indic digits (U+0660 to
                // U+0669).
                if (character >= '۰' && character <= '۹')
                {
                    characters[index] = (char)('0' + (character - '۰'));
                }
                else if (character >= '٠' && character <= '٩')
                {
                    characters[index] = (char)('0' + (character - '٠'));
                }
            }

            // Other characters, including letters and signs, pass through unchanged for the
            // caller's parser to reject.
            return new string(characters);
        }

        private static ushort ParseUInt16(string text, string fieldName)
        {
            // Accepts decimal or a hex value prefixed with 0x or 0X: "0x0064" and "100" both give
            // 100. A bare "0x", a negative number or anything above 65535 throws. The message
            // starts with the field name, which LocalizeStudioMessage depends on.
            string value = NormalizeNumericText(text).Trim();
            NumberStyles style = NumberStyles.Integer;
            if (value.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(2);
                style = NumberStyles.AllowHexSpecifier;
            }

            if (value.Length == 0 || !ushort.TryParse(value, style, CultureInfo.InvariantCulture, out ushort parsed))
            {
                throw new System.ArgumentException(fieldName + " must be between 0 and 65535. Enter a decimal number or hexadecimal value such as 0x0000.");
            }

            return parsed;
        }

        private static IList<ushort> ParseRegisterValues(string text)
        {
            // Splits on commas, semicolons (including their Arabic forms), spaces, tabs and line
            // breaks, and drops empty pieces. So "500, 2" and "500;;2" both give 500 and 2.
            string[] tokens = NormalizeNumericText(text).Split(new[] { ',', ';', '،', '؛', ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                throw new System.ArgumentException("Enter at least one value to write.");
            }

            var values = new List<ushort>(tokens.Length);
            for (int index = 0; index < tokens.Length; index++)
            {
                // Tokens are numbered from 1 in error messages, so a bad third token reports
                // "Register value 3".
                values.Add(ParseUInt16(tokens[index], "Register value " + (index + 1).ToString()));
            }

            return values;
        }

        private static void EnsureWritableDriveRange(ushort startAddress, int valueCount)
        {
            // Accepts a run of registers lying inside 0x0001 to 0x0004. The sum is computed as int
            // before the cast: start 3 with two values ends at 4 and passes, start 3 with three
            // values ends at 5 and fails, and start 0 fails whatever the count.
            uint lastAddress = (uint)(startAddress + valueCount - 1);
            if (valueCount <= 0 || startAddress < 1 || lastAddress > 4)
            {
                throw new System.ArgumentException("This drive accepts writes only within consecutive addresses 0x0001 through 0x0004.");
            }
        }

        private void BtnHoldingPreset_Click(object sender, RoutedEventArgs e)
        {
            // Covers 0x0001 to 0x000E, fourteen registers, which is the range GetRegisterName
            // names one by one.
            HoldingStartAddressTextBox.Text = "0x0001";
            HoldingCountTextBox.Text = "14";
        }

        private void BtnActualPreset_Click(object sender, RoutedEventArgs e)
        {
            // Actual values are exposed by FC04 at 0x0005-0x000E.
            InputStartAddressTextBox.Text = "0x0005";
            InputCountTextBox.Text = "10";
        }

        private void BtnIoPreset_Click(object sender, RoutedEventArgs e)
        {
            // Programmable inputs I66-I73 at addresses 0x0064-0x006B.
            InputStartAddressTextBox.Text = "0x0064";
            InputCountTextBox.Text = "8";
        }

        private void BroadcastWriteCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Only shows or hides the inline warning. ResolveWriteSlaveAddressAsync reads the
            // checkbox itself before and after its dialog.
            BroadcastWarningBorder.Visibility = BroadcastWriteCheckBox.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void DiagnosticSubFunctionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var option = DiagnosticSubFunctionComboBox.SelectedItem as DiagnosticOption;
            // The test-data box applies only to the loopback sub-function 0x0000. The null check
            // guards against the handler running before the text box field is assigned.
            if (DiagnosticDataTextBox != null)
            {
                DiagnosticDataTextBox.IsEnabled = option != null && option.Code == 0x0000;
            }
        }

        private void DeviceIdCodeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var option = DeviceIdCodeComboBox.SelectedItem as DeviceIdCodeOption;
            // The object picker is used only for level 0x04, matching how BtnReadDeviceId_Click
            // picks the object id.
            if (DeviceObjectComboBox != null)
            {
                DeviceObjectComboBox.IsEnabled = option != null && option.Code == 0x04;
            }
        }

        private void BtnClearTrace_Click(object sender, RoutedEventArgs e)
        {
            // Empties only this panel's display list. Frames that were already exchanged are
            // unaffected, and new frames keep being added.
            _traceItems.Clear();
            SetOperationStatus("This panel's transmit and receive trace was cleared.", true);
        }
    }
}
