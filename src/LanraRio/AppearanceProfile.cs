/*
 * Moves visual settings to and from a JSON file. From takes a snapshot of settings and Write saves
 * it indented. Read rejects files that are oversized, null or out of range before returning a
 * profile, and Apply copies that profile back into settings. The widget order list is copied both
 * ways, so a profile and the settings never share one list.
 */
using System.IO;
using System.Text.Json;

namespace LanraRio;

/// <summary>Profil visuel sérialisable sans chemins utilisateur absolus.</summary>
public sealed record AppearanceProfile(string Accent, string Background, double Opacity,
    double CornerRadius, double TextScale, double CollapsedW, double ExpandedW,
    string Layout, List<string> WidgetOrder)
{
    public static AppearanceProfile From(Settings settings) => new(settings.Accent, settings.Background,
        settings.Opacity, settings.CornerRadius, settings.TextScale, settings.CollapsedW, settings.ExpandedW,
        settings.Layout, settings.WidgetOrder.ToList());

    public static AppearanceProfile Read(string path)
    {
        // Files over 16 KiB are rejected before they are read; FileInfo.Length throws if the file
        // does not exist.
        if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("Profil visuel trop volumineux.");
        // A JSON null literal deserializes to null and is reported as an empty profile.
        var profile = JsonSerializer.Deserialize<AppearanceProfile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Profil visuel vide.");
        // Every number must be finite and within its range (for example opacity 0.3–1, expanded
        // width 360–900). Layout must be Auto, Cards or Stack. WidgetOrder must hold Media, Stats
        // and Notes exactly once each, in any order.
        var valid = Settings.IsHexColor(profile.Accent) && Settings.IsHexColor(profile.Background) &&
            double.IsFinite(profile.Opacity) && profile.Opacity is >= .3 and <= 1 &&
            double.IsFinite(profile.CornerRadius) && profile.CornerRadius is >= 6 and <= 40 &&
            double.IsFinite(profile.TextScale) && profile.TextScale is >= .8 and <= 1.6 &&
            double.IsFinite(profile.CollapsedW) && profile.CollapsedW is >= 120 and <= 320 &&
            double.IsFinite(profile.ExpandedW) && profile.ExpandedW is >= 360 and <= 900 &&
            profile.Layout is "Auto" or "Cards" or "Stack" && profile.WidgetOrder is { Count: 3 } &&
            profile.WidgetOrder.Distinct().Count() == 3 && profile.WidgetOrder.All(id => id is "Media" or "Stats" or "Notes");
        if (!valid) throw new InvalidDataException("Le profil visuel contient des valeurs invalides.");
        return profile;
    }

    public void Apply(Settings settings)
    {
        settings.Accent = Accent;
        settings.Background = Background;
        settings.Opacity = Opacity;
        settings.CornerRadius = CornerRadius;
        settings.TextScale = TextScale;
        settings.CollapsedW = CollapsedW;
        settings.ExpandedW = ExpandedW;
        settings.Layout = Layout;
        settings.WidgetOrder = WidgetOrder.ToList();
    }

    public void Write(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this,
        new JsonSerializerOptions { WriteIndented = true }));
}
