/*
 * Lets the operator pick an indicator period: a year plus either one month or the whole year. The
 * preset buttons and the constructor fill both fields through Select. Apply parses and validates
 * what is entered, stores it in Period and closes the dialog with a true result. If the dialog is
 * cancelled, Period keeps the value passed in.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed class IndicatorsPeriodDialog : OperatorDialogWindow
{
    /// <summary>
    /// A null Month stands for the whole year.
    /// </summary>
    private sealed record MonthChoice(int? Month, string Label);

    private readonly ComboBox _month;
    private readonly ComboBox _year;

    public IndicatorPeriod Period { get; private set; }

    public IndicatorsPeriodDialog(IndicatorPeriod selected, IReadOnlyList<int>? availableYears = null) : base("Período dos indicadores")
    {
        _month = new() { Height = 35, DisplayMemberPath = nameof(MonthChoice.Label), SelectedValuePath = nameof(MonthChoice.Month) };
        _year = new() { Height = 35, IsEditable = true };
        Width = Math.Min(480, SystemParameters.WorkArea.Width);
        Period = selected;

        WrapPanel presets = new() { Margin = new Thickness(0, 0, 0, 8) };
        AddPreset("Este mês", () => Select(IndicatorPeriod.CurrentMonth), presets);
        AddPreset("Mês anterior", () =>
        {
            DateTime previous = IndicatorPeriod.LuandaToday.AddMonths(-1);
            Select(new(previous.Year, previous.Month));
        }, presets);
        AddPreset("Este ano", () => Select(new(IndicatorPeriod.LuandaToday.Year, null)), presets);
        Form.Children.Add(presets);

        Label("Ano");
        // Offers seven consecutive years, starting five before the current Luanda year (never
        // below 1000), plus any supplied years and the selected year, de-duplicated and newest
        // first. For example, 2025 gives 2020 to 2026.
        _year.ItemsSource = (availableYears ?? Array.Empty<int>())
            .Concat(Enumerable.Range(Math.Max(1000, IndicatorPeriod.LuandaToday.Year - 5), 7))
            .Append(selected.Year)
            .Distinct()
            .OrderDescending()
            .ToArray();
        Form.Children.Add(_year);
        Label("Mês ou ano completo");
        // The year 2000 only serves to format each month's name in the pt-AO culture.
        _month.ItemsSource = new[] { new MonthChoice(null, "Ano completo · Janeiro a Dezembro") }
            .Concat(Enumerable.Range(1, 12).Select(month => new MonthChoice(month, new DateTime(2000, month, 1).ToString("MMMM", CultureInfo.GetCultureInfo("pt-AO")))))
            .ToArray();
        Form.Children.Add(_month);
        Form.Children.Add(new TextBlock { Text = "O filtro aplica-se aos documentos históricos da empresa aberta. Não cria movimentos.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 5), FontSize = 12, Foreground = Brush("#60788B") });
        Select(selected);
        Button("Cancelar", isPrimary: false, Close, isCancel: true);
        Button("Aplicar", isPrimary: true, Apply);
    }

    private void AddPreset(string label, Action action, Panel presets)
    {
        Button button = Button(label, isPrimary: false, action);
        // Button places the new button in the Actions row, so it is moved here into the presets
        // row.
        Actions.Children.Remove(button);
        button.Height = 31;
        button.MinWidth = 0;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.Margin = new Thickness(0, 0, 7, 5);
        presets.Children.Add(button);
    }

    private void Select(IndicatorPeriod period)
    {
        _year.Text = period.Year.ToString(CultureInfo.InvariantCulture);
        // Single throws unless exactly one choice matches, so only a null Month or a month from 1
        // to 12 can be shown.
        _month.SelectedItem = _month.Items.Cast<MonthChoice>().Single(choice => choice.Month == period.Month);
    }

    private void Apply()
    {
        // The year box is editable, and NumberStyles.None accepts digits only, with no sign,
        // spaces or separators.
        if (!int.TryParse(_year.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int year) || _month.SelectedItem is not MonthChoice choice)
        {
            StatusText.Text = "Seleccione um ano e um mês, ou o ano completo.";
            return;
        }
        IndicatorPeriod period = new(year, choice.Month);
        // Any error text is shown and the dialog stays open.
        if (period.Validate() is { } error)
        {
            StatusText.Text = error;
            return;
        }
        Period = period;
        // Period is set before DialogResult, which closes the dialog.
        DialogResult = true;
    }
}
