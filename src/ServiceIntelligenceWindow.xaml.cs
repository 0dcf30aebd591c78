/*
 * Runs a service panel that reads a drive's diagnostic archive over the host window's serial port
 * and can erase that archive. A read click parses the slave address, awaits the client's archive
 * read and passes the result to DisplayArchive, which fills four observable collections and many
 * text blocks; any failure goes to HandleServiceException, which wipes the view through
 * InvalidateArchive. Clearing is offered only after a successful read of the same slave address on
 * the same connection. It then needs two inline confirmations and an authorization prompt, and a
 * fresh read must report the generation the clear returned. The flags _isBusy and
 * _confirmationPending serialize operations, CanUseDevice gates device calls,
 * UpdateConnectionState re-derives control state after each change, and translatable texts are
 * kept in source form so they can be translated again when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Localization;
using MelriDor.Security;
using MelriDor.Service;

namespace MelriDor
{
    // Inline Service Intelligence surface hosted inside MainWindow.
    // It reuses the owner's serial port and never opens a duplicate serial connection.
    public partial class ServiceIntelligenceWindow : InlinePanel
    {
        /// <summary>
        /// Port instance supplied by the host. UpdateConnectionSession compares it by reference to
        /// tell a new connection apart from a state change on the same one.
        /// </summary>
        private SerialPort _port;
        /// <summary>
        /// Client bound to _port and the host's communication lock. It is replaced with every new
        /// port, so async operations capture it and compare by reference afterwards to discard
        /// results from a superseded session.
        /// </summary>
        private DriveModbusRtuClient _client;
        /// <summary>
        /// Set for the whole of a read or clear. It blocks new operations and keeps controls
        /// disabled through UpdateConnectionState.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Set while the clear confirmations and password prompt are awaited, so neither button
        /// handler starts another operation during that wait.
        /// </summary>
        private bool _confirmationPending;
        /// <summary>
        /// Set once by the Closed handler and never reset. Continuations after an await check it
        /// before touching the view.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// True only when the last displayed archive advertised the secure-clear capability.
        /// InvalidateArchive and a port change reset it.
        /// </summary>
        private bool _clearSupported;
        /// <summary>
        /// Slave address the displayed archive was read from, or null when no valid archive is
        /// shown. Clearing requires the text box to still hold this exact value.
        /// </summary>
        private byte? _archiveSlaveAddress;
        /// <summary>
        /// A missing owner counts as not faulted, so a panel without a host is limited only by its
        /// other checks.
        /// </summary>
        private bool IsOwnerFaulted { get { return Owner != null && Owner.IsApplicationFaulted; } }

        // False while MainWindow reports that the connection may not be used.
        // Password entry can await in that interval; it must not reopen writable
        // service controls while the connection is not allowed.
        private bool _connectionAllowed = true;

        /// <summary>
        /// Rows bound to the list controls in the constructor. DisplayArchive clears and refills
        /// each of these collections, and InvalidateArchive clears them.
        /// </summary>
        private readonly ObservableCollection<ServicePanelEvidenceItem> _causes =
            new ObservableCollection<ServicePanelEvidenceItem>();
        private readonly ObservableCollection<ServicePanelStressItem> _stresses =
            new ObservableCollection<ServicePanelStressItem>();
        /// <summary>
        /// Retained event rows. Selecting one fills _snapshots with that record's pre-fault
        /// samples.
        /// </summary>
        private readonly ObservableCollection<ServicePanelFaultItem> _faults =
            new ObservableCollection<ServicePanelFaultItem>();
        private readonly ObservableCollection<ServicePanelSnapshotItem> _snapshots =
            new ObservableCollection<ServicePanelSnapshotItem>();
        /// <summary>
        /// Untranslated note strings from the last evaluation, kept so EvidenceNotesText can be
        /// translated again after a language switch.
        /// </summary>
        private readonly List<string> _evidenceNotes = new List<string>();
        /// <summary>
        /// Live block from the last displayed archive. RefreshLocalizedLiveState does nothing while
        /// it is null.
        /// </summary>
        private ServiceLiveSummary _liveSummaryAtRead;
        /// <summary>
        /// Untranslated sources for the summary meaning, counter coverage and notice banner. The
        /// Refresh methods translate them on each language change.
        /// </summary>
        private string _summaryMeaningSource;
        private string _counterCoverageSource;
        private string _noticeTitleSource;
        private string _noticeDetailSource;

        /// <summary>
        /// Builds the panel around the host's port and lock. A null port leaves _client null, which
        /// keeps CanUseDevice false and both buttons disabled until UpdateConnectionSession
        /// supplies a port.
        /// </summary>
        public ServiceIntelligenceWindow(
            SerialPort port,
            SemaphoreSlim communicationLock,
            byte initialSlaveAddress)
        {
            InitializeComponent();
            // Closed and Unloaded both detach the language handler; Closed also marks the panel
            // closed for pending continuations.
            Closed += ServiceIntelligenceWindow_Closed;
            Unloaded += ServiceIntelligenceWindow_Unloaded;
            // Event rows size to their content instead of a fixed row height.
            StressItemsControl.RowHeight = double.NaN;
            // Clear stays disabled until a read reports secure-clear support. Showing the tooltip
            // on the disabled button tells the user what the action requires.
            ClearArchiveButton.IsEnabled = false;
            ClearArchiveButton.ToolTip = "Permanently delete saved fault records by clearing the controller service archive. Confirmation and the application password are required.";
            ToolTipService.SetShowOnDisabled(ClearArchiveButton, true);

            _port = port;
            _client = port == null ? null : new DriveModbusRtuClient(port, communicationLock);
            // Invariant culture keeps the digits parseable by ParseSlaveAddress whatever the UI
            // culture is.
            SlaveAddressTextBox.Text = initialSlaveAddress.ToString(CultureInfo.InvariantCulture);
            CauseItemsControl.ItemsSource = _causes;
            StressItemsControl.ItemsSource = _stresses;
            FaultDataGrid.ItemsSource = _faults;
            SnapshotDataGrid.ItemsSource = _snapshots;
            // Sets the connection text, port label and button state before the panel is first
            // shown.
            UpdateConnectionState();
        }

        private void ServiceIntelligenceWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching before attaching keeps a single subscription when the panel is loaded
            // again. Without it the static event would call this handler twice and keep an extra
            // reference to the panel.
            UiLocalization.LanguageChanged -= ServiceIntelligenceWindow_LanguageChanged;
            UiLocalization.LanguageChanged += ServiceIntelligenceWindow_LanguageChanged;
            // Translates again in case the language changed while the panel was unloaded and not
            // subscribed.
            RefreshLocalizedArchiveView();
            UpdateConnectionState();
            // Focus lands on the address box with its text selected, so a new address can be typed
            // straight away.
            SlaveAddressTextBox.Focus();
            SlaveAddressTextBox.SelectAll();
        }

        /// <summary>
        /// Setting _isClosed first makes awaited continuations and progress callbacks stop instead
        /// of writing to a closed view.
        /// </summary>
        private void ServiceIntelligenceWindow_Closed(object sender, EventArgs e)
        {
            _isClosed = true;
            UiLocalization.LanguageChanged -= ServiceIntelligenceWindow_LanguageChanged;

            // Stop presentation work synchronously; the caller still owns and disposes
            // the inline service session afterwards.
            HideBusyOverlay();
        }

        private void ServiceIntelligenceWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Loaded subscribes again if the panel is shown again.
            UiLocalization.LanguageChanged -= ServiceIntelligenceWindow_LanguageChanged;
        }

        private void ServiceIntelligenceWindow_LanguageChanged(object sender, EventArgs e)
        {
            // Skips the refresh when the panel is closed, out of the visual tree or the dispatcher
            // is shutting down, so a language switch cannot touch a panel that is not displayed.
            if (_isClosed || !IsLoaded || Dispatcher.HasShutdownStarted)
                return;

            RefreshLocalizedArchiveView();
            UpdateConnectionState();
        }

        /// <summary>
        /// Renders every displayed text again in the current language without rereading the drive.
        /// Item lists are refreshed so their rows are regenerated, the stored source strings are
        /// translated again, and the selected fault's detail pane is rebuilt by calling the
        /// selection handler directly.
        /// </summary>
        private void RefreshLocalizedArchiveView()
        {
            // Items.Refresh can reset the grid's selection, so the selected row is captured first
            // and restored if it is still in the collection.
            var selectedFault = FaultDataGrid.SelectedItem as ServicePanelFaultItem;
            CauseItemsControl.Items.Refresh();
            StressItemsControl.Items.Refresh();
            FaultDataGrid.Items.Refresh();
            SnapshotDataGrid.Items.Refresh();
            if (selectedFault != null && _faults.Contains(selectedFault))
                FaultDataGrid.SelectedItem = selectedFault;

            // Notes are translated one by one from their stored source form; an empty list leaves
            // the text block untouched.
            if (_evidenceNotes.Count > 0)
            {
                EvidenceNotesText.Text = string.Join(
                    "\n",
                    _evidenceNotes.Select(UiLocalization.T));
            }

            RefreshLocalizedSummary();
            RefreshLocalizedLiveState();
            RefreshLocalizedNotice();
            // The handler ignores its event args, so passing null rebuilds the fault title, detail
            // and measurements in the new language.
            if (FaultDataGrid.SelectedItem is ServicePanelFaultItem)
                FaultDataGrid_SelectionChanged(this, null);
        }

        private void ServiceIntelligenceWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // The handler sits on the panel root, so Escape bubbling up from any focused child
            // closes the panel.
            if (e.Key == Key.Escape)
                Close();
        }

        /// <summary>
        /// Reads and displays the archive for the typed slave address. The old view is invalidated
        /// before the read, so a failure never leaves earlier evidence on screen. Errors, including
        /// an out-of-range address from ParseSlaveAddress, go to HandleServiceException, and the
        /// finally block restores the controls on every path.
        /// </summary>
        private async void ReadArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            // An async void handler cannot be awaited by its caller, so re-entry is blocked by
            // flags; a second click while busy or confirming is ignored.
            if (_isBusy || _confirmationPending || _isClosed || !CanUseDevice)
                return;

            _isBusy = true;
            try
            {
                // Invalidated before the await, so during the read the view shows nothing rather
                // than data from another moment or slave.
                InvalidateArchive();
                // With _isBusy already set, this disables all controls and keeps the status text
                // from being replaced by the disconnected message.
                UpdateConnectionState();
                CompatibilityBanner.Visibility = Visibility.Collapsed;
                OperationProgressBar.Value = 0;
                ShowBusyOverlay(
                    "READING SECURE ARCHIVE",
                    "Authenticating the drive and reading protected service datasets...");
                SetControlsForOperation(false);
                StatusText.Text = "Authenticating and reading live data and the secure service archive...";
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");

                // Parsed after the overlay is shown; an invalid address throws and still passes
                // through the catch and finally blocks.
                var slaveAddress = ParseSlaveAddress();
                var archive = await ReadArchiveAsync(slaveAddress);
                // The panel may have closed or the connection been withdrawn during the read. In
                // that case nothing is displayed, and the finally block restores the controls.
                if (_isClosed || !CanUseDevice)
                    return;

                DisplayArchive(archive, slaveAddress);
                StatusText.Text = "Live data and secure archive were authenticated, decrypted and CRC-verified.";
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                HandleServiceException(exception);
            }
            finally
            {
                _isBusy = false;
                FinishOperation();
            }
        }

        /// <summary>
        /// Erases the drive's service history after a chain of checks. The address must parse and
        /// match the address of the displayed archive. Two confirmations and the authorization
        /// prompt are then awaited, with CanClearArchive checked again after each, because the user
        /// can change the address, lose the connection or close the panel while a dialog is open.
        /// Only then does the clear run, followed by a read-back whose generation must equal the
        /// one the clear returned.
        /// </summary>
        private async void ClearArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            // _clearSupported comes only from a displayed archive, and a non-null Owner is needed
            // because it hosts the dialogs.
            if (_isBusy || _confirmationPending || _isClosed || !CanUseDevice || !_clearSupported || Owner == null)
                return;

            // This address skips ParseSlaveAddress, but it must equal _archiveSlaveAddress. Only a
            // successful read sets that field, so the address is already in the 1 to 247 range.
            byte verifiedSlaveAddress;
            if (!byte.TryParse(SlaveAddressTextBox.Text.Trim(), out verifiedSlaveAddress)
                || _archiveSlaveAddress != verifiedSlaveAddress)
            {
                // A mismatched or unparsable address means the shown evidence belongs to another
                // drive, so it is discarded before the notice appears.
                InvalidateArchive();
                ShowNotice(
                    "Read this drive first",
                    "Read a verified archive for the selected slave before clearing history.");
                return;
            }

            // Set before the first await so a read click during the dialogs is ignored. The
            // finally block clears it on every exit, including a cancellation.
            _confirmationPending = true;
            try
            {
                var firstConfirmation = await Owner.ShowInlineMessageAsync(
                    "All operating times, maximum values, counters, secure records and H1 to H5 history will be erased. " +
                    "This command should only be used after service work is complete and the service result has been recorded. Continue?",
                    "Clear complete drive history",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                // Any answer other than Yes, including the default No, ends the flow with nothing
                // written.
                if (firstConfirmation != MessageBoxResult.Yes || !CanClearArchive(verifiedSlaveAddress))
                    return;

                var secondConfirmation = await Owner.ShowInlineMessageAsync(
                    "This operation cannot be undone. The drive must remain in STOP and power must stay stable until the operation is complete.",
                    "Final secure-clear confirmation",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Stop,
                    MessageBoxResult.Cancel);
                if (secondConfirmation != MessageBoxResult.OK || !CanClearArchive(verifiedSlaveAddress))
                    return;

                // A false result ends the flow silently with nothing written.
                if (!await ActionAuthorization.RequestAsync(Owner, ProtectedAction.ClearServiceArchive))
                    return;
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                HandleServiceException(exception);
                return;
            }
            finally
            {
                _confirmationPending = false;
                // Control state is not restored once the panel is closed, because the view is no
                // longer shown.
                if (!_isClosed && !Dispatcher.HasShutdownStarted)
                    UpdateConnectionState();
            }

            // Checked again after the password prompt, which is the last await before the write.
            if (!CanClearArchive(verifiedSlaveAddress))
                return;

            // _isBusy is set only after the confirmations end, so a clear and a read never
            // overlap.
            _isBusy = true;
            try
            {
                // The archive being erased leaves the view at once; until the read-back completes
                // there is no valid evidence to show.
                InvalidateArchive();
                OperationProgressBar.Value = 0;
                ShowBusyOverlay(
                    "CLEARING SERVICE HISTORY",
                    "The drive is erasing EEPROM history and verifying the new Clear Marker...");
                SetControlsForOperation(false);
                StatusText.Text = "Writing the secure Clear Marker and erasing the service archive...";
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");

                var slaveAddress = verifiedSlaveAddress;
                // Progress<int> is created on the UI thread, so its callback is posted back there.
                // It can arrive after the operation ended, hence the closed and faulted checks.
                // Each call mirrors the percentage to both bars and to the overlay and status
                // texts.
                var progress = new Progress<int>(value =>
                {
                    if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
                        return;

                    OperationProgressBar.Value = value;
                    BusyProgressBar.Value = value;
                    BusyDetailText.Text = string.Format(
                        CultureInfo.InvariantCulture,
                        "Secure EEPROM clear and verification in progress... {0}%", value);
                    StatusText.Text = string.Format(CultureInfo.InvariantCulture, "Clearing secure archive: {0}%", value);
                });

                // Captured so that a session replaced during the clear can be detected afterwards
                // by reference comparison.
                var clearClient = _client;
                // The returned value is the generation the clear reported, and the read-back below
                // is compared against it.
                var generation = await clearClient.ClearServiceDiagnosticArchiveAsync(slaveAddress, progress);
                // If the session changed or was disallowed, the outcome cannot be confirmed from
                // this panel. The method stops without displaying anything, and the finally block
                // restores the controls.
                if (!CanUseDevice || !ReferenceEquals(clearClient, _client) || Dispatcher.HasShutdownStarted)
                    return;

                // Give the drive a brief moment to settle before the confirmation read.
                // The read-back generation must match the clear response.
                await Task.Delay(120);
                if (!CanUseDevice || !ReferenceEquals(clearClient, _client) || Dispatcher.HasShutdownStarted)
                    return;

                // The read-back goes through ReadArchiveAsync, which throws if the session changes
                // during the read.
                var archive = await ReadArchiveAsync(slaveAddress);
                // Example: a clear that returns generation 7 is accepted only if the read-back
                // live block also reports 7. A read-back of 6 throws VerificationFailed, which
                // HandleServiceException turns into the not-confirmed notice.
                if (archive.Live.ArchiveGeneration != generation)
                {
                    throw new ServiceDiagnosticsException(
                        (byte)ServiceStatus.VerificationFailed,
                        "The read-back Clear Marker does not match the clear response; the result is rejected.");
                }

                if (!CanUseDevice || !ReferenceEquals(clearClient, _client))
                    return;

                // Displays the verified post-clear archive. Clear is enabled again only if that
                // archive still reports the capability.
                DisplayArchive(archive, slaveAddress);
                StatusText.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "Archive cleared successfully and Clear Marker #{0} was verified.", generation);
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                HandleServiceException(exception);
            }
            finally
            {
                _isBusy = false;
                FinishOperation();
            }
        }

        /// <summary>
        /// The clear flow checks this precondition before and after each await. It is true only
        /// while the panel is idle, open, connected and capable, and both the displayed archive and
        /// the current text box still refer to the confirmed address. Example: the user confirmed 5
        /// and then typed 6 during a dialog; the comparison fails and the clear is abandoned.
        /// </summary>
        private bool CanClearArchive(byte verifiedSlaveAddress)
        {
            byte selectedSlaveAddress;
            return !_isBusy && !_isClosed && CanUseDevice && !Dispatcher.HasShutdownStarted
                && _clearSupported
                && _archiveSlaveAddress == verifiedSlaveAddress
                && byte.TryParse(SlaveAddressTextBox.Text.Trim(), out selectedSlaveAddress)
                && selectedSlaveAddress == verifiedSlaveAddress;
        }

        /// <summary>
        /// Restores controls and hides the overlay after a read or clear, and does nothing once the
        /// panel is closed. Failures are reported rather than thrown, because it runs in finally
        /// blocks, where a throw would replace the original outcome.
        /// </summary>
        private void FinishOperation()
        {
            if (_isClosed || Dispatcher.HasShutdownStarted)
                return;

            try
            {
                SetControlsForOperation(true);
                HideBusyOverlay();
                UpdateConnectionState();
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrors.Report(exception,
                    "Service panel: restoring controls after an operation", true);
            }
        }

        /// <summary>
        /// Reads one archive with the current client. It returns the archive only if the same
        /// client is still current and the device is still usable; otherwise it throws
        /// OperationCanceledException, so callers never display data from a superseded or withdrawn
        /// session.
        /// </summary>
        private async Task<ServiceDiagnosticArchive> ReadArchiveAsync(byte slaveAddress)
        {
            // Stops before any I/O when the connection cannot be used.
            if (!CanUseDevice)
                throw new OperationCanceledException();

            // Progress callbacks run on the UI thread and can arrive late, so each one checks that
            // the panel is still open before updating both bars and the overlay detail.
            var progress = new Progress<int>(value =>
            {
                if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
                    return;

                OperationProgressBar.Value = value;
                BusyProgressBar.Value = value;
                BusyDetailText.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "Reading and verifying protected service datasets... {0}%", value);
            });

            // Capture the current client for this operation. A reconnect/disconnect
            // may replace the inline session while awaited serial I/O is still settling.
            var readClient = _client;
            var archive = await readClient.ReadServiceDiagnosticArchiveAsync(slaveAddress, progress);
            // Discard the result if the session was replaced during the read.
            if (!CanUseDevice || !ReferenceEquals(readClient, _client))
                throw new OperationCanceledException();
            return archive;
        }

        /// <summary>
        /// Fills the whole view from one archive. The four collections are cleared first. Identity,
        /// checkpoint, live state, lifetime counters, evidence rows, stress rows and fault rows are
        /// then rebuilt, and the untranslated sources are stored for language switches. It ends by
        /// recording the slave address and clear capability, which together enable Clear, and by
        /// selecting the first fault row.
        /// </summary>
        private void DisplayArchive(ServiceDiagnosticArchive archive, byte slaveAddress)
        {
            var lifetime = archive.Lifetime;
            var live = archive.Live;
            // Evaluated once; its items, notes, summary, badge and flags feed the evidence list,
            // notes text, summary texts and colours below.
            var evidence = ServiceEvidenceEvaluator.Evaluate(archive);
            // One timestamp serves both the checkpoint line and the read stamp, so the two always
            // agree.
            var stamp = DateTime.Now;

            _causes.Clear();
            _stresses.Clear();
            _faults.Clear();
            _snapshots.Clear();

            DeviceIdentityText.Text = archive.DeviceIdentity;
            CheckpointText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "Slave {0} • Read completed {1:yyyy-MM-dd HH:mm:ss} • Checkpoint #{2} • Clear Marker #{3}",
                slaveAddress, stamp, lifetime.Sequence, live.ArchiveGeneration);
            CheckpointText.ToolTip = CheckpointText.Text;

            // Stored so the live line can be translated again later without the archive.
            _liveSummaryAtRead = live;
            RefreshLocalizedLiveState();

            PowerText.Text = FormatDuration(lifetime.PowerSeconds);
            RunText.Text = FormatDuration(lifetime.RunSeconds);
            StartStopText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0:N0} / {1:N0}", lifetime.StartCount, lifetime.StopCount);
            FaultCountText.Text = lifetime.FaultTotal.ToString("N0", CultureInfo.InvariantCulture);
            FaultCountText.ToolTip = "Raw total reported by the drive; its policy depends on firmware. The retained event ring is not a complete lifetime history.";
            foreach (var item in evidence.Items)
                _causes.Add(new ServicePanelEvidenceItem(item));
            FillStressItems(archive);
            // A null fault list is treated as empty here. The coverage texts below still tell a
            // null list (a dash) from an empty one ('0 / 8').
            FillFaultItems(archive.Faults ?? new List<ServiceFaultRecord>());
            // Added after the other stress rows, so it is always the last row; the notes are
            // separated by blank lines.
            AddStress("Evidence coverage and interpretation", string.Join("\n\n", evidence.Notes));

            _summaryMeaningSource = SummaryMeaning(evidence.Summary);
            // Counters count as available only when the array holds at least 18 entries; a null or
            // shorter array shows Unavailable.
            _counterCoverageSource = lifetime.FaultCounts != null && lifetime.FaultCounts.Length >= 18
                ? "Available"
                : "Unavailable";
            ArchiveReadStampText.Text = stamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var retainedFaults = archive.Faults ?? new List<ServiceFaultRecord>();
            // Null records are left out of the count. Example: a list of three entries with one
            // null shows '2 / 8'.
            CoverageRecordsText.Text = archive.Faults == null
                ? "—"
                : string.Format(CultureInfo.InvariantCulture, "{0} / 8",
                    retainedFaults.Count(record => record != null));
            // Counts the non-null records that carry at least one pre-fault sample.
            CoverageSamplesText.Text = archive.Faults == null
                ? "—"
                : retainedFaults.Count(record =>
                    record != null && record.Snapshots != null && record.Snapshots.Count > 0)
                    .ToString(CultureInfo.InvariantCulture);
            RefreshLocalizedSummary();

            HealthScoreText.Text = evidence.Badge;
            RiskLevelText.Text = evidence.Summary;
            // The colour follows the evaluator flags in priority order. A reported fault without
            // read-time context gives the danger brush; otherwise any reported fault, review
            // evidence or incomplete data gives the warning brush; otherwise the accent brush.
            // Example: HasReportedFault and HasContextAtRead both true give warning, not danger.
            var summaryBrush = evidence.HasReportedFault && !evidence.HasContextAtRead
                ? (System.Windows.Media.Brush)FindResource("DangerBrush")
                : (evidence.HasReportedFault || evidence.HasReviewEvidence || evidence.HasIncompleteData
                    ? (System.Windows.Media.Brush)FindResource("WarningBrush")
                    : (System.Windows.Media.Brush)FindResource("AccentBrush"));
            RiskLevelText.Foreground = summaryBrush;
            HealthScoreText.Foreground = summaryBrush;
            _evidenceNotes.Clear();
            _evidenceNotes.AddRange(evidence.Notes);
            EvidenceNotesText.Text = string.Join(
                "\n",
                _evidenceNotes.Select(UiLocalization.T));

            // Set only after everything else was displayed, so the address is tied to the archive
            // only when the display finished.
            _archiveSlaveAddress = slaveAddress;
            _clearSupported = (archive.Capabilities
                               & DriveModbusRtuClient.ServiceClearArchiveCapability) != 0;
            // Uses the same conditions as SetControlsForOperation plus the pending-operation
            // flags; UpdateConnectionState at the end derives it again.
            ClearArchiveButton.IsEnabled = _clearSupported && !_isBusy && !_confirmationPending && CanUseDevice;
            if (_faults.Count > 0)
            {
                // Selecting the first row raises SelectionChanged, which fills the detail pane and
                // the sample grid.
                FaultDataGrid.SelectedIndex = 0;
            }
            else
            {
                // With no rows there is no SelectionChanged, so the detail pane is reset here
                // instead.
                HideSelectedEventMeasurements();
                FaultTitleText.Text = "NO RETAINED EVENT RECORD";
                FaultDetailText.Text = "An empty event ring is not proof of fault-free operation. Check the raw counters, archive coverage and operating time.";
            }

            ArchiveContent.Visibility = Visibility.Visible;
            UpdateConnectionState();
        }

        /// <summary>
        /// Drops all displayed evidence and the clear authority together. It runs before every read
        /// and clear, on any handled failure and when the typed address stops matching, so the
        /// panel never shows or acts on evidence that may belong to another drive. The status text
        /// and notice banner are left for callers to set.
        /// </summary>
        private void InvalidateArchive()
        {
            _archiveSlaveAddress = null;
            _liveSummaryAtRead = null;
            _clearSupported = false;
            ClearArchiveButton.IsEnabled = false;
            // Full-window evidence is never allowed to survive as a stale assessment.
            ArchiveContent.Visibility = Visibility.Collapsed;
            _causes.Clear();
            _stresses.Clear();
            _faults.Clear();
            _snapshots.Clear();
            _evidenceNotes.Clear();
            HealthScoreText.Text = "—";
            _summaryMeaningSource = null;
            _counterCoverageSource = null;
            SummaryMeaningText.Text = string.Empty;
            ArchiveReadStampText.Text = "—";
            CoverageRecordsText.Text = "—";
            CoverageSamplesText.Text = "—";
            CoverageCountersText.Text = "—";
            RiskLevelText.Text = "READ REQUIRED";
            HideSelectedEventMeasurements();
            FaultTitleText.Text = "NO VERIFIED RECORD";
            FaultDetailText.Text = "Read a complete archive for the selected drive.";
        }

        /// <summary>
        /// Translates the stored summary and coverage sources; null sources fall back to an empty
        /// text and a dash before translation.
        /// </summary>
        private void RefreshLocalizedSummary()
        {
            SummaryMeaningText.Text = UiLocalization.T(
                _summaryMeaningSource ?? string.Empty);
            CoverageCountersText.Text = UiLocalization.T(_counterCoverageSource ?? "—");
        }

        /// <summary>
        /// Maps the evaluator's summary code to an explanatory sentence. The match is exact and
        /// case-sensitive, and any other summary yields an empty string, which leaves the meaning
        /// text blank.
        /// </summary>
        private static string SummaryMeaning(string summary)
        {
            switch (summary)
            {
                case "CONTEXT CODE REPORTED AT READ":
                    return "A command or stopped-drive context was reported at read. Review its operating state; equipment damage is not established.";
                case "FAULT CODE REPORTED AT READ":
                    return "The drive reported a fault at read. Review the matching event and samples before diagnosing its cause.";
                case "CHECK DATA COMPLETENESS":
                    return "Some collections are missing or inconsistent. Check coverage before interpreting the archive.";
                case "REVIEW RECORDED EVIDENCE":
                    return "Counters, retained events or exposure durations need review. They do not establish a root cause.";
                case "INSUFFICIENT RUN HISTORY":
                    return "No valid RUN history is available. An empty archive is not proof of fault-free operation.";
                case "NO FLAGGED EVIDENCE IN ARCHIVE":
                    return "No flagged evidence appears in the available archive. Limited records do not establish drive health.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds the live-state line from the stored live block. It shows RUN when the status word
        /// has the Run bit, the catalog name for the reported code, and the hardware word as four
        /// hex digits. Example: a HardwareWord of 42 is shown as 0x002A.
        /// </summary>
        private void RefreshLocalizedLiveState()
        {
            if (_liveSummaryAtRead == null)
                return;

            LiveStateText.Text = UiLocalization.Format(
                "State at read: {0} • Reported code: {1} • Hardware: 0x{2:X4}",
                (_liveSummaryAtRead.StatusWord & DriveStatusBits.Run) != 0 ? "RUN" : "STOP",
                GetFaultName(_liveSummaryAtRead.FaultCode),
                _liveSummaryAtRead.HardwareWord);
            LiveStateText.ToolTip = LiveStateText.Text;
        }
        /// <summary>
        /// Invalidates a displayed archive, and with it the clear authority, as soon as the typed
        /// address no longer parses or differs from the address it was read from. It is skipped
        /// while busy, because the clear flow captures its address before the operation and the box
        /// is disabled then.
        /// </summary>
        private void SlaveAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // WPF may raise this before later controls finish constructing.
            if (ArchiveContent == null || _isBusy || !_archiveSlaveAddress.HasValue)
                return;

            byte currentAddress;
            // Example: with an archive from slave 5, deleting the text fails to parse and
            // invalidates the archive. Typing 5 back does not restore it; a new read is required.
            if (!byte.TryParse(SlaveAddressTextBox.Text.Trim(), out currentAddress)
                || currentAddress != _archiveSlaveAddress.Value)
            {
                InvalidateArchive();
                StatusText.Text = "Slave address changed. Read this drive's archive to update the evidence.";
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
            }
        }

        /// <summary>
        /// Appends the stress rows in a fixed order: the live sample, the last run if one was
        /// stored, lifetime extremes, exposure durations with their share of run time,
        /// distributions, reset counters and bus statistics.
        /// </summary>
        private void FillStressItems(ServiceDiagnosticArchive archive)
        {
            var lifetime = archive.Lifetime;
            var live = archive.Live;
            // The last run's average current is shown only when the drive advertises support for
            // it; otherwise that cell names the firmware requirement.
            var hasAverageCurrent = (archive.Capabilities
                                     & DriveModbusRtuClient.ServiceRunCurrentAverageCapability) != 0;
            AddStress("Instant sample at archive read (not continuous)", string.Format(
                CultureInfo.InvariantCulture,
                "Vdc={0} V / T={1} / F={2}",
                live.DcBus,
                FormatSignedX10(live.TemperatureX10, "°C"),
                FormatX10(live.FrequencyX10, "Hz")));
            // A last-run duration of zero counts as no stored run, so one message replaces the two
            // detail rows.
            if (live.SessionRunSeconds == 0)
            {
                AddStress("Last run", "No last-run duration is available in this archive");
            }
            else
            {
                AddStress("Stored last run: duration / average current / maximum current", string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} / {1} / {2}",
                    FormatDuration(live.SessionRunSeconds),
                    hasAverageCurrent ? FormatX10(live.SessionAverageCurrentX10, "A") : "Requires newer firmware",
                    FormatX10(live.SessionMaxCurrentX10, "A")));
                AddStress("Stored last run: Vdc max-min / Tmax / Sag-Ripple", string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}–{1} V / {2} / {3}-{4}",
                    live.SessionMaxDcBus,
                    live.SessionMinDcBus,
                    FormatSignedX10(live.SessionMaxTemperatureX10, "°C"),
                    live.SagEvents,
                    live.RippleEvents));
            }

            AddStress("Maximum recorded DC link / minimum during RUN", string.Format(
                CultureInfo.InvariantCulture,
                "{0} / {1} V",
                lifetime.MaxDcBus,
                lifetime.MinRunDcBus));
            AddStress("Maximum recorded current", FormatX10(lifetime.MaxCurrentX10, "A"));
            AddStress("Maximum temperature", FormatSignedX10(lifetime.MaxTemperatureX10, "°C"));
            AddStress("Maximum output frequency", FormatX10(lifetime.MaxFrequencyX10, "Hz"));
            AddStress("Maximum switching frequency", FormatSwitchingFrequency(lifetime.MaxSwitchingFrequencyX100));
            // Ripple, sag and low-frequency load are shown as a share of total run time;
            // FormatDurationAndRatio decides when the ratio is left out.
            AddStress(
                "Severe DC-link ripple",
                FormatDurationAndRatio(lifetime.BusRippleSeconds, lifetime.RunSeconds));
            AddStress(
                "DC-link sag",
                FormatDurationAndRatio(lifetime.BusSagSeconds, lifetime.RunSeconds));
            // The numbers in this reference row are literals formatted into the text, not values
            // read from the archive, so they do not change with the connected drive.
            AddStress(
                "Software protection-profile reference",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "IOL {0}%/{1}s → {2}%/{3}s • OC2 {4}% (application constants; verify firmware/settings)",
                    107,
                    60,
                    170,
                    10,
                    180));
            // The header thresholds are the same literal constants as the reference row; the three
            // durations come from the lifetime counters in the order shown.
            AddStress(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Recorded current exposure ≥{0}% / ≥150% / ≥{1}%",
                    107,
                    180),
                string.Join(" / ", new[]
                {
                    FormatDuration(lifetime.Current107Seconds),
                    FormatDuration(lifetime.Current150Seconds),
                    FormatDuration(lifetime.Current180Seconds)
                }));
            AddStress("Temperature above 70°C / 85°C", string.Join(" / ", new[]
            {
                FormatDuration(lifetime.Hot70Seconds),
                FormatDuration(lifetime.Hot85Seconds)
            }));
            AddStress("High load below 15 Hz", FormatDurationAndRatio(
                lifetime.LowFrequencyHighLoadSeconds, lifetime.RunSeconds));
            AddStress("Regeneration stress", FormatDuration(lifetime.RegenerationStressSeconds));
            // Bin arrays are printed in their stored order; a null array shows a dash.
            AddStress("Load distribution", FormatDurationSeries(lifetime.LoadBinSeconds));
            AddStress("Temperature distribution", FormatDurationSeries(lifetime.TemperatureBinSeconds));
            AddStress("Boot / Watchdog / Power reset", string.Format(
                CultureInfo.InvariantCulture,
                "{0} / {1} / {2}",
                lifetime.BootCount,
                lifetime.WatchdogResetCount,
                lifetime.BrownoutOrPowerResetCount));
            AddStress("Communication: Message / Error / Exception / Overrun", string.Format(
                CultureInfo.InvariantCulture,
                "{0} / {1} / {2} / {3}",
                live.BusMessages,
                live.BusErrors,
                live.ModbusExceptions,
                live.CharacterOverruns));

        }

        /// <summary>
        /// Creates one grid row per non-null record, in list order, formatting every cell with
        /// invariant culture. Records the evaluator classes as context events get a suffix on the
        /// fault name, so they stand apart from faults.
        /// </summary>
        private void FillFaultItems(IList<ServiceFaultRecord> retainedFaults)
        {
            foreach (var record in retainedFaults.Where(record => record != null))
            {
                _faults.Add(new ServicePanelFaultItem
                {
                    Record = record,
                    Sequence = record.Sequence.ToString(CultureInfo.InvariantCulture),
                    FaultName = GetFaultName(record.FaultCode) +
                        (ServiceEvidenceEvaluator.IsContextEvent(record.FaultCode, record.StatusWord)
                            ? " • context"
                            : string.Empty),
                    RunAge = FormatDuration(record.RunSeconds),
                    DcBus = record.DcBus.ToString(CultureInfo.InvariantCulture),
                    Current = FormatX10(record.CurrentX10, "A"),
                    Temperature = FormatSignedX10(record.TemperatureX10, "°C")
                });
            }
        }

        /// <summary>
        /// Shows the selected record's pre-fault samples and measurements. A null selection, as
        /// when the grid is cleared, empties the samples and hides the measurement block.
        /// RefreshLocalizedArchiveView also calls it directly with null event args to translate the
        /// detail texts again.
        /// </summary>
        private void FaultDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = FaultDataGrid.SelectedItem as ServicePanelFaultItem;
            if (selected == null || selected.Record == null)
            {
                _snapshots.Clear();
                HideSelectedEventMeasurements();
                return;
            }

            var record = selected.Record;
            _snapshots.Clear();
            foreach (var snapshot in record.Snapshots ?? new List<ServiceFaultSnapshot>())
            {
                // Time uses the format '+0;-0;0', so 5 becomes '+5 s', -5 becomes '-5 s' and 0
                // becomes '0 s'. The other cells carry no unit because the column headers name the
                // units.
                _snapshots.Add(new ServicePanelSnapshotItem
                {
                    Time = snapshot.SecondsBeforeFault.ToString("+0;-0;0", CultureInfo.InvariantCulture) + " s",
                    DcMean = snapshot.DcBusMean.ToString(CultureInfo.InvariantCulture),
                    DcMin = snapshot.DcBusMin.ToString(CultureInfo.InvariantCulture),
                    DcMax = snapshot.DcBusMax.ToString(CultureInfo.InvariantCulture),
                    DcRipple = snapshot.DcBusPeakToPeak.ToString(CultureInfo.InvariantCulture),
                    CurrentMean = FormatX10(snapshot.CurrentMeanX10, string.Empty),
                    CurrentMax = FormatX10(snapshot.CurrentMaxX10, string.Empty),
                    Temperature = FormatSignedX10(snapshot.TemperatureX10, string.Empty),
                    Frequency = FormatX10(snapshot.FrequencyX10, string.Empty)
                });
            }

            FaultCodeText.Text = GetFaultName(record.FaultCode);
            FaultCodeBadge.Visibility = Visibility.Visible;
            FaultTitleText.Text = UiLocalization.Format("Record #{0}", record.Sequence);
            FaultDetailText.Text = UiLocalization.Format(
                "Historical event • State={0} • Pre-fault samples={1}",
                UiLocalization.T((record.StatusWord & DriveStatusBits.Run) != 0 ? "RUN" : "STOP"),
                record.Snapshots == null ? 0 : record.Snapshots.Count);
            // Uses the same classification as the grid suffix, so the row and the detail pane
            // agree.
            if (ServiceEvidenceEvaluator.IsContextEvent(record.FaultCode, record.StatusWord))
                FaultDetailText.Text += "\n" + UiLocalization.T("Command/stopped-drive context; no equipment-damage inference");
            FaultDcBusText.Text = record.DcBus.ToString(CultureInfo.InvariantCulture) + " V";
            FaultCurrentText.Text = FormatX10(record.CurrentX10, "A");
            // short.MinValue marks a temperature as not recorded. The value and placeholder text
            // blocks share one cell, and exactly one of them is visible.
            var hasTemperature = record.TemperatureX10 != short.MinValue;
            FaultTemperatureText.Text = hasTemperature ? FormatSignedX10(record.TemperatureX10, "°C") : string.Empty;
            FaultTemperatureText.Visibility = hasTemperature ? Visibility.Visible : Visibility.Collapsed;
            FaultTemperatureMissingText.Visibility = hasTemperature ? Visibility.Collapsed : Visibility.Visible;
            FaultFrequencyText.Text = FormatX10(record.FrequencyX10, "Hz");
            // Printed as min, mean, max to match the label order in the markup.
            FaultDcRangeText.Text = string.Format(
                CultureInfo.InvariantCulture, "{0} / {1} / {2} V",
                record.SecondDcMin, record.SecondDcMean, record.SecondDcMax);
            FaultRippleText.Text = record.SecondDcPeakToPeak.ToString(CultureInfo.InvariantCulture) + " V";
            FaultCurrentRangeText.Text = string.Format(
                CultureInfo.InvariantCulture, "{0} / {1}",
                FormatX10(record.SecondCurrentMeanX10, "A"),
                FormatX10(record.SecondCurrentMaxX10, "A"));
            FaultMeasurementGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides only the badge and the measurement block; callers set the titles and detail texts.
        /// </summary>
        private void HideSelectedEventMeasurements()
        {
            FaultCodeBadge.Visibility = Visibility.Collapsed;
            FaultMeasurementGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Appends one row to the stress grid; rows appear in call order.
        /// </summary>
        private void AddStress(string name, string value)
        {
            _stresses.Add(new ServicePanelStressItem { Name = name, Value = value });
        }

        /// <summary>
        /// Shows the overlay with a reset progress bar and starts an endless rotation of one turn
        /// every 900 ms.
        /// </summary>
        private void ShowBusyOverlay(string title, string detail)
        {
            BusyTitleText.Text = title;
            BusyDetailText.Text = detail;
            BusyProgressBar.Value = 0;
            BusyOverlay.Visibility = Visibility.Visible;

            var animation = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            BusySpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
        }

        private void HideBusyOverlay()
        {
            // Passing null to BeginAnimation removes the running animation, so the spinner does
            // not keep turning behind a collapsed overlay.
            BusySpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            BusyOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Maps a status byte reported by the drive to a message; any value without a case gets the
        /// generic unknown-status text.
        /// </summary>
        private static string GetServiceStatusMessage(byte status)
        {
            switch (status)
            {
                case (byte)ServiceStatus.InvalidRequest:
                    return "The service request format is not valid.";
                case (byte)ServiceStatus.PasswordLocked:
                    return "Service access is temporarily locked. Wait five seconds and try again.";
                case (byte)ServiceStatus.InvalidPassword:
                    return "Service-panel authentication was rejected.";
                case (byte)ServiceStatus.SessionExpired:
                    return "The secure service session has expired. Read the archive again.";
                case (byte)ServiceStatus.InvalidSequence:
                    return "The secure packet sequence is invalid.";
                case (byte)ServiceStatus.InvalidRange:
                    return "The requested archive range is not available.";
                case (byte)ServiceStatus.DriveRunBlocked:
                    return "For motor-control protection, this service operation is allowed only while the drive is STOPPED.";
                case (byte)ServiceStatus.VerificationFailed:
                    return "EEPROM archive clearing could not be verified. The data is not considered cleared.";
                case (byte)ServiceStatus.Busy:
                    return "The service operation is still in progress.";
                default:
                    return "The drive returned an unknown Service Intelligence status.";
            }
        }

        /// <summary>
        /// The address box depends only on the operation flag. Read also needs a usable device, and
        /// Clear also needs the capability from the displayed archive.
        /// </summary>
        private void SetControlsForOperation(bool enabled)
        {
            SlaveAddressTextBox.IsEnabled = enabled;
            ReadArchiveButton.IsEnabled = enabled && CanUseDevice;
            ClearArchiveButton.IsEnabled = enabled
                && CanUseDevice
                && _clearSupported;
        }


        /// <summary>
        /// True only when the panel is open, the host is not faulted, the host allows the
        /// connection, a client exists and the port is open. The read and clear paths check it both
        /// before and after awaiting device I/O.
        /// </summary>
        private bool CanUseDevice
        {
            get
            {
                return !_isClosed && !IsOwnerFaulted && _connectionAllowed && _client != null
                    && (_port != null && _port.IsOpen);
            }
        }

        /// <summary>
        /// Receives the owner's live connection state. Service context is valid only for
        /// the exact port instance named here.
        /// </summary>
        internal void UpdateConnectionSession(
            SerialPort port,
            SemaphoreSlim communicationLock,
            bool allowed)
        {
            // Throws when called off the UI thread, since this method changes state that the
            // handlers read without locks.
            Dispatcher.VerifyAccess();
            // On the same port only this flag changes, and CanUseDevice picks it up at once.
            _connectionAllowed = allowed;

            // A different instance, including null, gets a fresh client with the new lock. Stored
            // evidence stays on screen, but with the address and capability cleared, Clear stays
            // off until the new session reads the archive.
            if (!ReferenceEquals(_port, port))
            {
                _port = port;
                _client = port == null
                    ? null
                    : new DriveModbusRtuClient(port, communicationLock);
                // A different connection is a different drive/service session.
                // Do not reuse its remembered slave address or clear authority.
                _archiveSlaveAddress = null;
                _clearSupported = false;
            }

            UpdateConnectionState();
        }

        /// <summary>
        /// Derives the connection text, LED colour, port label, button states, tooltips and
        /// connection status message from the current flags. It can be called repeatedly, because
        /// each call recomputes everything from the flags.
        /// </summary>
        private void UpdateConnectionState()
        {
            var online = CanUseDevice;
            ConnectionText.Text = online ? "CONNECTED" : "DISCONNECTED";
            ConnectionText.Foreground = online
                ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
                : (System.Windows.Media.Brush)FindResource("DangerBrush");
            ConnectionLed.Fill = ConnectionText.Foreground;
            PortText.Text = _port == null
                ? "—"
                : string.Format(CultureInfo.InvariantCulture, "{0} • {1}", _port.PortName, _port.BaudRate);
            // Controls are enabled only when no operation or confirmation is in progress.
            SetControlsForOperation(!_isBusy && !_confirmationPending);

            // A faulted host gets a restart message; any other offline cause gets the connect
            // prompt.
            var disabledReason = IsOwnerFaulted
                ? "Application error; drive controls are disabled. Restart the application."
                : "Connect to drive first.";
            ReadArchiveButton.ToolTip = online ? null : disabledReason;
            ClearArchiveButton.ToolTip = online
                ? "Permanently delete saved fault records by clearing the controller service archive. Confirmation and the application password are required."
                : disabledReason;
            ToolTipService.SetShowOnDisabled(ReadArchiveButton, true);
            ToolTipService.SetShowOnDisabled(ClearArchiveButton, true);

            // The disconnected message is not shown during an operation, so it cannot overwrite
            // progress text.
            if (!online && !_isBusy)
            {
                StatusText.Text = "Connection unavailable. Stored evidence remains available.";
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
            }
            else if (online && !_isBusy && (string.Equals(
                        StatusText.Text,
                        "Connection unavailable. Stored evidence remains available.",
                        StringComparison.Ordinal)
                    || string.Equals(
                        StatusText.Text,
                        UiLocalization.T("Connection unavailable. Stored evidence remains available."),
                        StringComparison.Ordinal)))
            {
                // On reconnect only the disconnected message, raw or translated, is replaced;
                // other statuses such as an error stay. The replacement depends on whether stored
                // evidence is still shown.
                StatusText.Text = UiLocalization.T(ArchiveContent.Visibility == Visibility.Visible
                    ? "Stored evidence is available. Read the connected drive to refresh it."
                    : "Read a complete archive for the selected drive.");
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
            }
        }

        /// <summary>
        /// Trims the text, parses it with invariant culture and accepts only 1 to 247, the Modbus
        /// unicast range; 0 and 248 to 255 throw ArgumentException. Example: ' 12 ' returns 12.
        /// </summary>
        private byte ParseSlaveAddress()
        {
            byte slaveAddress;
            if (!byte.TryParse(
                SlaveAddressTextBox.Text.Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out slaveAddress)
                || slaveAddress < 1
                || slaveAddress > 247)
            {
                throw new ArgumentException("Slave Address must be between 1 and 247.");
            }

            return slaveAddress;
        }

        /// <summary>
        /// Reports the failure. If the panel is still shown, it then discards all evidence and
        /// picks a notice by exception type in priority order: an illegal-function reply to
        /// function 0x45, then a drive service status, then a communication failure, then anything
        /// else.
        /// </summary>
        private void HandleServiceException(Exception exception)
        {
            ApplicationErrors.Report(exception, "Service panel operation",
                _isClosed || IsOwnerFaulted);
            if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
                return;

            InvalidateArchive();
            UpdateConnectionState();
            var protocol = exception as ModbusProtocolException;
            var service = exception as ServiceDiagnosticsException;

            // Modbus exception code 1 is the standard illegal-function reply, meaning the drive
            // does not implement function 0x45.
            if (protocol != null && protocol.FunctionCode == 0x45
                && protocol.ExceptionCode == 0x01)
            {
                ShowNotice(
                    "Legacy firmware detected",
                    "This drive does not support the private Service Intelligence function. Normal Modbus communication remains available.");
            }
            else if (service != null)
            {
                // DriveRunBlocked gets its own title because stopping the drive resolves it; all
                // statuses share GetServiceStatusMessage for the detail.
                ShowNotice(
                    service.Status == (byte)ServiceStatus.DriveRunBlocked
                        ? "STOP the drive first"
                        : "Service operation was not confirmed",
                    GetServiceStatusMessage(service.Status));
            }
            else if (exception is ModbusCommunicationException)
            {
                // RefreshLocalizedNotice recognises the fixed suffix appended here and translates
                // it separately from the exception message.
                ShowNotice(
                    "No valid response received",
                    exception.Message + " No current service assessment is available; read the complete archive again.");
            }
            else
            {
                ShowNotice("Service Intelligence error", exception.Message);
            }

            // Set last so it replaces any status that UpdateConnectionState wrote above.
            StatusText.Text = "Operation did not complete. Previous evidence has been cleared from this view.";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        }

        /// <summary>
        /// Stores the untranslated title and detail so a language switch can translate the banner
        /// again, then shows the banner and forwards the translated texts to the host.
        /// </summary>
        private void ShowNotice(string title, string detail)
        {
            if (_isClosed || Dispatcher.HasShutdownStarted || IsOwnerFaulted)
                return;

            _noticeTitleSource = title;
            _noticeDetailSource = detail;
            RefreshLocalizedNotice();
            CompatibilityBanner.Visibility = Visibility.Visible;
            Owner?.ShowNotice(CompatibilityDetail.Text, CompatibilityTitle.Text);
        }

        private void RefreshLocalizedNotice()
        {
            if (_noticeTitleSource == null)
                return;

            CompatibilityTitle.Text = UiLocalization.T(_noticeTitleSource);
            // When the detail ends with the communication suffix, the prefix and the fixed suffix
            // are translated separately and joined, because the combined string changes with every
            // exception message. Other details are translated whole.
            CompatibilityDetail.Text = _noticeDetailSource != null
                && _noticeDetailSource.EndsWith(
                    " No current service assessment is available; read the complete archive again.",
                    StringComparison.Ordinal)
                ? UiLocalization.T(_noticeDetailSource.Substring(
                    0,
                    _noticeDetailSource.Length
                    - " No current service assessment is available; read the complete archive again.".Length))
                  + UiLocalization.T(" No current service assessment is available; read the complete archive again.")
                : UiLocalization.T(_noticeDetailSource);
        }

        #region Formatting

        /// <summary>
        /// Every fault name goes through the shared catalog, so the grid, badge and live line use
        /// the same naming.
        /// </summary>
        private static string GetFaultName(ushort code)
        {
            return DriveFaultCatalog.GetName(code);
        }

        /// <summary>
        /// Splits seconds into days, hours, minutes and seconds, and drops the smallest unit when a
        /// larger one is present. Examples: 90061 gives '1d 01h 01m', 3725 gives '1h 02m 05s' and
        /// 59 gives '0m 59s'.
        /// </summary>
        private static string FormatDuration(uint seconds)
        {
            var days = seconds / 86400;
            var hours = (seconds % 86400) / 3600;
            var minutes = (seconds % 3600) / 60;
            var remainingSeconds = seconds % 60;

            if (days > 0)
                return string.Format(CultureInfo.InvariantCulture, "{0}d {1:00}h {2:00}m", days, hours, minutes);
            if (hours > 0)
                return string.Format(CultureInfo.InvariantCulture, "{0}h {1:00}m {2:00}s", hours, minutes, remainingSeconds);
            return string.Format(CultureInfo.InvariantCulture, "{0}m {1:00}s", minutes, remainingSeconds);
        }

        /// <summary>
        /// Appends the duration's share of the basis as a percentage with two decimals. A zero
        /// basis, or a duration longer than the basis, gets no ratio, since the share would be
        /// undefined or above 100%. Example: 360 of 7200 gives '6m 00s (5.00%)'.
        /// </summary>
        private static string FormatDurationAndRatio(uint seconds, uint basis)
        {
            if (basis == 0 || seconds > basis)
                return FormatDuration(seconds) + " (ratio unavailable: no valid time basis)";

            // Multiplying by a double keeps 100 times a large uint from wrapping around.
            double percentage = (seconds * 100.0) / basis;
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.00}%)", FormatDuration(seconds), percentage);
        }

        private static string FormatDurationSeries(uint[] values)
        {
            if (values == null)
                return "—";

            // Each bin is formatted with FormatDuration and joined with slashes.
            return string.Join(" / ", values.Select(FormatDuration));
        }

        /// <summary>
        /// Renders a value stored in tenths with one decimal; an empty unit drops the trailing
        /// space. Example: 123 with 'A' gives '12.3 A'.
        /// </summary>
        private static string FormatX10(ushort value, string unit)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                string.IsNullOrEmpty(unit) ? "{0:0.0}" : "{0:0.0} {1}",
                value / 10.0,
                unit);
        }

        /// <summary>
        /// Signed tenths, with short.MinValue reserved for not recorded. Example: -55 with '°C'
        /// gives '-5.5 °C'.
        /// </summary>
        private static string FormatSignedX10(short value, string unit)
        {
            if (value == short.MinValue)
                return "Not recorded";

            return string.Format(
                CultureInfo.InvariantCulture,
                string.IsNullOrEmpty(unit) ? "{0:0.0}" : "{0:0.0} {1}",
                value / 10.0,
                unit);
        }

        /// <summary>
        /// The input counts hundreds of hertz, so dividing by ten yields kilohertz. Example: 80
        /// means 8000 Hz and prints '8.0 kHz'.
        /// </summary>
        private static string FormatSwitchingFrequency(ushort valueX100Hz)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} kHz", valueX100Hz / 10.0);
        }

        #endregion
    }
}
