/*
 * Draws a fixed-size keypad face entirely in OnRender from frozen static brushes, pens and
 * geometries. The face is scaled uniformly from a 250×370 design space and centred in whatever
 * size layout gives it. Each dependency property is registered with AffectsRender, so setting any
 * of them redraws the whole face, and the readout, lamps and RUN highlight are chosen from those
 * properties at draw time. DrawDisplay turns DisplayText into four seven-segment digits, or into
 * scaled text when a message is shown. Printed labels pass through UiLocalization, and the element
 * redraws when the language changes while it is loaded. A custom automation peer exposes the face
 * as an image with a spoken state summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelriDor.Localization;

namespace MelriDor.Controls;

/// <summary>
/// Non-interactive drive keypad face: rounded body, dark LCD with four
/// seven-segment digits, status lamps, knob and printed keys. Offline dims
/// the readout to the last known value. Never clickable.
/// </summary>
public sealed class DriveKeypad : FrameworkElement
{
    /// <summary>
    /// All drawing coordinates below are in this 250×370 design space; OnRender scales that space
    /// to the actual size.
    /// </summary>
    private const double DesignWidth = 250;
    private const double DesignHeight = 370;

    /// <summary>
    /// RunState and Direction default to -1, which matches none of the values the drawing tests (1
    /// for running; 0 for forward, 1 for reverse), so no direction lamp or RUN highlight shows
    /// until they are set.
    /// </summary>
    public static readonly DependencyProperty DisplayTextProperty = Register(nameof(DisplayText), typeof(string), "----");
    public static readonly DependencyProperty IsOnlineProperty = Register(nameof(IsOnline), typeof(bool), false);
    public static readonly DependencyProperty IsLastKnownValueProperty = Register(nameof(IsLastKnownValue), typeof(bool), false);
    public static readonly DependencyProperty HasFaultProperty = Register(nameof(HasFault), typeof(bool), false);
    public static readonly DependencyProperty IsRemoteProperty = Register(nameof(IsRemote), typeof(bool), false);
    public static readonly DependencyProperty RunStateProperty = Register(nameof(RunState), typeof(int), -1);
    public static readonly DependencyProperty DisplayUnitProperty = Register(nameof(DisplayUnit), typeof(string), "Hz");
    public static readonly DependencyProperty DirectionProperty = Register(nameof(Direction), typeof(int), -1);

    public string DisplayText { get => (string)GetValue(DisplayTextProperty); set => SetValue(DisplayTextProperty, value); }
    public bool IsOnline { get => (bool)GetValue(IsOnlineProperty); set => SetValue(IsOnlineProperty, value); }
    public bool IsLastKnownValue { get => (bool)GetValue(IsLastKnownValueProperty); set => SetValue(IsLastKnownValueProperty, value); }
    public bool HasFault { get => (bool)GetValue(HasFaultProperty); set => SetValue(HasFaultProperty, value); }
    public bool IsRemote { get => (bool)GetValue(IsRemoteProperty); set => SetValue(IsRemoteProperty, value); }
    public int RunState { get => (int)GetValue(RunStateProperty); set => SetValue(RunStateProperty, value); }
    public string DisplayUnit { get => (string)GetValue(DisplayUnitProperty); set => SetValue(DisplayUnitProperty, value); }
    public int Direction { get => (int)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }

    /// <summary>
    /// Registers with the given default and AffectsRender, so any property change triggers a full
    /// redraw without per-property callbacks.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object value)
        => DependencyProperty.Register(name, type, typeof(DriveKeypad), new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The helpers freeze every brush and pen, so one static instance can be shared by all keypads
    /// and used from any thread. Gradient with angle 90 runs from the first (top) colour to the
    /// second (bottom).
    /// </summary>
    private static readonly Brush Body = Gradient("#EEF0EC", "#CFD6D5", 90);
    private static readonly Brush Rim = Brush("#AAB6BA");
    private static readonly Brush RimLight = Brush("#F7F9F6");
    // LCD recess: a confined dark rectangle inside the light body.
    private static readonly Brush Panel = Brush("#343E41");
    private static readonly Brush Lcd = Brush("#101819");
    private static readonly Brush SegmentGhost = Brush("#20292B");
    private static readonly Brush SegmentRed = Brush("#FF3440");
    private static readonly Brush SegmentOffline = Brush("#78424A");
    private static readonly Brush Label = Brush("#D7DEDC");
    private static readonly Brush White = Brush("#F1F4F1");
    private static readonly Brush LampOff = Brush("#202B2E");
    private static readonly Brush RemoteBlue = Brush("#30BFF0");
    private static readonly Brush Green = Brush("#14D9AA");
    private static readonly Brush Key = Gradient("#4C5456", "#3D4547", 90);
    private static readonly Brush KeyEdge = Brush("#6F787A");
    private static readonly Brush RunKey = Gradient("#00A885", "#009677", 90);
    private static readonly Brush StopKey = Gradient("#F4263C", "#D9172C", 90);
    private static readonly Brush KnobFace = Gradient("#333D40", "#131C20", 90);
    private static readonly Brush KnobEdge = Brush("#050B0D");
    private static readonly Pen FineRim = FrozenPen(Rim, 1.1);
    private static readonly Pen WhiteRim = FrozenPen(RimLight, 1.0);
    private static readonly Pen KeyRim = FrozenPen(KeyEdge, 0.8);
    private static readonly Pen RunHighlight = FrozenPen(Green, 1.4);
    private static readonly Pen KnobRim = FrozenPen(KnobEdge, 2);
    private static readonly Pen KnobGrip = FrozenPen(KeyEdge, 1.8);
    private static readonly Pen KnobInner = FrozenPen(LampOff, 1);
    private static readonly Pen KnobPointer = FrozenPen(Label, 2);
    private static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaultFace = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Lazy loads the logo on first render and caches the result, including a null from a failed
    /// load, so a failed load is not retried.
    /// </summary>
    private static readonly Lazy<ImageSource?> BrandImage = new(LoadLogo);
    // Keypad outline: straight top/sides with rounded bottom, reference viewBox 250×370.
    private static readonly Geometry OuterShape = Geometry.Parse("M18,4 L232,4 Q248,4 248,20 L248,327 Q248,345 231,351 Q125,382 19,351 Q2,345 2,327 L2,20 Q2,4 18,4 Z");
    private static readonly Geometry InnerShape = Geometry.Parse("M18,10 L232,10 Q241,10 241,21 L241,326 Q241,339 227,344 Q125,372 23,344 Q9,339 9,326 L9,21 Q9,10 18,10 Z");
    private static readonly Geometry LeftArrow = Polygon(40, 238, 69, 228, 57, 238, 69, 246);
    private static readonly Geometry UpArrow = Polygon(114, 246, 125.5, 225, 137, 246, 125.5, 239);
    private static readonly Geometry RightArrow = Polygon(182, 228, 211, 238, 182, 246, 194, 238);
    private static readonly Geometry DownArrow = Polygon(113, 318, 125.5, 339, 138, 318, 125.5, 325);
    private static readonly Geometry KnobScale = Geometry.Parse("M90,182 C90,163.2 105.2,148 124,148 C136.5,148 147.9,154.9 154,166 L148,169 C142.7,159.3 133.8,153 123.2,153 C105.7,153 92.2,165.8 91,182 Z");
    /// <summary>
    /// The seven segments of one digit in a 28×47 cell, indexed to match the SegmentMask bits: 0
    /// top, 1 upper right, 2 lower right, 3 bottom, 4 lower left, 5 upper left, 6 middle.
    /// </summary>
    private static readonly Geometry[] Segments =
    {
        Polygon(5, 0, 21, 0, 25, 3, 21, 6, 5, 6, 1, 3),
        Polygon(22, 7, 26, 3, 28, 7, 28, 20, 25, 23, 22, 20),
        Polygon(22, 27, 25, 24, 28, 27, 28, 40, 26, 44, 22, 40),
        Polygon(5, 41, 21, 41, 25, 44, 21, 47, 5, 47, 1, 44),
        Polygon(0, 27, 3, 24, 6, 27, 6, 40, 2, 44, 0, 40),
        Polygon(0, 7, 2, 3, 6, 7, 6, 20, 3, 23, 0, 20),
        Polygon(5, 21, 21, 21, 25, 24, 21, 27, 5, 27, 1, 24)
    };

    /// <summary>
    /// Geometry.Parse results are not frozen by a helper the way Polygon output is, so they are
    /// frozen here before any instance shares them.
    /// </summary>
    static DriveKeypad()
    {
        OuterShape.Freeze();
        InnerShape.Freeze();
        KnobScale.Freeze();
    }

    public DriveKeypad()
    {
        Focusable = false;
        SnapsToDevicePixels = false;
        // Subscribe to language changes only while loaded.
        Loaded += (_, _) =>
        {
            // Loaded can fire again after each Unloaded, and removing the handler first keeps it
            // from being added twice. The redraw picks up any language change that happened while
            // the element was unloaded.
            UiLocalization.LanguageChanged -= LanguageChanged;
            UiLocalization.LanguageChanged += LanguageChanged;
            InvalidateVisual();
        };
        // Without this, the static event would keep a reference to this element after it leaves
        // the tree.
        Unloaded += (_, _) => UiLocalization.LanguageChanged -= LanguageChanged;
    }

    private void LanguageChanged(object? sender, System.EventArgs e) => InvalidateVisual();

    /// <summary>
    /// Requests the design size, shrunk to what is available: with 200×infinity available it asks
    /// for 200×370, and OnRender then keeps the aspect ratio inside that.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? DesignWidth : Math.Min(DesignWidth, availableSize.Width),
               double.IsInfinity(availableSize.Height) ? DesignHeight : Math.Min(DesignHeight, availableSize.Height));

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The tighter axis sets a uniform scale and the face is then centred: at 500×370 the scale
        // is min(2, 1) = 1, and the face shifts 125 right and 0 down. A zero or non-finite size
        // returns before any transform is pushed, so the two Pops at the end stay paired.
        double scale = Math.Min(ActualWidth / DesignWidth, ActualHeight / DesignHeight);
        if (!double.IsFinite(scale) || scale <= 0) return;
        dc.PushTransform(new TranslateTransform((ActualWidth - DesignWidth * scale) / 2, (ActualHeight - DesignHeight * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // FormattedText needs the pixel ratio; reading it on each render keeps text measured for
        // the monitor the element is currently on.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        dc.DrawGeometry(Body, FineRim, OuterShape);
        dc.DrawGeometry(null, WhiteRim, InnerShape);
        dc.DrawRectangle(Panel, null, new Rect(15, 15, 220, 129));
        dc.DrawRectangle(Lcd, null, new Rect(54, 33, 163, 61));
        DrawDisplay(dc, dpi);

        Text(dc, "FWD", 30, 43, 7.8, Label, dpi); Text(dc, "REV", 30, 88, 7.8, Label, dpi);
        // FWD lit for forward, REV lit for reverse, only while online.
        Lamp(dc, 43, 43, IsOnline && Direction == 0, SegmentRed, 3.8);
        Lamp(dc, 43, 88, IsOnline && Direction == 1, SegmentRed, 3.8);

        // Every lamp stays dark while offline. The unit lamps also go dark during a fault. The
        // unit match ignores case, so "hz" lights Hz, and any other unit lights none of the three.
        DrawStatusLamp(dc, "MOD", 39, IsOnline && IsRemote, RemoteBlue, dpi);
        DrawStatusLamp(dc, "FAULT", 81, IsOnline && HasFault, SegmentRed, dpi);
        DrawStatusLamp(dc, "Hz", 124, IsOnline && !HasFault && UnitEquals("Hz"), SegmentRed, dpi);
        DrawStatusLamp(dc, "A", 167, IsOnline && !HasFault && UnitEquals("A"), SegmentRed, dpi);
        DrawStatusLamp(dc, "V", 209, IsOnline && !HasFault && UnitEquals("V"), SegmentRed, dpi);

        // With the logo, only the © mark is printed beside it; without it, a text mark is printed
        // lower and further right instead.
        if (BrandImage.Value is { } logo)
        {
            dc.DrawImage(logo, new Rect(22, 171, 69, 30.1));
            Text(dc, "©", 98, 176, 9.5, Panel, dpi);
        }
        else
        {
            Text(dc, "QuateVex RENREDEX ©", 58, 185, 9.5, Panel, dpi);
        }
        DrawKnob(dc);

        DrawKey(dc, new Rect(166, 155, 59, 55), Key);
        Text(dc, "ENTER", 195.5, 182.5, 13, White, dpi);
        DrawKey(dc, new Rect(25, 221, 59, 54), Key);
        DrawKey(dc, new Rect(96, 221, 59, 54), Key);
        DrawKey(dc, new Rect(167, 221, 59, 54), Key);
        dc.DrawGeometry(White, null, LeftArrow); dc.DrawGeometry(White, null, UpArrow); dc.DrawGeometry(White, null, RightArrow);
        Text(dc, "LEFT", 54.5, 261, 13, White, dpi); Text(dc, "UP", 125.5, 261, 13, White, dpi); Text(dc, "RIGHT", 196.5, 261, 13, White, dpi);

        DrawKey(dc, new Rect(25, 289, 59, 55), RunKey);
        // A green outline one unit inside the RUN key, shown only while online with RunState 1.
        if (IsOnline && RunState == 1)
            dc.DrawRoundedRectangle(null, RunHighlight, new Rect(26, 290, 57, 53), 3, 3);
        Text(dc, "RUN", 54.5, 316.5, 16, White, dpi);
        DrawKey(dc, new Rect(96, 289, 59, 55), Key);
        Text(dc, "DOWN", 125.5, 303, 13, White, dpi);
        dc.DrawGeometry(White, null, DownArrow);
        DrawKey(dc, new Rect(167, 289, 59, 55), StopKey);
        Text(dc, "STOP", 196.5, 303, 15, White, dpi);
        dc.DrawLine(WhiteRim, new Point(174, 317), new Point(219, 317));
        Text(dc, "RESET", 196.5, 330, 14, White, dpi);
        // Removes the scale and centring transforms pushed at the start of OnRender.
        dc.Pop(); dc.Pop();
    }

    private bool UnitEquals(string unit)
        => string.Equals(DisplayUnit, unit, StringComparison.OrdinalIgnoreCase);

    private void DrawDisplay(DrawingContext dc, double pixelsPerDip)
    {
        // Offline without a last-known value always shows dashes; otherwise a null DisplayText
        // also falls back to dashes. Offline values use the dimmer segment colour.
        string raw = !IsOnline && !IsLastKnownValue ? "----" : DisplayText ?? "----";
        Brush brush = IsOnline ? SegmentRed : SegmentOffline;
        // Fault text (other than a raw four-digit hex code) replaces the
        // segment readout with text scaled to fit and centered in the LCD.
        bool faultText = (IsOnline && HasFault) || (IsLastKnownValue && raw != "----" && !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        // A message is shown when online with a fault, or when a last-known value is neither
        // dashes nor a number in the invariant culture. Exactly four uppercase hex characters such
        // as "0F3C" still go to the segments, while "0f3c" is drawn as text.
        if (faultText && !IsRawFaultCode(raw))
        {
            var fault = new FormattedText(raw, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, FaultFace, 50, brush, pixelsPerDip);
            // Text is laid out at size 50 and only ever shrunk, to fit 145×51 centred on the LCD
            // centre (135.5, 63.5): text 290 wide and 60 high gives s = min(1, 0.5, 0.85) = 0.5.
            // Max(1, …) avoids dividing by zero when the text measures empty.
            double s = Math.Min(1, Math.Min(145.0 / Math.Max(1, fault.Width), 51.0 / Math.Max(1, fault.Height)));
            dc.PushTransform(new TranslateTransform(135.5 - fault.Width * s / 2, 63.5 - fault.Height * s / 2));
            dc.PushTransform(new ScaleTransform(s, s));
            dc.DrawText(fault, new Point(0, 0));
            dc.Pop(); dc.Pop();
            return;
        }
        // A dot does not take a digit; it sets the decimal point of the glyph before it. A leading
        // dot, with no glyph before it, is dropped.
        var glyphs = new List<(char Character, bool Dot)>(4);
        string text = raw.Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '.') { if (glyphs.Count > 0) { var last = glyphs[^1]; glyphs[^1] = (last.Character, true); } }
            else glyphs.Add((char.ToUpperInvariant(ch), false));
        }
        // More than four glyphs cannot fit, so they show as four dashes rather than being cut off.
        if (glyphs.Count > 4) glyphs = new List<(char, bool)> { ('-', false), ('-', false), ('-', false), ('-', false) };
        // Shorter values are right-aligned behind blanks: "12.5" gives the glyphs 1, 2 with its
        // dot set, and 5, so one blank leads and those digits sit at x 96, 134 and 172.
        int leading = 4 - glyphs.Count;
        for (int i = 0; i < 4; i++)
        {
            var item = i < leading ? (Character: ' ', Dot: false) : glyphs[i - leading];
            int mask = SegmentMask(item.Character);
            dc.PushTransform(new TranslateTransform(58 + i * 38, 40));
            // Narrows each 28-unit cell to about 25.5 so that four fit at a 38-unit pitch. Unlit
            // segments and dots are drawn in the ghost colour, so the whole digit stays faintly
            // visible.
            dc.PushTransform(new ScaleTransform(0.91, 1));
            for (int segment = 0; segment < Segments.Length; segment++)
                dc.DrawGeometry((mask & (1 << segment)) != 0 ? brush : SegmentGhost, null, Segments[segment]);
            dc.DrawEllipse(item.Dot ? brush : SegmentGhost, null, new Point(33, 44), 2.5, 2.5);
            dc.Pop(); dc.Pop();
        }
    }

    private static bool IsRawFaultCode(string value)
    {
        // Accepts exactly four characters from 0–9 and uppercase A–F; lowercase hex or any other
        // length returns false.
        if (value.Length != 4) return false;
        foreach (char ch in value)
            if (ch is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) return false;
        return true;
    }

    /// <summary>
    /// Bit n lights Segments[n], so '1' =&gt; 0b0000110 lights bits 1 and 2, the two right-hand
    /// segments. Letters cover the hex digits only, matching the upper-casing done in DrawDisplay.
    /// A blank lights nothing, and any other character gets one fixed fallback pattern.
    /// </summary>
    private static int SegmentMask(char character) => character switch
    {
        '0' => 0b0111111, '1' => 0b0000110, '2' => 0b1011011, '3' => 0b1001111,
        '4' => 0b1100110, '5' => 0b1101101, '6' => 0b1111101, '7' => 0b0000111,
        '8' => 0b1111111, '9' => 0b1101111, 'A' => 0b1110111, 'B' => 0b1111100,
        'C' => 0b0111001, 'D' => 0b1011110, 'E' => 0b1111001, 'F' => 0b1110001,
        '-' => 0b1000000, ' ' => 0,
        _ => 0b1010011
    };

    private static void DrawKnob(DrawingContext dc)
    {
        var center = new Point(124, 182);
        dc.DrawGeometry(KnobEdge, null, KnobScale);
        dc.DrawEllipse(KnobFace, KnobRim, center, 24, 24);
        // Twelve grip ticks, 30 degrees apart, go round the full circle between radii 21.7 and
        // 23.6.
        for (int tick = 0; tick < 12; tick++)
        {
            double angle = tick * 30;
            dc.DrawLine(KnobGrip, GaugeDrawing.Polar(center, 21.7, angle), GaugeDrawing.Polar(center, 23.6, angle));
        }
        dc.DrawEllipse(null, KnobInner, center, 19.5, 19.5);
        // static pointer
        dc.DrawLine(KnobPointer, new Point(124, 182), new Point(139, 169));
    }

    private static void DrawKey(DrawingContext dc, Rect rect, Brush fill) => dc.DrawRoundedRectangle(fill, KeyRim, rect, 3.5, 3.5);

    /// <summary>
    /// All status lamps share one row: the lamp is centred at y 113 and its label is centred below
    /// it at y 129.
    /// </summary>
    private void DrawStatusLamp(DrawingContext dc, string label, double x, bool lit, Brush color, double dpi)
    {
        Lamp(dc, x, 113, lit, color, 4);
        Text(dc, label, x, 129, 8.6, Label, dpi);
    }

    private static void Lamp(DrawingContext dc, double x, double y, bool lit, Brush color, double radius)
        => dc.DrawEllipse(lit ? color : LampOff, null, new Point(x, y), radius, radius);

    /// <summary>
    /// Draws value centred on (x, y). Labels are translated unless UiLocalization.GetPreserveText
    /// is true for this element. Translated text containing Persian is laid out right-to-left with
    /// the fa-IR culture and the font UiLocalization picks for it; other text uses Segoe UI.
    /// </summary>
    private void Text(DrawingContext dc, string value, double x, double y, double size, Brush brush, double dpi)
    {
        if (!UiLocalization.GetPreserveText(this)) value = UiLocalization.T(value);
        bool persian = GaugeDrawing.ContainsPersian(value);
        var text = new FormattedText(value, persian ? CultureInfo.GetCultureInfo("fa-IR") : CultureInfo.InvariantCulture, persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, persian ? new Typeface(UiLocalization.FontFamilyForText(value), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal) : Face, size, brush, dpi);
        dc.DrawText(text, new Point(x - text.Width / 2, y - text.Height / 2));
    }

    /// <summary>
    /// Takes flat x, y pairs. The first pair starts a filled, closed figure and each later pair
    /// adds a stroked straight edge, so the last vertex joins back to the first. The result is
    /// frozen so it can be shared.
    /// </summary>
    private static Geometry Polygon(params double[] coordinates)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(coordinates[0], coordinates[1]), isFilled: true, isClosed: true);
            for (int i = 2; i < coordinates.Length; i += 2)
                context.LineTo(new Point(coordinates[i], coordinates[i + 1]), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Brush Brush(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
    private static Brush Gradient(string top, string bottom, double angle)
    {
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), angle);
        brush.Freeze(); return brush;
    }
    private static Pen FrozenPen(Brush brush, double thickness) { var pen = new Pen(brush, thickness); pen.Freeze(); return pen; }
    /// <summary>
    /// OnLoad caching makes EndInit read the image at once, so loading errors surface here rather
    /// than while drawing. Those three exception types return null, and OnRender then prints the
    /// text mark instead.
    /// </summary>
    private static ImageSource? LoadLogo()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/MelriDor;component/Assets/Brand/QuateVexRenredex-Logo.png", UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new KeypadAutomationPeer(this);

    /// <summary>
    /// Reports the keypad as an image because it takes no input. The name and help text are
    /// generated only when the app has set none.
    /// </summary>
    private sealed class KeypadAutomationPeer : FrameworkElementAutomationPeer
    {
        private readonly DriveKeypad _keypad;
        internal KeypadAutomationPeer(DriveKeypad owner) : base(owner) => _keypad = owner;
        protected override string GetClassNameCore() => "DriveKeypad";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;

        protected override string GetNameCore()
        {
            string baseName = base.GetNameCore();
            return string.IsNullOrWhiteSpace(baseName) ? UiLocalization.T("QuateVex © drive keypad") : baseName;
        }

        protected override string GetHelpTextCore()
        {
            string baseHelp = base.GetHelpTextCore();
            if (!string.IsNullOrWhiteSpace(baseHelp)) return baseHelp;
            // Offline never reads as the current value. Online reports the
            // value with its unit (or a fault marker), run state and direction.
            if (!_keypad.IsOnline)
            {
                return _keypad.IsLastKnownValue
                    ? UiLocalization.Format("Retrying. Last known value: {0}. No current reading. Read-only keypad.", _keypad.DisplayText)
                    : UiLocalization.T("Offline. No current reading. Read-only keypad.");
            }
            // Example: online with DisplayText "50.0", unit "Hz", RunState 1 and Direction 0 gives
            // "50.0 Hz. Running. Software direction: forward. Read-only keypad; …" before
            // translation. A fault replaces the unit with " fault", and a RunState other than 0 or
            // 1 adds no state phrase.
            string value = _keypad.DisplayText + (_keypad.HasFault ? UiLocalization.T(" fault") : " " + _keypad.DisplayUnit);
            string state = _keypad.RunState == 1 ? UiLocalization.T(". Running") : _keypad.RunState == 0 ? UiLocalization.T(". Stopped") : "";
            // Any other direction value, including the default -1, is announced as unknown rather
            // than left out.
            string direction = UiLocalization.T(_keypad.Direction == 0 ? ". Software direction: forward" : _keypad.Direction == 1 ? ". Software direction: reverse" : ". Direction unknown");
            return value + state + direction + UiLocalization.T(". Read-only keypad; select its drive card to open details.");
        }
    }
}
