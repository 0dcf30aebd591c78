/*
 * Provides the panel that edits the drive list and the model behind each row of that list. Each
 * DriveConfigurationRow edits a copy of a definition, with its address and name kept as raw text.
 * The panel listens to the rows, so turning a drive on or off rebuilds the visible list and
 * renumbers its slots. Cards are sized from the viewport width, and messages are kept as templates
 * so a language change can render them again. Save turns the rows back into a FleetConfiguration
 * and checks them before the validator runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor;

/// <summary>
/// The address and name stay as raw text, so bad input can be typed and is only rejected at save.
/// With no live tile given, an offline preview tile is rebuilt after each change.
/// </summary>
public sealed class DriveConfigurationRow : INotifyPropertyChanged
{
    private bool _enabled;
    private int _slotNumber;
    private string _addressText;
    private string _name;
    /// <summary>
    /// Set when a live tile was passed in; that tile is kept and never replaced by a preview.
    /// </summary>
    private readonly bool _usesLiveDrive;
    private readonly DriveDefinition _definition;
    private DriveTileViewModel _liveDrive;

    public DriveConfigurationRow(
        int slotNumber,
        DriveDefinition definition,
        bool canEdit = true,
        DriveTileViewModel? liveDrive = null)
    {
        _slotNumber = slotNumber;
        _definition = definition.Copy();
        _definition.Name = FleetConfiguration.NormalizeLegacyDefaultName(_definition.Name, _definition.Address);
        _addressText = definition.Address.ToString(CultureInfo.InvariantCulture);
        _name = _definition.Name;
        _enabled = definition.Enabled;
        CanEdit = canEdit;
        _usesLiveDrive = liveDrive is not null;
        _liveDrive = liveDrive ?? new DriveTileViewModel(slotNumber, _definition.Copy(), 30);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int SlotNumber => _slotNumber;
    public string ConnectionLabel => UiLocalization.Format("Connection {0}", SlotNumber.ToString("00", CultureInfo.InvariantCulture));
    public bool CanEdit { get; }
    public bool IsReadOnly => !CanEdit;
    public DriveTileViewModel LiveDrive => _liveDrive;
    public DriveModel Model => _definition.Model;
    public string ModelName => UiLocalization.T(DriveModelCatalog.Get(Model).DisplayName);
    public bool ModelChosen => _definition.ModelChosen;
    public string AddressText
    {
        get => _addressText;
        set
        {
            // Read-only rows and unchanged values are ignored, so they raise no notification and
            // rebuild no preview.
            if (!CanEdit || _addressText == value) return;
            _addressText = value;
            Notify(nameof(AddressText));
            RefreshOfflineDrive();
        }
    }
    public string Name
    {
        get => _name;
        set
        {
            if (!CanEdit || _name == value) return;
            _name = value;
            Notify(nameof(Name));
            RefreshOfflineDrive();
        }
    }
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (!CanEdit || _enabled == value) return;
            _enabled = value;
            // The preview is rebuilt before Enabled is announced. The panel reacts to that
            // notification by rebuilding and renumbering the visible list, which can rebuild the
            // preview again if the slot changes.
            RefreshOfflineDrive();
            Notify(nameof(Enabled));
        }
    }

    /// <summary>
    /// The panel assigns slots by list position. The label and the preview both depend on the slot,
    /// so both are refreshed here.
    /// </summary>
    internal void SetSlotNumber(int value)
    {
        if (_slotNumber == value) return;
        _slotNumber = value;
        Notify(nameof(SlotNumber));
        Notify(nameof(ConnectionLabel));
        RefreshOfflineDrive();
    }

    /// <summary>
    /// Ignored on read-only rows. Values outside DriveModel throw, and a successful call marks the
    /// model as chosen.
    /// </summary>
    public void SetModel(DriveModel model)
    {
        if (!CanEdit) return;
        if (!Enum.IsDefined(typeof(DriveModel), model)) throw new ArgumentOutOfRangeException(nameof(model));
        _definition.Model = model;
        _definition.ModelChosen = true;
        Notify(nameof(Model));
        Notify(nameof(ModelName));
        Notify(nameof(ModelChosen));
        RefreshOfflineDrive();
    }

    /// <summary>
    /// The model, ModelChosen and other settings come from the row's internal copy, and the
    /// address, name and current Enabled flag are applied on top. The internal copy keeps its
    /// original address and name.
    /// </summary>
    internal DriveDefinition CreateDefinition(byte address, string name)
    {
        DriveDefinition definition = _definition.Copy();
        definition.Address = address;
        definition.Name = name;
        definition.Enabled = Enabled;
        return definition;
    }

    internal void RefreshLocalizedDisplay()
    {
        Notify(nameof(ConnectionLabel));
        Notify(nameof(ModelName));
    }
    /// <summary>
    /// If the text is not plain ASCII digits that fit in a byte, TryParse leaves address at 0:
    /// "12a" and "300" both give a preview at address 0. The name goes in untrimmed.
    /// </summary>
    private void RefreshOfflineDrive()
    {
        if (_usesLiveDrive) return;
        byte.TryParse(AddressText, NumberStyles.None, CultureInfo.InvariantCulture, out byte address);
        _liveDrive = new DriveTileViewModel(SlotNumber, CreateDefinition(address, Name), 30);
        Notify(nameof(LiveDrive));
    }
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public partial class FleetConfigurationWindow : InlinePanel, INotifyPropertyChanged
{
    private bool _showDisabled;
    private bool _isClosed;
    /// <summary>
    /// Set while the model dialog is open. It blocks a second dialog and blocks Save until the
    /// first one returns.
    /// </summary>
    private bool _selectingModel;
    private bool _languageSubscribed;
    private double _cardViewportWidth = 1000;
    /// <summary>
    /// The status line is stored as an untranslated template with its arguments, and validator
    /// output as raw strings, so both can be shown again in a new language.
    /// </summary>
    private string? _displayMessage;
    private object[]? _displayMessageValues;
    private string[]? _validationMessages;

    public FleetConfigurationWindow(
        FleetConfiguration configuration,
        IEnumerable<DriveTileViewModel>? liveDrives = null,
        bool allowEdit = true)
    {
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));
        CanEdit = allowEdit;
        InitializeComponent();
        Loaded += Panel_Loaded;
        Unloaded += Panel_Unloaded;
        Closed += Panel_Closed;
        List<DriveTileViewModel> activeLiveDrives = (liveDrives ?? Enumerable.Empty<DriveTileViewModel>()).ToList();
        // Only the first 30 definitions become rows. In read-only mode an enabled drive gets the
        // first live tile with the same address, if there is one; any other drive gets an offline
        // preview.
        foreach (DriveDefinition definition in configuration.Drives.Take(30))
        {
            DriveTileViewModel? liveDrive = !allowEdit && definition.Enabled
                ? activeLiveDrives.FirstOrDefault(item => item.Address == definition.Address)
                : null;
            // Rows.Count + 1 is only a provisional slot; RefreshVisibleRows numbers rows by their
            // visible position.
            AddRow(new DriveConfigurationRow(Rows.Count + 1, definition, CanEdit, liveDrive));
        }

        RefreshVisibleRows();
        DataContext = this;
        if (!CanEdit)
        {
            SetDisplayMessage("Live drive status. Disconnect the network before changing models, names, addresses or the drive list.");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DriveConfigurationRow> Rows { get; } = new();
    public ObservableCollection<DriveConfigurationRow> VisibleRows { get; } = new();
    public bool CanEdit { get; }
    /// <summary>
    /// Only enabled rows count toward the limit of 30.
    /// </summary>
    public bool CanAddDrive => CanEdit && Rows.Count(row => row.Enabled) < 30;
    public bool ShowDisabled
    {
        get => _showDisabled;
        set
        {
            if (_showDisabled == value) return;
            _showDisabled = value;
            RefreshVisibleRows();
            Notify(nameof(ShowDisabled));
        }
    }

    /// <summary>
    /// Columns are as many 350-pixel cards as fit, limited by the number of visible rows and never
    /// fewer than 1, and the row count rounds up. With a 1000-pixel viewport and 5 rows:
    /// floor(1000/350) = 2 columns, (5 + 1) / 2 = 3 rows, and cards of max(340, 500 − 10) = 490
    /// pixels.
    /// </summary>
    public int CardColumns => Math.Max(1, Math.Min(Math.Max(1, VisibleRows.Count), (int)Math.Floor(_cardViewportWidth / 350)));
    public int CardRows => Math.Max(1, (VisibleRows.Count + CardColumns - 1) / CardColumns);
    public double CardWidth => Math.Max(340, Math.Floor(_cardViewportWidth / CardColumns) - 10);
    /// <summary>
    /// Under 680 pixels, the artwork and the editor each get the card width minus 26, so the wrap
    /// panel stacks them (490 gives 464 each). Wider cards put a 316-pixel artwork beside the
    /// editor: 1490 leaves 1148 for the editor.
    /// </summary>
    public double ArtworkAreaWidth => CardWidth < 680 ? CardWidth - 26 : 316;
    public double EditorWidth => CardWidth - 26 - (CardWidth >= 680 ? ArtworkAreaWidth : 0);
    public Visibility EmptyListVisibility => VisibleRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public string EnabledCountText => UiLocalization.Format("{0} active drives / maximum 30", Rows.Count(row => row.Enabled));
    public string ListHint => CanEdit
        ? UiLocalization.T("Address range: 1–247. Each active drive requires a unique address.")
        : UiLocalization.T("Keypad values update from the data received from each drive.");
    public string ModeDescription => CanEdit
        ? UiLocalization.T("Choose a model, name and address for each connection. Only active drives are monitored.")
        : UiLocalization.T("Live keypads and connection status. Network settings are read-only while connected.");
    public string CloseButtonText => UiLocalization.T(CanEdit ? "Cancel" : "Close");
    public FleetConfiguration? Result { get; private set; }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Subscribes at most once and never after close. Unloaded detaches the handler, so loading
    /// again subscribes again.
    /// </summary>
    private void Panel_Loaded(object? sender, RoutedEventArgs e)
    {
        if (!_languageSubscribed && !_isClosed)
        {
            UiLocalization.LanguageChanged += Language_Changed;
            _languageSubscribed = true;
        }
        RefreshLocalizedDisplay();
    }

    private void Panel_Unloaded(object? sender, RoutedEventArgs e) => DetachLanguage();
    /// <summary>
    /// Closing also detaches the row handlers, so rows stop calling into this panel.
    /// </summary>
    private void Panel_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        DetachLanguage();
        foreach (DriveConfigurationRow row in Rows)
            row.PropertyChanged -= Row_PropertyChanged;
    }

    private void DetachLanguage()
    {
        if (!_languageSubscribed) return;
        UiLocalization.LanguageChanged -= Language_Changed;
        _languageSubscribed = false;
    }
    private void Language_Changed(object? sender, EventArgs e) => RefreshLocalizedDisplay();

    private void RefreshLocalizedDisplay()
    {
        if (_isClosed) return;
        Notify(nameof(EnabledCountText));
        Notify(nameof(ListHint));
        Notify(nameof(ModeDescription));
        Notify(nameof(CloseButtonText));
        foreach (DriveConfigurationRow row in Rows) row.RefreshLocalizedDisplay();
        RefreshDisplayMessage();
    }

    private void SetDisplayMessage(string message, params object[] values)
    {
        _displayMessage = message;
        _displayMessageValues = values;
        _validationMessages = null;
        RefreshDisplayMessage();
    }

    /// <summary>
    /// Validation output wins over the status message while it is set, and SetDisplayMessage clears
    /// it.
    /// </summary>
    private void RefreshDisplayMessage()
    {
        if (ErrorText is null) return;
        if (_validationMessages is not null)
        {
            ErrorText.Text = string.Join("  ·  ", _validationMessages.Select(LocalizeValidationMessage));
            return;
        }
        if (_displayMessage is not null)
            ErrorText.Text = UiLocalization.Format(_displayMessage, _displayMessageValues ?? Array.Empty<object>());
    }

    /// <summary>
    /// Matches the validator's English text against known templates. Each template is split at {0}.
    /// A message with that prefix and suffix and a non-empty middle made of ASCII digits is
    /// formatted again through the localized template. For "Drive 3: enter a name." the prefix
    /// "Drive " and suffix ": enter a name." leave "3". A message that matches no template is
    /// returned unchanged.
    /// </summary>
    private static string LocalizeValidationMessage(string message)
    {
        const string enabledDrive = "Drive {0}: address must be between 1 and 247; broadcast address 0 is not supported for monitoring.";
        const string models = "Drive {0}: select a supported drive model.";
        const string availableUnits = "Drive {0}: select Hz or RPM for the speed display.";
        const string poles = "Drive {0}: motor poles must be an even number from 2 to 128; RPM requires a pole count.";

        if (message == "Configure between 1 and 30 drives.") return UiLocalization.T("Configure between 1 and 30 drives.");
        if (message == "Enable at least one drive for monitoring.") return UiLocalization.T("Enable at least one drive for monitoring.");
        foreach (string key in new[] { "Drive {0} is missing.", enabledDrive, "Drive address {0} is duplicated.", "Drive {0}: enter a name.", models, availableUnits, poles })
        {
            int placeholder = key.IndexOf("{0}", StringComparison.Ordinal);
            string prefix = key[..placeholder];
            string suffix = key[(placeholder + 3)..];
            if (!message.StartsWith(prefix, StringComparison.Ordinal) || !message.EndsWith(suffix, StringComparison.Ordinal) || message.Length <= prefix.Length + suffix.Length)
                continue;
            string value = message[prefix.Length..^suffix.Length];
            if (value.All(character => character is >= '0' and <= '9'))
                return UiLocalization.Format(key, value);
        }
        return message;
    }

    /// <summary>
    /// Leaves room for a vertical scroll bar, keeps the width at 350 or more, and ignores changes
    /// under half a pixel, which would only repeat the layout notifications.
    /// </summary>
    private void CardViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_isClosed || !double.IsFinite(e.NewSize.Width)) return;
        double width = Math.Max(350, e.NewSize.Width - SystemParameters.VerticalScrollBarWidth);
        if (Math.Abs(width - _cardViewportWidth) < 0.5) return;
        _cardViewportWidth = width;
        NotifyCardLayout();
    }

    private void NotifyCardLayout()
    {
        Notify(nameof(CardColumns));
        Notify(nameof(CardRows));
        Notify(nameof(CardWidth));
        Notify(nameof(ArtworkAreaWidth));
        Notify(nameof(EditorWidth));
    }

    private void AddRow(DriveConfigurationRow row)
    {
        row.PropertyChanged += Row_PropertyChanged;
        Rows.Add(row);
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DriveConfigurationRow.Enabled)) RefreshVisibleRows();
    }

    /// <summary>
    /// Rebuilds VisibleRows and numbers the rows shown 1, 2, 3 in list order, while hidden rows
    /// keep their last number. The counts, the add button, the card layout and the empty-list hint
    /// all depend on this list.
    /// </summary>
    private void RefreshVisibleRows()
    {
        List<DriveConfigurationRow> rows = Rows.Where(row => ShowDisabled || row.Enabled).ToList();
        VisibleRows.Clear();
        for (int index = 0; index < rows.Count; index++)
        {
            rows[index].SetSlotNumber(index + 1);
            VisibleRows.Add(rows[index]);
        }
        Notify(nameof(EnabledCountText));
        Notify(nameof(CanAddDrive));
        NotifyCardLayout();
        Notify(nameof(EmptyListVisibility));
    }

    /// <summary>
    /// Takes a snapshot of every row, turning addresses that fail to parse into 0. This way
    /// CreateAdditionalDrive sees each address in use, including those of disabled rows.
    /// </summary>
    private void AddDrive_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAddDrive) return;
        List<DriveDefinition> definitions = Rows.Select(row => {
            byte.TryParse(row.AddressText, NumberStyles.None, CultureInfo.InvariantCulture, out byte rowAddress);
            return row.CreateDefinition(rowAddress, row.Name);
        }).ToList();
        FleetConfiguration workingConfiguration = new() { Drives = definitions };
        // Prefers a disabled row that is still an untouched default, then any disabled row; a new
        // row is added only when no row is disabled.
        DriveConfigurationRow? target = Rows.FirstOrDefault(row =>
            !row.Enabled && FleetConfiguration.IsUnusedDefaultPlaceholder(definitions[Rows.IndexOf(row)]))
            ?? Rows.FirstOrDefault(row => !row.Enabled);
        // A reused untouched default takes the lowest free address; a customized row keeps its
        // address unless an enabled row already holds it.
        DriveDefinition configuration = workingConfiguration.CreateAdditionalDrive(
            reusable: target is null ? null : definitions[Rows.IndexOf(target)]);
        // Only the address text, name and Enabled flag are written to a reused row; its model and
        // other settings stay as they were.
        if (target is not null)
        {
            target.AddressText = configuration.Address.ToString(CultureInfo.InvariantCulture);
            target.Name = configuration.Name;
            target.Enabled = true;
        }
        else
        {
            AddRow(new DriveConfigurationRow(Rows.Count + 1, configuration));
        }
        RefreshVisibleRows();
        SetDisplayMessage("Drive added. Review its name and address, then save the configuration.");
    }

    /// <summary>
    /// The handler is detached before removal. The remaining rows are renumbered by list position,
    /// then the visible list is rebuilt.
    /// </summary>
    private void RemoveDrive_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit) return;
        if ((sender as FrameworkElement)?.DataContext is not DriveConfigurationRow row) return;
        row.PropertyChanged -= Row_PropertyChanged;
        Rows.Remove(row);
        for (int index = 0; index < Rows.Count; index++)
            Rows[index].SetSlotNumber(index + 1);
        RefreshVisibleRows();
        SetDisplayMessage("Drive removed from the list. Save the configuration to apply this change.");
    }

    /// <summary>
    /// Needs an Owner to host the dialog and refuses to open a second one. After the await, the
    /// model is applied only if the dialog confirmed, the panel is still open and the row is still
    /// in the list. Exceptions that FailurePolicy.IsFatal does not flag are reported rather than
    /// escaping this async void handler.
    /// </summary>
    private async void SelectModel_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit || _isClosed || _selectingModel || Owner is null) return;
        if ((sender as FrameworkElement)?.DataContext is not DriveConfigurationRow row) return;
        _selectingModel = true;
        try
        {
            var dialog = new DriveModelSelectionWindow(row.Model);
            bool? result = await Owner.ShowInlinePanelAsync(dialog, "Choose drive model");
            if (result == true && !_isClosed && Rows.Contains(row)) row.SetModel(dialog.ResultModel);
        }
        catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
        {
            ApplicationErrors.Report(exception, "Drive management: choosing a model", true);
        }
        finally
        {
            _selectingModel = false;
        }
    }

    /// <summary>
    /// Checks rows in order and stops at the first problem. Every row, enabled or not, needs an
    /// address from 1 to 247 in ASCII digits, which is why the message points to Show disabled.
    /// Unique addresses and non-blank names are required only of enabled rows, so two disabled rows
    /// may share address 5.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit || _isClosed || _selectingModel) return;
        if (!Rows.Any(row => row.Enabled))
        {
            SetDisplayMessage("Enable at least one drive for monitoring.");
            return;
        }
        var configuration = new FleetConfiguration();
        var drives = new List<DriveDefinition>();
        var addresses = new HashSet<byte>();
        foreach (DriveConfigurationRow row in Rows)
        {
            if (!byte.TryParse(row.AddressText, NumberStyles.None, CultureInfo.InvariantCulture, out byte address) ||
                address < 1 || address > 247)
            {
                SetDisplayMessage("Connection {0} requires an address from 1 to 247 using ASCII digits. Select Show disabled to correct an inactive connection.", row.SlotNumber);
                return;
            }
            if (row.Enabled && !addresses.Add(address))
            {
                SetDisplayMessage("Address {0} is duplicated. Enter a unique address for each active drive.", address);
                return;
            }
            if (row.Enabled && string.IsNullOrWhiteSpace(row.Name))
            {
                SetDisplayMessage("Enter a drive name for connection {0}.", row.SlotNumber);
                return;
            }
            // A disabled row with a blank name is saved under the default name for its address.
            string name = string.IsNullOrWhiteSpace(row.Name)
                ? FleetConfiguration.DefaultDriveName(address)
                : row.Name.Trim();
            drives.Add(row.CreateDefinition(address, name));
        }
        configuration.Drives = drives;
        IReadOnlyList<string> problems = configuration.Validate(true);
        if (problems.Count > 0)
        {
            _validationMessages = problems.ToArray();
            RefreshDisplayMessage();
            return;
        }
        // Result is set only when every check passes; Cancel leaves it null.
        Result = configuration;
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
