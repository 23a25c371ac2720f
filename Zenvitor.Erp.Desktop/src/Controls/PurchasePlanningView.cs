/*
 * A WPF control that runs purchase planning as a three-step wizard: criteria, analysis and
 * suppliers. It reads the criteria into a filter and asks the planning service for a catalog and a
 * plan. It then fills grids for articles, ABC classes, expiring lots, historical offers, and
 * suggestions grouped by supplier. Each query runs through RunAsync, which sets the shared _busy
 * and _query state, maps failures to status text and can be cancelled by the user or by Dispose.
 * UpdateActions recomputes which steps and buttons are usable after every state change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public partial class PurchasePlanningView : UserControl, IDisposable
{
    /// <summary>
    /// Used both to parse the expiry-days text and to match the article search ignoring case and
    /// accents.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");
    private readonly IPurchasePlanningService _planning;
    /// <summary>
    /// Each query's token source is linked to this one, so cancelling it in Dispose also cancels
    /// any running query.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds the running query's source so CancelClick can reach it; null while idle.
    /// </summary>
    private CancellationTokenSource? _query;
    private PurchasePlanningCatalog? _catalog;
    private PurchasePlan? _plan;
    /// <summary>
    /// Stays false until the constructor has filled every list, so the handlers and Show methods
    /// that check it do nothing during setup.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set only inside RunAsync; it blocks a second query, criteria-change handling and the step
    /// buttons.
    /// </summary>
    private bool _busy;
    private bool _disposed;

    public PurchasePlanningView(IPurchasePlanningService planning)
    {
        _planning = planning;
        InitializeComponent();
        var today = DateTime.Today;
        // AddDays(-29) through today is 30 days inclusive; for example, 30 June gives 1 June to 30
        // June.
        SalesFrom.SelectedDate = today.AddDays(-29);
        SalesTo.SelectedDate = today;
        PurchasesFrom.SelectedDate = today.AddMonths(-6);
        Rule.ItemsSource = new[]
        {
            new Choice<ReplenishmentRule>(ReplenishmentRule.Minimum, "Atingir o stock mínimo"),
            new Choice<ReplenishmentRule>(ReplenishmentRule.Ideal, "Atingir o stock ideal"),
            new Choice<ReplenishmentRule>(ReplenishmentRule.SalesCoverage, "Cobrir as vendas do período")
        };
        // Index 2 is SalesCoverage, the third choice.
        Rule.SelectedIndex = 2;
        // A null warehouse id means all warehouses; EnsureCatalogAsync later replaces this
        // single-entry list with the catalog's warehouses.
        Warehouse.ItemsSource = new[] { new Choice<int?>(null, "Todos os armazéns da empresa") };
        Warehouse.SelectedIndex = 0;
        // The leading null entry means no ABC filter; every enum value follows it.
        AbcClass.ItemsSource = new[] { new Choice<PurchaseAbcClass?>(null, "Todas") }.Concat(
            Enum.GetValues<PurchaseAbcClass>().Select(value => new Choice<PurchaseAbcClass?>(value, value.ToString()))).ToArray();
        AbcClass.SelectedIndex = 0;
        _ready = true;
        Loaded += OnLoaded;
        UpdateActions();
    }

    /// <summary>
    /// WPF can raise Loaded more than once, so the _catalog check keeps the catalog from being
    /// fetched again.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_catalog is not null || _busy || _disposed) return;
        await RunAsync(async token =>
        {
            await EnsureCatalogAsync(token);
            if (!_disposed) Status.Text = "Escolha o período e a regra de reposição.";
        }, "A consultar os armazéns…");
    }

    public async Task RefreshAsync()
    {
        if (_busy || _disposed) return;
        var filter = ReadFilter();
        if (filter is null) { Status.Text = "Preencha as datas e indique os dias de validade próxima."; return; }
        var error = PurchasePlanner.Validate(filter, DateOnly.FromDateTime(DateTime.Today));
        if (error is not null) { Status.Text = error; return; }
        // Captured before ClearPlan resets Steps to 0. A refresh started from the suppliers step
        // returns there, and any other refresh lands on the analysis step.
        var desiredStep = Steps.SelectedIndex == 2 ? 2 : 1;
        ClearPlan();
        await RunAsync(async token =>
        {
            await EnsureCatalogAsync(token);
            var plan = await _planning.BuildAsync(filter, token);
            // Results that arrive after disposal or cancellation are dropped, not shown.
            if (_disposed || token.IsCancellationRequested) return;
            _plan = plan;
            PresentPlan();
            var suggested = plan.Items.Count(item => item.Suggested > 0m);
            Status.Text = plan.Items.Count == 0
                ? "Nenhum artigo encontrado no período e armazém indicados."
                : $"{plan.Items.Count:N0} artigos · {suggested:N0} sugestões · Stock de {plan.StockDate:dd/MM/yyyy}.";
            // A null Sold marks a sales quantity whose unit conversion is still unconfirmed.
            if (plan.Items.Any(item => item.Sold is null)) Status.Text += " Há quantidades de venda com conversão por confirmar.";
        }, "A cruzar vendas, stock e compras registadas…");
        // Runs after RunAsync's finally has cleared _busy, so the StepChanged refresh enables the
        // buttons. A failed or cancelled query leaves _plan null and the wizard stays on step 0.
        if (!_disposed && _plan is not null) Steps.SelectedIndex = desiredStep;
    }

    /// <summary>
    /// Returns null if a date or the rule is missing, or if the expiry days are not plain digits;
    /// NumberStyles.None rejects signs and spaces.
    /// </summary>
    private PurchasePlanningFilter? ReadFilter()
    {
        if (SalesFrom.SelectedDate is not { } salesFrom || SalesTo.SelectedDate is not { } salesTo ||
            PurchasesFrom.SelectedDate is not { } purchasesFrom || !int.TryParse(ExpiryDays.Text, NumberStyles.None, Culture, out var expiryDays) ||
            Rule.SelectedItem is not Choice<ReplenishmentRule> rule) return null;
        return new PurchasePlanningFilter(DateOnly.FromDateTime(salesFrom), DateOnly.FromDateTime(salesTo), DateOnly.FromDateTime(purchasesFrom),
            (Warehouse.SelectedItem as Choice<int?>)?.Value, rule.Value, expiryDays, ExcludeExpiring.IsChecked == true,
            IncludeWithoutSales.IsChecked == true);
    }

    /// <summary>
    /// Fetches the catalog once per control. ThrowIfCancellationRequested turns a late cancel into
    /// the exception RunAsync reports as a cancelled query.
    /// </summary>
    private async Task EnsureCatalogAsync(CancellationToken token)
    {
        if (_catalog is not null) return;
        var catalog = await _planning.GetCatalogAsync(token);
        token.ThrowIfCancellationRequested();
        if (_disposed) return;
        _catalog = catalog;
        Warehouse.ItemsSource = new[] { new Choice<int?>(null, "Todos os armazéns da empresa") }.Concat(
            catalog.Warehouses.Select(item => new Choice<int?>(item.Id, item.Name))).ToArray();
        Warehouse.SelectedIndex = 0;
    }

    /// <summary>
    /// The token source is linked to _lifetime, so both CancelClick and Dispose stop the action.
    /// The finally clears _query before using disposes the source, so a later cancel never reaches
    /// a disposed source.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, string status)
    {
        using var query = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _query = query;
            _busy = true;
            Status.Text = status;
            UpdateActions();
            await action(query.Token);
        }
        catch (OperationCanceledException) when (query.IsCancellationRequested)
        {
            // Only cancellation of this query's own token counts here; any other
            // OperationCanceledException falls to the general handler below.
            if (!_disposed) Status.Text = "Consulta cancelada.";
        }
        catch (PurchasePlanningRuleException exception)
        {
            if (!_disposed) Status.Text = exception.Message;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // OutOfMemoryException is excluded, so it propagates instead of becoming a status
            // message.
            if (!_disposed) Status.Text = "Não foi possível consultar o apoio a encomendas. Confirme a ligação e os acessos de leitura.";
        }
        finally
        {
            _query = null;
            _busy = false;
            if (!_disposed) UpdateActions();
        }
    }

    /// <summary>
    /// Currency lists are set before ShowAbc and ShowOffers so those filter on the refreshed
    /// selection.
    /// </summary>
    private void PresentPlan()
    {
        if (_plan is not { } plan) return;
        ShowArticles();
        SetCurrencies(AbcCurrency, plan.Abc.Select(row => row.Currency));
        SetCurrencies(OfferCurrency, plan.Offers.Select(row => row.Currency));
        ShowAbc();
        ShowOffers();
        var articles = plan.Items.ToDictionary(row => row.ArticleId);
        // A lot is kept when it is dated on or before ExpiryThrough, or when it is undated and its
        // article reports unverified expiry quantity.
        var lots = plan.Lots.Where(lot => lot.ExpiryDate is { } expiry && DateOnly.FromDateTime(expiry) <= plan.ExpiryThrough ||
                lot.ExpiryDate is null && articles[lot.ArticleId].UnverifiedExpiry > 0m)
            .Select(lot =>
            {
                var article = articles[lot.ArticleId];
                // Undated lots are flagged as unconfirmed; dated lots are expired when before the
                // stock date, otherwise expiring.
                var state = lot.ExpiryDate is not { } expiry ? "Por confirmar" :
                    DateOnly.FromDateTime(expiry) < plan.StockDate ? "Vencido" : "A vencer";
                return new LotRow(article.Code, article.Description, lot.Warehouse, lot.Lot, lot.Color, lot.Balance, lot.ExpiryDate, state);
            })
            .OrderBy(lot => lot.Expiry is null).ThenBy(lot => lot.Expiry).ThenBy(lot => lot.Description)
            .ToArray();
        ExpiryGrid.ItemsSource = lots;
        ExpiryStatus.Text = lots.Length == 0
            ? "Sem alertas de validade nos saldos consultados."
            : $"{lots.Length:N0} saldos com alerta até {plan.ExpiryThrough:dd/MM/yyyy}. Os saldos com validade por confirmar continuam no disponível.";
        UpdateActions();
    }

    /// <summary>
    /// Keeps the previous choice if it is still listed, otherwise the catalog default, otherwise
    /// the only value, otherwise none. For example, previous "AOA" with values ["aoa", "USD"]
    /// selects "aoa".
    /// </summary>
    private void SetCurrencies(ComboBox combo, IEnumerable<string> currencies)
    {
        var previous = combo.SelectedItem as string;
        var values = currencies.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        combo.ItemsSource = values;
        combo.SelectedItem = values.FirstOrDefault(value => value.Equals(previous, StringComparison.OrdinalIgnoreCase))
            ?? values.FirstOrDefault(value => value.Equals(_catalog?.DefaultCurrency, StringComparison.OrdinalIgnoreCase))
            ?? (values.Length == 1 ? values[0] : null);
    }

    private void ShowArticles()
    {
        if (!_ready || _plan is not { } plan) return;
        ItemsGrid.ItemsSource = FilteredArticles(plan).ToArray();
    }

    /// <summary>
    /// Shared by the articles grid and ShowOffers, so offers and suggestions follow the same search
    /// and check boxes. IgnoreNonSpace lets "cafe" match "Café". The below-minimum filter drops
    /// items whose available or minimum quantity is null.
    /// </summary>
    private IEnumerable<PurchasePlanItem> FilteredArticles(PurchasePlan plan)
    {
        var term = ArticleSearch.Text.Trim();
        return plan.Items.Where(item => (term.Length == 0 ||
                Culture.CompareInfo.IndexOf(item.Description, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
                Culture.CompareInfo.IndexOf(item.Code, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
                && (OnlySuggested.IsChecked != true || item.Suggested > 0m)
                && (BelowMinimum.IsChecked != true || (item.Available is { } available && item.Minimum is { } minimum && available < minimum)));
    }

    private void ShowAbc()
    {
        // With no currency selected, the grid lists only rows whose currency is also null.
        if (!_ready || _plan is not { } plan) return;
        var currency = AbcCurrency.SelectedItem as string;
        var classification = (AbcClass.SelectedItem as Choice<PurchaseAbcClass?>)?.Value;
        var rows = plan.Abc.Where(row => row.Currency == currency && (classification is null || row.Class == classification)).ToArray();
        AbcGrid.ItemsSource = rows;
        AbcStatus.Text = plan.Abc.Count == 0
            ? "Sem vendas de valor positivo em moeda identificada para classificar."
            : currency is null ? "Seleccione a moeda da lista ABC."
            : $"{rows.Length:N0} artigos classificados em {currency}.";
    }

    /// <summary>
    /// Offers are limited to the selected currency and the articles still visible after filtering.
    /// Suggestions pair each suggested article with its cheapest offer from LowestInCurrency.
    /// </summary>
    private void ShowOffers()
    {
        if (!_ready || _plan is not { } plan) return;
        var currency = OfferCurrency.SelectedItem as string;
        var articles = FilteredArticles(plan).ToDictionary(item => item.ArticleId);
        var offers = plan.Offers.Where(offer => offer.Currency == currency && articles.ContainsKey(offer.ArticleId)).ToArray();
        var cheapest = PurchasePlanner.LowestInCurrency(offers, currency);
        OffersGrid.ItemsSource = offers.Select(offer =>
        {
            var article = articles[offer.ArticleId];
            return new OfferRow(SupplierName(offer), article.Code, article.Description, article.Unit, offer.UnitCost, offer.PurchasedOn, offer.DocumentId);
        }).ToArray();
        var suggestions = articles.Values.Where(item => item.Suggested > 0m).Select(item =>
        {
            cheapest.TryGetValue(item.ArticleId, out var offer);
            // Suggested > 0 already excludes null, so this fallback never changes the value.
            var quantity = item.Suggested ?? 0m;
            // The subtotal is quantity times unit cost, for example 12 × 150 = 1800. Cost and
            // subtotal stay null when there is no comparable offer.
            return new Suggestion(offer is null ? "Sem fornecedor comparável" : SupplierName(offer), item.Code, item.Description,
                item.Unit, quantity, offer?.UnitCost, offer is null ? null : quantity * offer.UnitCost, offer?.PurchasedOn, offer?.DocumentId);
        }).ToArray();
        // Wrapping the array in a ListCollectionView lets the grid group suggestions by supplier.
        var grouped = new System.Windows.Data.ListCollectionView(suggestions);
        grouped.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(Suggestion.Supplier)));
        SuggestionsGrid.ItemsSource = grouped;
        OfferStatus.Text = plan.Offers.Count == 0 ? "Sem preços de compra comparáveis no histórico indicado."
            : currency is null ? "Seleccione a moeda para comparar fornecedores e atribuir as sugestões."
            : $"{offers.Length:N0} preços mínimos históricos em {currency}, por artigo e fornecedor.";
    }

    /// <summary>
    /// The supplier id is appended so different suppliers with the same name form separate groups.
    /// </summary>
    private static string SupplierName(PurchaseOffer offer) => $"{offer.Supplier} · #{offer.SupplierId}";

    /// <summary>
    /// Empties every grid and returns to step 0; status texts are left for the caller to set.
    /// </summary>
    private void ClearPlan()
    {
        _plan = null;
        Steps.SelectedIndex = 0;
        ItemsGrid.ItemsSource = AbcGrid.ItemsSource = ExpiryGrid.ItemsSource = OffersGrid.ItemsSource = SuggestionsGrid.ItemsSource = null;
        UpdateActions();
    }

    /// <summary>
    /// Ignored while a query runs so changes made during it don't discard the plan being built.
    /// </summary>
    private void CriteriaChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _busy) return;
        ClearPlan();
        Status.Text = "Critérios alterados. Clique em Analisar para actualizar a consulta.";
    }

    private void UpdateActions()
    {
        if (!_ready) return;
        Criteria.IsEnabled = !_busy;
        // The analysis and supplier steps open only once a plan exists.
        AnalysisStep.IsEnabled = SuppliersStep.IsEnabled = !_busy && _plan is not null;
        Back.IsEnabled = !_busy && Steps.SelectedIndex > 0;
        CancelQuery.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        Next.IsEnabled = !_busy && Steps.SelectedIndex < 2;
        Next.Content = Steps.SelectedIndex == 0 ? "Analisar" : "Ver fornecedores";
        Next.Visibility = Steps.SelectedIndex == 2 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void StepChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested grids and combo boxes; only the element the
        // handler is attached to should refresh the buttons.
        if (ReferenceEquals(sender, e.Source)) UpdateActions();
    }

    private async void NextClick(object sender, RoutedEventArgs e)
    {
        // On step 0 Next runs the analysis; from step 1 it moves to suppliers only when a plan
        // exists.
        if (Steps.SelectedIndex == 0) await RefreshAsync();
        else if (_plan is not null) Steps.SelectedIndex = 2;
    }

    private void BackClick(object sender, RoutedEventArgs e) => Steps.SelectedIndex = Math.Max(0, Steps.SelectedIndex - 1);

    /// <summary>
    /// No query means nothing to cancel, hence the null-conditional call.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e) => _query?.Cancel();

    private void ArticleFilterChanged(object sender, RoutedEventArgs e)
    {
        ShowArticles();
        ShowOffers();
    }

    private void AbcFilterChanged(object sender, RoutedEventArgs e) => ShowAbc();

    private void OfferFilterChanged(object sender, RoutedEventArgs e) => ShowOffers();

    /// <summary>
    /// Safe to call twice. Cancelling _lifetime stops any running query, and the _disposed checks
    /// in the async paths keep them from touching the UI afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Loaded -= OnLoaded;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Pairs a combo value with its display label; a null Value is the 'all' entry.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label);
    private sealed record LotRow(string Code, string Description, string Warehouse, string Lot, string? Color,
        decimal Balance, DateTime? Expiry, string State);
    private sealed record OfferRow(string Supplier, string Code, string Description, string Unit, decimal UnitCost,
        DateTime PurchasedOn, int DocumentId);
    private sealed record Suggestion(string Supplier, string Code, string Description, string Unit, decimal Quantity,
        decimal? UnitCost, decimal? Subtotal, DateTime? PurchasedOn, int? DocumentId);
}
