/*
 * A WPF control that loads asset records from the operations service and filters them by kind in
 * memory. It shows them in a grid whose columns are generated from the row wrapper's properties.
 * Loads happen on the first Loaded or visibility change, on refresh, and on Enter in the search
 * box, with the search text sent to the service; changing the kind only re-filters the cached
 * records. A revision counter discards stale results, and a loading flag blocks overlapping loads.
 * Opening a row raises OpenRequested with its id, while a new asset raises it with null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Consulta consolidada de viaturas, geradores e equipamentos da operação.</summary>
public partial class AssetCatalogView : UserControl, IDisposable
{
    private readonly IAssetOperationsService _service;
    /// <summary>
    /// Passed to every service call and cancelled in Dispose; only a cancellation coming from this
    /// source is silently swallowed in RefreshAsync.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Last loaded set with non-positive ids removed; ApplyFilter reads it so that a kind change
    /// never queries the service again.
    /// </summary>
    private IReadOnlyList<AssetRecord> _records = Array.Empty<AssetRecord>();
    /// <summary>
    /// Stays false until the constructor has filled the kind filter, so events raised during setup,
    /// such as by setting SelectedIndex, do not reach ApplyFilter or UpdateState early.
    /// </summary>
    private bool _ready;
    private bool _loading;
    /// <summary>
    /// True only after a successful load, so that a skipped or failed load is retried on the next
    /// Loaded or visibility change.
    /// </summary>
    private bool _loaded;
    private bool _disposed;
    /// <summary>
    /// Incremented for each load and by Dispose; a load applies its result and clears the loading
    /// flag only while its number is still current.
    /// </summary>
    private int _revision;

    public AssetCatalogView(IAssetOperationsService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        InitializeComponent();
        DesktopShortcuts.SetAction(NewAsset, ShortcutAction.New);
        AssetKindFilter.ItemsSource = new[]
        {
            new KindChoice(null, "Todos"),
            new KindChoice(AssetKind.Vehicle, "Veículos"),
            new KindChoice(AssetKind.Generator, "Geradores"),
            new KindChoice(AssetKind.Equipment, "Equipamentos")
        };
        AssetKindFilter.SelectedIndex = 0;
        _ready = true;
        // Loaded can fire again when the control re-enters the tree, and the flag stops an already
        // loaded catalog from reloading.
        Loaded += async (_, _) => { if (!_loaded) await RefreshAsync(); };
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && !_loaded)
            {
                await RefreshAsync();
            }
        };
        UpdateState();
    }

    public event Action<int?>? OpenRequested;

    public async Task RefreshAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Cleared before the visibility check, so a refresh asked for while hidden runs once the
        // control becomes visible.
        _loaded = false;
        if (!IsVisible || _loading)
        {
            return;
        }

        int revision = ++_revision;
        _loading = true;
        UpdateState();
        CatalogStatus.Text = "A consultar equipamentos…";
        try
        {
            IReadOnlyList<AssetRecord> records = await _service.GetAssetsAsync(
                AssetSearch.Text,
                _lifetime.Token);
            // Dispose also bumps _revision, so results arriving after disposal are dropped here.
            if (_disposed || revision != _revision)
            {
                return;
            }

            _records = records.Where(record => record.Id > 0).ToArray();
            _loaded = true;
            ApplyFilter();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed)
            {
                CatalogStatus.Text = "Não foi possível actualizar o catálogo. Tente novamente.";
            }
        }
        finally
        {
            // After Dispose the revision no longer matches, so the loading flag and buttons are
            // left untouched.
            if (!_disposed && revision == _revision)
            {
                _loading = false;
                UpdateState();
            }
        }
    }

    private void ApplyFilter()
    {
        if (!_ready)
        {
            return;
        }

        AssetKind? kind = (AssetKindFilter.SelectedItem as KindChoice)?.Kind;
        CatalogRow[] rows = _records
            .Where(record => !kind.HasValue || record.Kind == kind.Value)
            .Select(record => new CatalogRow(record))
            .ToArray();
        AssetRows.ItemsSource = rows;
        // For example, 12 matching rows out of 40 loaded gives "12 registos apresentados de 40
        // carregados…".
        CatalogStatus.Text = rows.Length == 0
            ? "Não existem equipamentos para esta pesquisa."
            : $"{rows.Length:N0} registos apresentados de {_records.Count:N0} carregados (até 200 por consulta).";
        UpdateState();
    }

    private void UpdateState()
    {
        if (!_ready || _disposed)
        {
            return;
        }

        // Creating an asset requires the service's edit permission and no load in progress.
        NewAsset.IsEnabled = _service.CanEditAssets && !_loading;
        SearchAsset.IsEnabled = RefreshAsset.IsEnabled = !_loading;
        OpenAsset.IsEnabled = AssetRows.SelectedItem is CatalogRow && !_loading;
    }

    private async void RefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void SearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await RefreshAsync();
        }
    }

    private void KindChanged(object sender, RoutedEventArgs e) => ApplyFilter();

    private void SelectionChanged(object sender, RoutedEventArgs e) => UpdateState();

    private void NewClick(object sender, RoutedEventArgs e)
    {
        // Rechecks IsEnabled so that a call made while loading or without edit permission raises
        // nothing.
        if (NewAsset.IsEnabled)
        {
            OpenRequested?.Invoke(null);
        }
    }

    private void OpenClick(object sender, RoutedEventArgs e)
    {
        if (AssetRows.SelectedItem is CatalogRow row)
        {
            OpenRequested?.Invoke(row.Record.Id);
        }
    }

    private void GridKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // The event is marked handled so the grid does not also act on Enter.
        OpenClick(sender, e);
        e.Handled = true;
    }

    private void DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element, so that double-clicks on headers or
        // on empty grid space open nothing.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        if (source is DataGridRow)
        {
            OpenClick(sender, e);
        }
    }

    private void GenerateColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Hides the wrapped record so that only the flattened display properties become columns.
        if (e.PropertyName == nameof(CatalogRow.Record))
        {
            e.Cancel = true;
            return;
        }

        // DateTime and DateTime? columns are shown as dd/MM/yyyy in pt-AO, with a dash for null.
        if ((Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType) == typeof(DateTime) &&
            e.Column is DataGridTextColumn dateColumn)
        {
            dateColumn.Binding = new Binding(e.PropertyName)
            {
                StringFormat = "dd/MM/yyyy",
                TargetNullValue = "—",
                ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-AO")
            };
        }

        // Only when ApplyNumeric returns true and the type is decimal; the format keeps up to four
        // decimals and drops trailing zeros, so 12.5000 shows as 12,5.
        if (OperationalGridFormatting.ApplyNumeric(AssetRows, e) &&
            e.Column is DataGridTextColumn measureColumn &&
            (Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType) == typeof(decimal))
        {
            measureColumn.Binding = new Binding(e.PropertyName)
            {
                StringFormat = "#,0.####",
                TargetNullValue = "—",
                ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-AO")
            };
        }

        // Replaces the generated headers for the next-service columns.
        if (e.PropertyName == nameof(CatalogRow.PróximasHoras))
        {
            e.Column.Header = "Revisão (h)";
        }

        if (e.PropertyName == nameof(CatalogRow.PróximosKm))
        {
            e.Column.Header = "Revisão (km)";
        }
    }

    /// <summary>
    /// Safe to call twice; it bumps the revision, cancels then disposes the token source, and drops
    /// all OpenRequested subscribers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _revision++;
        _lifetime.Cancel();
        _lifetime.Dispose();
        OpenRequested = null;
    }

    private sealed record KindChoice(AssetKind? Kind, string Label);

    /// <summary>
    /// Each property becomes a grid column titled with its name; the registration and kilometre
    /// values appear only for vehicles, as a dash or null otherwise.
    /// </summary>
    private sealed record CatalogRow(AssetRecord Record)
    {
        public int ID => Record.Id;
        public string Código => Record.Code;
        public string Designação => Record.Name;
        public string Tipo => Record.KindText;
        public string Matrícula => Record.Kind == AssetKind.Vehicle ? Record.Registration ?? "—" : "—";
        public string Titular => Record.OwnerName;
        public string Localização => Record.Location;
        public string Estado => Record.IsActive ? "Activo" : "Inactivo";
        public decimal? Horas => Record.CurrentHours;
        public decimal? Km => Record.Kind == AssetKind.Vehicle ? Record.CurrentKilometres : null;
        public DateTime? Revisão => Record.NextDueDate;
        public decimal? PróximasHoras => Record.NextDueHours;
        public decimal? PróximosKm => Record.Kind == AssetKind.Vehicle ? Record.NextDueKilometres : null;
    }
}
