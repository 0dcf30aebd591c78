/*
 * Helpers for drawing dial gauges into a DrawingContext: frozen palette brushes,
 * polar-to-Cartesian conversion, stroked arcs, centred text labels and clamped value fractions.
 * Angles are in degrees from the positive X axis and increase clockwise on screen, because WPF's Y
 * axis points down. Label text is translated through UiLocalization before drawing. Text that
 * contains characters from U+0600 to U+06FF is laid out right to left with the fa-IR culture.
 * UnitLabel splits a "name · unit" string so that the translated name and the untranslated unit
 * share one baseline.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MelriDor.Controls;

internal static class GaugeDrawing
{
    internal static readonly Brush Text = Brush("#EDF6FD");
    internal static readonly Brush Muted = Brush("#8CA5B9");
    internal static readonly Brush Track = Brush("#21364A");
    internal static readonly Brush Surface = Brush("#0B1724");
    internal static readonly Brush Danger = Brush("#FF6B7D");
    internal static readonly Brush Cyan = Brush("#38C9FF");
    internal static readonly Brush Amber = Brush("#FFC857");
    internal static readonly Brush Highlight = Brush("#FFC8CF");

    internal static Brush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush is immutable, so these static instances can be shared by every render and
        // used from any thread.
        brush.Freeze();
        return brush;
    }

    internal static Point Polar(Point center, double radius, double angle)
    {
        // For example, a centre of (100,100), radius 50 and angle 90 gives (100,150), directly
        // below the centre.
        var radians = angle * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }

    internal static void Arc(DrawingContext dc, Point center, double radius, double start, double sweep, Brush brush, double width)
    {
        // Sweeps of 0.01 degrees or less are skipped, since the arc would start and end at almost
        // the same point.
        if (sweep <= 0.01)
            return;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure is neither filled nor closed, so only the pen stroke is drawn.
            context.BeginFigure(Polar(center, radius, start), false, false);
            // A sweep above 180 sets the large-arc flag, so ArcTo takes the long way; for example,
            // a start of 135 and a sweep of 270 ends at 405, which is 45 degrees.
            context.ArcTo(Polar(center, radius, start + sweep), new Size(radius, radius), 0, sweep > 180,
                SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        // Round caps extend the stroke by half its width past each end of the arc.
        var pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, pen, geometry);
    }

    internal static void Label(DrawingContext dc, string value, Point center, double size, Brush brush, double dpi, bool bold = false)
    {
        value = Localization.UiLocalization.T(value ?? string.Empty);
        var text = CreateText(value, size, brush, dpi, bold);
        // The top is set half the text height above the centre, so the text is centred vertically.
        DrawCentered(dc, text, center.X, center.Y - text.Height / 2);
    }

    internal static void UnitLabel(DrawingContext dc, string value, Point center, double size, Brush brush, double dpi)
    {
        value ??= string.Empty;
        // The unit is cut from the untranslated value, while the identifier comes from the
        // translated text, whose separator may be either a bullet or a middle dot; if either
        // string lacks one, the whole value is drawn as a plain label.
        var separator = value.LastIndexOf(" · ", StringComparison.Ordinal);
        var translated = Localization.UiLocalization.T(value);
        var translatedSeparator = translated.LastIndexOf(" • ", StringComparison.Ordinal);
        if (translatedSeparator < 0)
            translatedSeparator = translated.LastIndexOf(" · ", StringComparison.Ordinal);
        if (separator < 0 || translatedSeparator < 0)
        {
            Label(dc, value, center, size, brush, dpi);
            return;
        }

        var identifier = translated[..translatedSeparator];
        var unit = value[(separator + 3)..];
        var idText = CreateText(identifier, size, brush, dpi, false);
        // Raw mode keeps the separator and the unit left to right in the invariant culture.
        var sepText = CreateText(" · ", size, brush, dpi, false, true);
        var unitText = CreateText(unit, size, brush, dpi, false, true);
        var idWidth = idText.WidthIncludingTrailingWhitespace;
        var sepWidth = sepText.WidthIncludingTrailingWhitespace;
        var unitWidth = unitText.WidthIncludingTrailingWhitespace;
        var height = Math.Max(idText.Height, Math.Max(sepText.Height, unitText.Height));
        // All pieces share one baseline, taken from a box of the tallest height centred on the
        // centre point; each piece's top is that baseline minus its own Baseline, so glyphs line
        // up across fonts.
        var baseline = center.Y - height / 2 + Math.Max(idText.Baseline, Math.Max(sepText.Baseline, unitText.Baseline));
        var x = center.X - (idWidth + sepWidth + unitWidth) / 2;

        // For a Persian identifier the pieces are placed unit, separator, identifier from left to
        // right, so the identifier reads at the right.
        if (ContainsPersian(identifier))
        {
            DrawCentered(dc, unitText, x + unitWidth / 2, baseline - unitText.Baseline);
            x += unitWidth;
            DrawCentered(dc, sepText, x + sepWidth / 2, baseline - sepText.Baseline);
            x += sepWidth;
            DrawCentered(dc, idText, x + idWidth / 2, baseline - idText.Baseline);
        }
        else
        {
            DrawCentered(dc, idText, x + idWidth / 2, baseline - idText.Baseline);
            x += idWidth;
            DrawCentered(dc, sepText, x + sepWidth / 2, baseline - sepText.Baseline);
            x += sepWidth;
            DrawCentered(dc, unitText, x + unitWidth / 2, baseline - unitText.Baseline);
        }
    }

    private static FormattedText CreateText(string value, double size, Brush brush, double dpi, bool bold, bool raw = false)
    {
        var persian = !raw && ContainsPersian(value);
        var text = new FormattedText(value,
            persian ? CultureInfo.GetCultureInfo("fa-IR") : CultureInfo.InvariantCulture,
            persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(Localization.UiLocalization.FontFamilyForText(value), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, brush, dpi);
        // Setting MaxTextWidth a third of the font size wider than the text stops it wrapping and
        // gives the box that centre alignment works within.
        text.MaxTextWidth = Math.Max(1, text.WidthIncludingTrailingWhitespace + size / 3);
        text.TextAlignment = TextAlignment.Center;
        return text;
    }

    private static void DrawCentered(DrawingContext dc, FormattedText text, double centerX, double top)
    {
        // Because the text is centred inside a box MaxTextWidth wide, the left edge is the centre
        // minus half that width.
        dc.DrawText(text, new Point(centerX - text.MaxTextWidth / 2, top));
    }

    internal static bool ContainsPersian(string value)
    {
        var text = value ?? string.Empty;
        foreach (var character in text)
        {
            if (character is >= '\u0600' and <= '\u06FF')
                return true;
        }
        return false;
    }

    internal static double Fraction(double value, double minimum, double maximum)
    {
        // A non-finite value, or a maximum that is not above the minimum, gives 0; otherwise, for
        // example, 75 between 0 and 150 gives 0.5, and 200 is clamped to 1.
        if (!double.IsFinite(value) || maximum <= minimum)
            return 0d;
        return Math.Clamp((value - minimum) / (maximum - minimum), 0d, 1d);
    }
}
