/*
 * Gives LanraRio windows a shared dark look by putting type-keyed styles for common controls into
 * the resources of one window. Apply has to be called for each window, because only controls
 * inside that window use the styles. The brushes are created and frozen once and then shared by
 * every window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LanraRio;

/// <summary>Apparence sombre commune des fenêtres de LanraRio.</summary>
public static class UiTheme
{
    /// <summary>
    /// Frozen brushes are immutable, so the same instances can be used by several windows and
    /// threads.
    /// </summary>
    static readonly Brush Field = Frozen(Color.FromRgb(14, 14, 19)), Surface = Frozen(Color.FromRgb(28, 28, 35)),
        Line = Frozen(Color.FromRgb(43, 43, 50)), Light = Brushes.White, Dark = Frozen(Color.FromRgb(20, 20, 24));

    public static void Apply(Window window)
    {
        window.FontFamily = new FontFamily("Segoe UI");
        var resources = window.Resources;
        var button = Style<Button>((Control.BackgroundProperty, Surface), (Control.ForegroundProperty, Light),
            (Control.BorderBrushProperty, Line), (Control.PaddingProperty, new Thickness(12, 5, 12, 5)));
        // Le modèle Windows éclaircit le fond au survol : le texte doit rester lisible.
        button.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(Control.ForegroundProperty, Dark) } });
        // A style keyed by type applies to every button in the window that sets no style of its
        // own. Local values, such as a Padding set on a button, still take precedence.
        resources[typeof(Button)] = button;
        resources[typeof(TextBox)] = Style<TextBox>((Control.BackgroundProperty, Field), (Control.ForegroundProperty, Light),
            (Control.BorderBrushProperty, Line), (TextBoxBase.CaretBrushProperty, Light), (Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        // La liste déroulante garde le modèle clair de Windows (son fond ne suit pas Background) : texte sombre.
        resources[typeof(ComboBox)] = Style<ComboBox>((Control.ForegroundProperty, Dark), (Control.BorderBrushProperty, Line), (Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
        // The dropdown items also need dark text, because the popup keeps the light system
        // background.
        resources[typeof(ComboBoxItem)] = Style<ComboBoxItem>((Control.ForegroundProperty, Dark));
        resources[typeof(CheckBox)] = Style<CheckBox>((Control.ForegroundProperty, Light));
        resources[typeof(ListBox)] = Style<ListBox>((Control.BackgroundProperty, Field), (Control.ForegroundProperty, Light), (Control.BorderBrushProperty, Line));
    }

    /// <summary>
    /// Builds a Style for type T with one setter for each property and value pair, in the order
    /// given.
    /// </summary>
    static Style Style<T>(params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(typeof(T));
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>
    /// Freezing right after creation turns the brush into a read-only object that can be shared.
    /// </summary>
    static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
