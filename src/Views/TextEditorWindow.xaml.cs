/*
 * Edits the text settings of a MediaMapping in a modal WPF dialog and exposes the accepted values
 * through read-only properties. The constructor copies the mapping's fields into the controls,
 * putting defaults in place of blank values, and keeps a color swatch in step with the color box.
 * Clicking the swatch opens a Windows Forms color picker that writes back an opaque hex color. OK
 * validates and normalizes the inputs, stores them in the properties and sets DialogResult to
 * true, while Cancel sets it to false. The properties keep their defaults unless OK succeeds, so
 * callers should read them only after a true result.
 */
using ArtNetMediaBridge.Models;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using ColorDialog = System.Windows.Forms.ColorDialog;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using Border = System.Windows.Controls.Border;
using DialogResult = System.Windows.Forms.DialogResult;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Thickness = System.Windows.Thickness;

namespace ArtNetMediaBridge.Views;

public partial class TextEditorWindow : Window
{
    /// <summary>
    /// These keep their initial values until OkButton_Click assigns them; TextBackgroundColor is
    /// assigned "#00000000" there too.
    /// </summary>
    public string TextContent { get; private set; } = string.Empty;
    public string TextFontFamily { get; private set; } = "Arial";
    public double TextFontSize { get; private set; } = 72;
    public string TextColor { get; private set; } = "#FFFFFFFF";
    public string TextBackgroundColor { get; private set; } = "#00000000";
    public TextAlignment TextAlignment { get; private set; } = TextAlignment.Center;
    public double TextOffsetX { get; private set; }
    public double TextOffsetY { get; private set; }

    public TextEditorWindow(MediaMapping mapping)
    {
        InitializeComponent();

        // The items are enum values, so assigning mapping.TextAlignment to SelectedItem below
        // selects the matching entry.
        AlignmentComboBox.ItemsSource = Enum.GetValues(typeof(TextAlignment)).Cast<TextAlignment>();
        // Items are plain family name strings sorted by name, so the combo's Text is set and later
        // read as a font name.
        FontFamilyComboBox.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies
            .OrderBy(f => f.Source)
            .Select(f => f.Source);

        ContentTextBox.Text = mapping.TextContent ?? string.Empty;
        AlignmentComboBox.SelectedItem = mapping.TextAlignment;
        FontFamilyComboBox.Text = string.IsNullOrWhiteSpace(mapping.TextFontFamily) ? "Arial" : mapping.TextFontFamily;
        // Uses the current culture and rounds to a whole number, e.g. 72.6 becomes "73".
        FontSizeTextBox.Text = mapping.TextFontSize.ToString("0");
        ColorTextBox.Text = string.IsNullOrWhiteSpace(mapping.TextColor) ? "#FFFFFFFF" : mapping.TextColor;

        // Two decimals in invariant culture, e.g. 0.5 becomes "0.50"; OkButton_Click reads these
        // back with either a dot or a comma.
        OffsetXTextBox.Text = mapping.TextOffsetX.ToString("0.00", CultureInfo.InvariantCulture);
        OffsetYTextBox.Text = mapping.TextOffsetY.ToString("0.00", CultureInfo.InvariantCulture);
        // Subscribed after the color box has been filled, so that assignment raises no event; the
        // explicit call below paints the initial swatch.
        ColorTextBox.TextChanged += (_, _) => UpdateColorPreview(ColorTextBox, ColorPreviewBorder, "#FFFFFFFF");

        UpdateColorPreview(ColorTextBox, ColorPreviewBorder, "#FFFFFFFF");
    }

    /// <summary>
    /// A blank box previews the fallback color, and text that fails to convert shows a transparent
    /// swatch instead of throwing during partial typing.
    /// </summary>
    private void UpdateColorPreview(TextBox textBox, Border previewBorder, string fallbackColor)
    {
        try
        {
            var value = string.IsNullOrWhiteSpace(textBox.Text) ? fallbackColor : textBox.Text;
            var brush = (Brush)new BrushConverter().ConvertFromString(value)!;
            previewBorder.Background = brush;
        }
        catch
        {
            previewBorder.Background = Brushes.Transparent;
        }
    }

    private void ColorPreviewBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => OpenColorPicker(ColorTextBox, ColorPreviewBorder, "#FFFFFFFF");

    private void OpenColorPicker(TextBox targetTextBox, Border previewBorder, string fallbackColor)
    {
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            SolidColorOnly = false
        };

        // Seeds the picker with the current color; any alpha is dropped because the picker color
        // is built from R, G and B only.
        if (TryParseWpfColor(string.IsNullOrWhiteSpace(targetTextBox.Text) ? fallbackColor : targetTextBox.Text.Trim(), out var currentColor))
        {
            dialog.Color = System.Drawing.Color.FromArgb(currentColor.R, currentColor.G, currentColor.B);
        }

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        // Always writes full alpha, e.g. R=255, G=128, B=0 gives "#FFFF8000"; setting Text also
        // fires the TextChanged preview handler.
        targetTextBox.Text = $"#FF{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        UpdateColorPreview(targetTextBox, previewBorder, fallbackColor);
    }

    /// <summary>
    /// On failure the output is white and the result is false; a blank value is parsed as opaque
    /// white.
    /// </summary>
    private static bool TryParseWpfColor(string value, out System.Windows.Media.Color color)
    {
        color = System.Windows.Media.Colors.White;

        try
        {
            var parsed = ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(value) ? "#FFFFFFFF" : value);
            if (parsed is System.Windows.Media.Color parsedColor)
            {
                color = parsedColor;
                return true;
            }
        }
        catch
        {
            // ignore parsing errors
        }

        return false;
    }

    /// <summary>
    /// True only when BrushConverter converts the string without throwing.
    /// </summary>
    private static bool IsValidWpfBrush(string color)
    {
        try
        {
            _ = (Brush)new BrushConverter().ConvertFromString(color)!;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Commas become dots so "12,5" parses as 12.5.
        if (!double.TryParse(FontSizeTextBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var fontSize))
        {
            fontSize = 72;
        }

        // Values below 1, e.g. 0.5 or -10, fall back to 72 like unparseable text; there is no
        // upper limit.
        if (fontSize < 1)
        {
            fontSize = 72;
        }

        var color = string.IsNullOrWhiteSpace(ColorTextBox.Text) ? "#FFFFFFFF" : ColorTextBox.Text.Trim();
        var backgroundColor = "#00000000";

        // Checked before any property is set, so an invalid color leaves the dialog open and the
        // properties unchanged.
        if (!IsValidWpfBrush(color))
        {
            MessageBox.Show(this, "Cor da letra inválida. Use por exemplo #FFFFFFFF ou #FF0000.", "Texto", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        TextContent = ContentTextBox.Text ?? string.Empty;
        TextFontFamily = string.IsNullOrWhiteSpace(FontFamilyComboBox.Text) ? "Arial" : FontFamilyComboBox.Text.Trim();
        TextFontSize = fontSize;
        if (!double.TryParse(OffsetXTextBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var offsetX))
        {
            offsetX = 0;
        }

        if (!double.TryParse(OffsetYTextBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var offsetY))
        {
            offsetY = 0;
        }

        // Offsets are clamped to the range -1 to 1, e.g. 1.7 becomes 1 and -3 becomes -1;
        // unparseable text becomes 0.
        offsetX = Math.Max(-1, Math.Min(1, offsetX));
        offsetY = Math.Max(-1, Math.Min(1, offsetY));

        TextColor = color;
        TextBackgroundColor = backgroundColor;
        // With nothing selected the alignment falls back to Center.
        TextAlignment = AlignmentComboBox.SelectedItem is TextAlignment selectedAlignment ? selectedAlignment : TextAlignment.Center;
        TextOffsetX = offsetX;
        TextOffsetY = offsetY;

        DialogResult = true;
        Close();
    }
}
