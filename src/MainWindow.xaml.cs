/*
 * Handles interface language switching and exposes derived state for configurable PMSM drives in
 * the main window. While the window is loaded it stays subscribed to language changes, and each
 * change retranslates the scope, navigation, notices, model panel and any open fault window.
 * Language selection runs as one cached task, so repeated requests await the same choice.
 * CurrentConfigurableState creates per-address state on first use and clears values read over an
 * earlier connection before returning it. The freshness and readiness properties build on that
 * state, together with online status and busy flags, to decide whether configurable commands may
 * run.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Linq;
using System.Text.Json;
using System.Resources;
using NModbus;
using NModbus.Serial;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using MelriDor.Charts;
using MelriDor.Controls;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Localization;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.ComponentModel.Design;
using MelriDor.Fleet;

namespace MelriDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the first language-selection task; ShowLanguageSelectionAsync hands this same task
        /// to every later caller instead of starting another prompt.
        /// </summary>
        private Task<bool>? _languageChoice;
        /// <summary>
        /// Loaded can fire more than once, so this flag keeps the handler from being added to
        /// LanguageChanged twice and lets Unloaded remove it only when it was added.
        /// </summary>
        private bool _localizationSubscribed;
        private bool _configurableReadInProgress;
        private bool _configurableExplicitReadInProgress;
        private byte _configurableReadAddress;
        private int _configurableReadGeneration;
        private bool _configurableManualReadPending;
        private byte _configurableManualReadAddress;
        private int _configurableManualReadGeneration;
        private bool _configurableOperation;
        private bool _updatingConfigurableControls;
        private byte _configurableRenderedAddress;
        private ConfigurableControlAlgorithm? _configurableRenderedAlgorithm;
        private ushort? _configurableRenderedMotor;
        private ConfigurableControlAlgorithm? _configurableRenderedDeviceAlgorithm;
        private ushort? _configurableRenderedDeviceMotor;
        private bool _pmsmOperation;
        private bool _modelSelectionActive;
        private bool _pmsmUpdatingControls;
        private byte _pmsmDisplayedAddress;
        private bool _refreshingSpeedDisplay;
        private byte _speedSampleAddress;
        private bool _driveTabsReady;
        private bool _syncingDriveTabs;
        private TabItem? _detailsHostTab;
        private TracingStreamResource? _monitorStream;
        private SerialErrorObservation? _serialErrorObservation;
        private CommunicationTraceEntry? _selectedCommunicationFailure;
        private bool _terminalExportInProgress;
        private bool _sessionAuthorizationGranted;
        private int _authorizationEpoch;
        private PasswordPromptWindow? _passwordPrompt;
        private TaskCompletionSource<bool>? _authorizationCompletion;
        private volatile bool _blockedByApplicationError;
        private Task? _applicationErrorCleanup;
        private FleetConfiguration _fleetConfiguration = new();
        private FleetPollSchedule? _fleetSchedule;
        private CancellationTokenSource? _connectionCancellation;
        private DispatcherTimer? _fleetFreshnessTimer;
        /// <summary>
        /// Compared with each ConfigurableDriveState.Generation; a mismatch tells
        /// CurrentConfigurableState that cached settings came from an earlier connection.
        /// </summary>
        private int _connectionGeneration;
        private int _selectionGeneration;
        private int _pollActive;
        private bool _changingDrive;
        private bool _driveCommandBusy;
        private bool _selectedDriveOnline;
        private bool _selectedDriveRecovering;
        private bool _closing;
        private DeferredWindowClose? _deferredClose;
        private DateTimeOffset _selectedSampleTime = DateTimeOffset.MinValue;
        private bool _updatingSetpointControls;
        private bool _pendingFlushActive;
        private bool _updatingDashboardLayout;
        private bool? _connectionUsesTwoColumns;
        private bool _navigationReady;
        private bool _syncingNavigation;
        private string? _visibleWorkspaceKey;
        private string? _inlineNoticeSourceText;
        private string? _inlineNoticeSourceTitle;
        private bool _showingCsvError;
        private Timer? _timer;
        private IModbusSerialMaster? _master;
        private SerialPort? _port;
        private Stream? _openedPortStream;
        private DriveModbusRtuClient? _driveClient;
        private int _interval = 100;
        private DispatcherTimer? dispatcherTimer;
        private DateTime startTime;
        private ScopeHoverTracker? _scopeHoverTracker;
        private ScopeLinearAxis? _sampleAxis;
        private LinearAxis? _valueAxis;
        private ScopeFollowController? _chartFollow;
        private long index;
        private const int historyLength = 20000;
        private const int StartupPortDiscoveryTimeoutMilliseconds = 2500;
        private Task<bool>? _startupPortDiscoveryTask;
        private bool Intial_Set;
        private volatile bool _connected;
        private bool PauseFlag;
        private bool StartMotor;
        private bool dispatcherTimerON;
        private volatile bool DisconnectInProgress;
        private volatile bool _connecting;
        private CancellationTokenSource? _connectionAttemptCancellation;
        private Task? _serialCleanupWork;
        private readonly Action<CancellationToken> _offlineConnectionPreparation;
        private bool _variableSelectionPending;
        private Warning? _warningWindow;
        private int? _lastLoggedFaultCode;
        private bool _hasEverConnected;
        private const int MaxFaultHistoryEntries = 100;
        private const string VariableSelectionFileName = "selected-variables.xml";
        /// <summary>
        /// Initializes the shared localization, then ties event subscription to the window's Loaded
        /// and Unloaded events rather than to its constructor.
        /// </summary>
        private void InitializeLocalization()
        {
            UiLocalization.Initialize();
            Loaded += MainWindowLocalizationLoaded;
            Unloaded += MainWindowLocalizationUnloaded;
        }
        /// <summary>
        /// Translations and scope text are reapplied on every load, because the language may have
        /// changed while the window was unloaded and unsubscribed.
        /// </summary>
        private void MainWindowLocalizationLoaded(object sender, RoutedEventArgs e)
        {
            if (!_localizationSubscribed)
            {
                _localizationSubscribed = true;
                UiLocalization.LanguageChanged += MainWindowLanguageChanged;
            }
            UiLocalization.Apply(this);
            RefreshLocalizedScope();
        }
        /// <summary>
        /// LanguageChanged is reached through the UiLocalization type, so it holds the handler
        /// until it is removed here; without this, an unloaded window would keep being refreshed.
        /// </summary>
        private void MainWindowLocalizationUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_localizationSubscribed)
            {
                return;
            }
            _localizationSubscribed = false;
            UiLocalization.LanguageChanged -= MainWindowLanguageChanged;
        }
        /// <summary>
        /// Refreshes text that is built in code first, then calls UiLocalization.Apply last to
        /// update the rest of the visual tree; nothing is done once the window is closing.
        /// </summary>
        private void MainWindowLanguageChanged(object? sender, EventArgs e)
        {
            if (_closing)
            {
                return;
            }
            RefreshLocalizedWorkspaceNavigation();
            RefreshLocalizedInlineNotice();
            RefreshLocalizedInlinePanelHeading();
            RefreshDriveModelPanel();
            RefreshLocalizedScope();
            // Refreshing the items makes the fault history rows format their text again in the new
            // language.
            HistoryTreeList?.Items.Refresh();
            UpdateStartButtonVisual();
            // The fault text is rebuilt only when the warning window is still open and a fault
            // code was logged; otherwise there is nothing on screen to update.
            if (_warningWindow is { IsClosed: false } && _lastLoggedFaultCode is int faultCode)
            {
                UpdateFaultContent(faultCode);
            }
            UiLocalization.Apply(this);
        }
        /// <summary>
        /// Returns early until the scope model exists. After that it switches fonts to match the
        /// language, translates the title, axis and series names, and redraws.
        /// </summary>
        private void RefreshLocalizedScope()
        {
            if (_scopeModel is null)
            {
                return;
            }
            var font = UiLocalization.CurrentLanguage == UiLanguage.Persian ? UiLocalization.PersianFontSource : "Segoe UI";
            _scopeModel.DefaultFont = font;
            _scopeModel.Title = UiLocalization.T("SIGNAL SCOPE");
            _scopeModel.TitleFont = font;
            if (_sampleAxis is not null) { _sampleAxis.Title = UiLocalization.T("Sample"); _sampleAxis.TitleFont = font; }
            if (_valueAxis is not null) { _valueAxis.Title = UiLocalization.T("Value"); _valueAxis.TitleFont = font; }
            // The loop stops at the shorter of the series list and the English title table, so an
            // extra series without a title is left untouched instead of failing.
            for (var index = 0; index < _signalSeries.Count && index < SignalScopeEnglishTitles.Length; index++)
            {
                _signalSeries[index].Title = UiLocalization.T(SignalScopeEnglishTitles[index]);
            }
            foreach (var line in _scopeModel.Series.OfType<LineSeries>())
            {
                // In OxyPlot's LineSeries tracker format, {0} is the series title, {2} the X value
                // and {4} the Y value, so the tooltip shows name, sample number and value.
                line.TrackerFormatString = UiLocalization.T("{0}\nSample: {2:0}\nValue: {4:0.###}");
            }
            // Clearing the hover tracker removes any tooltip already drawn in the old language;
            // InvalidatePlot(false) redraws without reprocessing series data.
            _scopeHoverTracker?.Clear();
            _scopeModel.InvalidatePlot(false);
        }
        /// <summary>
        /// VerifyAccess throws off the UI thread, which keeps the ??= check-and-assign on one
        /// thread. The method returns false when the window is closing or the application has
        /// faulted.
        /// </summary>
        internal Task<bool> ShowLanguageSelectionAsync(bool persistSelection = true)
        {
            Dispatcher.VerifyAccess();
            if (_closing || IsApplicationFaulted)
            {
                return Task.FromResult(false);
            }
            return _languageChoice ??= ChangeLanguageAsync(persistSelection);
        }
        private async void WorkspaceChangeLanguage_Click(object sender, RoutedEventArgs e)
        {
            await ShowLanguageSelectionAsync();
        }
        /// <summary>
        /// Starts automatic drive port selection only when the window is neither closing nor
        /// faulted; otherwise it returns a completed task.
        /// </summary>
        internal Task StartLanguageSelectedWorkspaceAsync()
        {
            return !_closing && !IsApplicationFaulted
                ? AutoSelectDrivePortAsync()
                : Task.CompletedTask;
        }
        private bool SelectedDriveIsConfigurable
            => SelectedDriveDefinition?.Model == DriveModel.ConfigurablePmsm;

        /// <summary>
        /// True for PMSM models other than the configurable one, which keep the older settings
        /// path.
        /// </summary>
        private bool SelectedDriveUsesLegacyPmsmSettings
            => SelectedDriveDefinition is not null
                && DriveModelCatalog.IsPmsm(SelectedDriveDefinition.Model)
                && !SelectedDriveIsConfigurable;

        /// <summary>
        /// Missing entries are created on demand. For example, a stored Generation of 3 while
        /// _connectionGeneration is 4 clears the settings, motors, verification, timestamps and
        /// message, and removes every reference keyed to this address. Draft fields such as
        /// DraftAlgorithm and Dirty are not reset here.
        /// </summary>
        private ConfigurableDriveState CurrentConfigurableState
        {
            get
            {
                if (!_configurableStates.TryGetValue(_selectedSlaveAddress, out var state))
                {
                    state = _configurableStates[_selectedSlaveAddress] = new ConfigurableDriveState();
                }
                if (state.Generation != _connectionGeneration)
                {
                    state.Generation = _connectionGeneration;
                    state.Settings = null;
                    state.Motors = null;
                    state.Unsupported = false;
                    state.VerifiedAlgorithm = null;
                    state.VerifiedMotor = null;
                    state.SampledAt = DateTimeOffset.MinValue;
                    state.RetryAfter = DateTimeOffset.MinValue;
                    state.Message = null;
                    // The matching keys are copied with ToList first, because removing entries
                    // from a dictionary while enumerating its Keys would throw.
                    foreach (var key in _configurableReferences.Keys.Where(key => key.Slave == _selectedSlaveAddress).ToList())
                    {
                        _configurableReferences.Remove(key);
                    }
                }
                return state;
            }
        }
        /// <summary>
        /// Prefers the user's unsaved draft, then the algorithm last read from the device, and
        /// falls back to Speed when neither is known.
        /// </summary>
        private ConfigurableControlAlgorithm ConfigurableDisplayAlgorithm
        {
            get
            {
                var state = CurrentConfigurableState;
                return state.DraftAlgorithm ?? state.Settings?.Algorithm ?? ConfigurableControlAlgorithm.Speed;
            }
        }
        /// <summary>
        /// Settings count as fresh only for a configurable drive that is online and whose last
        /// sample falls within FleetStaleAfter of now. A state that was never sampled also fails
        /// through the null Settings check.
        /// </summary>
        private bool ConfigurableSettingsAreFresh
            => SelectedDriveIsConfigurable
                && CurrentConfigurableState.Settings is not null
                && _selectedDriveOnline
                && DateTimeOffset.UtcNow - CurrentConfigurableState.SampledAt <= FleetStaleAfter;
        /// <summary>
        /// The null-forgiving Settings! relies on ConfigurableSettingsAreFresh, evaluated first
        /// with short-circuit &amp;&amp;, having confirmed that Settings is set. A command also
        /// needs the profile enabled, no unsaved edits, and no configurable operation or drive
        /// command already under way.
        /// </summary>
        private bool ConfigurableCommandIsReady
            => ConfigurableSettingsAreFresh
                && CurrentConfigurableState.Settings!.ProfileEnabled
                && !CurrentConfigurableState.Dirty
                && !_configurableOperation
                && !_driveCommandBusy;
    }
}
