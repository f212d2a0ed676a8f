/*
 * Edits the label layout settings in a dialog. The constructor copies each AgentSettings value
 * into its box, and the two format lists overwrite those boxes with fixed presets when the user
 * picks a format. Save_Click writes every box back into the same settings object and checks that
 * the labels fit their page. Nothing is written to disk here: the caller gets the edited object
 * and the dialog result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Lorvimex.PrintAgent;

public partial class PrintSettingsWindow : Window
{
    /// <summary>
    /// The caller's settings object, changed in place by Save_Click rather than copied.
    /// </summary>
    private readonly AgentSettings _settings;
    /// <summary>
    /// Stays false while the constructor sets the combo boxes. Each Select raises SelectionChanged,
    /// and without this flag the handlers would replace the loaded sizes with preset values.
    /// </summary>
    private bool _ready;

    public PrintSettingsWindow(AgentSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Select(AssetFormatBox, settings.AssetFormat);
        Select(DefectFormatBox, settings.DefectFormat);
        Select(AssetSensorBox, settings.AssetSensorMode);
        AssetLabelWidthBox.Text = Format(settings.AssetLabelWidthMm);
        AssetLabelHeightBox.Text = Format(settings.AssetLabelHeightMm);
        AssetPageWidthBox.Text = Format(settings.AssetPageWidthMm);
        AssetPageHeightBox.Text = Format(settings.AssetPageHeightMm);
        AssetMarginLeftBox.Text = Format(settings.AssetMarginLeftMm);
        AssetMarginTopBox.Text = Format(settings.AssetMarginTopMm);
        AssetColumnsBox.Text = settings.AssetColumns.ToString(CultureInfo.CurrentCulture);
        AssetGapBox.Text = Format(settings.AssetHorizontalGapMm);
        // Font scale is stored as a fraction but shown as a percentage, so a stored 1.1 appears as
        // 110.
        AssetFontScaleBox.Text = Format(settings.AssetFontScale * 100d);
        AssetSensorGapBox.Text = Format(settings.AssetGapOrMarkMm);
        AssetRotateCheck.IsChecked = settings.AssetRotate180;
        DefectLabelWidthBox.Text = Format(settings.DefectLabelWidthMm);
        DefectLabelHeightBox.Text = Format(settings.DefectLabelHeightMm);
        DefectPageWidthBox.Text = Format(settings.DefectPageWidthMm);
        DefectPageHeightBox.Text = Format(settings.DefectPageHeightMm);
        DefectMarginLeftBox.Text = Format(settings.DefectMarginLeftMm);
        DefectMarginTopBox.Text = Format(settings.DefectMarginTopMm);
        _ready = true;
    }

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros, in the current culture, so that Number
    /// can parse the text back. For example 102.5 becomes "102.5" or "102,5", and 75.0 becomes
    /// "75".
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
    /// <summary>
    /// Returns the selected item's Tag as text, or an empty string when nothing is selected or the
    /// item has no tag.
    /// </summary>
    private static string SelectedTag(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;

    /// <summary>
    /// Picks the item whose Tag matches the given tag, ignoring case; an unknown tag selects the
    /// first item.
    /// </summary>
    private static void Select(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items)
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        box.SelectedIndex = 0;
    }

    private void AssetFormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // One label per row: 100 mm on a 102.5 mm page with a 1.25 mm left margin, which leaves
        // the same 1.25 mm on the right. Any other tag takes the three-column branch.
        if (SelectedTag(AssetFormatBox) == "100x75")
        {
            AssetLabelWidthBox.Text = "100"; AssetLabelHeightBox.Text = "75"; AssetPageWidthBox.Text = Format(102.5); AssetPageHeightBox.Text = "75"; AssetMarginLeftBox.Text = Format(1.25); AssetMarginTopBox.Text = "0"; AssetColumnsBox.Text = "1"; AssetGapBox.Text = "0"; AssetFontScaleBox.Text = "100";
        }
        else
        {
            // Three 34 mm labels per row. Save_Click's width check sees 1.7 + 3 × 34 = 103.7 mm,
            // which fits the 105 mm page.
            AssetLabelWidthBox.Text = "34"; AssetLabelHeightBox.Text = Format(21.5); AssetPageWidthBox.Text = "105"; AssetPageHeightBox.Text = "25"; AssetMarginLeftBox.Text = Format(1.7); AssetMarginTopBox.Text = "0"; AssetColumnsBox.Text = "3"; AssetGapBox.Text = "0"; AssetFontScaleBox.Text = "100";
        }
    }

    private void DefectFormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Only the height depends on the choice: 75 mm for the 100x75 tag and 150 mm for any
        // other. The same value is used for both the label and the page.
        var height = SelectedTag(DefectFormatBox) == "100x75" ? 75 : 150;
        DefectLabelWidthBox.Text = "100"; DefectLabelHeightBox.Text = height.ToString(CultureInfo.CurrentCulture);
        DefectPageWidthBox.Text = Format(102.5); DefectPageHeightBox.Text = height.ToString(CultureInfo.CurrentCulture);
        DefectMarginLeftBox.Text = Format(1.25); DefectMarginTopBox.Text = "0";
    }

    /// <summary>
    /// Parses the text with the current culture and checks it against the inclusive min..max range.
    /// When it fails, it throws with the field's label and the range, and Save_Click shows that
    /// message.
    /// </summary>
    private static double Number(TextBox box, string label, double min, double max)
    {
        if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || value < min || value > max)
            throw new InvalidOperationException($"{label}: informe um valor entre {min:0.##} e {max:0.##}.");
        return value;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // As configurações são as do agente em uso: um valor recusado devolve todas às de antes, para que nada fique meio salvo.
        var before = typeof(AgentSettings).GetProperties().ToDictionary(x => x, x => x.GetValue(_settings));
        try
        {
            _settings.AssetFormat = SelectedTag(AssetFormatBox);
            _settings.AssetLabelWidthMm = Number(AssetLabelWidthBox, "Largura patrimonial", 20, 105);
            _settings.AssetLabelHeightMm = Number(AssetLabelHeightBox, "Altura patrimonial", 15, 150);
            _settings.AssetPageWidthMm = Number(AssetPageWidthBox, "Largura da página patrimonial", 20, 110);
            _settings.AssetPageHeightMm = Number(AssetPageHeightBox, "Altura da página patrimonial", 15, 160);
            _settings.AssetMarginLeftMm = Number(AssetMarginLeftBox, "Margem esquerda patrimonial", 0, 20);
            _settings.AssetMarginTopMm = Number(AssetMarginTopBox, "Margem superior patrimonial", 0, 20);
            _settings.AssetHorizontalGapMm = Number(AssetGapBox, "Intervalo patrimonial", 0, 20);
            // The percentage entered, from 75 to 140, is stored as a fraction, so 120 is saved as
            // 1.2.
            _settings.AssetFontScale = Number(AssetFontScaleBox, "Escala do texto", 75, 140) / 100d;
            _settings.AssetGapOrMarkMm = Number(AssetSensorGapBox, "Espaço / tarja patrimonial", 0, 30);
            _settings.AssetSensorMode = SelectedTag(AssetSensorBox);
            _settings.AssetRotate180 = AssetRotateCheck.IsChecked == true;
            // Columns must be a whole number from 1 to 3. It is kept in a local because the width
            // check below uses it.
            if (!int.TryParse(AssetColumnsBox.Text, out var columns) || columns is < 1 or > 3) throw new InvalidOperationException("Colunas patrimoniais: informe um valor entre 1 e 3.");
            _settings.AssetColumns = columns;
            _settings.DefectFormat = SelectedTag(DefectFormatBox);
            _settings.DefectLabelWidthMm = Number(DefectLabelWidthBox, "Largura de defeitos", 30, 105);
            _settings.DefectLabelHeightMm = Number(DefectLabelHeightBox, "Altura de defeitos", 50, 160);
            _settings.DefectPageWidthMm = Number(DefectPageWidthBox, "Largura da página de defeitos", 30, 110);
            _settings.DefectPageHeightMm = Number(DefectPageHeightBox, "Altura da página de defeitos", 50, 160);
            _settings.DefectMarginLeftMm = Number(DefectMarginLeftBox, "Margem esquerda de defeitos", 0, 20);
            _settings.DefectMarginTopMm = Number(DefectMarginTopBox, "Margem superior de defeitos", 0, 20);
            // Width of one row: the left margin, every label, and one gap between each pair of
            // neighbours. With a 1 mm margin, three 34 mm labels and 1 mm gaps, that is 1 + 102 +
            // 2 = 105 mm.
            var occupiedWidth = _settings.AssetMarginLeftMm + columns * _settings.AssetLabelWidthMm + (columns - 1) * _settings.AssetHorizontalGapMm;
            // The 0.01 mm allowance absorbs floating-point rounding, so a row that exactly fills
            // the page is not refused.
            if (occupiedWidth > _settings.AssetPageWidthMm + 0.01) throw new InvalidOperationException($"As etiquetas patrimoniais ocupam {occupiedWidth:0.##} mm, mas a página tem {_settings.AssetPageWidthMm:0.##} mm de largura.");
            if (_settings.AssetMarginTopMm + _settings.AssetLabelHeightMm > _settings.AssetPageHeightMm + 0.01) throw new InvalidOperationException("A altura da etiqueta patrimonial mais a margem superior ultrapassa a página.");
            if (_settings.DefectMarginLeftMm + _settings.DefectLabelWidthMm > _settings.DefectPageWidthMm + 0.01) throw new InvalidOperationException("A largura da etiqueta de defeitos mais a margem esquerda ultrapassa a página.");
            if (_settings.DefectMarginTopMm + _settings.DefectLabelHeightMm > _settings.DefectPageHeightMm + 0.01) throw new InvalidOperationException("A altura da etiqueta de defeitos mais a margem superior ultrapassa a página.");
            // DialogResult is set only after every field and fit check has passed.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Each property value captured before the edit is written back. The error then appears
            // in the status text and the dialog stays open.
            foreach (var (property, value) in before) property.SetValue(_settings, value);
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The settings hold their earlier values here, because a failed save has already restored
    /// them.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
