/*
 * Implements a WPF editor for one commercial document, and the control is also its own data
 * context. Much of the state is shared by its methods: the current header is an immutable record
 * that is replaced through `with`, and the field dictionaries are keyed by header property names.
 * The code here resolves the header's document type, reloads the types the service allows to be
 * created in the chosen warehouse, and checks write access again before a save. After a save it
 * reloads the document or locks the form. It also keeps the commercial entity fields in step with
 * the header, including a note on where those values came from.
 */
using System;
using System.Threading;
using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;
namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDetailView : UserControl, IDisposable
{
    /// <summary>
    /// Each key is a DocumentHeader property name, so one string both indexes _text and names the
    /// matching header field. Later code also indexes _text with string literals such as
    /// "CommercialEntityName", and those literals must stay equal to these keys.
    /// </summary>
    private const string CommercialIdKey = nameof(DocumentHeader.CommercialEntityId);
    private const string CommercialNameKey = nameof(DocumentHeader.CommercialEntityName);
    private const string CommercialTaxKey = nameof(DocumentHeader.CommercialEntityTaxId);
    private const string CommercialAddressKey = nameof(DocumentHeader.CommercialAddress);
    private const string CommercialDistrictKey = nameof(DocumentHeader.CommercialAddressDistrict);
    private const string CommercialPostalKey = nameof(DocumentHeader.CommercialPostalCode);
    private const string CommercialLocalityKey = nameof(DocumentHeader.CommercialLocalityName);
    private const string CommercialProvinceKey = nameof(DocumentHeader.CommercialProvinceName);
    private const string CommercialCountryKey = nameof(DocumentHeader.CommercialCountryName);
    private const string CommercialPhoneKey = nameof(DocumentHeader.CommercialPhone);
    private const string CommercialEmailKey = nameof(DocumentHeader.CommercialEmail);

    /// <summary>
    /// Holds the creation types last returned by the service, filtered to positive ids that have
    /// CanCreate. CurrentDocumentType and EditorDocumentTypes search this list together with the
    /// catalogs.
    /// </summary>
    private IReadOnlyList<DocumentTypeOption> _creationTypes = Array.Empty<DocumentTypeOption>();
    /// <summary>
    /// Incremented by each type refresh. A response is applied only if the counter still equals the
    /// value captured when its request began, so a slower and older response arriving late is
    /// dropped.
    /// </summary>
    private int _typeAccessRevision;
    /// <summary>
    /// Set only while the type combo's items and selection are being reassigned from code.
    /// </summary>
    private bool _settingTypeOptions;
    private readonly TextBlock _commercialSource = OperationsUi.Text("", 12);
    /// <summary>
    /// Set only while ApplyCommercialEntity writes the commercial text boxes.
    /// </summary>
    private bool _settingCommercial;
    private readonly IDocumentOperationsService _service;
    private readonly string _companyKey;
    private readonly int? _initialDocumentTypeId;
    private readonly DocumentHeader? _origin;
    /// <summary>
    /// Supplies the token for the service calls below. When it is cancelled,
    /// RefreshCreationTypeOptionsAsync swallows the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Maps header property names to their text boxes. The commercial code indexes this map
    /// directly, so a key that was never registered throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> _text = new();
    private readonly Dictionary<string, ComboBox> _combos = new();
    private readonly Dictionary<string, DatePicker> _dates = new();
    private readonly Dictionary<Guid, DocumentLine> _originalLines = new();
    private readonly DataTable _lines = new();
    private readonly DataGrid _grid;
    private readonly TextBlock _title = OperationsUi.Text("Documento", 24, Brushes.White);
    private readonly TextBlock _subtitle = OperationsUi.Text("A carregar…", 12, OperationsUi.Brush("#B7C7D2"));
    private readonly TextBlock _total = OperationsUi.Text("—", 29, Brushes.White);
    private readonly TextBlock _status = OperationsUi.Text("", 12);
    private readonly TextBlock _totals = OperationsUi.Text("", 14);
    private readonly List<Button> _editable = new();
    private readonly Button _save;
    private readonly Button _add;
    private readonly Button _remove;
    private readonly CheckBox _included = new() { Content = "Preços com imposto incluído", Margin = new(0, 12, 15, 10) };
    private DocumentCatalogs _catalogs = new();
    private CommercialDocument? _document;
    private DocumentHeader _header = new();
    private DocumentKey? _key;
    private Guid _operation = Guid.NewGuid();
    private bool _loading = true;
    private bool _disposed;
    private bool _saving;
    private bool _dirty;
    private bool _calculating;
    private bool _unavailable;
    private bool _updatingHeading;
    private readonly Dictionary<string, TextBlock> _amounts = new();
    private readonly TextBlock _badge = OperationsUi.Text("✓ Rascunho", 13, Brushes.White);
    private readonly Border _badgeSurface = new() { CornerRadius = new(15), Padding = new(12, 3, 12, 3), Margin = new(12, 4, 16, 4) };
    private readonly LineIcon _badgeIcon = new()
    {
        Width = 21, Height = 20, Stroke = Brushes.White, Margin = new(0, 0, 6, 0), Visibility = Visibility.Collapsed
    };
    private readonly TextBlock _headerNet = OperationsUi.Text("—", 30, Brushes.White);
    private ComboBox _series = null!;
    private DataGridComboBoxColumn _taxColumn = null!;
    private DataGridComboBoxColumn _warehouseColumn = null!;
    private DataGridComboBoxColumn _unitColumn = null!;
    private readonly List<DataGridColumn> _advancedColumns = new();
    private TextBox _lineSearch = null!;
    private readonly HashSet<Guid> _discountAmountKeys = new();
    private readonly Dictionary<Guid, string> _lineErrors = new();
    private bool _lineEditSync;
    private bool _linePreviewQueued;
    private bool _openingPrintPreview;
    private DataGrid _originsGrid = null!;
    private Button _addOrigin = null!;
    private Button _removeOrigin = null!;
    private readonly TextBlock _originsHint = OperationsUi.Text("Sem origem registada", 13);
    private readonly Dictionary<DocumentKey, DocumentOrigin> _origins = new();
    private int _priceContextRevision;
    private bool _applyingPriceContext;
    private bool _resolvingPriceContext;
    private readonly TextBlock _priceNotice = OperationsUi.Text(
        "PVP 1, 2 e 3 são preços sem impostos. A lista de preços é independente do armazém do movimento.", 12);
    private readonly List<(Grid Head, FrameworkElement Box, TextBlock Caption, Viewbox Value, bool Emphasis)> _amountLayouts = new();
    private bool _arrangingResponsive;
    private Guid? _quickLineKey;
    private bool _quickPointerContext;
    public DocumentKey? DocumentKey => _key;
    /// <summary>
    /// The editor is its own view model and data context; the article shortcuts check that the view
    /// still holds it before they report back.
    /// </summary>
    public DocumentDetailView ViewModel => this;
    public bool HasUnsavedChanges => _dirty;
    public bool IsSaving => _saving;
    /// <summary>
    /// Editing requires that the document is still available and not read-only, and that it is
    /// linked to neither a return proposal nor a hotel reception stay. A non-null id in either of
    /// those header fields blocks edits even when the type is editable.
    /// </summary>
    private bool CanEditCurrent => !_unavailable && !IsReadOnly && _header.ReturnProposalId is null
        && _header.HotelReceptionStayId is null;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the last clause reads as "a document is loaded and
    /// its type lacks CanEdit". A new draft with no loaded document therefore skips the type check
    /// and becomes read-only only through legacy storage or the service's draft permission.
    /// </summary>
    public bool IsReadOnly => _key?.Storage == DocumentStorageKind.Legacy
        || !_service.CanEditDrafts || _document is not null && !CurrentDocumentType().CanEdit;
    public event Action<DocumentKey, string>? Saved;
    public event Action<DocumentKey>? TransformRequested;
    public event Action<DocumentKey>? DeliveriesRequested;
    public event Action<DocumentKey>? ReturnsRequested;
    public event EventHandler? SearchRequested;
    public event EventHandler? CloseRequested;
    public event Action<int>? EquipmentRequested;
    /// <summary>
    /// The layout is built before the Loaded handler is attached. That handler calls
    /// LoadAsync(null) only while _loading is still set, and _loading starts as true.
    /// </summary>
    public DocumentDetailView(IDocumentOperationsService service, DocumentKey? key,
        string companyKey, int? initialDocumentTypeId = null, DocumentHeader? origin = null)
    {
        _service = service; _key = key; _companyKey = companyKey;
        _initialDocumentTypeId = initialDocumentTypeId; _origin = origin;
        OperationsUi.Style(this);
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Zenvitor.Erp.Desktop;component/Controls/DocumentEditorStyles.xaml", UriKind.Relative)
        });
        Background = OperationsUi.Brush("#F6F7FA"); FontFamily = new FontFamily("Segoe UI");
        DataContext = ViewModel;
        (_grid, _save, _add, _remove) = CreateLayout();
        Loaded += async (_, _) => { if (_loading) await LoadAsync(null); };
    }

    /// <summary>
    /// Searches catalog types, then view types, then creation types, and takes the first whose id
    /// matches the header. If none matches, it falls back to a placeholder built from the header's
    /// stored id, code and name, with both boolean flags false and the remaining values null.
    /// </summary>
    private DocumentTypeOption CurrentDocumentType()
        => _catalogs.Types.Concat(_catalogs.ViewTypes).Concat(_creationTypes)
            .FirstOrDefault(type => type.Id == _header.DocumentTypeId) ?? StoredDocumentType();

    private DocumentTypeOption StoredDocumentType()
        => new(_header.DocumentTypeId, _header.TypeCode, _header.TypeName, false, false,
            null, null, null);

    /// <summary>
    /// Starts from the creation types with positive ids, deduplicated by id so the first entry
    /// wins. For a loaded document, the current type (renamed with the header's stored code and
    /// name) replaces the matching entry, or is inserted first so the combo can still show it.
    /// Example: creation types [5, 7] with document type 9 gives [9, 5, 7]; with document type 7 it
    /// gives [5, 7'].
    /// </summary>
    private IReadOnlyList<DocumentTypeOption> EditorDocumentTypes()
    {
        var types = _creationTypes.Where(type => type.Id > 0).DistinctBy(type => type.Id).ToList();
        if (_document is not null)
        {
            var current = CurrentDocumentType() with { Code = _header.TypeCode, Name = _header.TypeName };
            int index = types.FindIndex(type => type.Id == _header.DocumentTypeId);
            if (index >= 0) types[index] = current;
            else types.Insert(0, current);
        }
        return types;
    }

    /// <summary>
    /// The refresh is skipped while the form is loading, saving, disposed or not editable. The
    /// selection is captured before the await because the combo's items are replaced afterwards.
    /// </summary>
    private async Task RefreshCreationTypeOptionsAsync()
    {
        if (_loading || _disposed || _saving || !CanEditCurrent) return;
        int revision = ++_typeAccessRevision;
        var selected = _combos["Type"].SelectedItem as DocumentTypeOption;
        try
        {
            var authorized = await _service.GetCreationTypesAsync(Id("WarehouseId"), _lifetime.Token);
            // A save that starts, or a newer refresh, while this request is in flight makes its
            // result stale, so the result is discarded.
            if (_disposed || _saving || revision != _typeAccessRevision) return;
            _creationTypes = authorized.Where(type => type.Id > 0 && type.CanCreate).ToArray();
            var options = EditorDocumentTypes().ToList();
            // A previous selection that has dropped out of the list is put back at the top with
            // CanCreate false, so it stays visible but is not offered as creatable.
            if (selected is not null && !options.Any(type => type.Id == selected.Id))
                options.Insert(0, selected with { CanCreate = false });
            // The try/finally clears the flag even if assigning the items or the selection throws.
            _settingTypeOptions = true;
            try
            {
                _combos["Type"].ItemsSource = options;
                _combos["Type"].SelectedValue = selected?.Id;
            }
            finally { _settingTypeOptions = false; }
            // This check is made against the unfiltered authorized list. A selected type the
            // service returns without CanCreate therefore gets no tooltip, even though it was
            // reinserted above.
            _combos["Type"].ToolTip = selected is not null
                && !authorized.Any(type => type.Id == selected.Id)
                ? "A selecção actual foi preservada. A criação neste armazém exige outro tipo ou série autorizada." : null;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A failure is reported only if the view is still alive and no newer refresh has
            // started. The combo keeps its previous items and selection.
            if (!_disposed && revision == _typeAccessRevision)
                _status.Text = "Não foi possível confirmar os tipos autorizados neste armazém. Os campos foram preservados; volte a tentar antes de guardar.";
        }
    }

    /// <summary>
    /// Throws InvalidOperationException to stop a draft from being written, and it fetches the
    /// catalogs from the service again instead of reading _catalogs. For an existing document, its
    /// stored type must still carry CanEdit. If the type, the date (day only) and the warehouse are
    /// all unchanged, nothing more is checked. A new draft, or any change to those three, requires
    /// the draft's type to be creatable in the draft's warehouse. Example: moving a document from
    /// warehouse 3 to 4 needs creation rights in warehouse 4.
    /// </summary>
    private async Task CheckWriteAccessAsync(DocumentDraft draft)
    {
        var catalogs = await _service.GetCatalogsAsync(_lifetime.Token);
        if (_disposed) return;
        if (_document is not null)
        {
            var current = catalogs.Types.Concat(catalogs.ViewTypes).Concat(catalogs.CreationTypes)
                .FirstOrDefault(type => type.Id == _document.Header.DocumentTypeId);
            if (current?.CanEdit != true)
                throw new InvalidOperationException("A permissão para alterar este tipo deixou de estar disponível. As alterações permanecem na ficha.");
            var stored = _document.Header;
            // Comparing .Date means a change to the time of day alone does not trigger the
            // creation check.
            if (draft.Header.DocumentTypeId == stored.DocumentTypeId
                && draft.Header.Date.Date == stored.Date.Date
                && draft.Header.WarehouseId == stored.WarehouseId) return;
        }
        var authorized = await _service.GetCreationTypesAsync(draft.Header.WarehouseId, _lifetime.Token);
        if (!authorized.Any(type => type.Id == draft.Header.DocumentTypeId && type.CanCreate))
            throw new InvalidOperationException("O tipo, a série ou a autorização de criação deixaram de ser válidos no armazém seleccionado. As alterações permanecem na ficha; escolha um tipo autorizado.");
    }

    /// <summary>
    /// A save result that carries the document is loaded directly. Without one, the document is
    /// fetched again only if the fresh catalogs' Types or ViewTypes allow viewing the header's
    /// type; creation types are not consulted here.
    /// </summary>
    private async Task LoadSavedDocumentAsync(DocumentSaveResult result)
    {
        if (result.Document is { } document) { await LoadAsync(document); return; }
        var catalogs = await _service.GetCatalogsAsync(_lifetime.Token);
        if (catalogs.Types.Concat(catalogs.ViewTypes).Any(type => type.Id == _header.DocumentTypeId && type.CanView))
        { await LoadAsync(null); return; }
        // Setting _unavailable makes CanEditCurrent false, and saving is disabled, while the
        // displayed fields stay as they are.
        _unavailable = true; _save.IsEnabled = false;
        _status.Text = "Rascunho guardado. Esta ligação não devolveu o snapshot da gravação e a permissão de consulta não está disponível; os campos apresentados foram preservados.";
    }

    /// <summary>
    /// Editing the name of a location level clears that level's id and every lower one. Country
    /// clears the country, province and locality ids; province clears province and locality;
    /// locality clears only the locality id. Any other key leaves the ids alone.
    /// </summary>
    private void MarkCommercialChange(string key)
    {
        _header = key switch
        {
            "CommercialCountryName" => _header with { CommercialCountryId = null, CommercialProvinceId = null, CommercialLocalityId = null },
            "CommercialProvinceName" => _header with { CommercialProvinceId = null, CommercialLocalityId = null },
            "CommercialLocalityName" => _header with { CommercialLocalityId = null },
            _ => _header
        };
        // Applied for every key, including keys that cleared no id, so any manual edit marks the
        // commercial data as customised.
        _header = _header with { CommercialSnapshotSource = "draft-manual" };
        UpdateCommercialProvenance();
    }

    /// <summary>
    /// Builds the commercial entity card at fixed widths. Each action button is added to _editable,
    /// alongside being placed on the card.
    /// </summary>
    private void BuildCommercialSection(Panel panel)
    {
        var card = new WrapPanel { Width = 1165, Margin = new(0, 0, 0, 12) };
        ConstrainFields(card);
        var title = OperationsUi.Text("Entidade comercial / destinatário final", 17);
        title.FontWeight = FontWeights.SemiBold;
        var header = new StackPanel { Width = 1130, Margin = new(0, 0, 0, 9) };
        header.Children.Add(title); header.Children.Add(OperationsUi.Text(
            "A facturação mantém a entidade do separador Geral. A entidade comercial pode receber os artigos nas entregas.", 13));
        card.Children.Add(header);
        Input(card, "Entidade comercial", CommercialNameKey, 560, false);
        Input(card, "NIF", CommercialTaxKey, 250, false);
        var choose = ActionButton("Escolher entidade", "Search", ChooseCommercialEntity, false);
        choose.Margin = new(0, 22, 10, 0);
        var clear = ActionButton("Limpar", "Close", () => ApplyCommercialEntity(null), false);
        clear.Margin = new(0, 22, 0, 0);
        _editable.Add(choose); _editable.Add(clear); card.Children.Add(choose); card.Children.Add(clear);
        Input(card, "Morada comercial", CommercialAddressKey, 550);
        Input(card, "Bairro", CommercialDistrictKey, 250);
        Input(card, "Código postal", CommercialPostalKey, 160);
        Input(card, "Localidade", CommercialLocalityKey, 270);
        Input(card, "Província", CommercialProvinceKey, 270);
        Input(card, "País", CommercialCountryKey, 270);
        Input(card, "Telefone", CommercialPhoneKey, 220);
        Input(card, "E-mail", CommercialEmailKey, 380);
        var copy = ActionButton("Usar morada comercial na entrega", "MapPin", CopyCommercialDeliveryAddress, false);
        copy.Margin = new(0, 20, 0, 0);
        _editable.Add(copy); card.Children.Add(copy);
        _commercialSource.Width = 1120; _commercialSource.Margin = new(0, 4, 0, 0);
        card.Children.Add(_commercialSource);
        panel.Children.Add(card);
    }

    /// <summary>
    /// Does nothing when the form is not editable, and a null entity clears every commercial field
    /// and the snapshot source. Only the ids, name, tax id and source go into _header here. The
    /// address and contact values go only to the text boxes, and CommercialHeader later copies them
    /// back into a header.
    /// </summary>
    private void ApplyCommercialEntity(DocumentEntityOption? entity)
    {
        if (!CanEditCurrent) return;
        _settingCommercial = true;
        try
        {
            _header = _header with { CommercialEntityId = entity?.Id, CommercialEntityName = entity?.Name ?? "", CommercialEntityTaxId = entity?.TaxId ?? "",
                CommercialLocalityId = entity?.LocalityId, CommercialProvinceId = entity?.ProvinceId, CommercialCountryId = entity?.CountryId,
                CommercialSnapshotSource = entity is null ? "" : "draft-entity-selection" };
            _text["CommercialEntityName"].Text = entity?.Name ?? ""; _text["CommercialEntityTaxId"].Text = entity?.TaxId ?? "";
            _text["CommercialAddress"].Text = entity?.Address ?? ""; _text["CommercialAddressDistrict"].Text = entity?.AddressDistrict ?? "";
            _text["CommercialPostalCode"].Text = entity?.PostalCode ?? ""; _text["CommercialLocalityName"].Text = entity?.LocalityName ?? "";
            _text["CommercialProvinceName"].Text = entity?.ProvinceName ?? ""; _text["CommercialCountryName"].Text = entity?.CountryName ?? "";
            _text["CommercialPhone"].Text = entity?.Phone ?? ""; _text["CommercialEmail"].Text = entity?.Email ?? "";
        }
        finally { _settingCommercial = false; }
        // Provenance and the change notification run after _settingCommercial has been cleared by
        // the finally block.
        UpdateCommercialProvenance(); Changed(false);
    }

    /// <summary>
    /// Copies the eight address and contact text boxes onto the given header. Name and tax id are
    /// not read here, because ApplyCommercialEntity stores them in _header directly.
    /// </summary>
    private DocumentHeader CommercialHeader(DocumentHeader header) => header with
    {
        CommercialAddress = _text["CommercialAddress"].Text, CommercialAddressDistrict = _text["CommercialAddressDistrict"].Text,
        CommercialPostalCode = _text["CommercialPostalCode"].Text, CommercialLocalityName = _text["CommercialLocalityName"].Text,
        CommercialProvinceName = _text["CommercialProvinceName"].Text, CommercialCountryName = _text["CommercialCountryName"].Text,
        CommercialPhone = _text["CommercialPhone"].Text, CommercialEmail = _text["CommercialEmail"].Text
    };

    /// <summary>
    /// An empty or unrecognised source, including "draft-entity-selection", falls through to the
    /// default branch. That branch shows the "preserved" message when the entity id is positive and
    /// "no entity" otherwise. Example: after choosing entity 42 the message reads "preserved";
    /// after Limpar it reads "no entity".
    /// </summary>
    private void UpdateCommercialProvenance() => _commercialSource.Text = _header.CommercialSnapshotSource switch
    {
        "legacy-current-entity" => "Documento legado: identificação comercial consultada no cadastro actual; a referência original foi preservada.",
        "legacy-reference-unavailable" => "A referência comercial original existe, mas o cadastro correspondente não está disponível.",
        "draft-manual" => "Morada/contactos comerciais personalizados neste rascunho.",
        _ => (_header.CommercialEntityId ?? 0) > 0 ? "Identificação comercial preservada no rascunho." : "Sem entidade comercial seleccionada."
    };

    /// <summary>
    /// Works only when the form is editable and a commercial entity with a positive id is set. It
    /// joins the trimmed parts in the order address, district, postal code, locality, province,
    /// country, skips blank parts, and overwrites the delivery address. Example: "Rua A", "",
    /// "1000", "Cidade" becomes "Rua A, 1000, Cidade".
    /// </summary>
    private void CopyCommercialDeliveryAddress()
    {
        if (!CanEditCurrent || (_header.CommercialEntityId ?? 0) <= 0) return;
        _text["DeliveryAddress"].Text = string.Join(", ", new[] { CommercialAddressKey, CommercialDistrictKey, CommercialPostalKey, CommercialLocalityKey, CommercialProvinceKey, CommercialCountryKey }
            .Select(key => _text[key].Text.Trim()).Where(value => value.Length > 0));
        Changed(false);
    }
}
