/*
 * Lists a firmware's RAM variables for plotting by reading a linker map and the project's C
 * sources. LoadMapFile finds a project root above the map and parses typedef structs and global
 * declarations from its .c and .h files. It then reads the map's Data lines and expands
 * struct-typed globals into member and array-element entries with computed addresses. Earlier
 * choices, keyed by name and address, are reapplied to the new list, which is handed to the search
 * controller that drives the grid. Checking a row without an inherited colour gives it a palette
 * colour once, and Apply copies the checked rows into SelectedVariables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Configuration;
using MelriDor.Infrastructure;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

namespace MelriDor;

public partial class VariableSelectorWindow : InlinePanel
{
    /// <summary>
    /// Typedef struct layouts from the last source parse, keyed by typedef name; ParseMapFile uses
    /// them to expand struct-typed globals into members.
    /// </summary>
    private Dictionary<string, StructDef> _parsedStructs = new Dictionary<string, StructDef>();

    /// <summary>
    /// One member of a parsed struct: ArraySize is the declared element count, or 1 when no [N] is
    /// given, and Offset is the byte offset from the struct start as computed by ParseCSourceFiles.
    /// </summary>
    private class StructMember
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public int ArraySize { get; set; }
        public uint Offset { get; set; }
    }

    /// <summary>
    /// A typedef struct whose members are kept in declaration order, which is also increasing
    /// offset order.
    /// </summary>
    private class StructDef
    {
        public string Name { get; set; }
        public List<StructMember> Members { get; set; } = new List<StructMember>();
    }

    public List<McuVariable> AllVariables { get; private set; }
    /// <summary>
    /// Filled only by Apply and empty until then.
    /// </summary>
    public List<McuVariable> SelectedVariables { get; private set; }

    /// <summary>
    /// Choices from the previous session keyed by GetVariableKey; used to reapply colours and
    /// scales and to decide whether a newly checked row keeps its inherited colour.
    /// </summary>
    private readonly Dictionary<string, McuVariable> _previousVariables;
    private readonly VariableSearchController _variableSearch;
    /// <summary>
    /// Set by the Closed handler; handlers and queued callbacks check it and do nothing once the
    /// window is gone.
    /// </summary>
    private bool _isClosed;
    // Prevents a second dialog opening while the file dialog is still visible.
    private bool _browsing;

    /// <summary>
    /// Identity used to match variables across sessions: the name plus the address as eight
    /// upper-case hex digits, e.g. speed at 0x20000010 gives "speed|20000010". A variable whose
    /// address moves after a rebuild therefore gets a new key and is not restored.
    /// </summary>
    private static string GetVariableKey(McuVariable variable)
    {
        return $"{variable.Name}|{variable.AddressValue:X8}";
    }

    public VariableSelectorWindow(IEnumerable<McuVariable> previouslySelectedVariables = null)
    {
        InitializeComponent();
        AllVariables = new List<McuVariable>();
        SelectedVariables = new List<McuVariable>();
        // Nulls are dropped and duplicate keys collapse to their first occurrence, so ToDictionary
        // can't throw on repeated entries.
        _previousVariables = (previouslySelectedVariables ?? Enumerable.Empty<McuVariable>())
            .Where(variable => variable != null)
            .GroupBy(GetVariableKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // The dashboard can close while an asynchronous map browse/parse is pending. Retiring
        // this window makes an in-flight callback observe that it is no longer a live editor.
        Closed += (sender, args) => { _isClosed = true; };
        // Created before the startup load below, because ParseMapFile and LoadMapFile hand their
        // results to this controller.
        _variableSearch = new VariableSearchController(
            this, TxtVariableSearch, DgVariables, TxtResultCount, BtnClearSearch, 180);

        // Load the last map file automatically when the dialog opens.
        string startupMapFile = AppPreferences.Current.LastMapFilePath;
        // The result is ignored: LoadMapFile reports its own failures, and an automatic load does
        // not rewrite the stored path.
        if (!string.IsNullOrWhiteSpace(startupMapFile) && File.Exists(startupMapFile))
            LoadMapFile(startupMapFile);
    }

    /// <summary>
    /// Runs after each map parse over the fresh list; an entry whose key matches a previous choice
    /// is checked again and takes that choice's colour, scale mode and scale value, while the other
    /// entries keep the defaults set by ParseMapFile.
    /// </summary>
    private void RestorePreviousSelections()
    {
        foreach (var variable in AllVariables)
        {
            if (!_previousVariables.TryGetValue(GetVariableKey(variable), out McuVariable prev))
                continue;

            variable.IsSelected = true;
            variable.LineColor = prev.LineColor;
            variable.ScaleMode = prev.ScaleMode;
            variable.ScaleValue = prev.ScaleValue;
        }
    }

    // Re-renders the grid from the full set, through the active filter.
    private void RefreshVariableList()
    {
        // Guards against calls that arrive after close or before the constructor has created the
        // search controller.
        if (_isClosed || _variableSearch == null || AllVariables == null) return;

        // IsChecked is a nullable bool, so only an explicit true filters; the filtered copy is
        // rebuilt on each call and so follows the current IsSelected flags.
        if (ChkShowSelectedOnly.IsChecked == true)
        {
            var selectedOnly = AllVariables.Where(variable => variable.IsSelected).ToList();
            _variableSearch.SetItems(selectedOnly);
        }
        else
        {
            _variableSearch.SetItems(AllVariables);
        }
    }

    private void ChkShowSelectedOnly_Changed(object sender, RoutedEventArgs e)
    {
        RefreshVariableList();
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to start while another browse is open, after close, without an owner, or when
        // the application is faulted or shutting down.
        if (_isClosed || _browsing || Owner == null || Owner.IsApplicationFaulted
            || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Set before the modal dialog and cleared in finally, so Apply and a second browse stay
        // blocked through the whole dialog and import, even when an exception is thrown.
        _browsing = true;
        try
        {
            var dialog = CreateMapFileDialog(AppPreferences.Current.LastMapFilePath);
            if (dialog.ShowDialog(Owner) != true) return;

            string selectedMapFile = dialog.FileName;
            // State is checked again because the window can close or the application can fail
            // while the modal dialog is open.
            if (_isClosed || Dispatcher.HasShutdownStarted || Owner.IsApplicationFaulted
                || string.IsNullOrWhiteSpace(selectedMapFile))
            {
                return;
            }

            // LoadMapFile reports and rolls back its own failures and returns false, so a failed
            // import leaves the stored path unchanged; the catch below covers the dialog and the
            // preference save.
            if (!LoadMapFile(selectedMapFile)) return;

            // Persist the last map file path only after the whole import succeeded.
            AppPreferences.Current.LastMapFilePath = selectedMapFile;
            AppPreferences.Current.Save(null);
        }
        catch (Exception ex) when (!Diagnostics.FailurePolicy.IsFatal(ex))
        {
            ApplicationErrors.Report(ex, "Variable selection: choosing or remembering a MAP file", true);
        }
        finally
        {
            _browsing = false;
        }
    }

    private static OpenFileDialog CreateMapFileDialog(string lastMapFile)
    {
        // Filter entries alternate label and pattern separated by '|', so FilterIndex 1 selects
        // the *.map entry.
        var dialog = new OpenFileDialog
        {
            Title = Localization.TextCatalog.T("Import MAP file"),
            Filter = Localization.TextCatalog.T("Map files (*.map)") + "|*.map|" +
                     Localization.TextCatalog.T("All files (*.*)") + "|*.*",
            FilterIndex = 1,
            DefaultExt = ".map",
            AddExtension = true,
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };

        // Fallback start folder is Documents if it exists, otherwise the application folder; it is
        // overridden below when the last map's folder still exists.
        string documentsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        dialog.InitialDirectory = Directory.Exists(documentsDirectory)
            ? documentsDirectory
            : AppContext.BaseDirectory;

        if (string.IsNullOrWhiteSpace(lastMapFile))
            return dialog;

        // GetFullPath can throw on a malformed stored path; that failure is only logged, and the
        // dialog is returned with the fallback folder.
        try
        {
            string lastMapFilePath = Path.GetFullPath(lastMapFile);
            string directory = Path.GetDirectoryName(lastMapFilePath);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                dialog.InitialDirectory = directory;
                // Pre-filling the file name lets the same map be reopened with a single
                // confirmation.
                dialog.FileName = Path.GetFileName(lastMapFilePath);
            }
        }
        catch (Exception ex) when (!Diagnostics.FailurePolicy.IsFatal(ex))
        {
            Diagnostics.ApplicationErrorLog.Write(ex, "Variable selection: restoring the MAP browser folder");
        }

        return dialog;
    }

    /// <summary>
    /// Walks up from the map's own folder (i = 0) through at most eight levels and returns the
    /// first folder containing Core/Inc or Core/Src; e.g. a map in Root/Debug finds Root on the
    /// second step. With no match, the map's folder is used.
    /// </summary>
    private string FindProjectRoot(string mapFilePath)
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(mapFilePath));
        for (int i = 0; i < 8 && directory != null; i++, directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, "Core", "Inc")) ||
                Directory.Exists(Path.Combine(directory.FullName, "Core", "Src")))
                return directory.FullName;
        }
        return Path.GetDirectoryName(mapFilePath);
    }

    /// <summary>
    /// Collects every .c and .h file, matched by extension case-insensitively, under whichever of
    /// the four candidate folders exist, subfolders included; a folder that can't be listed throws,
    /// which LoadMapFile turns into a rolled-back import.
    /// </summary>
    private string[] GetProjectSourceFiles(string projectRoot)
    {
        return new[]
        {
            Path.Combine(projectRoot, "Core", "Inc"),
            Path.Combine(projectRoot, "Core", "Src"),
            Path.Combine(projectRoot, "Inc"),
            Path.Combine(projectRoot, "Src")
        }.Where(Directory.Exists)
         .SelectMany(directory => Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories))
         .Where(file => file.EndsWith(".h", StringComparison.OrdinalIgnoreCase) ||
                        file.EndsWith(".c", StringComparison.OrdinalIgnoreCase))
         .Distinct(StringComparer.OrdinalIgnoreCase)
         .ToArray();
    }

    /// <summary>
    /// Size and alignment in bytes for the recognised primitive names; alignment equals size in
    /// every case here, and any other name, such as a nested typedef or an enum, falls to the
    /// default.
    /// </summary>
    private (uint Size, uint Align) GetTypeSizeAndAlign(string type)
    {
        switch (type)
        {
            case "uint8_t": case "int8_t": case "bool": case "char": return (1, 1);
            case "uint16_t": case "int16_t": case "short": return (2, 2);
            case "uint32_t": case "int32_t": case "float": case "int": return (4, 4);
            case "uint64_t": case "int64_t": case "double": return (8, 8);
            default: return (4, 4); // assume 4 for unknown
        }
    }

    /// <summary>
    /// Global variable name mapped to its declared type name from the C sources.
    /// </summary>
    private Dictionary<string, string> _variableTypes = new Dictionary<string, string>();

    private readonly System.Random _randomColor = new System.Random();
    /// <summary>
    /// Keys that have already received a random colour in this window; keys are never removed, so
    /// unchecking and rechecking a row keeps its first colour.
    /// </summary>
    private readonly HashSet<string> _autoColoredVariables = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Candidate plot colours; VariableSelection_Checked prefers entries that no other checked row
    /// is using.
    /// </summary>
    private readonly string[] _lineColorPalette =
    {
        "#00E5FF", // cyan
        "#39FF14", // neon green
        "#FFD600", // yellow
        "#FF9100", // orange
        "#FF1744", // red
        "#F500FF", // magenta
        "#2979FF", // blue
        "#FFFFFF", // white
        "#FF69B4", // hot pink
        "#00FF7F", // spring green
        "#FFD700", // gold
        "#FF6347", // tomato
        "#EE82EE"  // violet
    };

    /// <summary>
    /// Reads each file once and strips its comments, then makes two passes: typedef structs first,
    /// so their layouts are known, then global declarations over the stored text. Both tables are
    /// cleared at the start, so the result reflects only the given files.
    /// </summary>
    private void ParseCSourceFiles(string[] files)
    {
        _parsedStructs.Clear();
        _variableTypes.Clear();
        var processedFiles = new List<string>();
        
        // Match a typedef struct definition
        var structRegex = new Regex(@"typedef\s+struct(?:\s+[a-zA-Z_][a-zA-Z0-9_]*)?\s*\{(?<body>.*?)\}\s*(?<name>[a-zA-Z_][a-zA-Z0-9_]*)\s*;", RegexOptions.Singleline);

        // Pass 1: parse typedef structures and prepare the file contents.
        foreach (var file in files)
        {
            try
            {
                var content = File.ReadAllText(file);
                // Remove C comments before parsing declarations.
                content = Regex.Replace(content, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
                content = Regex.Replace(content, @"//.*", string.Empty);
                processedFiles.Add(content);

                // Each body is taken lazily, up to the first closing brace that is followed by a
                // type name and a semicolon.
                var structMatches = structRegex.Matches(content);
                foreach (Match match in structMatches)
                {
                    var name = match.Groups["name"].Value;
                    var body = match.Groups["body"].Value;

                    var structDef = new StructDef { Name = name };
                    
                    // Match structure members and simple arrays.
                    var memberRegex = new Regex(@"(?:(?:volatile|const)\s+)*(?<type>[a-zA-Z_][a-zA-Z0-9_]*)\s+(?<name>[a-zA-Z_][a-zA-Z0-9_]*)(?:\[(?<count>\d+)\])?\s*;");
                    var memberMatches = memberRegex.Matches(body);
                    uint currentOffset = 0;
                    foreach (Match m in memberMatches)
                    {
                        string type = m.Groups["type"].Value;
                        string memberName = m.Groups["name"].Value;
                        // The count group holds digits only; an int.Parse overflow is caught below
                        // and aborts the load.
                        int memberCount = m.Groups["count"].Success ? int.Parse(m.Groups["count"].Value) : 1;

                        var (size, align) = GetTypeSizeAndAlign(type);
                        
                        // Rounds the running offset up to the member's alignment; e.g. after a
                        // uint8_t at 0 the offset is 1, so a uint32_t gets (4 - 1 % 4) % 4 = 3
                        // bytes of padding and lands at 4, while an already aligned offset gets (4
                        // - 0) % 4 = 0.
                        uint padding = (align - (currentOffset % align)) % align;
                        currentOffset += padding;

                        structDef.Members.Add(new StructMember {
                            Name = memberName,
                            Type = type,
                            ArraySize = memberCount,
                            Offset = currentOffset
                        });

                        // An array advances the offset by size times count, e.g. uint16_t x[3] at
                        // offset 8 leaves the next member at 14.
                        currentOffset += size * (uint)memberCount;
                    }
                    // A later typedef with the same name replaces the earlier one.
                    _parsedStructs[name] = structDef;
                }
            }
            catch (Exception ex) when (!Diagnostics.FailurePolicy.IsFatal(ex))
            {
                // A read or parse failure in any one file aborts the whole parse; the file name is
                // kept in the message, and LoadMapFile restores the previous state.
                throw new InvalidDataException(
                    "A project source file could not be read or parsed: " + Path.GetFileName(file), ex);
            }
        }

        // Pass 2: after the typedefs are known, scan only the already-read file contents for global variables.
        var globalVarRegex = new Regex(@"(?:^|\n)\s*(?:(?:extern|static|volatile|const)\s+)*(?!return\b)(?<type>[a-zA-Z_][a-zA-Z0-9_]*)\s+(?<name>[a-zA-Z_][a-zA-Z0-9_]*)(?:\[[^\]]*\])?\s*(?:=\s*[^;]+)?;", RegexOptions.Multiline);

        // Struct typedefs are removed from each stored text first, so their member lines are not
        // taken for globals.
        foreach (var content in processedFiles)
        {
            // Parsing already-loaded contents avoids a second filesystem read per source file.
            var cleanContent = structRegex.Replace(content, string.Empty);
            // Multiline lets ^ match at each line start; bracket contents and any initializer are
            // consumed but not recorded, so only the type name reaches _variableTypes.
            var varMatches = globalVarRegex.Matches(cleanContent);
            foreach (Match match in varMatches)
            {
                var type = match.Groups["type"].Value;
                var name = match.Groups["name"].Value;
                // For a repeated name the last match wins, e.g. a .c definition scanned after a
                // header's extern.
                _variableTypes[name] = type;
            }
        }
    }

    /// <summary>
    /// Fallback type label for when the sources give none; it compares the map's size text exactly,
    /// so "0x4" gives "uint32_t / float" while a padded "0x04" gives "Unknown".
    /// </summary>
    private string GetDataTypeFromSize(string size)
    {
        switch (size)
        {
            case "0x1": return "uint8_t";
            case "0x2": return "uint16_t";
            case "0x4": return "uint32_t / float";
            case "0x8": return "double / uint64_t";
            default: return "Unknown";
        }
    }

    /// <summary>
    /// Must run after ParseCSourceFiles, since it reads _variableTypes and _parsedStructs; a
    /// matching map line yields one entry, or one entry per struct member when the symbol's type
    /// names a parsed struct.
    /// </summary>
    private void ParseMapFile(string filePath)
    {
        // A new list rather than Clear, so the reference LoadMapFile keeps to the old list stays
        // valid for rollback.
        AllVariables = new List<McuVariable>();
        var lines = File.ReadAllLines(filePath);

        // Match Data segment lines containing symbol name, address, size, and section marker.
        var regex = new Regex(@"^\s*([a-zA-Z_][a-zA-Z0-9_]*)\s+(0x20[0-9A-Fa-f\']+)\s+(0x[0-9A-Fa-f]+)\s+Data");

        // Only lines with a name, an address whose hex text starts with 0x20 (apostrophe
        // separators allowed), a hex size and the word Data are used; all other lines are skipped.
        foreach (var line in lines)
        {
            var match = regex.Match(line);
            if (match.Success)
            {
                var name = match.Groups[1].Value;
                // Separators are stripped before conversion, e.g. "0x2000'0010" becomes
                // "0x20000010"; Convert.ToUInt32 accepts the 0x prefix in base 16, and a value too
                // large for 32 bits throws and rolls the load back.
                var addrStr = match.Groups[2].Value.Replace("'", "");
                var addrValue = Convert.ToUInt32(addrStr, 16);
                var sizeStr = match.Groups[3].Value;
                var sizeValue = Convert.ToInt32(sizeStr, 16);

                // A type from the sources takes precedence over the size-based guess.
                var dataType = _variableTypes.ContainsKey(name) ? _variableTypes[name] : GetDataTypeFromSize(sizeStr);

                // Expansion replaces the parent symbol: only its members are listed, each at the
                // base address plus the member's offset.
                if (_variableTypes.ContainsKey(name) && _parsedStructs.ContainsKey(_variableTypes[name]))
                {
                    var structDef = _parsedStructs[_variableTypes[name]];
                    foreach (var member in structDef.Members)
                    {
                        // Members declared with [1] or without brackets both have ArraySize 1 and
                        // take the unindexed branch.
                        if (member.ArraySize > 1)
                        {
                            // Limit large struct arrays to ten child entries for cleaner variable selection.
                            int limit = Math.Min(member.ArraySize, 10);
                            for (int i = 0; i < limit; i++)
                            {
                                // Elements step by the member type's size; e.g. base 0x20000100,
                                // offset 8, uint16_t, i = 2 gives 0x20000100 + 8 + 4 = 0x2000010C.
                                uint elemAddr = addrValue + member.Offset + (uint)(i * GetTypeSizeAndAlign(member.Type).Size);
                                AllVariables.Add(new McuVariable
                                {
                                    Name = $"{name}.{member.Name}[{i}]",
                                    AddressHex = "0x" + elemAddr.ToString("X8"),
                                    AddressValue = elemAddr,
                                    DataType = member.Type,
                                    SizeBytes = (int)GetTypeSizeAndAlign(member.Type).Size,
                                    IsSelected = false
                                });
                            }
                        }
                        else
                        {
                            uint elemAddr = addrValue + member.Offset;
                            AllVariables.Add(new McuVariable
                            {
                                Name = name + "." + member.Name,
                                AddressHex = "0x" + elemAddr.ToString("X8"),
                                AddressValue = elemAddr,
                                DataType = member.Type,
                                SizeBytes = (int)GetTypeSizeAndAlign(member.Type).Size,
                                IsSelected = false
                            });
                        }
                    }
                }
                else
                {
                    // Only this branch checks for an existing entry with the same name, so the
                    // first map line for a plain symbol wins and later ones are dropped.
                    if (!AllVariables.Exists(v => v.Name == name))
                    {
                        // AddressHex keeps the map's own text here, while struct members get the
                        // formatted eight-digit form.
                        AllVariables.Add(new McuVariable
                        {
                            Name = name,
                            AddressHex = addrStr,
                            AddressValue = addrValue,
                            DataType = dataType,
                            SizeBytes = sizeValue,
                            IsSelected = false
                        });
                    }
                }
            }
        }
        
        // Previous choices are reapplied before the list is shown, so restored rows appear already
        // checked and coloured.
        RestorePreviousSelections();
        RefreshVariableList();
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Ignored after close or while a browse and import are in progress.
        if (_isClosed || _browsing) return;
        // Pending cell and row edits are committed first, so a colour or scale still being typed
        // reaches the bound object before it is copied.
        DgVariables.CommitEdit(DataGridEditingUnit.Cell, true);
        DgVariables.CommitEdit(DataGridEditingUnit.Row, true);
        // Copies are returned, so later edits to the rows in this window don't reach the caller's
        // list.
        SelectedVariables = AllVariables
            .Where(variable => variable.IsSelected)
            .Select(variable => new McuVariable
            {
                IsSelected = true,
                Name = variable.Name,
                AddressHex = variable.AddressHex,
                AddressValue = variable.AddressValue,
                DataType = variable.DataType,
                SizeBytes = variable.SizeBytes,
                LineColor = variable.LineColor,
                ScaleMode = variable.ScaleMode,
                ScaleValue = variable.ScaleValue
            })
            .ToList();
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Returns true only when both the source parse and the map parse finished; on false the window
    /// shows exactly what it showed before.
    /// </summary>
    private bool LoadMapFile(string mapFilePath)
    {
        // The new selection replaces this list only after the whole directory and map parse succeeds.
        var previousVariables = AllVariables;
        var previousStructs = _parsedStructs;
        var previousTypes = _variableTypes;
        string previousFilePath = TxtFilePath.Text;
        try
        {
            // Fresh tables are assigned before parsing because ParseCSourceFiles clears its tables
            // in place; clearing the old instances would also empty the snapshots taken above.
            _parsedStructs = new Dictionary<string, StructDef>();
            _variableTypes = new Dictionary<string, string>();

            // Source parsing must come before the map parse, which looks up types and struct
            // layouts by name.
            var projectRoot = FindProjectRoot(mapFilePath);
            var sourceFiles = GetProjectSourceFiles(projectRoot);
            ParseCSourceFiles(sourceFiles);
            ParseMapFile(mapFilePath);
            // The displayed path changes only after both parses have succeeded.
            TxtFilePath.Text = mapFilePath;
            return true;
        }
        catch (Exception ex) when (!Diagnostics.FailurePolicy.IsFatal(ex))
        {
            ApplicationErrors.Report(ex, "Variable selection: MAP import failed; previous selection retained", true);
            // Restores all four pieces of state and shows the old list again, so a failed import
            // leaves the window as it was.
            AllVariables = previousVariables;
            _parsedStructs = previousStructs;
            _variableTypes = previousTypes;
            TxtFilePath.Text = previousFilePath;
            RefreshVariableList();
            return false;
        }
    }

    private void VariableSelection_Checked(object sender, RoutedEventArgs e)
    {
        // Each row's checkbox has that row's McuVariable as its DataContext; any other sender is
        // ignored.
        if (!(sender is CheckBox checkBox) || !(checkBox.DataContext is McuVariable variable))
            return;

        variable.IsSelected = true;

        string variableKey = GetVariableKey(variable);
        bool hadSavedColor = _previousVariables.ContainsKey(variableKey);
        bool alreadyAutoColored = _autoColoredVariables.Contains(variableKey);

        // Colour selection should make new plot entries visually distinct, but should not
        // overwrite a colour inherited from a previous session or a deliberate user edit.
        if (!hadSavedColor && !alreadyAutoColored)
        {
            _autoColoredVariables.Add(variableKey);

            // Colours of the other checked rows count as used, compared case-insensitively, so a
            // hand-typed "#00e5ff" blocks "#00E5FF".
            var usedColors = new HashSet<string>(
                AllVariables
                    .Where(item => item.IsSelected && !ReferenceEquals(item, variable))
                    .Select(item => item.LineColor),
                StringComparer.OrdinalIgnoreCase);

            var availableColors = _lineColorPalette
                .Where(color => !usedColors.Contains(color))
                .ToList();

            // When every palette entry is taken, e.g. by 13 other rows holding all 13 colours, the
            // whole palette is used again and a colour may repeat.
            if (availableColors.Count == 0)
                availableColors = _lineColorPalette.ToList();

            variable.LineColor =
                availableColors[_randomColor.Next(availableColors.Count)];

            // Refreshes the grid items so the Color column is redrawn with the new value.
            DgVariables.Items.Refresh();
        }
    }

    private void VariableSelection_Unchecked(object sender, RoutedEventArgs e)
    {
        if (!(sender is CheckBox checkBox) || !(checkBox.DataContext is McuVariable variable))
            return;

        variable.IsSelected = false;
        // With the selected-only filter on, the unchecked row has to leave the list; without the
        // filter nothing else changes.
        if (ChkShowSelectedOnly.IsChecked == true)
        {
            if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // Queued rather than run inline, so the row whose checkbox raised this event is not
            // removed from the grid while that event is still being handled; the closed and
            // shutdown checks are repeated when the callback runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosed || Dispatcher.HasShutdownStarted) return;
                try
                {
                    RefreshVariableList();
                }
                catch (Exception ex) when (!Diagnostics.FailurePolicy.IsFatal(ex))
                {
                    // A failure here is reported, and the grid keeps its current rows.
                    ApplicationErrors.Report(ex, "Variable selection: refreshing the selected variables", true);
                }
            }));
        }
    }
}
