/*
 * Translates the text of WPF elements as they load and re-translates them when the language
 * changes, while keeping each element's original English text, font, flow direction, language and
 * alignment so they can be restored. Initialize registers class-wide Loaded and Unloaded handlers.
 * Apply(root) marks a subtree for observation, walks its logical and visual trees, and attaches
 * one ElementState per element; states live in a weak table keyed by element. Each attached state
 * watches its text properties, re-translates from the stored English source through TextCatalog,
 * and then sets font, FlowDirection, Language and alignment. SetLanguage must run on the
 * application's dispatcher thread, and it re-applies every live state before raising
 * LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelriDor.Localization
{
    public static class UiLocalization
    {
        /// <summary>
        /// Inherited flag; when set on a container, every descendant keeps its text untranslated.
        /// When the effective value changes on an element that already has a state, ScopeChanged
        /// re-applies that state.
        /// </summary>
        public static readonly DependencyProperty PreserveTextProperty =
            DependencyProperty.RegisterAttached(
                "PreserveText", typeof(bool), typeof(UiLocalization),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.Inherits,
                    ScopeChanged));

        /// <summary>
        /// Not inherited; opts one data-bound element into translation of its bound text. It also
        /// overrides the binding-path keyword test in IsTechnical, but not the PreserveText or
        /// editor checks that come before that test.
        /// </summary>
        public static readonly DependencyProperty LocalizeBindingProperty =
            DependencyProperty.RegisterAttached(
                "LocalizeBinding", typeof(bool), typeof(UiLocalization),
                new FrameworkPropertyMetadata(false, ScopeChanged));

        /// <summary>
        /// Inherited per-subtree layout policy, defaulting to Inherit; ApplyTypography treats
        /// Localized and MaintainLTR specially and restores the original flow otherwise.
        /// </summary>
        public static readonly DependencyProperty LayoutDirectionProperty =
            DependencyProperty.RegisterAttached(
                "LayoutDirection", typeof(UiLayoutDirection), typeof(UiLocalization),
                new FrameworkPropertyMetadata(
                    UiLayoutDirection.Inherit,
                    FrameworkPropertyMetadataOptions.Inherits,
                    ScopeChanged));

        /// <summary>
        /// When a TextBlock has a value here, that value becomes its English source, and the block
        /// is rendered through RenderDisplay instead of its own Text or Runs.
        /// </summary>
        public static readonly DependencyProperty DisplayTextProperty =
            DependencyProperty.RegisterAttached(
                "DisplayText", typeof(string), typeof(UiLocalization),
                new FrameworkPropertyMetadata(null, DisplaySourceChanged));

        /// <summary>
        /// Private and inherited, so setting it on a root raises ObservationChanged on each
        /// descendant whose value becomes true, and that handler subscribes Loaded and Unloaded on
        /// each such element.
        /// </summary>
        private static readonly DependencyProperty ObserveTreeProperty =
            DependencyProperty.RegisterAttached(
                "ObserveTree", typeof(bool), typeof(UiLocalization),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, ObservationChanged));

        /// <summary>
        /// The weak table does not keep elements alive; a state disappears together with its
        /// element, so each element gets at most one state.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, ElementState> States =
            new ConditionalWeakTable<DependencyObject, ElementState>();

        /// <summary>
        /// Weak references to every state that has been attached at least once; SetLanguage walks
        /// this list and prunes dead references.
        /// </summary>
        private static readonly List<WeakReference<ElementState>> LiveStates = new List<WeakReference<ElementState>>();
        /// <summary>
        /// The font is built on first use, after the app's base directory is known.
        /// </summary>
        private static readonly Lazy<FontFamily> PersianFont = new Lazy<FontFamily>(CreatePersianFont);
        private static readonly FontFamily EnglishFont = new FontFamily("Segoe UI");
        /// <summary>
        /// Guards Initialize so the class handlers are registered only once.
        /// </summary>
        private static bool _initialized;

        public static UiLanguage CurrentLanguage => TextCatalog.CurrentLanguage;
        public static FontFamily PersianFontFamily => PersianFont.Value;
        public static string PersianFontSource =>
            System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Vazirmatn-Regular.ttf"))
                ? new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts") + System.IO.Path.DirectorySeparatorChar, UriKind.Absolute).AbsoluteUri + "#Vazirmatn"
                : "/" + typeof(UiLocalization).Assembly.GetName().Name + ";component/Assets/Fonts/#Vazirmatn";

        /// <summary>
        /// Raised with a null sender, and only when the language actually changes, after all live
        /// states have been re-applied.
        /// </summary>
        public static event EventHandler LanguageChanged;

        public static string T(string english) => TextCatalog.T(english);
        public static string Format(string english, params object[] values) => TextCatalog.Format(english, values);
        /// <summary>
        /// Any character in U+0600..U+06FF selects the Persian font; null or text without such
        /// characters selects the English font.
        /// </summary>
        public static FontFamily FontFamilyForText(string text) => ContainsPersian(text) ? PersianFontFamily : EnglishFont;

        public static bool GetPreserveText(DependencyObject target) => (bool)target.GetValue(PreserveTextProperty);
        public static void SetPreserveText(DependencyObject target, bool value) => target.SetValue(PreserveTextProperty, value);
        public static bool GetLocalizeBinding(DependencyObject target) => (bool)target.GetValue(LocalizeBindingProperty);
        public static void SetLocalizeBinding(DependencyObject target, bool value) => target.SetValue(LocalizeBindingProperty, value);
        public static UiLayoutDirection GetLayoutDirection(DependencyObject target) => (UiLayoutDirection)target.GetValue(LayoutDirectionProperty);
        public static void SetLayoutDirection(DependencyObject target, UiLayoutDirection value) => target.SetValue(LayoutDirectionProperty, value);
        public static string GetDisplayText(DependencyObject target) => (string)target.GetValue(DisplayTextProperty);
        public static void SetDisplayText(DependencyObject target, string value) => target.SetValue(DisplayTextProperty, value);

        public static void Initialize()
        {
            // Repeated calls are cheap because of this flag, which lets SetLanguage, Apply and
            // ElementLoaded each call Initialize freely.
            if (_initialized)
                return;
            _initialized = true;
            // The final argument true makes the handler run even for events already marked
            // handled, so every FrameworkElement that loads in the application reaches
            // ElementLoaded.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(ElementLoaded), true);
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.UnloadedEvent,
                new RoutedEventHandler(ElementUnloaded), true);
        }

        public static void SetLanguage(UiLanguage language)
        {
            TextCatalog.LanguageCode(language);
            // VerifyAccess throws when the caller is not on the UI thread; all of the state work
            // below touches UI elements.
            if (Application.Current != null)
                Application.Current.Dispatcher.VerifyAccess();
            Initialize();
            // Thread cultures are set before the early return, so calling again with the current
            // language still refreshes them.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(language == UiLanguage.Persian ? "fa-IR" : "en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            if (CurrentLanguage == language)
                return;
            TextCatalog.CurrentLanguage = language;
            // Live states are snapshotted first, iterating backwards so RemoveAt does not shift
            // entries not yet visited; applying then happens on the snapshot.
            var live = new List<ElementState>(LiveStates.Count);
            for (int i = LiveStates.Count - 1; i >= 0; i--)
            {
                if (LiveStates[i].TryGetTarget(out var state))
                    live.Add(state);
                else
                    LiveStates.RemoveAt(i);
            }
            foreach (var state in live)
                state.Apply();
            // Listeners run only after every element has been updated, so what they read is
            // already in the new language.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void Apply(DependencyObject root)
        {
            Initialize();
            if (root == null)
                return;
            // SetCurrentValue keeps any existing binding on the property; the value change itself
            // subscribes the instance Loaded and Unloaded handlers throughout the subtree through
            // inheritance.
            root.SetCurrentValue(ObserveTreeProperty, true);
            ApplyTree(root);
        }

        private static void ApplyTree(DependencyObject root)
        {
            VisitTree(root, true);
        }

        /// <summary>
        /// Collects every node reachable from root, with elements[0] being root itself. With attach
        /// true, only nodes whose recorded parent chain still reaches root right now are attached;
        /// with attach false, every captured node that has a state is detached without that check.
        /// </summary>
        private static void VisitTree(DependencyObject root, bool attach)
        {
            var elements = new List<TreeEntry>();
            var entries = new Dictionary<DependencyObject, TreeEntry>();
            CaptureTree(root, null, false, entries, elements);
            if (elements.Count == 0)
                return;
            foreach (var entry in elements)
            {
                // A fresh visited set per entry keeps each connectivity check independent, so a
                // node rejected through one path can still be reached through another.
                if (attach && IsConnected(entry, elements[0], new HashSet<TreeEntry>()))
                    Attach(entry.Element);
                else if (!attach && States.TryGetValue(entry.Element, out var state))
                    state.Detach();
            }
        }

        /// <summary>
        /// Depth-first capture over logical children, then visual children. A node reached through
        /// both trees gets one entry holding several parent edges.
        /// </summary>
        private static void CaptureTree(
            DependencyObject root,
            TreeEntry parent,
            bool visual,
            Dictionary<DependencyObject, TreeEntry> entries,
            List<TreeEntry> elements)
        {
            if (root == null)
                return;
            // A node seen before only gains the extra edge and is not walked again, which stops
            // repeated visits and loops between the two trees.
            if (entries.TryGetValue(root, out var entry))
            {
                if (parent != null)
                    entry.Parents.Add(new TreeParent(parent, visual));
                return;
            }
            entry = new TreeEntry(root);
            if (parent != null)
                entry.Parents.Add(new TreeParent(parent, visual));
            entries.Add(root, entry);
            elements.Add(entry);
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                // Inlines are left out because a TextBlock's own state handles its Runs; walking
                // them would give those Runs independent states as well.
                if (child is DependencyObject dependency && child is not Inline)
                    CaptureTree(dependency, entry, false, entries, elements);
            }
            // VisualTreeHelper accepts only Visual or Visual3D nodes, so other objects contribute
            // logical children only.
            if (root is System.Windows.Media.Visual || root is System.Windows.Media.Media3D.Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                    CaptureTree(VisualTreeHelper.GetChild(root, i), entry, true, entries, elements);
            }
        }

        /// <summary>
        /// Searches upward through recorded edges that are still valid now, so an element moved out
        /// of the tree after capture is not attached. checkedEntries stops cycles and returns false
        /// for a node already explored.
        /// </summary>
        private static bool IsConnected(TreeEntry entry, TreeEntry root, HashSet<TreeEntry> checkedEntries)
        {
            if (ReferenceEquals(entry, root))
                return true;
            if (!checkedEntries.Add(entry))
                return false;
            foreach (var parent in entry.Parents)
            {
                if (IsCurrentEdge(parent, entry.Element) && IsConnected(parent.Entry, root, checkedEntries))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A visual edge must match the live visual parent. A logical edge holds if the child
        /// reports that parent or if the parent still enumerates the child, so an item listed by a
        /// host whose Parent points elsewhere still counts.
        /// </summary>
        private static bool IsCurrentEdge(TreeParent parent, DependencyObject child)
        {
            if (parent.Visual)
                return ReferenceEquals(VisualTreeHelper.GetParent(child), parent.Entry.Element);
            if (ReferenceEquals(LogicalTreeHelper.GetParent(child), parent.Entry.Element))
                return true;
            foreach (var logicalChild in LogicalTreeHelper.GetChildren(parent.Entry.Element))
            {
                if (ReferenceEquals(logicalChild, child))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One recorded edge: the parent entry, plus whether it came from the visual tree or the
        /// logical tree.
        /// </summary>
        private readonly struct TreeParent
        {
            internal TreeParent(TreeEntry entry, bool visual)
            {
                Entry = entry;
                Visual = visual;
            }

            internal TreeEntry Entry { get; }
            internal bool Visual { get; }
        }

        /// <summary>
        /// A captured node together with every edge by which the walk reached it.
        /// </summary>
        private sealed class TreeEntry
        {
            internal TreeEntry(DependencyObject element)
            {
                Element = element;
            }

            internal DependencyObject Element { get; }
            internal List<TreeParent> Parents { get; } = new List<TreeParent>();
        }

        /// <summary>
        /// Returns true on the first character in the Arabic block U+0600..U+06FF, which covers
        /// Persian letters and digits; null and empty text return false.
        /// </summary>
        internal static bool ContainsPersian(string text)
        {
            if (text == null)
                return false;
            foreach (char value in text)
            {
                if (value >= '\u0600' && value <= '\u06FF')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the font file on disk, resolved relative to the application base directory, and
        /// otherwise loads it from this assembly's resources through a pack URI.
        /// </summary>
        private static FontFamily CreatePersianFont()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts"), "Vazirmatn-Regular.ttf");
            if (System.IO.File.Exists(dir))
                return new FontFamily(new Uri(AppContext.BaseDirectory, UriKind.Absolute), "./Assets/Fonts/#Vazirmatn");
            string assemblyName = typeof(UiLocalization).Assembly.GetName().Name;
            return new FontFamily(new Uri("pack://application:,,,/" + assemblyName + ";component/", UriKind.Absolute), "./Assets/Fonts/#Vazirmatn");
        }

        /// <summary>
        /// Both the class handler and the instance handler can deliver the same Loaded event; the
        /// second call returns here because the state is already attached. Otherwise Apply walks
        /// and attaches the element's whole subtree.
        /// </summary>
        private static void ElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject element)
                return;
            if (States.TryGetValue(element, out var state) && state.IsAttached)
                return;
            Apply(element);
        }

        private static void ElementUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading a window or user control detaches its entire captured subtree in one walk;
            // any other element detaches only its own state, including its child states.
            if (sender is Window || sender is System.Windows.Controls.UserControl)
            {
                VisitTree(sender as DependencyObject, false);
                return;
            }
            if (sender is DependencyObject element && States.TryGetValue(element, out var state))
                state.Detach();
        }

        private static void ScopeChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (States.TryGetValue(target, out var state))
                state.Apply();
        }

        /// <summary>
        /// Only TextBlocks that already have a state react here; a state created later reads the
        /// display source in its constructor.
        /// </summary>
        private static void DisplaySourceChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is TextBlock && States.TryGetValue(target, out var state))
                state.DisplaySourceChanged();
        }

        /// <summary>
        /// True whenever the value comes from anything other than the default: a local value,
        /// style, binding expression or SetCurrentValue.
        /// </summary>
        private static bool HasDisplaySource(TextBlock target)
        {
            var source = DependencyPropertyHelper.GetValueSource(target, DisplayTextProperty);
            return source.BaseValueSource != BaseValueSource.Default || source.IsExpression || source.IsCurrent;
        }

        /// <summary>
        /// Because ObserveTree inherits, this runs on each descendant FrameworkElement as well.
        /// Turning it off unsubscribes and detaches that element's state.
        /// </summary>
        private static void ObservationChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is not FrameworkElement element)
                return;
            if ((bool)e.NewValue)
            {
                element.Loaded += ElementLoaded;
                element.Unloaded += ElementUnloaded;
            }
            else
            {
                element.Loaded -= ElementLoaded;
                element.Unloaded -= ElementUnloaded;
                if (States.TryGetValue(element, out var state))
                    state.Detach();
            }
        }

        /// <summary>
        /// GetValue creates the state only once per element. Attach returns true only on the
        /// state's first listing, so LiveStates holds one reference per state, while Apply runs on
        /// every call so reattaching refreshes the text.
        /// </summary>
        private static void Attach(DependencyObject element)
        {
            if (element == null)
                return;
            var state = States.GetValue(element, item => new ElementState(item));
            if (state.Attach())
                LiveStates.Add(new WeakReference<ElementState>(state));
            state.Apply();
        }

        /// <summary>
        /// Unbound properties are always translatable. Bound ones are translatable only with
        /// LocalizeBinding, or when the simple type name of the DataContext and the binding path
        /// are in the list below. Example: a DataContext of type DiagnosticDisplayItem bound to
        /// "Interpretation" is translated, while the same context bound to "Value" is not.
        /// </summary>
        private static bool CanTranslateBinding(DependencyObject target, DependencyProperty property)
        {
            if (!BindingOperations.IsDataBound(target, property))
                return true;
            if (GetLocalizeBinding(target))
                return true;
            if (target is not FrameworkElement element)
                return false;
            string path = BindingOperations.GetBinding(target, property)?.Path?.Path;
            string contextType = element.DataContext?.GetType().Name;
            switch (contextType)
            {
                case "ServiceEvidenceItem":
                    return path == "Title" || path == "StatusText" || path == "Evidence" || path == "Recommendation";
                case "ServicePanelStressItem":
                    return path == "Name" || path == "Explanation" || path == "SeverityText";
                case "DiagnosticDisplayItem":
                    return path == "Name" || path == "Interpretation";
                default:
                    return false;
            }
        }

        /// <summary>
        /// The checks run in priority order. PreserveText, editors and parts inside an editor's
        /// template are technical before LocalizeBinding is consulted; after that, binding paths
        /// are matched by lowercase substring, then element names.
        /// </summary>
        private static bool IsTechnical(DependencyObject target)
        {
            if (GetPreserveText(target))
                return true;
            if (target is TextBox || target is PasswordBox)
                return true;
            if (target is FrameworkElement templated && EditableTemplateOwner(templated) != null)
                return true;
            if (GetLocalizeBinding(target))
                return false;
            if (target is FrameworkElement element)
            {
                foreach (var property in new[] { TextBlock.TextProperty, ContentControl.ContentProperty })
                {
                    string path = BindingOperations.GetBinding(target, property)?.Path?.Path?.ToLowerInvariant() ?? string.Empty;
                    // Matching is by substring. Example: the path "Drive.RawBytes" lowercases to
                    // "drive.rawbytes", which contains "raw", so the element is technical.
                    foreach (string keyword in new[] { "path", "filename", "bytes", "hex", "ascii", "cells", "details", "raw", "address", "register", "duration", "value", "code" })
                    {
                        if (path.Contains(keyword))
                            return true;
                    }
                }
                string name = element.Name ?? string.Empty;
                if (name == "ActiveDriveText" || name == "DriveNameText" || name == "DetailTextBox" || name == "FrameDetailText")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Climbs visual parents and returns the first TextBox or PasswordBox ancestor. The climb
        /// stops at a parent that is not a Visual, and an editor passed in directly returns null so
        /// it is never its own owner.
        /// </summary>
        private static Control EditableTemplateOwner(FrameworkElement element)
        {
            if (element is TextBox || element is PasswordBox)
                return null;
            var current = VisualTreeHelper.GetParent(element);
            while (current != null)
            {
                if (current is TextBox textBox)
                    return textBox;
                if (current is PasswordBox passwordBox)
                    return passwordBox;
                current = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : null;
            }
            return null;
        }

        /// <summary>
        /// Per-element record of the English text for each watched property, held in slots, plus
        /// child states for Runs or grid columns. The element's original typography is captured
        /// once, when the state is created, and the state is reused across detach and reattach, so
        /// later restores return to those first values.
        /// </summary>
        private sealed class ElementState
        {
            private readonly DependencyObject _element;
            private readonly List<TextSlot> _slots = new List<TextSlot>();
            private readonly List<ElementState> _children = new List<ElementState>();
            private readonly DependencyProperty _fontProperty;
            private readonly FontFamily _originalFont;
            private readonly FlowDirection _originalFlow;
            private readonly object _originalFlowLocalValue;
            private readonly XmlLanguage _originalLanguage;
            private readonly TextAlignment _originalTextAlignment;
            /// <summary>
            /// NaN means automatic line height, matching TextBlock's default, and is kept as-is in
            /// ApplyTypography.
            /// </summary>
            private readonly double _originalLineHeight = double.NaN;
            private readonly HorizontalAlignment _originalHorizontalAlignment;
            private bool _attached;
            /// <summary>
            /// Set once the state is in LiveStates; it stays set across detach and reattach so the
            /// state is not listed twice.
            /// </summary>
            private bool _listed;
            /// <summary>
            /// Re-entrancy guard: values written during Apply raise change notifications, and
            /// without this flag Changed would store the translation as the new English source.
            /// </summary>
            private bool _applying;
            /// <summary>
            /// Collapses repeated tab or container events into one queued tree walk.
            /// </summary>
            private bool _treeRefreshPending;
            private bool _usesDisplayText;
            /// <summary>
            /// Last string passed to RenderDisplay, used to skip rebuilding identical inlines.
            /// </summary>
            private string _lastRenderedDisplay;

            internal bool IsAttached => _attached;

            internal ElementState(DependencyObject element)
            {
                _element = element;
                // TextBlock is tested first because it is not a Control. Elements matching none of
                // these types have no font property, and their font is left alone.
                if (element is TextBlock)
                    _fontProperty = TextBlock.FontFamilyProperty;
                else if (element is Control)
                    _fontProperty = Control.FontFamilyProperty;
                else if (element is TextElement)
                    _fontProperty = TextElement.FontFamilyProperty;
                if (_fontProperty != null)
                {
                    _originalFont = element.GetValue(_fontProperty) as FontFamily;
                    // When an inherited font is already the Persian one, for example because a
                    // parent was switched first, the English font is recorded instead so switching
                    // back to English does not keep the Persian face. A Persian font set locally
                    // is kept.
                    if (_originalFont?.Source.IndexOf("Vazirmatn", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        DependencyPropertyHelper.GetValueSource(element, _fontProperty).BaseValueSource == BaseValueSource.Inherited)
                    {
                        _originalFont = EnglishFont;
                    }
                }
                if (element is FrameworkElement frameworkElement)
                {
                    _originalFlow = frameworkElement.FlowDirection;
                    // The local value, or UnsetValue, tells RestoreFlow whether to clear
                    // FlowDirection back to inheritance or to set it explicitly.
                    _originalFlowLocalValue = frameworkElement.ReadLocalValue(FrameworkElement.FlowDirectionProperty);
                    _originalLanguage = frameworkElement.Language;
                    _originalHorizontalAlignment = frameworkElement.HorizontalAlignment;
                }
                if (element is TextBlock block)
                {
                    _originalLineHeight = block.LineHeight;
                    _usesDisplayText = HasDisplaySource(block);
                    // A single data-bound Run is sent to the per-Run path, so that Run's own state
                    // applies its binding checks instead of the block's Text slot.
                    bool boundRunOnly = block.Inlines.FirstInline is Run boundRun &&
                                        BindingOperations.IsDataBound(boundRun, Run.TextProperty);
                    bool runOnly = block.Inlines.Count == 1 &&
                                   block.Inlines.FirstInline is Run &&
                                   !boundRunOnly;
                    // A display source wins. An empty block or a single unbound Run is handled
                    // through Text. Anything else gets one child state per Run, including Runs
                    // nested in Spans, so inline formatting survives. Example: "Hello " followed
                    // by a Bold Run gives two child states.
                    if (_usesDisplayText)
                        Add(DisplayTextProperty);
                    else if (block.Inlines.Count == 0 || runOnly)
                        Add(TextBlock.TextProperty);
                    else
                    {
                        foreach (var inline in block.Inlines)
                            AddInlineChildren(inline);
                    }
                }
                if (element is TextBlock textBlock)
                    _originalTextAlignment = textBlock.TextAlignment;
                if (element is TextBox)
                    Add(TextBox.TextProperty);
                if (element is TextBox sourceEditor)
                    _originalTextAlignment = sourceEditor.TextAlignment;
                if (element is AccessText)
                    Add(AccessText.TextProperty);
                if (element is Run)
                    Add(Run.TextProperty);
                if (element is Window)
                    Add(Window.TitleProperty);
                // Only string values are stored; a non-string tooltip gives a null English value,
                // which Apply skips.
                if (element is FrameworkElement)
                {
                    Add(FrameworkElement.ToolTipProperty);
                    Add(System.Windows.Automation.AutomationProperties.NameProperty);
                }
                if (element is ContentPresenter)
                    Add(ContentPresenter.ContentProperty);
                // Columns are not Visuals, so the tree walk never reaches them; child states let
                // their headers translate. Columns are read only once, here.
                if (element is DataGrid grid && grid.Name != "LiveDataGrid" && !GetPreserveText(grid))
                {
                    foreach (DataGridColumn column in grid.Columns)
                        _children.Add(States.GetValue(column, _ => new ElementState(column)));
                }
                if (element is DataGridColumn)
                    Add(DataGridColumn.HeaderProperty);
            }

            /// <summary>
            /// Runs get states and Spans are searched recursively; other inline types are ignored.
            /// </summary>
            private void AddInlineChildren(Inline inline)
            {
                if (inline is Run run)
                    _children.Add(States.GetValue(run, _ => new ElementState(run)));
                else if (inline is Span span)
                {
                    foreach (var child in span.Inlines)
                        AddInlineChildren(child);
                }
            }

            /// <summary>
            /// Provides the text used for font and direction choices. With child Runs the Runs are
            /// concatenated, so Persian text in any Run counts.
            /// </summary>
            private string DisplayText(TextBlock block)
            {
                if (_children.Count == 0)
                    return block.Text;
                var text = new StringBuilder();
                AppendInlineText(block.Inlines, text);
                return text.ToString();
            }

            /// <summary>
            /// LineBreak contributes '\n'; inline types other than Run, Span and LineBreak add
            /// nothing.
            /// </summary>
            private static void AppendInlineText(InlineCollection inlines, StringBuilder text)
            {
                foreach (var inline in inlines)
                {
                    if (inline is Run run)
                        text.Append(run.Text);
                    else if (inline is Span span)
                        AppendInlineText(span.Inlines, text);
                    else if (inline is LineBreak)
                        text.Append('\n');
                }
            }

            private void Add(DependencyProperty property)
            {
                // The current value becomes the English source; a non-string value gives null.
                _slots.Add(new TextSlot(property, _element.GetValue(property) as string));
            }

            /// <summary>
            /// Switches a TextBlock from Text or Run slots to the DisplayText slot, at most once.
            /// The Text slot and its handler are removed, and the child Run states are detached,
            /// because RenderDisplay replaces the inlines. The new slot is observed here only if
            /// the state is already attached, since Attach observes all slots otherwise.
            /// </summary>
            private void AdoptDisplaySource()
            {
                if (_usesDisplayText)
                    return;
                _usesDisplayText = true;
                for (int index = _slots.Count - 1; index >= 0; index--)
                {
                    if (_slots[index].Property == TextBlock.TextProperty)
                    {
                        var oldSlot = _slots[index];
                        if (_attached)
                            oldSlot.Descriptor?.RemoveValueChanged(_element, oldSlot.Handler);
                        _slots.RemoveAt(index);
                    }
                }
                foreach (var child in _children)
                    child.Detach();
                _children.Clear();
                Add(DisplayTextProperty);
                if (_attached)
                    ObserveSlot(_slots[_slots.Count - 1]);
            }

            internal void DisplaySourceChanged()
            {
                AdoptDisplaySource();
                foreach (var slot in _slots)
                {
                    if (slot.Property == DisplayTextProperty)
                    {
                        // LastDisplayed is kept equal to English so a later ObserveSlot does not
                        // mistake this value for an outside change.
                        slot.English = _element.GetValue(DisplayTextProperty) as string;
                        slot.LastDisplayed = slot.English;
                        break;
                    }
                }
                Apply();
            }

            internal bool Attach()
            {
                // Returns true only the first time the state is ever attached; every attach
                // re-subscribes handlers and attaches child states.
                if (_attached)
                    return false;
                if (_element is TextBlock displayBlock && HasDisplaySource(displayBlock))
                    AdoptDisplaySource();
                _attached = true;
                foreach (var slot in _slots)
                    ObserveSlot(slot);
                foreach (var child in _children)
                    child.Attach();
                // Tab switches and newly generated item containers bring in new elements, so both
                // schedule a re-walk of this subtree.
                if (_element is System.Windows.Controls.TabControl tabControl)
                    tabControl.SelectionChanged += TabSelectionChanged;
                if (_element is ItemsControl itemsHost)
                    itemsHost.ItemContainerGenerator.StatusChanged += ItemContainersGenerated;
                if (_listed)
                    return false;
                _listed = true;
                return true;
            }

            private void ObserveSlot(TextSlot slot)
            {
                // A value that differs from the last one this state wrote or accepted was changed
                // from outside, for example while detached, and becomes the new English source.
                // Example: English "Save" with its translation still displayed keeps "Save"; if
                // code meanwhile set "Open", the source becomes "Open".
                string current = _element.GetValue(slot.Property) as string;
                if (!Equals(current, slot.LastDisplayed))
                    slot.English = current;
                slot.LastDisplayed = current;
                // The descriptor is looked up for the element's runtime type; when it is null the
                // slot is simply not observed.
                slot.Descriptor = DependencyPropertyDescriptor.FromProperty(slot.Property, _element.GetType());
                slot.Handler = (sender, e) => Changed(slot);
                slot.Descriptor?.AddValueChanged(_element, slot.Handler);
            }

            internal void Detach()
            {
                // Safe to call repeatedly. The state stays in LiveStates, and Apply does nothing
                // until it is attached again.
                if (!_attached)
                    return;
                _attached = false;
                foreach (var slot in _slots)
                    slot.Descriptor?.RemoveValueChanged(_element, slot.Handler);
                foreach (var child in _children)
                    child.Detach();
                if (_element is System.Windows.Controls.TabControl tabControl)
                    tabControl.SelectionChanged -= TabSelectionChanged;
                if (_element is ItemsControl itemsHost)
                    itemsHost.ItemContainerGenerator.StatusChanged -= ItemContainersGenerated;
            }

            private void TabSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                // SelectionChanged bubbles, so selections inside nested lists or combo boxes
                // within the tab are ignored here.
                if (ReferenceEquals(e.Source, _element))
                    QueueTreeRefresh();
            }

            private void ItemContainersGenerated(object sender, EventArgs e)
            {
                if (_element is ItemsControl itemsHost &&
                    itemsHost.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    QueueTreeRefresh();
                }
            }

            private void QueueTreeRefresh()
            {
                // Only one refresh is pending per state, and none is queued once the dispatcher is
                // shutting down.
                if (_treeRefreshPending || _element is not FrameworkElement root || root.Dispatcher.HasShutdownStarted || root.Dispatcher.HasShutdownFinished)
                    return;
                _treeRefreshPending = true;
                // Loaded priority runs after the pending layout work that creates the new
                // elements. The walk runs only if the state is still attached and the element is
                // still loaded.
                root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    _treeRefreshPending = false;
                    if (_attached && root.IsLoaded)
                        ApplyTree(root);
                }));
            }

            private void Changed(TextSlot slot)
            {
                // Ignores the notifications caused by this state's own writes.
                if (_applying)
                    return;
                // Text set from outside at runtime becomes the new English source and is
                // re-translated at once.
                slot.English = _element.GetValue(slot.Property) as string;
                slot.LastDisplayed = slot.English;
                Apply();
            }

            internal void Apply()
            {
                // Detached states are left untouched.
                if (!_attached || _applying)
                    return;
                _applying = true;
                try
                {
                    if (_element is TextBlock displayBlock && HasDisplaySource(displayBlock))
                        AdoptDisplaySource();
                    foreach (var slot in _slots)
                    {
                        // A DisplayText block is re-rendered even when translation is skipped, so
                        // its embedding marks are still split into directional spans.
                        if (slot.Property == DisplayTextProperty && _element is TextBlock block)
                        {
                            string rendered = GetPreserveText(block) || !CanTranslateBinding(block, DisplayTextProperty)
                                ? slot.English
                                : T(slot.English);
                            RenderDisplay(block, rendered);
                            slot.LastDisplayed = slot.English;
                            continue;
                        }
                        // Null covers non-string content and tooltips as well as unset text.
                        if (slot.English == null)
                            continue;
                        // PreserveText skips every slot. A TextBox's text is never translated. A
                        // technical element keeps its text properties, but its tooltip, automation
                        // name and title still translate.
                        if (GetPreserveText(_element) ||
                            (_element is TextBox && slot.Property == TextBox.TextProperty) ||
                            (IsTechnical(_element) && (slot.Property == TextBlock.TextProperty ||
                             slot.Property == AccessText.TextProperty ||
                             slot.Property == Run.TextProperty)))
                        {
                            continue;
                        }

                        // Presenter content usually comes from a template binding, so
                        // SafePresenter decides for presenters instead of the plain binding check.
                        var presenter = _element as ContentPresenter;
                        if (presenter != null && !SafePresenter(presenter))
                            continue;
                        if (presenter == null && !CanTranslateBinding(_element, slot.Property))
                            continue;

                        // Translation always starts from the stored English source, so repeated
                        // language switches never translate an already translated string.
                        string translated = T(slot.English);
                        // The comparison avoids needless writes and the change notifications they
                        // raise; SetCurrentValue keeps any binding on the property.
                        if (!Equals(_element.GetValue(slot.Property), translated))
                            _element.SetCurrentValue(slot.Property, translated);
                        slot.LastDisplayed = translated;
                    }
                    foreach (var child in _children)
                        child.Apply();
                    // Typography runs after the children are applied, so DisplayText sees the
                    // Runs' translated text when detecting Persian.
                    ApplyTypography();
                }
                finally
                {
                    // The flag is cleared even if a write throws, so later changes are still
                    // observed.
                    _applying = false;
                }
            }

            private void RenderDisplay(TextBlock block, string text)
            {
                if (text == null)
                    text = string.Empty;
                // Identical text is skipped only if the current inlines still concatenate to it,
                // which guards against inlines replaced from elsewhere.
                if (Equals(_lastRenderedDisplay, text) && Equals(block.Text, text))
                {
                    var existing = new StringBuilder();
                    AppendInlineText(block.Inlines, existing);
                    if (Equals(existing.ToString(), text))
                        return;
                }
                var bidi = new List<Inline>();
                BuildDirectionalInlines(bidi, text, 0, text.Length);
                // Setting Text replaces the block's inlines with a single Run, so the built
                // inlines are added after it.
                block.SetCurrentValue(TextBlock.TextProperty, text);
                block.Inlines.Clear();
                foreach (var inline in bidi)
                    block.Inlines.Add(inline);
                _lastRenderedDisplay = text;
            }

            /// <summary>
            /// Splits text at matched U+202B or U+202A openings and U+202C closings, counting
            /// nested openings to find the partner. Each matched segment becomes a Span with
            /// right-to-left or left-to-right flow, the matching language and European digits; the
            /// marks are kept as Runs at both ends, and the inner text is split recursively.
            /// Example: "Drive ", U+202A, "C:", U+202C, " ready" gives a Run, an LTR Span and a
            /// Run.
            /// </summary>
            private static void BuildDirectionalInlines(List<Inline> output, string text, int start, int end)
            {
                int plainStart = start;
                for (int index = start; index < end; index++)
                {
                    char mark = text[index];
                    if (mark != '\u202B' && mark != '\u202A')
                        continue;
                    int depth = 1;
                    int next = index + 1;
                    while (next < end)
                    {
                        char value = text[next];
                        if (value == '\u202B' || value == '\u202A') depth++;
                        else if (value == '\u202C' && --depth == 0) break;
                        next++;
                    }
                    // An opening mark with no closing partner before end is left as ordinary text.
                    if (next == end)
                        continue;
                    if (index > plainStart)
                        output.Add(new Run(text.Substring(plainStart, index - plainStart)));
                    var span = new Span
                    {
                        FlowDirection = mark == '\u202B' ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                        Language = XmlLanguage.GetLanguage(mark == '\u202B' ? "fa-IR" : "en-US")
                    };
                    // Preserved so the inner Runs keep the exact text.
                    SetPreserveText(span, true);
                    NumberSubstitution.SetSubstitution(span, NumberSubstitutionMethod.European);
                    var children = new List<Inline> { new Run(mark.ToString()) };
                    BuildDirectionalInlines(children, text, index + 1, next);
                    children.Add(new Run("\u202C"));
                    foreach (var child in children)
                        span.Inlines.Add(child);
                    output.Add(span);
                    index = next;
                    plainStart = next + 1;
                }
                if (plainStart < end)
                    output.Add(new Run(text.Substring(plainStart, end - plainStart)));
            }

            /// <summary>
            /// Translates presenter content only when the owning control holds a literal string
            /// that passes the binding check. For header controls only the header presenter
            /// qualifies; a ComboBox's selection box qualifies when its items are declared and the
            /// selected item holds unbound string content. Every other presenter is left alone.
            /// </summary>
            private static bool SafePresenter(ContentPresenter presenter)
            {
                if (presenter.TemplatedParent is System.Windows.Controls.Primitives.ButtonBase button)
                    return button.Content is string && CanTranslateBinding(button, ContentControl.ContentProperty);
                if (presenter.TemplatedParent is HeaderedContentControl headeredControl)
                    return presenter.ContentSource == "Header" && headeredControl.Header is string && CanTranslateBinding(headeredControl, HeaderedContentControl.HeaderProperty);
                if (presenter.TemplatedParent is HeaderedItemsControl headeredItems)
                    return presenter.ContentSource == "Header" && headeredItems.Header is string && CanTranslateBinding(headeredItems, HeaderedItemsControl.HeaderProperty);
                if (presenter.TemplatedParent is Label label)
                    return label.Content is string && CanTranslateBinding(label, ContentControl.ContentProperty);
                if (presenter.TemplatedParent is ComboBoxItem comboItem)
                    return DeclaredLiteralItem(comboItem);
                if (presenter.TemplatedParent is ComboBox combo &&
                    combo.ItemsSource == null &&
                    combo.SelectedItem is ComboBoxItem selectedCombo)
                {
                    return selectedCombo.Content is string && !BindingOperations.IsDataBound(selectedCombo, ContentControl.ContentProperty);
                }
                if (presenter.TemplatedParent is ListBoxItem item)
                    return DeclaredLiteralItem(item);
                return false;
            }

            /// <summary>
            /// True only for an item that is its own data item, meaning declared directly rather
            /// than generated, in a host with no ItemsSource, holding unbound string content.
            /// </summary>
            private static bool DeclaredLiteralItem(ContentControl item)
            {
                var host = ItemsControl.ItemsControlFromItemContainer(item);
                return item.Content is string &&
                       !BindingOperations.IsDataBound(item, ContentControl.ContentProperty) &&
                       host != null &&
                       host.ItemsSource == null &&
                       ReferenceEquals(host.ItemContainerGenerator.ItemFromContainer(item), item);
            }

            private void ApplyTypography()
            {
                // Visual parts inside an editor's template keep their typography untouched.
                if (_element is FrameworkElement template && UiLocalization.EditableTemplateOwner(template) != null)
                    return;
                bool technical = IsTechnical(_element);
                string sourceFamily = _originalFont?.Source ?? string.Empty;
                // Matched by substring of the original font source. Example: "Cascadia Mono"
                // counts as monospaced. Such fonts are never swapped and are forced left-to-right.
                bool monospaced = sourceFamily.IndexOf("Consolas", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  sourceFamily.IndexOf("Cascadia", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  sourceFamily.IndexOf("Mono", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  sourceFamily.IndexOf("MDL2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  sourceFamily.IndexOf("Symbol", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  sourceFamily.IndexOf("Fluent Icons", StringComparison.OrdinalIgnoreCase) >= 0;
                string text =
                    _element is TextBlock block ? DisplayText(block) :
                    _element is AccessText access ? access.Text :
                    _element is TextBox textBox ? textBox.Text :
                    _element is Run run ? run.Text : null;
                if (_fontProperty != null)
                {
                    // The Persian font is used when the text contains Persian, or when the UI is
                    // Persian and the element is not technical; otherwise the original font
                    // returns. Example: a technical block showing a file path in Persian mode
                    // keeps its original font.
                    _element.SetCurrentValue(
                        _fontProperty,
                        !monospaced && (ContainsPersian(text) || (CurrentLanguage == UiLanguage.Persian && !technical))
                            ? PersianFontFamily
                            : _originalFont);
                }
                if (!(_element is FrameworkElement element))
                    return;
                // A preserved element with Persian text whose effective flow was right-to-left and
                // which had a local FlowDirection keeps that setting through RestoreFlow.
                bool retainLtr = GetPreserveText(element) &&
                                 ContainsPersian(text) &&
                                 _originalFlow == FlowDirection.RightToLeft &&
                                 _originalFlowLocalValue != DependencyProperty.UnsetValue;
                // Right-to-left applies only to Persian text in a non-monospaced element that is
                // either not technical or covered by retainLtr.
                bool useRtl = !monospaced && ContainsPersian(text) && (!technical || retainLtr);
                var policy = GetLayoutDirection(element);
                // An editable TextBox with Persian text flips to right-to-left unless it is
                // preserved, monospaced or under MaintainLTR.
                bool wouldReverseElement = element is TextBox && !monospaced && !GetPreserveText(element) && policy != UiLayoutDirection.MaintainLTR && ContainsPersian(text);
                // The element gets fa-IR only in Persian mode for right-to-left text or a
                // reversing editor, en-US for technical or monospaced elements, and its original
                // language otherwise.
                element.SetCurrentValue(
                    FrameworkElement.LanguageProperty,
                    CurrentLanguage == UiLanguage.Persian && (useRtl || wouldReverseElement)
                        ? XmlLanguage.GetLanguage("fa-IR")
                        : technical || monospaced
                            ? XmlLanguage.GetLanguage("en-US")
                            : _originalLanguage);
                bool textHost =
                    element is TextBlock ||
                    element is AccessText ||
                    element is TextBox ||
                    element is PasswordBox;
                // The flow rules below are checked in order and the first match wins. Example: a
                // Grid marked Localized in Persian mode has no text, no technical binding and no
                // font, so it reaches the Localized branch and becomes right-to-left, which
                // mirrors its layout.
                bool explicitLtr = monospaced || (technical && !wouldReverseElement);
                bool inheritScreenDirection = policy == UiLayoutDirection.Localized;
                bool localizedScreenFlow = inheritScreenDirection && CurrentLanguage == UiLanguage.Persian;
                if (retainLtr)
                {
                    RestoreFlow(element);
                }
                else if (explicitLtr)
                {
                    element.SetCurrentValue(
                        FrameworkElement.FlowDirectionProperty,
                        FlowDirection.LeftToRight);
                }
                else if (textHost && (useRtl || wouldReverseElement))
                {
                    element.SetCurrentValue(
                        FrameworkElement.FlowDirectionProperty,
                        FlowDirection.RightToLeft);
                }
                else if (policy == UiLayoutDirection.MaintainLTR)
                {
                    element.SetCurrentValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
                }
                else if (textHost && policy == UiLayoutDirection.Localized)
                {
                    element.SetCurrentValue(
                        FrameworkElement.FlowDirectionProperty,
                        FlowDirection.LeftToRight);
                }
                else if (policy == UiLayoutDirection.Localized)
                {
                    element.SetCurrentValue(
                        FrameworkElement.FlowDirectionProperty,
                        localizedScreenFlow ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
                }
                else
                {
                    RestoreFlow(element);
                }
                if (element is TextBlock || element is AccessText)
                {
                    // A left-aligned block holding right-to-left text is stretched so it fills its
                    // slot, letting its text alignment decide where the text sits.
                    element.SetCurrentValue(
                        FrameworkElement.HorizontalAlignmentProperty,
                        useRtl &&
                        _originalHorizontalAlignment == HorizontalAlignment.Left
                            ? HorizontalAlignment.Stretch
                            : _originalHorizontalAlignment);
                }
                if (element is TextBlock resolvedTextBlock)
                {
                    // Under right-to-left flow WPF mirrors Left, so the text starts at the right
                    // edge; Center and Justify are kept as they were.
                    resolvedTextBlock.SetCurrentValue(
                        TextBlock.TextAlignmentProperty,
                        useRtl &&
                        _originalTextAlignment != TextAlignment.Center &&
                        _originalTextAlignment != TextAlignment.Justify
                            ? TextAlignment.Left
                            : _originalTextAlignment);
                    // Right-to-left text gets at least 1.6 times the font size as line height when
                    // a height was set. Example: FontSize 12 with LineHeight 16 gives max(16,
                    // 19.2) = 19.2. Automatic (NaN) heights are left alone.
                    resolvedTextBlock.SetCurrentValue(
                        TextBlock.LineHeightProperty,
                        useRtl && !double.IsNaN(_originalLineHeight)
                            ? Math.Max(_originalLineHeight, resolvedTextBlock.FontSize * 1.6)
                            : _originalLineHeight);
                }
                if (element is TextBox resolvedTextBox)
                {
                    resolvedTextBox.SetCurrentValue(
                        TextBox.TextAlignmentProperty,
                        wouldReverseElement &&
                        _originalTextAlignment != TextAlignment.Center &&
                        _originalTextAlignment != TextAlignment.Justify
                            ? TextAlignment.Left
                            : _originalTextAlignment);
                }
                // Digits are shown as 0-9 on every processed element, whatever the language or
                // culture.
                NumberSubstitution.SetSubstitution(element, NumberSubstitutionMethod.European);
            }

            /// <summary>
            /// With no original local value the property is cleared, so it inherits from the parent
            /// again; otherwise the original effective flow is set back.
            /// </summary>
            private void RestoreFlow(FrameworkElement element)
            {
                if (_originalFlowLocalValue == DependencyProperty.UnsetValue)
                    element.ClearValue(FrameworkElement.FlowDirectionProperty);
                else
                    element.SetCurrentValue(FrameworkElement.FlowDirectionProperty, _originalFlow);
            }
        }

        /// <summary>
        /// One watched property: its English source text, the last value written or accepted (used
        /// to spot outside changes), and the descriptor and handler kept for unsubscribing.
        /// </summary>
        private sealed class TextSlot
        {
            internal string English;
            internal string LastDisplayed;
            internal DependencyPropertyDescriptor Descriptor;
            internal EventHandler Handler;

            internal TextSlot(DependencyProperty property, string english)
            {
                Property = property;
                English = english;
                LastDisplayed = english;
            }

            internal DependencyProperty Property { get; }
        }
    }
}
