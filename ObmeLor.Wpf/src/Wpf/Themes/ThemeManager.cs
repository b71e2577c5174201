using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ObmeLor.WPF.Themes;

/// <summary>
/// Central theming state for the application. Holds a primary (dark) colour and
/// derives every other colour from it via <see cref="ImageUtils"/>' HSL helpers.
/// Changes are announced through <see cref="StaticPropertyChanged"/>.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Starting primary colour. Every derived colour and brush below is computed from _baseColor on
    /// each read, so nothing is cached; a change only needs announcing.
    /// </summary>
    private static Color _baseColor = Colors.DarkGreen;

    /// <summary>
    /// The application's primary colour. Assigning a new value raises
    /// <see cref="StaticPropertyChanged"/> for every derived brush/colour.
    /// </summary>
    public static Color BaseColor
    {
        get => _baseColor;
        set
        {
            // Store first, then notify: handlers read the derived properties straight away and
            // must see the new value. There is no equality check, so assigning the same colour
            // still raises every notification.
            _baseColor = value;
            Notify();
        }
    }

    // Accent generation parameters — HSL shifts applied to the primary colour.
    private const int AccentHueShift = 180; // complement
    /// <summary>
    /// Hue goes to AdjustHue, while these two go to SetSaturation and SetLightness; keep them
    /// within 0-100.
    /// </summary>
    private const int AccentSaturation = 82; // 0-100
    private const int AccentLightness = 51;  // 0-100

    /// <summary>Opaque accent colour derived from the primary colour.</summary>
    public static Color GenerateAccent(Color primary)
    {
        // A 180 shift gives the opposite hue, e.g. DarkGreen (hue 120) gives an accent hue of 300
        // before saturation and lightness are applied.
        var accent = ImageUtils.AdjustHue(primary, AccentHueShift);            // complement
        accent = ImageUtils.SetSaturation(accent, AccentSaturation);
        accent = ImageUtils.SetLightness(accent, AccentLightness);
        return accent;
    }

    // 40% alpha accent (soft fills).
    private const byte AccentTransparentAlpha = 102;

    /// <summary>The theme's main accent colour, derived from <see cref="BaseColor"/>.</summary>
    public static Color AccentColor => GenerateAccent(_baseColor);

    /// <summary>
    /// Foreground to draw on the solid <see cref="AccentColor"/>.
    /// </summary>
    public static Color AccentForegroundColor => ImageUtils.GetForegroundColor(AccentColor);

    /// <summary>The accent colour at 40% alpha, for soft fills.</summary>
    public static Color AccentTransparentColor => ImageUtils.SetAlpha(AccentColor, AccentTransparentAlpha);

    // --- Role colours -------------------------------------------------------
    // The workspace is white and the backstage uses the primary colour; the selected
    // tab item uses the accent, and the selection a hue-shifted primary colour.

    /// <summary>Note: the Workspace _is_ White, to show input sheets better...</summary>
    public static Color WorkspaceBackgroundColor => Colors.White;

    /// <summary>Forecolor to draw over <see cref="WorkspaceBackgroundColor"/>. See <see cref="ImageUtils.GetForegroundColor"/>.</summary>
    public static Color WorkspaceForegroundColor => ImageUtils.GetForegroundColor(WorkspaceBackgroundColor);

    /// <summary>Background for the Backstage, taken from the primary colour.</summary>
    public static Color BackstageBackgroundColor => ImageUtils.AdjustLightness(ImageUtils.AdjustSaturation(ImageUtils.AdjustHue(_baseColor, 0), 0), 0);

    /// <summary>Forecolor to draw over <see cref="BackstageBackgroundColor"/>.</summary>
    public static Color BackstageForegroundColor => ImageUtils.GetForegroundColor(BackstageBackgroundColor);

    /// <summary>Background of the selected workspace <c>TabItem</c> (accent).</summary>
    public static Color SelectedTabItemBackgroundColor => AccentColor;

    /// <summary>Forecolor to draw over <see cref="SelectedTabItemBackgroundColor"/>.</summary>
    public static Color SelectedTabItemForegroundColor => ImageUtils.GetForegroundColor(SelectedTabItemBackgroundColor);

    /// <summary>Saturated family colour used to derive the selection colours.</summary>
    private static Color SelectionBaseColor
        => ImageUtils.AdjustLightness(ImageUtils.AdjustSaturation(ImageUtils.AdjustHue(_baseColor, -120), -20), 20);

    /// <summary>Selection background, at <see cref="SelectionAlpha"/> (40%).</summary>
    public static Color SelectionBackgroundColor => ImageUtils.SetAlpha(SelectionBaseColor, SelectionAlpha);

    /// <summary>
    /// 102 / 255 = 0.4, the 40% in the comments. SelectionForegroundColor composites with this same
    /// constant, so the text contrast follows any change to the fill.
    /// </summary>
    private const byte SelectionAlpha = 102;

    /// <summary>Forecolor to draw over the selection background — derived from the actual composited (over-workspace) colour.</summary>
    public static Color SelectionForegroundColor
        => ImageUtils.GetForegroundColor(CompositeOver(SelectionBaseColor, SelectionAlpha, WorkspaceBackgroundColor));

    /// <summary>The actual colour a semi-transparent foreground reads against a background.</summary>
    private static Color CompositeOver(Color fore, byte alpha, Color back)
    {
        // Per-channel blend: out = fore * a + back * (1 - a). With a = 102 / 255 = 0.4, a channel
        // of 0 over white (255) gives 0 + 153 = 153. Each result is a weighted average of two
        // bytes, so it stays within 0-255 and the cast cannot overflow.
        double a = alpha / 255.0;
        // The result is fully opaque, and fore's own alpha channel is not used; only the alpha
        // argument weights it.
        return Color.FromRgb(
            (byte)Math.Round(fore.R * a + back.R * (1 - a)),
            (byte)Math.Round(fore.G * a + back.G * (1 - a)),
            (byte)Math.Round(fore.B * a + back.B * (1 - a)));
    }

    /// <summary>Background of the filter panel (a light tint of the primary colour).</summary>
    public static Color FilterBackgroundColor
        => ImageUtils.AdjustLightness(ImageUtils.AdjustSaturation(ImageUtils.AdjustHue(_baseColor, 0), -50), 90);

    /// <summary>Forecolor to draw over <see cref="FilterBackgroundColor"/>.</summary>
    public static Color FilterForegroundColor => ImageUtils.GetForegroundColor(FilterBackgroundColor);

    // --- Derived brushes ----------------------------------------------------

    /// <summary><see cref="WorkspaceBackgroundColor"/> as a brush.</summary>
    public static SolidColorBrush WorkspaceBackgroundBrush => new(WorkspaceBackgroundColor);

    /// <summary><see cref="WorkspaceForegroundColor"/> as a brush.</summary>
    public static SolidColorBrush WorkspaceForegroundBrush => new(WorkspaceForegroundColor);

    /// <summary><see cref="BackstageBackgroundColor"/> as a brush.</summary>
    public static SolidColorBrush BackstageBackgroundBrush => new(BackstageBackgroundColor);

    /// <summary><see cref="BackstageForegroundColor"/> as a brush.</summary>
    public static SolidColorBrush BackstageForegroundBrush => new(BackstageForegroundColor);

    /// <summary><see cref="AccentColor"/> as a brush.</summary>
    public static SolidColorBrush AccentBrush => new(AccentColor);

    /// <summary><see cref="AccentForegroundColor"/> as a brush.</summary>
    public static SolidColorBrush AccentForegroundBrush => new(AccentForegroundColor);

    /// <summary><see cref="AccentTransparentColor"/> as a brush.</summary>
    public static SolidColorBrush AccentTransparentBrush => new(AccentTransparentColor);

    /// <summary><see cref="SelectedTabItemBackgroundColor"/> as a brush.</summary>
    public static SolidColorBrush SelectedTabItemBackgroundBrush => new(SelectedTabItemBackgroundColor);

    /// <summary><see cref="SelectedTabItemForegroundColor"/> as a brush.</summary>
    public static SolidColorBrush SelectedTabItemForegroundBrush => new(SelectedTabItemForegroundColor);

    /// <summary><see cref="SelectionBackgroundColor"/> as a brush.</summary>
    public static SolidColorBrush SelectionBackgroundBrush => new(SelectionBackgroundColor);

    /// <summary><see cref="SelectionForegroundColor"/> as a brush.</summary>
    public static SolidColorBrush SelectionForegroundBrush => new(SelectionForegroundColor);

    /// <summary><see cref="FilterBackgroundColor"/> as a brush.</summary>
    public static SolidColorBrush FilterBackgroundBrush => new(FilterBackgroundColor);

    /// <summary><see cref="FilterForegroundColor"/> as a brush.</summary>
    public static SolidColorBrush FilterForegroundBrush => new(FilterForegroundColor);

    /// <summary>Fired whenever a theme colour changes.</summary>
    public static event PropertyChangedEventHandler? StaticPropertyChanged;

    /// <summary>Announces that all derived theme values may have changed.</summary>
    private static void Notify()
    {
        // Fire an event for every property, so the vast majority of themed users need take no special action.
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(WorkspaceBackgroundColor)));
        // Brush properties return a new SolidColorBrush on every read, so a bound element only
        // gets a new brush when its property is named here.
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(WorkspaceBackgroundBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(WorkspaceForegroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(WorkspaceForegroundBrush)));

        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(BackstageBackgroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(BackstageBackgroundBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(BackstageForegroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(BackstageForegroundBrush)));

        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(AccentColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(AccentBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(AccentForegroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(AccentForegroundBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(AccentTransparentColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(AccentTransparentBrush)));

        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectedTabItemBackgroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectedTabItemBackgroundBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectedTabItemForegroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectedTabItemForegroundBrush)));

        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectionBackgroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectionBackgroundBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectionForegroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(SelectionForegroundBrush)));

        // Every public colour and brush must appear in this list; one left out keeps showing its
        // old value after BaseColor changes.
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(FilterBackgroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(FilterBackgroundBrush)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(FilterForegroundColor)));
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(FilterForegroundBrush)));
    }
}
