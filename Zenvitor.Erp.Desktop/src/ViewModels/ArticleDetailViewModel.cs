/*
 * Presents one article for viewing and editing. Read-only text comes from the list row it was
 * opened with, and is replaced by reader queries once they load. RefreshAsync loads detail,
 * prices, stock, barcodes and edit catalogs in parallel, then seeds the field editors from the
 * loaded state. Purchases load separately, on demand. Edit features work only when the reader also
 * implements IArticleEditor. Editing runs from BeginEditAsync through FieldEdited/EditChanged to
 * SaveAsync, which either shows the saved values locally or keeps the exact payload for a retry.
 * Shared flags decide which commands are enabled, and Notify refreshes every binding at once.
 */
using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.ViewModels;

public sealed class ArticleDetailViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Used for every displayed number and cell text. Ids and price amounts are parsed with the
    /// invariant culture instead.
    /// </summary>
    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo("pt-AO");

    /// <summary>
    /// The list row this view model was opened from. It is null for a new article, whose Id is then
    /// 0, and it supplies text only while _detail is null.
    /// </summary>
    private readonly DataRow? _row;
    private readonly IOperationsReader _reader;
    private ArticleDetail? _detail;
    private ArticleBarcodes? _barcodes;
    private ArticleStockBalance? _stock;
    private bool _loadingArticle;
    /// <summary>
    /// Starts true so TotalStock reads "A carregar…" until LoadStockAsync finishes. For a new
    /// article, which never queries stock, ResetEditorFromLoadedState clears it instead.
    /// </summary>
    private bool _loadingStock = true;
    private bool _loadingPurchases;
    /// <summary>
    /// Stops LoadPurchasesAsync from querying twice. RefreshAsync and a successful save clear it,
    /// so purchases reload on the next request.
    /// </summary>
    private bool _purchasesLoaded;
    private string _dataStatus = "";

    public string PriceStatus { get; private set; } = "A carregar os preços…";
    public string PurchaseStatus { get; private set; } = "A carregar as compras…";

    /// <summary>
    /// Keyed by ArticleEditValues property names (plus Print1–4 and Monitor1–4). Reflection reads
    /// and writes those properties by the same key, so each key must name an existing property.
    /// </summary>
    private readonly Dictionary<string, ArticleEditField> _editFields = new(StringComparer.Ordinal);
    private ArticleEditCatalogs _editCatalogs = new();
    /// <summary>
    /// Result of GetArticleForEditAsync. Its Values are the baseline for resets and the base of
    /// BuildEditValues, and its CanEdit/CanEditPrices/CanEditUnits flags gate editing of an
    /// existing article.
    /// </summary>
    private ArticleEditSnapshot? _editSnapshot;
    /// <summary>
    /// Exact payload kept after a save whose outcome is unknown. SaveAsync resends it instead of
    /// rebuilding from the fields.
    /// </summary>
    private ArticleEditValues? _pendingSave;
    /// <summary>
    /// Replaced on every edit and every reset, and stamped as OperationId by BuildEditValues. A
    /// resent pending payload therefore keeps its original id, while any real change produces a new
    /// one.
    /// </summary>
    private Guid _editOperation = Guid.NewGuid();
    private bool _editing;
    private bool _saving;
    /// <summary>
    /// Set while the code itself changes field values. FieldEdited and EditChanged return early, so
    /// these programmatic changes are not counted as user edits.
    /// </summary>
    private bool _resetting;
    /// <summary>
    /// Set when a save may or may not have been stored. It blocks field editing and cancelling, and
    /// makes HasUnsavedChanges and CanSave true.
    /// </summary>
    private bool _retryRequired;
    private string _editMessage = "";
    public ArticleEditField[] EditClassification { get; private set; } = [];
    public ArticleEditField[] EditBarcodes { get; private set; } = [];
    public ArticleEditField[] EditCommercial { get; private set; } = [];
    public ArticleEditField[] EditMeasurements { get; private set; } = [];
    public ArticleEditField[] EditStock { get; private set; } = [];
    public ArticleEditField[] EditSalesRules { get; private set; } = [];
    public ArticleEditField[] EditDescriptions { get; private set; } = [];
    public IReadOnlyList<ArticleComandaEditState> ComandaStates { get; private set; } = [];
    public ObservableCollection<ArticlePriceEditor> EditablePrices { get; } = [];

    /// <summary>
    /// The id comes from the row's "ID" column. Convert.ToInt32 throws if that cell is DBNull.
    /// InitializeEditing must run here so that EditField lookups used by the display properties
    /// find their keys.
    /// </summary>
    public ArticleDetailViewModel(DataRow? row, IOperationsReader reader)
    {
        _row = row;
        _reader = reader;
        Id = row is null ? 0 : Convert.ToInt32(row["ID"], CultureInfo.InvariantCulture);
        InitializeEditing();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public int Id { get; private set; }

    /// <summary>
    /// In edit mode the header follows the live designation text. Otherwise Text prefers the loaded
    /// detail and falls back to the list's "Designação" column.
    /// </summary>
    public string Designation => IsEditing ? (string.IsNullOrWhiteSpace(EditDesignation) ? "Novo artigo" : EditDesignation) : Text("Designação", _detail?.Designation) ?? "Sem designação registada";
    public string Code => IsEditing ? (string.IsNullOrWhiteSpace(EditCode) ? "Código por indicar" : EditCode) : Text("Código", _detail?.Code) ?? $"ID {Id}";
    /// <summary>
    /// Before detail loads, this shows the list's "Estado" cell as is. Afterwards, the nullable
    /// IsDiscontinued gives three states, with null shown as "Estado por indicar".
    /// </summary>
    public string State => _detail is null ? Show(Cell(_row, "Estado")) : (_detail.IsDiscontinued is true ? "Descontinuado" : _detail.IsDiscontinued is false ? "Activo" : "Estado por indicar");
    public string Family => IsEditing ? Show(EditField("FamilyId").SelectedOption?.Name) : Show(Text("Família", _detail?.Family));
    public string BaseUnit => IsEditing ? Show(EditField("BaseUnitId").SelectedOption?.Name) : Show(_detail?.BaseUnit);
    /// <summary>
    /// Precedence is the stock balance, then the detail, then the list cell. Only "Sim" and "Não"
    /// in the cell map to a value; any other text gives null, shown as "—".
    /// </summary>
    private bool? TracksStock => _stock is not null ? _stock.TracksStock : _detail is not null ? _detail.TracksStock : (Cell(_row, "MovimentaStock") switch { "Sim" => true, "Não" => false, _ => null });
    public string StockMovement => Flag(TracksStock);
    public bool ShowsTotalStock => TracksStock is true;
    /// <summary>
    /// Drops trailing zeros and keeps up to ten decimals, so 3.0 shows as "3". A failed or empty
    /// stock query shows "Indisponível".
    /// </summary>
    public string TotalStock => _loadingStock ? "A carregar…" : _stock?.Total is { } value ? value.ToString("#,##0.##########", DisplayCulture) : "Indisponível";
    public string MinimumStock => Number(_detail?.MinimumStock);
    /// <summary>
    /// Stock and price loading run inside the article load, so _loadingArticle already covers them.
    /// </summary>
    public bool IsBusy => _loadingArticle || _loadingPurchases || IsSaving;
    public bool CanRefresh => !IsBusy;
    public string DataStatus => _dataStatus;
    public DataView? Prices { get; private set; }
    public DataView? Purchases { get; private set; }
    /// <summary>
    /// Counts editor rows in edit mode and view rows otherwise. Exactly 500 is shown as "≥ 500"
    /// because LoadPricesAsync treats 500 rows as the query limit. No view at all gives "—".
    /// </summary>
    public string PriceCount => (IsEditing ? EditablePrices.Count : Prices?.Count) is var count and not null ? count == 500 ? "≥ 500" : count.Value.ToString("N0", DisplayCulture) : "—";
    public string PriceLists
    {
        get
        {
            // Distinct price lists are keyed by "Lista ID". A row without an id is keyed by its
            // name, prefixed with "nome:" so it cannot match a numeric id. The name falls back to
            // "Armazém". Example: ids 3, 3 and 7 give "2 listas", while a single id 3 without a
            // name gives "Lista #3".
            if (Prices is null) return "—";
            var values = Prices.Cast<DataRowView>()
                .Select(item => new
                {
                    Id = Cell(item.Row, "Lista ID"),
                    Name = Cell(item.Row, "Lista") ?? Cell(item.Row, "Armazém")
                })
                .Where(value => value.Id is not null || value.Name is not null)
                .GroupBy(value => value.Id ?? $"nome:{value.Name}", StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
            return values.Length switch
            {
                0 => "—",
                1 => values[0].Name ?? $"Lista #{values[0].Id}",
                _ => $"{values.Length} listas"
            };
        }
    }
    /// <summary>
    /// Same text as PriceLists.
    /// </summary>
    public string PriceWarehouses => PriceLists;
    /// <summary>
    /// Each ArticleField array is rebuilt on every read, so a Notify reflects the current _detail.
    /// The third argument is true for the numeric entries.
    /// </summary>
    public ArticleField[] Classification => [new("Tipo", Show(_detail?.ArticleType), false), new("Família", Family, false), new("Subfamília", Show(_detail?.Subfamily), false), new("Categoria", Show(_detail?.Category), false), new("Listas de preços", PriceLists, false)];
    /// <summary>
    /// Once LoadBarcodesAsync succeeds, its codes take precedence over those in the detail. EAN
    /// still comes from detail or list.
    /// </summary>
    public ArticleField[] Barcodes => [new("PVP1", Show(_barcodes is null ? _detail?.StockBarcode : _barcodes.StockBarcode), false), new("PVP2", Show(_barcodes is null ? _detail?.WholesaleBarcode : _barcodes.WholesaleBarcode), false), new("PVP3", Show(_barcodes is null ? _detail?.RetailBarcode : _barcodes.RetailBarcode), false), new("EAN", Show(Text("EAN", _detail?.Ean)), false)];
    /// <summary>
    /// Number with suffix " %" formats 15.00 as "15 %". An absent value shows "—" without the
    /// suffix.
    /// </summary>
    public ArticleField[] Commercial => [new("Unidade base / preço 1", BaseUnit, false), new("Unidade de compra / preço 2", Show(_detail?.WholesaleUnit), false), new("Unidade de venda / preço 3", Show(_detail?.RetailUnit), false), new("Retenção", Number(_detail?.Withholding, " %"), true), new("Desconto máximo", Number(_detail?.MaximumDiscount, " %"), true), new("Pontos", Number(_detail?.Points, ""), true)];
    public ArticleField[] Measurements => [new("Comprimento", Number(_detail?.Length, ""), true), new("Largura", Number(_detail?.Width, ""), true), new("Altura", Number(_detail?.Height, ""), true), new("Área", Number(_detail?.Area, ""), true), new("Volume", Number(_detail?.Volume, ""), true), new("Peso bruto", Number(_detail?.GrossWeight, " kg"), true)];
    /// <summary>
    /// Movimenta stock and Stock mínimo reuse the same fallbacks as the header properties.
    /// </summary>
    public ArticleField[] Stock => [new("Movimenta stock", StockMovement, false), new("Stock mínimo", MinimumStock, true), new("Stock ideal", Number(_detail?.IdealStock, ""), true), new("Controla lote", Flag(_detail?.TracksLot), false), new("Controla validade", Flag(_detail?.TracksExpiry), false)];
    public ArticleField[] SalesRules => [new("Garantia", Days(_detail?.WarrantyDays), true), new("Devolução", Days(_detail?.ReturnDays), true), new("Restringir venda", Flag(_detail?.BlocksSale), false), new("Número de série", Flag(_detail?.RequiresSerialNumber), false), new("Identificar vendedor", Flag(_detail?.IdentifiesSalesperson), false), new("Abrir observações", Flag(_detail?.OpensNotes), false), new("Vasilhame", Flag(_detail?.IsReturnableContainer), false), new("Destaque", Flag(_detail?.IsFeatured), false), new("Favorito", Flag(_detail?.IsFavourite), false)];
    public ArticleField[] Descriptions => [new("Marca", Show(Text("Marca", _detail?.Brand)), false), new("Modelo", Show(_detail?.Model), false), new("Referência do fabricante", Show(Text("ReferênciaFabricante", _detail?.ManufacturerReference)), false), new("Descrição curta", Show(_detail?.ShortDescription), false), new("Descrição", Show(Text("Descrição", _detail?.Description)), false), new("Referências", Show(Text("Referências", _detail?.References)), false), new("Mensagem", Show(_detail?.Message), false)];
    public string PreparationTime => Show(_detail?.PreparationTime);
    /// <summary>
    /// Four fixed print/monitor pairs, one per comanda, read from the matching detail flags.
    /// </summary>
    public ArticleComanda[] Comandas => [new("Comanda 1", Flag(_detail?.Print1), Flag(_detail?.Monitor1)), new("Comanda 2", Flag(_detail?.Print2), Flag(_detail?.Monitor2)), new("Comanda 3", Flag(_detail?.Print3), Flag(_detail?.Monitor3)), new("Comanda 4", Flag(_detail?.Print4), Flag(_detail?.Monitor4))];

    /// <summary>
    /// Skips while busy, while an existing article is being edited, and whenever unsaved changes
    /// exist (including an uncertain save), so a reload never overwrites user input. For a new
    /// article, only edit state is loaded.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (IsBusy || IsEditing && Id > 0 || HasUnsavedChanges || cancellationToken.IsCancellationRequested) return;
        // Clears previous results first, so a failed price or purchase query leaves no stale grid
        // behind.
        _loadingArticle = true; _loadingStock = true; _dataStatus = ""; Prices = null; Purchases = null;
        _purchasesLoaded = false; PriceStatus = "A carregar os preços…"; PurchaseStatus = "A carregar as compras…";
        Notify();

        try
        {
            if (Id <= 0)
            {
                await LoadEditingStateAsync(cancellationToken);
            }
            else
            {
                // Each loader catches its own failures and notifies on its own, so one failing
                // query neither stops nor hides the others.
                await Task.WhenAll(
                    LoadDetailAsync(cancellationToken),
                    LoadPricesAsync(cancellationToken),
                    LoadStockAsync(cancellationToken),
                    LoadBarcodesAsync(cancellationToken),
                    LoadEditingStateAsync(cancellationToken));
            }
            // Runs only after every load has completed, because the editor baseline prefers the
            // snapshot and otherwise falls back to values derived from _detail.
            if (!cancellationToken.IsCancellationRequested) ResetEditorFromLoadedState();
        }
        finally
        {
            // Clears the busy flag even when cancelled. Notification is skipped then, leaving the
            // view to whoever cancelled.
            _loadingArticle = false;
            if (!cancellationToken.IsCancellationRequested) Notify();
        }
    }

    /// <summary>
    /// Results are stored only if not cancelled. On failure, _barcodes becomes null and Barcodes
    /// falls back to the detail's codes.
    /// </summary>
    private async Task LoadBarcodesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var barcodes = await _reader.GetArticleBarcodesAsync(Id, cancellationToken);
            if (!cancellationToken.IsCancellationRequested) _barcodes = barcodes;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!cancellationToken.IsCancellationRequested) _barcodes = null; }
        if (!cancellationToken.IsCancellationRequested) Notify();
    }

    /// <summary>
    /// On failure _stock becomes null and TotalStock shows "Indisponível". The finally block clears
    /// _loadingStock even on cancellation.
    /// </summary>
    private async Task LoadStockAsync(CancellationToken cancellationToken)
    {
        try
        {
            var stock = await _reader.GetArticleStockAsync(Id, cancellationToken);
            if (!cancellationToken.IsCancellationRequested) _stock = stock;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!cancellationToken.IsCancellationRequested) _stock = null;
        }
        finally
        {
            _loadingStock = false;
            if (!cancellationToken.IsCancellationRequested) Notify();
        }
    }

    /// <summary>
    /// A missing article (null result) and a failed query set different status texts. In both cases
    /// Text keeps using the list row, so the header still shows something.
    /// </summary>
    private async Task LoadDetailAsync(CancellationToken cancellationToken)
    {
        try
        {
            var detail = await _reader.GetArticleDetailAsync(Id, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;
            _detail = detail;
            if (_detail is null) _dataStatus = "Artigo indisponível · a identificação vem da lista.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (cancellationToken.IsCancellationRequested) return;
            _detail = null;
            _dataStatus = "Dados complementares indisponíveis · confirme o acesso no Administrador.";
        }
        if (!cancellationToken.IsCancellationRequested) Notify();
    }

    /// <summary>
    /// Prices were set to null at refresh start, so after a failure PriceCount and PriceLists show
    /// "—" and only the status explains why.
    /// </summary>
    private async Task LoadPricesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var prices = await _reader.GetArticlePricesAsync(Id, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;
            Prices = prices.DefaultView;
            // A count of exactly 500 is treated as the query cap reached. The usual text describes
            // prices 1/2/3 without taxes, per list, lot and colour.
            PriceStatus = prices.Rows.Count switch
            {
                0 => "Sem preços registados.",
                500 => "Limite de 500 registos atingido · por lista (SubUnidadeId), lote e cor · sem impostos.",
                _ => "Preços 1/2/3 sem impostos: unidade base/compra/venda · por lista (SubUnidadeId), lote e cor."
            };
            // Adds a warning when any row has "Preço 1" empty or zero but a positive "PVP legado".
            // For example, Preço 1 null with PVP legado 120 triggers it. Both columns must exist
            // for the check to run.
            if (prices.Columns.Contains("PVP legado") && prices.Columns.Contains("Preço 1") &&
                prices.Rows.Cast<DataRow>().Any(item =>
                    (item.IsNull("Preço 1") || Convert.ToDouble(item["Preço 1"], CultureInfo.InvariantCulture) == 0) &&
                    !item.IsNull("PVP legado") && Convert.ToDouble(item["PVP legado"], CultureInfo.InvariantCulture) > 0))
            {
                PriceStatus += " Existem preços base vazios/zero com PVP legado positivo; os valores de origem foram preservados.";
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (cancellationToken.IsCancellationRequested) return;
            PriceStatus = "Não foi possível consultar os preços. Confirme a ligação no Administrador.";
        }
        if (!cancellationToken.IsCancellationRequested) Notify();
    }

    /// <summary>
    /// Loads on demand, once per refresh, and only for a saved article. _loadingPurchases makes
    /// IsBusy true, which blocks Refresh meanwhile.
    /// </summary>
    public async Task LoadPurchasesAsync(CancellationToken cancellationToken)
    {
        if (Id <= 0 || _purchasesLoaded || _loadingPurchases || cancellationToken.IsCancellationRequested) return;
        _loadingPurchases = true;
        PurchaseStatus = "A carregar as compras…";
        Notify();
        try
        {
            var purchases = await _reader.GetArticlePurchasesAsync(Id, cancellationToken);
            // Returning here leaves _purchasesLoaded false, so a later call queries again.
            if (cancellationToken.IsCancellationRequested) return;
            Purchases = purchases.DefaultView;
            _purchasesLoaded = true;
            // The "Até 20 linhas" text describes what the reader returns; nothing here limits the
            // rows.
            PurchaseStatus = purchases.Rows.Count == 0 ? "Sem compras registadas." : "Até 20 linhas dos documentos de compra mais recentes.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (cancellationToken.IsCancellationRequested) return;
            PurchaseStatus = "Compras indisponíveis. Confirme a ligação e os acessos no Administrador.";
        }
        finally { _loadingPurchases = false; if (!cancellationToken.IsCancellationRequested) Notify(); }
    }

    /// <summary>
    /// An empty property name makes bindings re-read every property of this object.
    /// </summary>
    private void Notify() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>
    /// Once the detail exists, only its value is used; blank becomes null and the list cell is
    /// ignored. Before that, the list column with the given name is used.
    /// </summary>
    private string? Text(string name, string? detailValue)
    {
        if (_detail is not null) return string.IsNullOrWhiteSpace(detailValue) ? null : detailValue.Trim();
        return Cell(_row, name);
    }
    /// <summary>
    /// Returns null for no row, a missing column, DBNull, or text that is blank after trimming.
    /// </summary>
    private static string? Cell(DataRow? row, string name)
        => row is not null && row.Table.Columns.Contains(name) && !row.IsNull(name)
            ? Convert.ToString(row[name], DisplayCulture)?.Trim() is { Length: > 0 } value ? value : null
            : null;
    private static string Show(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    private static string Flag(bool? value) => value is null ? "—" : value.Value ? "Sim" : "Não";
    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros before the suffix is appended.
    /// </summary>
    private static string Number(decimal? value, string suffix = "") => value is null ? "—" : value.Value.ToString("#,##0.##", DisplayCulture) + suffix;
    /// <summary>
    /// For example, 30 becomes "30 d".
    /// </summary>
    private static string Days(int? value) => value is null ? "—" : value.Value.ToString("N0", DisplayCulture) + " d";

    /// <summary>
    /// Raised with the new id and code after a successful save, once the busy flag is cleared and
    /// state notified.
    /// </summary>
    public event Action<int, string>? Saved;

    public bool IsNew => Id <= 0;
    public int? SavedArticleId { get; private set; }
    public bool IsEditing => _editing;
    public bool IsSaving => _saving;
    /// <summary>
    /// True while a save must be repeated with the same payload.
    /// </summary>
    public bool IsSaveOutcomeUncertain => _retryRequired;
    public bool IsEditorReadOnly => !CanEditFields;
    /// <summary>
    /// Fields are editable only in edit mode, when not busy, with no pending retry, and with an
    /// editor that allows editing. A new article also needs CanCreate from the catalogs, and an
    /// existing one needs the snapshot's CanEdit.
    /// </summary>
    public bool CanEditFields => IsEditing && !IsBusy && !_retryRequired && _reader is IArticleEditor editor &&
        editor.CanEditArticles && (IsNew ? _editCatalogs.CanCreate : _editSnapshot?.CanEdit == true);
    /// <summary>
    /// Price editing also needs the catalogs' CanEditPrices. An existing article additionally needs
    /// the snapshot's CanEditPrices.
    /// </summary>
    public bool CanEditPrices => CanEditFields && _editCatalogs.CanEditPrices && (IsNew || _editSnapshot?.CanEditPrices == true);
    /// <summary>
    /// The code is editable only for a new article. The three unit fields need the snapshot's
    /// CanEditUnits once the article exists. The key "Code" matches the field key used by EditCode.
    /// </summary>
    internal bool CanEditField(string key) =>
        CanEditFields && (key != nameof(Code) || IsNew) &&
        ((key is not ("BaseUnitId" or "WholesaleUnitId" or "RetailUnitId")) || IsNew || _editSnapshot?.CanEditUnits == true);
    /// <summary>
    /// Only an existing article that is not already in edit mode can begin editing, and only when
    /// the snapshot grants CanEdit.
    /// </summary>
    public bool CanBeginEdit => !IsBusy && !IsEditing && !IsNew && _reader is IArticleEditor editor && editor.CanEditArticles && _editSnapshot?.CanEdit == true;
    /// <summary>
    /// A new article or a pending retry may be saved without changes. An existing article otherwise
    /// needs at least one changed field or price row.
    /// </summary>
    public bool CanSave => IsEditing && !IsBusy && _reader is IArticleEditor editor && editor.CanEditArticles && (IsNew ? _editCatalogs.CanCreate : _editSnapshot?.CanEdit == true) && (HasUnsavedChanges || IsNew || _retryRequired);
    public bool CanCancelEdit => IsEditing && !IsBusy && !_retryRequired;
    public bool CanRequestNew => !IsSaving && _reader is IArticleEditor editor && editor.CanEditArticles && _editCatalogs.CanCreate;
    /// <summary>
    /// A pending retry counts as unsaved, which keeps RefreshAsync from reloading over the
    /// preserved payload.
    /// </summary>
    public bool HasUnsavedChanges => IsEditing && (_retryRequired || _editFields.Values.Any(entry => entry.IsChanged) || EditablePrices.Any(row => row.IsChanged));
    public string ModeLabel => IsSaving ? "A guardar…" : !IsEditing ? "Consulta" : IsNew ? "Novo artigo" : "Alteração";
    public string EditMessage => _editMessage;
    /// <summary>
    /// An edit message takes precedence over the data-loading status.
    /// </summary>
    public string FooterMessage => string.IsNullOrWhiteSpace(_editMessage) ? DataStatus : _editMessage;
    /// <summary>
    /// Both the getter and the setter go to the "Code" editor field, so the header, through
    /// FieldEdited, and the editor share one value.
    /// </summary>
    public string EditCode { get => EditField(nameof(ArticleEditValues.Code)).Text; set => EditField(nameof(ArticleEditValues.Code)).Text = value; }
    public string EditDesignation { get => EditField(nameof(ArticleEditValues.Designation)).Text; set => EditField(nameof(ArticleEditValues.Designation)).Text = value; }
    public string EditPreparationTime { get => EditField(nameof(ArticleEditValues.PreparationTime)).Text; set => EditField(nameof(ArticleEditValues.PreparationTime)).Text = value; }
    public bool IsCodeReadOnly => !CanEditFields || !IsNew;
    /// <summary>
    /// These Items properties switch the same sections between editor fields and read-only
    /// ArticleField arrays.
    /// </summary>
    public IEnumerable<object> ClassificationItems => IsEditing ? EditClassification : Classification;
    public IEnumerable<object> BarcodeItems => IsEditing ? EditBarcodes : Barcodes;
    public IEnumerable<object> CommercialItems => IsEditing ? EditCommercial : Commercial;
    public IEnumerable<object> MeasurementItems => IsEditing ? EditMeasurements : Measurements;
    public IEnumerable<object> StockItems => IsEditing ? EditStock : Stock;
    public IEnumerable<object> SalesRuleItems => IsEditing ? EditSalesRules : SalesRules;
    public IEnumerable<object> DescriptionItems => IsEditing ? EditDescriptions : Descriptions;
    /// <summary>
    /// Throws KeyNotFoundException for a key that InitializeEditing did not register.
    /// </summary>
    public ArticleEditField EditField(string key) => _editFields[key];
    /// <summary>
    /// Builds "family › subfamily" from the selected ids. A name missing from the catalogs becomes
    /// kind and id; for example, an unknown subfamily 9 gives "Subfamília #9". An id of 0 counts as
    /// unselected.
    /// </summary>
    public string EditClassificationPath
    {
        get
        {
            var familyId = EditField(nameof(ArticleEditValues.FamilyId)).SelectedOption?.Id;
            var subfamilyId = EditField(nameof(ArticleEditValues.SubfamilyId)).SelectedOption?.Id;
            if ((familyId is null or 0) && (subfamilyId is null or 0))
                return "Seleccionar subfamília";

            var family = _editCatalogs.Families.FirstOrDefault(option => option.Id == familyId);
            var subfamily = _editCatalogs.Subfamilies.FirstOrDefault(option => option.Id == subfamilyId);
            var familyName = familyId is null or 0
                ? "Sem família"
                : ClassificationName(family, "Família", familyId.Value);
            var subfamilyName = subfamilyId is null or 0
                ? "Sem subfamília"
                : ClassificationName(subfamily, "Subfamília", subfamilyId.Value);
            return $"{familyName} › {subfamilyName}";
        }
    }
    internal int? EditFamilyId => EditField(nameof(ArticleEditValues.FamilyId)).SelectedOption?.Id;
    internal int? EditSubfamilyId => EditField(nameof(ArticleEditValues.SubfamilyId)).SelectedOption?.Id;
    /// <summary>
    /// Options with no id or with id 0 are left out, so the picker offers only real families and
    /// subfamilies.
    /// </summary>
    internal FamilyCatalog GetFamilyPickerCatalog() => new(
        _editCatalogs.Families.Where(option => option.Id is not null and not 0)
            .Select(option => new ArticleFamily(option.Id!.Value, option.Name, null)).ToArray(),
        _editCatalogs.Subfamilies.Where(option => option.Id is not null and not 0)
            .Select(option => new ArticleSubfamily(option.Id!.Value, option.ParentId, option.Name, null)).ToArray());

    /// <summary>
    /// Selects a subfamily together with its parent family. It fails when fields are locked, the id
    /// is 0, the subfamily is unknown or has no parent, or the parent is not in the catalogs. When
    /// the pair is already selected, it returns true without changes.
    /// </summary>
    internal bool TrySelectSubfamily(int id)
    {
        if (!CanEditFields || id is 0) return false;
        var subfamily = _editCatalogs.Subfamilies.FirstOrDefault(option => option.Id == id);
        if (subfamily?.ParentId is not { } familyId || familyId == 0) return false;
        var family = _editCatalogs.Families.FirstOrDefault(option => option.Id == familyId);
        if (family is null) return false;
        if (EditFamilyId == familyId && EditSubfamilyId == id) return true;

        var subfamilyField = EditField(nameof(ArticleEditValues.SubfamilyId));
        // Suppresses FieldEdited for the family change, which would otherwise rebuild the
        // subfamily options and drop the new selection.
        _resetting = true;
        try
        {
            EditField(nameof(ArticleEditValues.FamilyId)).SelectedOption = family;
            subfamilyField.SetOptions(SubfamiliesOf(familyId), id);
        }
        finally { _resetting = false; }
        // Called once, for the subfamily field, to mark the edit and refresh the header and
        // classification path.
        FieldEdited(subfamilyField);
        return true;
    }
    /// <summary>
    /// A blank catalog name falls back to kind and id.
    /// </summary>
    private static string ClassificationName(ArticleCatalogOption? option, string kind, int id)
        => !string.IsNullOrWhiteSpace(option?.Name)
            ? option.Name.Trim()
            : $"{kind} #{id}";

    /// <summary>
    /// Matches by ParentId. A null familyId matches subfamilies whose ParentId is also null.
    /// </summary>
    private ArticleCatalogOption[] SubfamiliesOf(int? familyId) => _editCatalogs.Subfamilies.Where(option => option.ParentId == familyId).ToArray();
    /// <summary>
    /// Registers every editor field and groups them into sections. Code, Designation,
    /// PreparationTime, FamilyId and SubfamilyId belong to no section array and are reached through
    /// EditField and the Edit* properties.
    /// </summary>
    private void InitializeEditing()
    {
        static ArticleEditField Add(ArticleDetailViewModel viewModel, string key, string label, bool combo = false)
        {
            // The editor's value type is read from the ArticleEditValues property with the same
            // name. A missing property makes the null-forgiving access throw here.
            var field = new ArticleEditField(viewModel, key, label, typeof(ArticleEditValues).GetProperty(key)!.PropertyType, combo);
            viewModel._editFields.Add(key, field);
            return field;
        }
        Add(this, nameof(ArticleEditValues.Code), "Código *");
        Add(this, nameof(ArticleEditValues.Designation), "Designação *");
        Add(this, nameof(ArticleEditValues.PreparationTime), "Tempo de preparação (HH:mm:ss)");
        EditClassification = [Add(this, nameof(ArticleEditValues.ArticleTypeId), "Tipo", true), Add(this, nameof(ArticleEditValues.CategoryId), "Categoria", true)];
        Add(this, nameof(ArticleEditValues.FamilyId), "Família", true);
        Add(this, nameof(ArticleEditValues.SubfamilyId), "Subfamília", true);
        EditBarcodes = [Add(this, nameof(ArticleEditValues.StockBarcode), "PVP1"), Add(this, nameof(ArticleEditValues.WholesaleBarcode), "PVP2"), Add(this, nameof(ArticleEditValues.RetailBarcode), "PVP3"), Add(this, nameof(ArticleEditValues.Ean), "EAN")];
        EditCommercial = [Add(this, nameof(ArticleEditValues.BaseUnitId), "Unidade base / preço 1", true), Add(this, nameof(ArticleEditValues.WholesaleUnitId), "Unidade de compra / preço 2", true), Add(this, nameof(ArticleEditValues.RetailUnitId), "Unidade de venda / preço 3", true), Add(this, nameof(ArticleEditValues.TaxId), "Imposto", true), Add(this, nameof(ArticleEditValues.Withholding), "Retenção (%)"), Add(this, nameof(ArticleEditValues.MaximumDiscount), "Desconto máximo (%)"), Add(this, nameof(ArticleEditValues.Points), "Pontos")];
        EditMeasurements = [Add(this, nameof(ArticleEditValues.Length), "Comprimento"), Add(this, nameof(ArticleEditValues.Width), "Largura"), Add(this, nameof(ArticleEditValues.Height), "Altura"), Add(this, nameof(ArticleEditValues.Area), "Área"), Add(this, nameof(ArticleEditValues.Volume), "Volume"), Add(this, nameof(ArticleEditValues.GrossWeight), "Peso bruto (kg)")];
        EditStock = [Add(this, nameof(ArticleEditValues.TracksStock), "Movimenta stock"), Add(this, nameof(ArticleEditValues.MinimumStock), "Stock mínimo"), Add(this, nameof(ArticleEditValues.IdealStock), "Stock ideal"), Add(this, nameof(ArticleEditValues.TracksLot), "Controla lote"), Add(this, nameof(ArticleEditValues.TracksExpiry), "Controla validade")];
        EditSalesRules = [Add(this, nameof(ArticleEditValues.WarrantyDays), "Garantia (dias)"), Add(this, nameof(ArticleEditValues.ReturnDays), "Devolução (dias)"), Add(this, nameof(ArticleEditValues.IsDiscontinued), "Descontinuado"), Add(this, nameof(ArticleEditValues.BlocksSale), "Restringir venda"), Add(this, nameof(ArticleEditValues.RequiresSerialNumber), "Número de série"), Add(this, nameof(ArticleEditValues.IdentifiesSalesperson), "Identificar vendedor"), Add(this, nameof(ArticleEditValues.OpensNotes), "Abrir observações"), Add(this, nameof(ArticleEditValues.IsReturnableContainer), "Vasilhame"), Add(this, nameof(ArticleEditValues.IsFeatured), "Destaque"), Add(this, nameof(ArticleEditValues.IsFavourite), "Favorito")];
        EditDescriptions = [Add(this, nameof(ArticleEditValues.BrandId), "Marca", true), Add(this, nameof(ArticleEditValues.Model), "Modelo"), Add(this, nameof(ArticleEditValues.ManufacturerReference), "Referência do fabricante"), Add(this, nameof(ArticleEditValues.ShortDescription), "Descrição curta"), Add(this, nameof(ArticleEditValues.Description), "Descrição"), Add(this, nameof(ArticleEditValues.References), "Referências"), Add(this, nameof(ArticleEditValues.Message), "Mensagem")];
        // Keys Print1–4 and Monitor1–4 must also exist as ArticleEditValues properties, because
        // Add and ResetFields look them up by name.
        ComandaStates = Enumerable.Range(1, 4).Select(i => new ArticleComandaEditState("Comanda " + i, Add(this, "Print" + i, "Imprimir " + i), Add(this, "Monitor" + i, "Monitor " + i))).ToArray();
        // Starts from empty values so every field has a defined state before anything loads.
        ResetFields(new ArticleEditValues());
        // A new article opens directly in edit mode. An existing one stays in read-only view until
        // BeginEditAsync.
        _editing = IsNew;
    }

    /// <summary>
    /// A family change rebuilds the subfamily options for that family. The current subfamily is
    /// kept only if it belongs there; for example, subfamily 9 under family 4 is cleared when
    /// family 5 is chosen.
    /// </summary>
    internal void FieldEdited(ArticleEditField field)
    {
        if (_resetting) return;
        if (field.Key == nameof(ArticleEditValues.FamilyId))
        {
            // The subfamily change made here must not re-enter FieldEdited.
            _resetting = true;
            try
            {
                var subfamily = EditField(nameof(ArticleEditValues.SubfamilyId));
                var selected = subfamily.SelectedOption?.Id;
                var entries = SubfamiliesOf(field.SelectedOption?.Id);
                if (selected is not null && !entries.Any(option => option.Id == selected)) selected = null;
                subfamily.SetOptions(entries, selected);
            }
            finally { _resetting = false; }
        }
        EditChanged();
        // These header properties read the editor fields, so they are raised by name instead of
        // refreshing every binding.
        foreach (var property in new[] { nameof(EditCode), nameof(EditDesignation), nameof(EditPreparationTime), nameof(Designation), nameof(Code), nameof(Family), nameof(BaseUnit) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        if (field.Key is nameof(ArticleEditValues.FamilyId) or nameof(ArticleEditValues.SubfamilyId))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditClassificationPath)));
    }
    /// <summary>
    /// Each user edit gets a new operation id, so a later save is never mistaken for a repeat of an
    /// earlier one.
    /// </summary>
    internal void EditChanged()
    {
        if (_resetting) return;
        _editOperation = Guid.NewGuid();
        _editMessage = "Alterações por guardar · sem movimentos de stock ou documentos.";
        NotifyEditState(false);
    }

    /// <summary>
    /// Gives the options for each combo key. Non-combo keys get an empty list. SubfamilyId returns
    /// the full list here, but ResetFields passes only the selected family's subfamilies.
    /// </summary>
    private IReadOnlyList<ArticleCatalogOption> Catalog(string key) => key switch
    {
        nameof(ArticleEditValues.FamilyId) => _editCatalogs.Families,
        nameof(ArticleEditValues.SubfamilyId) => _editCatalogs.Subfamilies,
        nameof(ArticleEditValues.BrandId) => _editCatalogs.Brands,
        nameof(ArticleEditValues.CategoryId) => _editCatalogs.Categories,
        nameof(ArticleEditValues.ArticleTypeId) => _editCatalogs.ArticleTypes,
        nameof(ArticleEditValues.TaxId) => _editCatalogs.Taxes,
        nameof(ArticleEditValues.BaseUnitId) or nameof(ArticleEditValues.WholesaleUnitId) or nameof(ArticleEditValues.RetailUnitId) => _editCatalogs.Units,
        _ => []
    };

    /// <summary>
    /// Loads every field and price row from values without marking edits. It also clears the
    /// pending payload and retry flag, which is why CancelEdit and RefreshAsync check for an
    /// uncertain save before reaching it.
    /// </summary>
    private void ResetFields(ArticleEditValues values)
    {
        _resetting = true;
        try
        {
            foreach (var entry in _editFields.Values)
            {
                var catalog = entry.Key == nameof(ArticleEditValues.SubfamilyId)
                    ? SubfamiliesOf(values.FamilyId)
                    : Catalog(entry.Key);
                // Reads each field's value by reflection using the field key as the property name.
                entry.Reset(typeof(ArticleEditValues).GetProperty(entry.Key)!.GetValue(values), catalog);
            }
            EditablePrices.Clear();
            foreach (var price in values.Prices) EditablePrices.Add(new(this, price, _editCatalogs.PriceLists));
            _editOperation = Guid.NewGuid(); _pendingSave = null; _retryRequired = false;
        }
        finally { _resetting = false; }
    }

    /// <summary>
    /// Builds editor values from what is displayed. Code and designation come from Text, so the
    /// list row fills them when no detail exists. With a detail, the loop overwrites them and every
    /// other same-named property with the raw detail values, and types must match for SetValue.
    /// </summary>
    private ArticleEditValues DisplayValues()
    {
        var values = new ArticleEditValues { Code = Text("Código", _detail?.Code) ?? "", Designation = Text("Designação", _detail?.Designation) ?? "" };
        if (_detail is not null)
        {
            foreach (var source in typeof(ArticleDetail).GetProperties())
                typeof(ArticleEditValues).GetProperty(source.Name)?.SetValue(values, source.GetValue(_detail));
        }
        return values;
    }

    /// <summary>
    /// Prefers the editable snapshot and falls back to display values when the editor or its query
    /// is unavailable.
    /// </summary>
    private void ResetEditorFromLoadedState()
    {
        ResetFields(_editSnapshot?.Values ?? DisplayValues());
        if (IsNew)
        {
            _loadingStock = false;
            PriceStatus = "Novo artigo · preços líquidos por lista, lote e cor.";
            PurchaseStatus = "O artigo ainda não tem histórico de compras.";
        }
        NotifyEditState();
    }

    /// <summary>
    /// Clears the snapshot and catalogs before querying, so a failure leaves edit permissions off
    /// instead of stale. Catalogs are read first, then the snapshot, and only for a saved article.
    /// </summary>
    private async Task LoadEditingStateAsync(CancellationToken ct)
    {
        if (_reader is not IArticleEditor editor) return;
        _editSnapshot = null; _editCatalogs = new();
        try
        {
            var catalogs = await editor.GetArticleEditCatalogsAsync(ct);
            var snapshot = Id > 0 ? await editor.GetArticleForEditAsync(Id, ct) : null;
            if (ct.IsCancellationRequested) return;
            _editCatalogs = catalogs; _editSnapshot = snapshot;
            // For an existing article without a snapshot, a fixed text replaces the permission
            // message.
            _editMessage = IsNew ? catalogs.PermissionMessage : snapshot?.PermissionMessage ?? "A leitura dos dados de edição não ficou disponível.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!ct.IsCancellationRequested) _editMessage = "Edição indisponível. Confirme os acessos e os catálogos no Administrador."; }
    }

    /// <summary>
    /// Reloads permissions and values before entering edit mode, and enters it only if the fresh
    /// snapshot still grants CanEdit. _loadingArticle marks the view busy while this runs.
    /// </summary>
    public async Task BeginEditAsync(CancellationToken ct = default)
    {
        if (!CanBeginEdit) return;
        _loadingArticle = true; NotifyEditState();
        try
        {
            await LoadEditingStateAsync(ct);
            if (!ct.IsCancellationRequested && _editSnapshot?.CanEdit == true)
            {
                ResetFields(_editSnapshot.Values); _editing = true;
                _editMessage = "Alteração · código e contextos de preços existentes preservados.";
            }
        }
        finally { _loadingArticle = false; NotifyEditState(); }
    }
    /// <summary>
    /// While an uncertain save is pending it refuses to cancel, so the preserved payload and its
    /// operation id survive for the repeated Save.
    /// </summary>
    public void CancelEdit()
    {
        if (IsBusy) return;
        if (_retryRequired)
        {
            _editMessage = "O resultado da gravação é incerto. Repita Guardar para confirmar a mesma operação.";
            NotifyEditState(false);
            return;
        }
        // The baseline is the snapshot, then empty values for a new article, then display values
        // for an existing one.
        ResetFields(_editSnapshot?.Values ?? (IsNew ? new ArticleEditValues() : DisplayValues()));
        _editing = IsNew;
        _editMessage = IsNew ? "Novo artigo · preencha código e designação." : "Alterações canceladas.";
        NotifyEditState();
    }
    /// <summary>
    /// The 500-row cap matches the limit the price query reports.
    /// </summary>
    public void AddPriceRow()
    {
        if (!CanEditPrices) return;
        if (EditablePrices.Count >= 500) { _editMessage = "Limite de 500 contextos de preço."; NotifyEditState(false); return; }
        EditablePrices.Add(new(this, new(), _editCatalogs.PriceLists)); EditChanged();
    }
    /// <summary>
    /// Only rows not yet stored can be removed; existing price contexts stay.
    /// </summary>
    public void RemoveNewPriceRow(ArticlePriceEditor row)
    {
        if (!CanEditPrices || row is null || row.IsExisting) return;
        EditablePrices.Remove(row); EditChanged();
    }
    /// <summary>
    /// Starts from the snapshot's values, so properties without an editor keep their stored
    /// content. It then stamps the current operation id and price rows and overwrites each edited
    /// field. Validation failures are thrown as ArgumentException for SaveAsync to show.
    /// </summary>
    public ArticleEditValues BuildEditValues()
    {
        var values = (_editSnapshot?.Values ?? new ArticleEditValues()) with { OperationId = _editOperation, Prices = EditablePrices.Select(row => row.Build()).ToArray() };
        foreach (var field in _editFields.Values)
            typeof(ArticleEditValues).GetProperty(field.Key)!.SetValue(values, field.Value());
        var validationMessage = ArticleEditValidation.Validate(_editSnapshot, values);
        if (validationMessage is not null) throw new ArgumentException(validationMessage);
        return values;
    }

    /// <summary>
    /// A pending payload is resent unchanged; otherwise a fresh one is built and validated.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        if (!CanSave || _reader is not IArticleEditor editor) return;
        ArticleEditValues values;
        try { values = _pendingSave ?? BuildEditValues(); }
        catch (ArgumentException exception) { _editMessage = exception.Message; NotifyEditState(false); return; }
        (int Id, string Code)? saved = null;
        _saving = true; NotifyEditState();
        try
        {
            // A new article is sent with a null id; the snapshot lets the editor compare against
            // what was loaded.
            var result = await editor.SaveArticleAsync(IsNew ? null : Id, _editSnapshot, values, ct);
            if (ct.IsCancellationRequested) return;
            _editMessage = result.Message;
            // The id may come from the result or from its snapshot.
            var savedArticleId = result.Id ?? result.Snapshot?.Id;
            // On success the view model adopts the id, so IsNew turns false. Without a returned
            // snapshot, one is built from the sent values, with price editing taken from the
            // catalogs.
            if (result.Status == ArticleSaveStatus.Saved && savedArticleId is > 0)
            {
                Id = savedArticleId.Value; SavedArticleId = savedArticleId;
                _editSnapshot = result.Snapshot ?? new(savedArticleId.Value, values, "") { CanEdit = true, CanEditPrices = _editCatalogs.CanEditPrices };
                // The display is rebuilt from the saved values before the fields reset, and
                // purchases are marked for reload.
                ApplySavedDisplay(_editSnapshot.Values); ResetFields(_editSnapshot.Values); _editing = false; _purchasesLoaded = false;
                saved = (savedArticleId.Value, _editSnapshot.Values.Code);
            }
            else if (result.Status == ArticleSaveStatus.OutcomeUnknown)
            {
                // Keep the exact operation so the next Save repeats this payload.
                _pendingSave = values;
                _retryRequired = true;
                _editMessage += " Repita Guardar para confirmar a mesma operação; os campos ficam preservados.";
            }
            else
            {
                // Any other status keeps the fields and edit mode, but drops the retry so the next
                // save builds a new payload.
                _pendingSave = null;
                _retryRequired = false;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // An exception is treated as an unknown outcome: the same payload is kept for an
            // identical retry.
            _pendingSave = values;
            _retryRequired = true;
            _editMessage = "Não foi possível confirmar o resultado. Repita Guardar com a mesma operação; os dados foram preservados.";
        }
        finally { _saving = false; NotifyEditState(); }
        // Raised after the finally block, so listeners see a settled, non-saving state.
        if (saved is not null && !ct.IsCancellationRequested) Saved?.Invoke(saved.Value.Id, saved.Value.Code);
    }
    /// <summary>
    /// Shows saved values without another query. Same-named properties are copied to a new
    /// ArticleDetail, and names are resolved from the catalogs; an id missing there gives a null
    /// name, shown as "—".
    /// </summary>
    private void ApplySavedDisplay(ArticleEditValues values)
    {
        var detail = new ArticleDetail();
        foreach (var target in typeof(ArticleDetail).GetProperties())
        {
            var source = typeof(ArticleEditValues).GetProperty(target.Name);
            if (source is not null) target.SetValue(detail, source.GetValue(values));
        }
        _detail = detail with {
            Family = Catalog(nameof(ArticleEditValues.FamilyId)).FirstOrDefault(option => option.Id == values.FamilyId)?.Name,
            Brand = Catalog(nameof(ArticleEditValues.BrandId)).FirstOrDefault(option => option.Id == values.BrandId)?.Name,
            ArticleType = Catalog(nameof(ArticleEditValues.ArticleTypeId)).FirstOrDefault(option => option.Id == values.ArticleTypeId)?.Name,
            Subfamily = Catalog(nameof(ArticleEditValues.SubfamilyId)).FirstOrDefault(option => option.Id == values.SubfamilyId)?.Name,
            Category = Catalog(nameof(ArticleEditValues.CategoryId)).FirstOrDefault(option => option.Id == values.CategoryId)?.Name,
            BaseUnit = Catalog(nameof(ArticleEditValues.BaseUnitId)).FirstOrDefault(option => option.Id == values.BaseUnitId)?.Name,
            WholesaleUnit = Catalog(nameof(ArticleEditValues.WholesaleUnitId)).FirstOrDefault(option => option.Id == values.WholesaleUnitId)?.Name,
            RetailUnit = Catalog(nameof(ArticleEditValues.RetailUnitId)).FirstOrDefault(option => option.Id == values.RetailUnitId)?.Name
        };
        _barcodes = new(values.StockBarcode, values.WholesaleBarcode, values.RetailBarcode);
        // Only an existing balance is updated; a null one stays null.
        if (_stock is not null) _stock = _stock with { TracksStock = values.TracksStock };
        // Edit values carry no PVP legado, so the old value is taken from the current view by
        // price row id. For example, row 12 with 150 keeps 150, and new rows get DBNull.
        var legacyValues = new Dictionary<int, object?>();
        if (Prices?.Table?.Columns.Contains("ID") is true && Prices.Table.Columns.Contains("PVP legado"))
        {
            foreach (DataRowView existing in Prices)
                if (!existing.Row.IsNull("ID")) legacyValues[Convert.ToInt32(existing["ID"], CultureInfo.InvariantCulture)] = existing["PVP legado"];
        }
        var table = new DataTable();
        // Columns mirror the ones LoadPricesAsync displays, so PriceLists and the warning check
        // keep working on this table.
        foreach (var (name, type) in new[] { ("ID", typeof(int)), ("Lista ID", typeof(int)), ("Lista", typeof(string)), ("Lote", typeof(string)), ("Cor", typeof(string)), ("Moeda", typeof(string)), ("Preço 1", typeof(decimal)), ("Preço 2", typeof(decimal)), ("Preço 3", typeof(decimal)), ("PVP legado", typeof(object)) }) table.Columns.Add(name, type);
        foreach (var price in values.Prices)
        {
            table.Rows.Add(
                price.RowId ?? (object)DBNull.Value,
                price.PriceListId ?? (object)DBNull.Value,
                _editCatalogs.PriceLists.FirstOrDefault(option => option.Id == price.PriceListId)?.Name ?? $"Origem guardada #{price.PriceListId}",
                (object?)price.Lot ?? DBNull.Value,
                (object?)price.Color ?? DBNull.Value,
                (object?)price.CurrencyCode ?? DBNull.Value,
                (object?)price.Price1 ?? DBNull.Value,
                (object?)price.Price2 ?? DBNull.Value,
                (object?)price.Price3 ?? DBNull.Value,
                price.RowId is { } rowId && legacyValues.TryGetValue(rowId, out var legacyValue) ? legacyValue : DBNull.Value);
        }
        Prices = table.DefaultView;
        PriceStatus = "Preços líquidos guardados por lista, lote e cor; o PVP legado não foi alterado.";
        // A new article never loaded stock, so the loading text must stop here.
        _loadingStock = false;
    }

    /// <summary>
    /// With all set to false, only these state properties are raised, so an edit does not re-read
    /// every binding. Field and price-row editors are refreshed in both cases.
    /// </summary>
    private void NotifyEditState(bool all = true)
    {
        foreach (var entry in _editFields.Values) entry.NotifyState();
        foreach (var row in EditablePrices) row.NotifyState();
        if (all) Notify();
        else foreach (var name in new[] { nameof(HasUnsavedChanges), nameof(CanSave), nameof(EditMessage), nameof(FooterMessage), nameof(ModeLabel), nameof(PriceCount) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
