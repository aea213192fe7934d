/*
 * Holds the product's display strings and hex colors in one place and exposes them as WPF Color
 * and SolidColorBrush values. Each Color property parses its hex constant through ToColor on every
 * read, and each Brush property wraps that freshly parsed Color in a new brush. Callers therefore
 * get a separate, unfrozen brush on each access and can change it without affecting other users.
 * Editing a hex constant updates both the Color and the Brush built from it. HeaderStart and
 * HeaderEnd have Color properties only and no brush.
 */
using System.Windows.Media;

namespace TorroVio;

public static class BrandConfig
{
    public const string AppName = "优选IP";
    public const string MainSlogan = "—国内高质量IP代理";
    public const string LoginSlogan = "安全 · 稳定 · 高速";
    public const string MainSubSlogan = "安全 · 高速 · 稳定";

    /// <summary>
    /// Each value is a #RRGGBB string, so the parsed Color is fully opaque; a malformed string
    /// fails only when its property is first read.
    /// </summary>
    public const string PrimaryColor = "#D4AF37";
    public const string PrimaryDarkColor = "#B8860B";
    public const string HeaderStartColor = "#1A1A2E";
    public const string HeaderEndColor = "#16213E";
    public const string PanelBackgroundColor = "#0F0F1A";
    public const string CardBackgroundColor = "#25253d";
    /// <summary>
    /// Shares its value with CardBackgroundColor but stays a separate constant, so either can
    /// change alone.
    /// </summary>
    public const string SectionBackgroundColor = "#25253d";
    public const string AreaHoverBackgroundColor = "#2D2D44";
    public const string AreaSelectedBackgroundColor = "#3D3D54";
    public const string TextPrimaryColor = "#FFFFFF";
    public const string TextSecondaryColor = "#A0A0B0";
    public const string TextMutedColor = "#6B6B7B";
    /// <summary>
    /// Same value as PrimaryColor, and HeaderSubTextColor matches PrimaryDarkColor, but each is
    /// read independently.
    /// </summary>
    public const string HeaderLightTextColor = "#D4AF37";
    public const string HeaderSubTextColor = "#B8860B";

    /// <summary>
    /// Computed getters with no caching: each read parses the string again.
    /// </summary>
    public static Color Primary => ToColor(PrimaryColor);
    public static Color PrimaryDark => ToColor(PrimaryDarkColor);
    public static Color HeaderStart => ToColor(HeaderStartColor);
    public static Color HeaderEnd => ToColor(HeaderEndColor);
    public static Color PanelBackground => ToColor(PanelBackgroundColor);
    public static Color CardBackground => ToColor(CardBackgroundColor);
    public static Color SectionBackground => ToColor(SectionBackgroundColor);
    public static Color AreaHoverBackground => ToColor(AreaHoverBackgroundColor);
    public static Color AreaSelectedBackground => ToColor(AreaSelectedBackgroundColor);
    public static Color TextPrimary => ToColor(TextPrimaryColor);
    public static Color TextSecondary => ToColor(TextSecondaryColor);
    public static Color TextMuted => ToColor(TextMutedColor);
    public static Color HeaderLightText => ToColor(HeaderLightTextColor);
    public static Color HeaderSubText => ToColor(HeaderSubTextColor);

    /// <summary>
    /// Target-typed new creates a new brush on every get.
    /// </summary>
    public static SolidColorBrush PrimaryBrush => new(Primary);
    public static SolidColorBrush PrimaryDarkBrush => new(PrimaryDark);
    public static SolidColorBrush HeaderLightTextBrush => new(HeaderLightText);
    public static SolidColorBrush HeaderSubTextBrush => new(HeaderSubText);
    public static SolidColorBrush PanelBackgroundBrush => new(PanelBackground);
    public static SolidColorBrush CardBackgroundBrush => new(CardBackground);
    public static SolidColorBrush SectionBackgroundBrush => new(SectionBackground);
    public static SolidColorBrush AreaHoverBackgroundBrush => new(AreaHoverBackground);
    public static SolidColorBrush AreaSelectedBackgroundBrush => new(AreaSelectedBackground);
    public static SolidColorBrush TextPrimaryBrush => new(TextPrimary);
    public static SolidColorBrush TextSecondaryBrush => new(TextSecondary);
    public static SolidColorBrush TextMutedBrush => new(TextMuted);

    /// <summary>
    /// ConvertFromString returns object, so the cast is required, and it throws when the text is
    /// not a recognized color.
    /// </summary>
    private static Color ToColor(string value) => (Color)ColorConverter.ConvertFromString(value);
}
