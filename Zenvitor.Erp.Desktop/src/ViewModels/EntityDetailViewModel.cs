/*
 * Backs a detail screen for one business entity. It starts from values parsed from a DataRow, then
 * LoadAsync reads the full record, the tax-origin countries and the edit catalogs through an
 * IOperationsReader, and the Documents tab loads the entity's documents on demand. When the reader
 * also implements IEntityEditor, BeginEditAsync copies the stored values into edit buffers, the
 * selection setters keep country, province and locality consistent through catalog parent links,
 * and SaveAsync validates, writes and reloads. A NIF can be checked against an external lookup for
 * a chosen tax origin. Each async path captures a revision counter and drops its result if a later
 * load or invalidation moved it; NotifyAll then refreshes every binding and command state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Application.TaxIdentity;

namespace Zenvitor.Erp.Desktop.ViewModels;

/// <summary>
/// Setters and workflows end with NotifyAll, which raises PropertyChanged with an empty name so
/// every binding rereads; most properties therefore compute their value on read and raise no change
/// of their own.
/// </summary>
public sealed class EntityDetailViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the values parsed from the DataRow until LoadAsync returns a record with the same Id,
    /// so the listing data stays visible if the load fails.
    /// </summary>
    private EntityDetail _detail;
    /// <summary>
    /// Kept from the last LoadAsync so SaveAsync can reload and LoadDocumentsAsync can query later;
    /// while null, the documents tab only shows a waiting message.
    /// </summary>
    private IOperationsReader? _reader;
    private readonly ITaxIdentityLookupService? _taxLookup;
    private TaxCountry? _selectedTaxCountry;
    /// <summary>
    /// Tax origin resolved from the stored record; compared with the current selection to choose
    /// the origin hint and to decide whether saving changes TaxCountryId.
    /// </summary>
    private TaxCountry? _originalTaxCountry;
    /// <summary>
    /// Each lookup and each InvalidateTaxLookup bumps _taxLookupRevision; a lookup whose captured
    /// value no longer matches drops its result, and the stored request lets an invalidation cancel
    /// the call in flight.
    /// </summary>
    private CancellationTokenSource? _taxLookupRequest;
    private int _taxLookupRevision;
    private bool _taxLookupBusy;
    private TaxIdentityLookupResult? _taxLookupResult;
    private bool _loadingDetail;
    private bool _loadingDocuments;
    /// <summary>
    /// Set once documents arrive so returning to the tab does not query again; LoadAsync clears it
    /// so a reload fetches them afresh.
    /// </summary>
    private bool _documentsLoaded;
    /// <summary>
    /// True only after a record with the same Id arrived; editing, tax lookup and documents all
    /// wait for it.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Bumped by every LoadAsync. Awaited steps capture it and abandon their result if it changed,
    /// so an older load or documents query cannot overwrite a newer one.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Token of the latest LoadAsync; saving, lookups and document queries use it or link their own
    /// sources to it. Before the first load it is the default token, which is never cancelled.
    /// </summary>
    private CancellationToken _lifetimeToken;
    private CancellationTokenSource? _documentsRequest;
    /// <summary>
    /// Set only when the reader also implements IEntityEditor; while null, CanBeginEdit is false
    /// and SaveAsync returns at once.
    /// </summary>
    private IEntityEditor? _editor;
    /// <summary>
    /// Stored values as read. They are the reset source for the buffers, the base that
    /// TryBuildEditValues copies with changes, and the prior values passed to SaveEntityAsync.
    /// </summary>
    private EntityEditValues? _originalEditValues;
    private bool _isEditing;
    private bool _isSaving;
    /// <summary>
    /// True only after a successful catalog read; CanBeginEdit requires it.
    /// </summary>
    private bool _editCatalogsLoaded;
    /// <summary>
    /// True while RefreshLocationOptions rewrites the option lists; the selection setters ignore
    /// writes in that window so that changes raised while the lists are rebuilt are not taken as
    /// user choices.
    /// </summary>
    private bool _refreshingOptions;
    private EntityCatalogOption? _selectedProvince;
    private EntityCatalogOption? _selectedLocality;
    private EntityCatalogOption? _selectedCountry;
    private EntityCatalogOption? _selectedCurrency;
    private EntityCatalogOption? _selectedPaymentTerms;
    private EntityCatalogOption? _selectedPaymentMethod;
    private EntityCatalogOption? _selectedPriceTier;
    /// <summary>
    /// Null keeps the stored "unknown" state; it stays null unless the user sets it.
    /// </summary>
    private bool? _editShowBalance;
    private bool? _editLimitCredit;
    private bool? _editConsumptionCard;
    private bool _editIsCustomer;
    private bool _editIsSupplier;
    private bool _editIsThirdParty;
    /// <summary>
    /// Snapshot of the buffers taken when editing starts; HasUnsavedChanges compares the current
    /// draft with it.
    /// </summary>
    private DraftState? _draftBaseline;
    private string _taxLookupMessage = string.Empty;
    private string _taxCountryCatalogWarning = string.Empty;
    private string _error = string.Empty;
    /// <summary>
    /// Internal tab names are the Portuguese labels that the Is* properties and SectionMessage
    /// test.
    /// </summary>
    private string _selectedTab = "Geral";
    private DataView _documents = new DataTable().DefaultView;
    private string _documentsMessage = "Seleccione Documentos para consultar os documentos desta entidade.";
    private string _editMessage = string.Empty;
    private string _editName = string.Empty;
    private string _editNif = string.Empty;
    private string _editPhone = string.Empty;
    private string _editEmail = string.Empty;
    private string _editAddress = string.Empty;
    private string _editReference = string.Empty;
    private string _editDiscount = string.Empty;
    private string _editCreditLimit = string.Empty;
    /// <summary>
    /// Full catalogs as read. The province and locality lists shown are filtered from these, and
    /// LocationWarning checks selected Ids against them.
    /// </summary>
    private IReadOnlyList<EntityCatalogOption> _countryCatalog = Array.Empty<EntityCatalogOption>();
    private IReadOnlyList<EntityCatalogOption> _provinceCatalog = Array.Empty<EntityCatalogOption>();
    private IReadOnlyList<EntityCatalogOption> _localityCatalog = Array.Empty<EntityCatalogOption>();

    /// <summary>
    /// Nothing is read here beyond the row; data arrives through LoadAsync. The tax-lookup command
    /// is built without serialization because CanConsultTaxId already checks IsTaxLookupBusy.
    /// ResetEditBuffers then fills the buffers from the row values, since no edit values exist yet.
    /// </summary>
    public EntityDetailViewModel(DataRow row, ITaxIdentityLookupService? taxLookup = null)
    {
        _detail = EntityDetail.FromOperationalRow(row);
        _taxLookup = taxLookup;
        // A null parameter becomes "Geral"; SelectTabAsync maps other unknown names to the same
        // tab.
        SelectTabCommand = new AsyncCommand(value => SelectTabAsync(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "Geral"));
        ConsultTaxIdCommand = new AsyncCommand(_ => ConsultTaxIdAsync(), _ => CanConsultTaxId, false);
        BeginEditCommand = new AsyncCommand(_ => BeginEditAsync(), _ => CanBeginEdit);
        SaveCommand = new AsyncCommand(_ => SaveAsync(), _ => CanSave);
        CancelEditCommand = new AsyncCommand(_ =>
        {
            CancelEdit();
            return Task.CompletedTask;
        }, _ => CanCancelEdit);
        ResetEditBuffers();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand SelectTabCommand { get; }
    public ICommand ConsultTaxIdCommand { get; }
    public ICommand BeginEditCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelEditCommand { get; }
    /// <summary>
    /// Each list begins with the "—" placeholder that Populate inserts, whose Id is null; the lists
    /// are updated in place so bound selectors keep the same collection.
    /// </summary>
    public ObservableCollection<EntityCatalogOption> ProvinceOptions { get; } = [];
    public ObservableCollection<EntityCatalogOption> LocalityOptions { get; } = [];
    public ObservableCollection<EntityCatalogOption> CountryOptions { get; } = [];
    public ObservableCollection<EntityCatalogOption> CurrencyOptions { get; } = [];
    public ObservableCollection<EntityCatalogOption> PaymentTermsOptions { get; } = [];
    public ObservableCollection<EntityCatalogOption> PaymentMethodOptions { get; } = [];
    public ObservableCollection<EntityCatalogOption> PriceTierOptions { get; } = [];
    /// <summary>
    /// Rebuilt by each LoadTaxCountriesAsync and sorted by name.
    /// </summary>
    public ObservableCollection<TaxCountry> TaxCountries { get; } = [];

    public bool IsEditing => _isEditing;
    public bool IsSaving => _isSaving;
    public bool CanEditFields => IsEditing && !IsSaving;
    /// <summary>
    /// Editing needs a writer that allows edits, stored edit values, loaded catalogs and a record
    /// with a positive Id whose IsActive is true (null or false blocks it), with no error, pending
    /// load, open edit, save or cancelled lifetime.
    /// </summary>
    public bool CanBeginEdit => _editor?.CanEditEntities == true && _originalEditValues is not null && _editCatalogsLoaded
        && _loaded && _detail.Id > 0 && _detail.IsActive == true && !HasError && !IsLoading && !IsEditing && !IsSaving
        && !_lifetimeToken.IsCancellationRequested;
    public bool CanCancelEdit => IsEditing && !IsSaving;
    /// <summary>
    /// DraftState is a record, so this compares it member by member; typing a field back to its
    /// original value makes this false again.
    /// </summary>
    public bool HasUnsavedChanges => IsEditing && !Equals(CaptureDraft(), _draftBaseline);
    public string EditMessage => _editMessage;

    public string EditName { get => _editName; set => SetEditText(ref _editName, value); }
    /// <summary>
    /// Unlike the other text fields, a NIF change also discards any lookup result, since that
    /// result described the previous number.
    /// </summary>
    public string EditNif
    {
        get => _editNif;
        set
        {
            if (IsReadOnly || _editNif == value) return;
            _editNif = value ?? string.Empty;
            InvalidateTaxLookup();
            NotifyAll();
        }
    }
    public string EditPhone { get => _editPhone; set => SetEditText(ref _editPhone, value); }
    public string EditEmail { get => _editEmail; set => SetEditText(ref _editEmail, value); }
    public string EditAddress { get => _editAddress; set => SetEditText(ref _editAddress, value); }
    public string EditReference { get => _editReference; set => SetEditText(ref _editReference, value); }
    public string EditDiscount { get => _editDiscount; set => SetEditText(ref _editDiscount, value); }
    public string EditCreditLimit { get => _editCreditLimit; set => SetEditText(ref _editCreditLimit, value); }
    public bool EditIsCustomer { get => _editIsCustomer; set => SetEditRole(ref _editIsCustomer, value); }
    public bool EditIsSupplier { get => _editIsSupplier; set => SetEditRole(ref _editIsSupplier, value); }
    public bool EditIsThirdParty { get => _editIsThirdParty; set => SetEditRole(ref _editIsThirdParty, value); }

    /// <summary>
    /// Choosing a province drops a locality not linked to it (also when the province is cleared),
    /// fills the country from the province's parent link and refilters both lists. Example:
    /// province 20 with ParentId 2 replacing province 10 clears locality 100 (ParentId 10) and
    /// selects country 2.
    /// </summary>
    public EntityCatalogOption? SelectedProvince
    {
        get => _selectedProvince;
        set
        {
            if (IsReadOnly || _refreshingOptions || Equals(_selectedProvince, value)) return;
            _selectedProvince = value;
            if (_selectedLocality is not null
                && (_selectedProvince?.Id is null || _selectedLocality.ParentId != _selectedProvince.Id))
                _selectedLocality = null;
            SetCountryFromProvince(value);
            RefreshLocationOptions();
            _editMessage = LocationWarning() ?? "Província seleccionada. O país foi preenchido pela ligação do catálogo; escolha a localidade.";
            NotifyAll();
        }
    }

    /// <summary>
    /// A locality with a positive parent selects that province and then the province's country. A
    /// locality with its own Id but no parent clears province and country, which LocationWarning
    /// then reports. Clearing it, or picking the placeholder, leaves both as they are.
    /// </summary>
    public EntityCatalogOption? SelectedLocality
    {
        get => _selectedLocality;
        set
        {
            if (IsReadOnly || _refreshingOptions || Equals(_selectedLocality, value)) return;
            _selectedLocality = value;
            if (value?.ParentId is int parentId && parentId > 0)
            {
                // Looks in the full catalog first; an unknown parent becomes a labelled option
                // appended to ProvinceOptions so the selector can still show it.
                _selectedProvince = _provinceCatalog.FirstOrDefault(option => option.Id == value.ParentId)
                    ?? LegacyLocationOption(ProvinceOptions, parentId, "Província");
                SetCountryFromProvince(_selectedProvince);
            }
            else if (value?.Id is > 0)
            {
                _selectedProvince = null;
                _selectedCountry = null;
            }
            RefreshLocationOptions();
            _editMessage = LocationWarning() ?? (value?.Id is > 0
                ? "Província e país preenchidos pelas ligações da localidade seleccionada."
                : "Localidade removida. A província e o país mantêm a selecção actual.");
            NotifyAll();
        }
    }

    /// <summary>
    /// The province survives only when its ParentId equals the new country's Id; otherwise province
    /// and locality are both cleared. Choosing the placeholder, with its null Id, clears any
    /// selected province.
    /// </summary>
    public EntityCatalogOption? SelectedCountry
    {
        get => _selectedCountry;
        set
        {
            if (IsReadOnly || _refreshingOptions || Equals(_selectedCountry, value)) return;
            _selectedCountry = value;
            if (_selectedProvince is not null && (value?.Id is null || value.Id != _selectedProvince.ParentId))
            {
                _selectedProvince = null;
                _selectedLocality = null;
            }
            RefreshLocationOptions();
            _editMessage = LocationWarning() ?? "País seleccionado. As províncias e localidades disponíveis foram actualizadas.";
            NotifyAll();
        }
    }

    /// <summary>
    /// Plain selections with no links to other fields; writes are ignored while read-only or while
    /// lists refresh.
    /// </summary>
    public EntityCatalogOption? SelectedCurrency { get => _selectedCurrency; set => SetEditOption(ref _selectedCurrency, value); }
    public EntityCatalogOption? SelectedPaymentTerms { get => _selectedPaymentTerms; set => SetEditOption(ref _selectedPaymentTerms, value); }
    public EntityCatalogOption? SelectedPaymentMethod { get => _selectedPaymentMethod; set => SetEditOption(ref _selectedPaymentMethod, value); }
    public EntityCatalogOption? SelectedPriceTier { get => _selectedPriceTier; set => SetEditOption(ref _selectedPriceTier, value); }

    /// <summary>
    /// May change outside edit mode so a NIF can be checked against another origin; it is saved
    /// only through an edit. Any change discards the prior lookup result.
    /// </summary>
    public TaxCountry? SelectedTaxCountry
    {
        get => _selectedTaxCountry;
        set
        {
            if (IsSaving || Equals(_selectedTaxCountry, value)) return;
            _selectedTaxCountry = value;
            InvalidateTaxLookup();
            NotifyAll();
        }
    }

    public bool HasSelectedTaxCountry => SelectedTaxCountry is not null;
    public bool IsTaxLookupBusy => _taxLookupBusy;
    /// <summary>
    /// Reads the edit buffer while editing and the stored NIF otherwise; a blank NIF or the "—"
    /// placeholder disables the check, as does an origin whose code is not two or three letters.
    /// </summary>
    public bool CanConsultTaxId => _taxLookup is not null && _loaded && !HasError && !IsLoading && !IsSaving
        && !IsTaxLookupBusy && !_lifetimeToken.IsCancellationRequested && HasCountryCode(SelectedTaxCountry?.Code)
        && !string.IsNullOrWhiteSpace(IsEditing ? EditNif : _detail.Nif)
        && (IsEditing ? EditNif : _detail.Nif).Trim() != "—";
    public TaxIdentityLookupResult? TaxLookupResult => _taxLookupResult;
    public string TaxLookupMessage => _taxLookupMessage;
    public string TaxCountryCatalogWarning => _taxCountryCatalogWarning;
    /// <summary>
    /// Precedence: no origin, then an unusable code, then the stored origin, then a changed origin,
    /// worded by whether the edit will save it.
    /// </summary>
    public string TaxOriginHint => SelectedTaxCountry is null
        ? "Seleccione a origem do NIF. O país da morada não é utilizado nesta consulta."
        : HasCountryCode(SelectedTaxCountry.Code)
            ? Equals(SelectedTaxCountry, _originalTaxCountry)
                ? "Origem do NIF registada no campo Nacionalidade do ERP legado."
                : IsEditing
                    ? "Origem seleccionada para a edição; utilize Guardar para gravar. A origem tem de existir no catálogo."
                    : "Origem seleccionada para consulta; a ficha não foi alterada."
            : "A origem legada não tem um código de país reconhecido. Confirme o país para esta consulta.";

    public int EntityId => _detail.Id;
    public string EntityName => string.IsNullOrWhiteSpace(_detail.Name) ? "Sem nome registado" : _detail.Name;
    /// <summary>
    /// Leading '#' marks are collapsed to one: code "##A7" shows "#A7"; a blank code with Id 42
    /// shows "ID 42".
    /// </summary>
    public string EntityCode => string.IsNullOrWhiteSpace(_detail.Code) ? $"ID {_detail.Id}" : "#" + _detail.Code.TrimStart('#');
    public string Nif => Display(_detail.Nif);
    public string Phone => Display(_detail.Phone);
    public string Email => Display(_detail.Email);
    public string Address => Display(_detail.Address);
    public string Locality => Display(_detail.Locality);
    public string Province => Display(_detail.Province);
    public string Country => Display(_detail.Country);
    public string Reference => Display(_detail.Reference);
    /// <summary>
    /// AOA, AKZ and KZ, in any case and with surrounding spaces, get a Kwanza label; other codes
    /// show as stored, or "—" when blank.
    /// </summary>
    public string Currency => _detail.Currency.Trim().ToUpperInvariant() switch
    {
        "AOA" => "AOA — Kwanza",
        "AKZ" => "AKZ — Kwanza",
        "KZ" => "Kz — Kwanza",
        _ => Display(_detail.Currency)
    };
    public string PaymentTerms => Display(_detail.PaymentTerms);
    public string PaymentMethod => Display(_detail.PaymentMethod);
    public string Discount => FormatDiscount(_detail.Discount);
    public string PriceTier => Display(_detail.PriceTier);

    public bool ShowBalance => _detail.ShowBalance == true;
    public bool LimitCredit => _detail.LimitCredit == true;
    public bool ConsumptionCard => _detail.ConsumptionCard == true;
    /// <summary>
    /// While editing these read the edit flags, otherwise the stored value; null is kept as a
    /// third, unknown state. Writes land only while the fields are editable.
    /// </summary>
    public bool? ShowBalanceState
    {
        get => IsEditing ? _editShowBalance : _detail.ShowBalance;
        set => SetEditFlag(ref _editShowBalance, value);
    }
    public bool? LimitCreditState
    {
        get => IsEditing ? _editLimitCredit : _detail.LimitCredit;
        set => SetEditFlag(ref _editLimitCredit, value);
    }
    public bool? ConsumptionCardState
    {
        get => IsEditing ? _editConsumptionCard : _detail.ConsumptionCard;
        set => SetEditFlag(ref _editConsumptionCard, value);
    }
    public bool IsCustomer => _detail.IsCustomer;
    public bool IsSupplier => _detail.IsSupplier;
    public bool IsThirdParty => _detail.IsThirdParty;
    public bool PosEnabled => _detail.PosEnabled == true;
    public bool CreditEnabled => _detail.CreditEnabled == true;
    public bool ShowBalanceKnown => _detail.ShowBalance.HasValue;
    public bool LimitCreditKnown => _detail.LimitCredit.HasValue;
    public bool ConsumptionCardKnown => _detail.ConsumptionCard.HasValue;
    public string ShowBalanceHint => SettingHint(_detail.ShowBalance);
    public string LimitCreditHint => SettingHint(_detail.LimitCredit);
    public string ConsumptionCardHint => SettingHint(_detail.ConsumptionCard);

    /// <summary>
    /// Combines the three role flags; an entity with none of them shows "Entidade".
    /// </summary>
    public string CustomerLabel =>
        (IsCustomer, IsSupplier, IsThirdParty) switch
        {
            (true, true, true) => "Cliente / Fornecedor / Terceiro",
            (true, true, false) => "Cliente / Fornecedor",
            (true, false, true) => "Cliente / Terceiro",
            (false, true, true) => "Fornecedor / Terceiro",
            (true, false, false) => "Cliente",
            (false, true, false) => "Fornecedor",
            (false, false, true) => "Terceiro",
            _ => "Entidade"
        };
    public string PosStatusText => _detail.PosEnabled is null ? "POS: —" : _detail.PosEnabled == true ? "POS" : "POS inactivo";
    public string CreditStatusText => _detail.CreditEnabled is null ? "Crédito: —" : _detail.CreditEnabled == true ? "Crédito activo" : "Sem crédito";
    public string PrimaryStatus => IsSaving ? "A guardar" : IsEditing ? "Edição" : "Consulta";
    public string StateText => _detail.IsActive is null ? "Estado não definido" : _detail.IsActive == true ? "Activo" : "Anulado";

    /// <summary>
    /// Null flag shows "—", false hides the amount, true formats it: 1500 in AOA shows "1.500,00
    /// Kz".
    /// </summary>
    public string BalanceText => _detail.ShowBalance is { } showBalance
        ? (!showBalance ? "Oculto" : FormatAmount(_detail.Balance))
        : "—";
    public string BalanceHint => "Saldo registado no legado; não representa um recálculo da conta corrente.";
    public string CreditLimitText => FormatAmount(_detail.CreditLimit);
    /// <summary>
    /// Whole numbers drop decimals: 1500 shows "1.500", 12.5 shows "12,50".
    /// </summary>
    public string PointsText => _detail.Points is { } points ? points.ToString(decimal.Truncate(points) == points ? "N0" : "N2", DisplayCulture) : "—";
    /// <summary>
    /// First matching state wins: saving, then editing, then an error, then a pending load.
    /// </summary>
    public string StatusText => IsSaving ? "A guardar alterações…"
        : IsEditing ? (HasUnsavedChanges ? "Edição • alterações por guardar" : "Edição")
        : HasError ? "Consulta • carregamento incompleto" : IsLoading ? "A carregar dados…" : "Consulta";
    public bool IsLoading => _loadingDetail || _loadingDocuments;
    public bool HasError => !string.IsNullOrWhiteSpace(_error);
    public string Error => _error;
    /// <summary>
    /// Also true while saving, so every setter ignores input during a save.
    /// </summary>
    public bool IsReadOnly => !IsEditing || IsSaving;
    public bool CanSave => IsEditing && HasUnsavedChanges && !IsSaving && !IsLoading && !_lifetimeToken.IsCancellationRequested;
    public bool CanUseEntity => _loaded && _detail.IsActive == true && !IsLoading && !HasError && !IsEditing && !IsSaving && !_lifetimeToken.IsCancellationRequested;

    public string SelectedTab => _selectedTab;
    public bool IsGeneral => SelectedTab == "Geral";
    public bool IsCommercial => SelectedTab == "Comercial";
    public bool IsDocuments => SelectedTab == "Documentos";
    public bool IsAccount => SelectedTab == "Conta corrente";
    public bool IsHistory => SelectedTab == "Histórico";
    public bool IsFiles => SelectedTab == "Ficheiros";
    public DataView Documents => _documents;
    public string DocumentsMessage => _documentsMessage;

    /// <summary>
    /// Tabs with their own content get an empty message.
    /// </summary>
    public string SectionMessage => SelectedTab switch
    {
        "Conta corrente" => "O resumo apresenta os valores registados no legado. A consulta dos movimentos de conta corrente será disponibilizada pela integração contabilística.",
        "Histórico" => "Registos de CRM: contactos, ocorrências e notas relevantes do dia a dia desta entidade.",
        "Ficheiros" => "Os ficheiros associados à entidade serão disponibilizados pela integração documental.",
        _ => string.Empty
    };

    /// <summary>
    /// Reloads the record and everything derived from it. A running load or a save makes the call a
    /// no-op, and an open edit only shows a message, so unsaved buffers are never overwritten. The
    /// revision bump lets the steps of an older load see that they were superseded.
    /// </summary>
    public async Task LoadAsync(IOperationsReader reader, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (_loadingDetail || IsSaving) return;
        if (IsEditing)
        {
            _editMessage = "Guarde ou cancele a edição antes de actualizar os dados.";
            NotifyAll();
            return;
        }
        var revision = Interlocked.Increment(ref _revision);
        // Tax origin state is cleared before the first await so an origin from the previous record
        // does not linger while the new one loads.
        InvalidateTaxLookup();
        _selectedTaxCountry = null;
        _originalTaxCountry = null;
        TaxCountries.Clear();
        _taxCountryCatalogWarning = string.Empty;
        // A documents query from the previous load is cancelled; its finally block skips cleanup
        // because the revision changed, so the flags are reset here.
        _documentsRequest?.Cancel();
        _documentsRequest = null;
        _documentsLoaded = false;
        _loadingDocuments = false;
        _documents = new DataTable().DefaultView;
        _documentsMessage = "Seleccione Documentos para consultar os documentos desta entidade.";
        _lifetimeToken = cancellationToken;
        _loaded = false;
        _reader = reader;
        // The editor is found by a type check on the reader; readers that do not implement
        // IEntityEditor leave the screen read-only.
        _editor = reader as IEntityEditor;
        _originalEditValues = null;
        _editCatalogsLoaded = false;
        _loadingDetail = true;
        _error = string.Empty;
        var succeeded = false;
        NotifyAll();
        try
        {
            var detail = await reader.GetEntityDetailAsync(EntityId, cancellationToken);
            // A superseded or cancelled load stops here; the finally block still clears the
            // loading flag.
            if (cancellationToken.IsCancellationRequested || revision != Volatile.Read(in _revision)) return;
            if (detail is null)
            {
                _error = "Esta entidade já não está disponível na base seleccionada. Os dados da listagem permanecem visíveis.";
                return;
            }
            // A record with another Id is rejected so the listing values are never replaced by a
            // different entity.
            if (detail.Id != EntityId)
            {
                _error = "A identificação da entidade devolvida não corresponde ao registo seleccionado.";
                return;
            }

            _detail = detail;
            _loaded = true;
            // Marked before the secondary loads. Both catch their own failures, so the record
            // counts as loaded even when the origin list or catalogs are unavailable.
            succeeded = true;
            await LoadTaxCountriesAsync(reader, revision, cancellationToken);
            if (cancellationToken.IsCancellationRequested || revision != Volatile.Read(in _revision)) return;
            // Assigned before the catalog read because LoadEditingCatalogsAsync returns early
            // without edit values.
            _originalEditValues = detail.EditValues;
            await LoadEditingCatalogsAsync(revision, cancellationToken);
            // Runs after the catalogs arrive so stored Ids resolve against the new option lists.
            ResetEditBuffers();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the current load reports an error; a superseded one fails silently.
            if (!cancellationToken.IsCancellationRequested && revision == Volatile.Read(in _revision))
                _error = "Não foi possível carregar a ficha completa. Os dados já consultados permanecem visíveis. Confirme a ligação e os acessos no Administrador.";
        }
        finally
        {
            _loadingDetail = false;
            // On failure the edit values are still null, so the buffers are refilled from _detail
            // rather than kept from the previous record.
            if (!succeeded) ResetEditBuffers();
            NotifyAll();
        }

        // Documents were cleared above, so an open Documents tab is queried again, but only after
        // a successful load.
        if (succeeded && !cancellationToken.IsCancellationRequested && IsDocuments)
            await LoadDocumentsAsync();
    }

    /// <summary>
    /// Buffers are reset first so each edit starts from the stored values, and the baseline is
    /// captured from those same buffers, making HasUnsavedChanges false until a field differs.
    /// </summary>
    public Task BeginEditAsync()
    {
        if (!CanBeginEdit) return Task.CompletedTask;
        ResetEditBuffers();
        InvalidateTaxLookup();
        _isEditing = true;
        _draftBaseline = CaptureDraft();
        var locationWarning = LocationWarning();
        _editMessage = "Altere os campos e escolha as opções. Utilize Guardar para confirmar ou Cancelar para descartar."
            + (locationWarning is null ? string.Empty : " " + locationWarning);
        NotifyAll();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restores the buffers from the stored values; nothing is written.
    /// </summary>
    public void CancelEdit()
    {
        if (!CanCancelEdit) return;
        InvalidateTaxLookup();
        _isEditing = false;
        ResetEditBuffers();
        _draftBaseline = null;
        _editMessage = "Edição cancelada. Os dados guardados não foram alterados.";
        NotifyAll();
    }

    /// <summary>
    /// Validation failures keep the edit open with the message. On a Saved status the editing and
    /// saving flags are cleared before reloading, because LoadAsync does nothing while IsSaving or
    /// IsEditing; the final message is set after the reload so it replaces LoadAsync's state. Any
    /// other status keeps edit mode with the editor's message.
    /// </summary>
    public async Task SaveAsync()
    {
        if (!CanSave || _editor is null || _originalEditValues is null) return;
        if (!TryBuildEditValues(out var values, out var validationMessage))
        {
            _editMessage = validationMessage;
            NotifyAll();
            return;
        }

        _isSaving = true;
        // A lookup running during the save is cancelled and its result dropped.
        InvalidateTaxLookup();
        _editMessage = "A guardar alterações…";
        NotifyAll();
        try
        {
            // Both the stored and the edited values are handed to the editor.
            var result = await _editor.SaveEntityAsync(EntityId, _originalEditValues, values, _lifetimeToken);
            // A cancelled lifetime leaves edit mode on; the finally block only clears the saving
            // flag.
            if (_lifetimeToken.IsCancellationRequested) return;
            if (result.Status != EntitySaveStatus.Saved)
            {
                _editMessage = result.Message;
                return;
            }

            _isEditing = false;
            _isSaving = false;
            _draftBaseline = null;
            if (_reader is not null) await LoadAsync(_reader, _lifetimeToken);
            _editMessage = HasError
                ? "Alterações guardadas. Não foi possível reler a ficha; utilize Actualizar para confirmar os dados."
                : "Alterações guardadas e ficha actualizada.";
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _editMessage = "Não foi possível confirmar a gravação. Os campos permanecem visíveis; confirme a ligação antes de tentar novamente.";
        }
        finally
        {
            _isSaving = false;
            NotifyAll();
        }
    }

    /// <summary>
    /// Clears every list down to the placeholder before reading, so a failed read leaves no options
    /// from a previous load and keeps _editCatalogsLoaded false, which blocks editing. Province and
    /// locality lists are not filled here; ResetEditBuffers and RefreshLocationOptions fill them
    /// from the stored catalogs.
    /// </summary>
    private async Task LoadEditingCatalogsAsync(int revision, CancellationToken cancellationToken)
    {
        _countryCatalog = Array.Empty<EntityCatalogOption>();
        _provinceCatalog = Array.Empty<EntityCatalogOption>();
        _localityCatalog = Array.Empty<EntityCatalogOption>();
        Populate(CountryOptions, Array.Empty<EntityCatalogOption>());
        Populate(CurrencyOptions, Array.Empty<EntityCatalogOption>());
        Populate(PaymentTermsOptions, Array.Empty<EntityCatalogOption>());
        Populate(PaymentMethodOptions, Array.Empty<EntityCatalogOption>());
        Populate(PriceTierOptions, Array.Empty<EntityCatalogOption>());
        if (_editor?.CanEditEntities != true || _originalEditValues is null) return;

        try
        {
            var catalogs = await _editor.GetEntityEditCatalogsAsync(cancellationToken);
            if (cancellationToken.IsCancellationRequested || revision != Volatile.Read(in _revision)) return;
            // Countries are reduced to one row per code, the lowest positive Id winning, then
            // sorted by name under the display culture with a case-sensitive comparer.
            var countries = CanonicalCountryRows(catalogs.Countries, option => option.Code, option => option.Id)
                .OrderBy(option => option.Name, StringComparer.Create(DisplayCulture, false))
                .ToArray();
            Populate(CountryOptions, countries);
            Populate(CurrencyOptions, catalogs.Currencies);
            Populate(PaymentTermsOptions, catalogs.PaymentTerms);
            Populate(PaymentMethodOptions, catalogs.PaymentMethods);
            Populate(PriceTierOptions, catalogs.PriceTiers);
            // The unreduced catalog is kept so Id lookups and LocationWarning still find country
            // rows left out of the displayed list.
            _countryCatalog = catalogs.Countries;
            _provinceCatalog = catalogs.Provinces;
            _localityCatalog = catalogs.Localities;
            _editCatalogsLoaded = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _editMessage = "Não foi possível carregar as opções de edição. Confirme os catálogos e acessos no Administrador e actualize a ficha.";
        }
    }

    /// <summary>
    /// Copies the stored values into every buffer and selection. Without loaded edit values it
    /// builds them from _detail, which sets no location, payment or tier Ids, so those selections
    /// come from the display labels through StoredOption.
    /// </summary>
    private void ResetEditBuffers()
    {
        var values = _originalEditValues ?? new EntityEditValues
        {
            Name = _detail.Name,
            Nif = _detail.Nif,
            Phone = _detail.Phone,
            Email = _detail.Email,
            Address = _detail.Address,
            Reference = _detail.Reference,
            CurrencyCode = _detail.Currency,
            TaxCountryId = _detail.TaxCountryId,
            ShowBalance = _detail.ShowBalance,
            LimitCredit = _detail.LimitCredit,
            ConsumptionCard = _detail.ConsumptionCard,
            CreditLimit = _detail.CreditLimit,
            IsCustomer = _detail.IsCustomer,
            IsSupplier = _detail.IsSupplier,
            IsThirdParty = _detail.IsThirdParty
        };
        _editName = values.Name;
        _editNif = values.Nif;
        _editPhone = values.Phone;
        _editEmail = values.Email;
        _editAddress = values.Address;
        _editReference = values.Reference;
        // Without edit values the discount shows its display form, such as "12,50 %"; otherwise
        // the plain number.
        _editDiscount = _originalEditValues is null ? FormatDiscount(_detail.Discount) : EditNumber(values.DiscountPercent);
        _editCreditLimit = EditNumber(values.CreditLimit);
        _editShowBalance = values.ShowBalance;
        _editLimitCredit = values.LimitCredit;
        _editConsumptionCard = values.ConsumptionCard;
        _editIsCustomer = values.IsCustomer;
        _editIsSupplier = values.IsSupplier;
        _editIsThirdParty = values.IsThirdParty;
        _selectedCountry = StoredOption(CountryOptions, values.CountryId, _detail.Country);
        // An empty code matches the placeholder, whose code is empty. An unknown non-empty code is
        // added as an option named after itself so the stored value stays selectable.
        _selectedCurrency = CurrencyOptions.FirstOrDefault(option => option.Code == values.CurrencyCode);
        if (_selectedCurrency is null && values.CurrencyCode.Length > 0)
        {
            _selectedCurrency = new EntityCatalogOption(null, values.CurrencyCode, values.CurrencyCode);
            CurrencyOptions.Add(_selectedCurrency);
        }
        _selectedPaymentTerms = StoredOption(PaymentTermsOptions, values.PaymentTermsId, _detail.PaymentTerms);
        _selectedPaymentMethod = StoredOption(PaymentMethodOptions, values.PaymentMethodId, _detail.PaymentMethod);
        _selectedPriceTier = StoredOption(PriceTierOptions, values.PriceTier, _detail.PriceTier);
        // The full lists are loaded before resolving stored province and locality so an Id outside
        // the selected country is still found; RefreshLocationOptions then filters and keeps the
        // selection visible.
        Populate(ProvinceOptions, _provinceCatalog);
        Populate(LocalityOptions, _localityCatalog);
        _selectedProvince = StoredOption(ProvinceOptions, values.ProvinceId, _detail.Province);
        _selectedLocality = StoredOption(LocalityOptions, values.LocalityId, _detail.Locality);
        // The tax origin returns to the stored one on every reset.
        _selectedTaxCountry = _originalTaxCountry;
        RefreshLocationOptions();
        // Checked only once catalogs exist; before that every Id would look unknown.
        if (_editCatalogsLoaded && LocationWarning() is { } warning) _editMessage = warning;
    }

    /// <summary>
    /// Provinces are filtered to the selected country and localities to the selected province; with
    /// no selection, or one without a positive Id, the full catalog shows. Example: country Id 2
    /// leaves only provinces with ParentId 2. A selection outside the filter is appended so the
    /// selector still shows it.
    /// </summary>
    private void RefreshLocationOptions()
    {
        _refreshingOptions = true;
        try
        {
            var provinces = _provinceCatalog.Where(option => _selectedCountry?.Id is not > 0 || option.ParentId == _selectedCountry.Id);
            Populate(ProvinceOptions, provinces);
            EnsureSelectedOption(ProvinceOptions, _selectedProvince);
            var localities = _localityCatalog.Where(option => _selectedProvince?.Id is not > 0 || option.ParentId == _selectedProvince.Id);
            Populate(LocalityOptions, localities);
            EnsureSelectedOption(LocalityOptions, _selectedLocality);
        }
        finally
        {
            _refreshingOptions = false;
        }
    }

    /// <summary>
    /// A province without a positive Id (placeholder or text-only) leaves the country untouched.
    /// With a parent Id it selects that country from the catalog or from a labelled option appended
    /// to CountryOptions; a province without a parent clears the country.
    /// </summary>
    private void SetCountryFromProvince(EntityCatalogOption? province)
    {
        if (province?.Id is not > 0) return;
        _selectedCountry = province.ParentId is > 0
            ? _countryCatalog.FirstOrDefault(option => option.Id == province.ParentId) ?? LegacyLocationOption(CountryOptions, province.ParentId.Value, "País")
            : null;
    }

    /// <summary>
    /// Reuses an option already carrying the Id so repeated calls add nothing; otherwise appends
    /// one labelled, for example, "Província legado #7 (por identificar)".
    /// </summary>
    private static EntityCatalogOption LegacyLocationOption(ObservableCollection<EntityCatalogOption> options, int id, string label)
    {
        var existing = options.FirstOrDefault(option => option.Id == id);
        if (existing is not null) return existing;
        var replacement = new EntityCatalogOption(id, string.Empty, $"{label} legado #{id} (por identificar)");
        options.Add(replacement);
        return replacement;
    }

    /// <summary>
    /// Drops rows with blank codes, orders rows with positive Ids first (ascending, stable), then
    /// keeps the first row per trimmed code ignoring case. Example: (5,"ao"), (null,"AO"), (2,"AO
    /// ") keeps only Id 2.
    /// </summary>
    private static IReadOnlyList<T> CanonicalCountryRows<T>(IEnumerable<T> rows, Func<T, string?> code, Func<T, int?> id)
    {
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return rows.Where(row => !string.IsNullOrWhiteSpace(code(row))).OrderBy(row => id(row) is > 0 ? id(row) : int.MaxValue)
            .Where(row => seenCodes.Add(code(row)!.Trim())).ToArray();
    }

    /// <summary>
    /// Returns the first problem found, in order: locality without a province link, province
    /// unknown to the catalog, province without a country link, country unknown to the catalog,
    /// mismatched links. Null means the selection is consistent.
    /// </summary>
    private string? LocationWarning()
    {
        if (_selectedLocality?.Id is > 0 && _selectedLocality.ParentId is not > 0)
            return "A localidade seleccionada não tem uma província identificada no catálogo. Confirme as ligações antes de guardar.";
        if (_selectedProvince?.Id is > 0 && !_provinceCatalog.Any(option => option.Id == _selectedProvince.Id))
            return $"Província legada #{_selectedProvince.Id} por identificar no catálogo. A referência foi preservada, sem deduzir um país.";
        if (_selectedProvince?.Id is > 0 && _selectedProvince.ParentId is not > 0)
            return "A província seleccionada não tem um país identificado no catálogo. Confirme as ligações antes de guardar.";
        if (_selectedCountry?.Id is > 0 && !_countryCatalog.Any(option => option.Id == _selectedCountry.Id))
            return $"País legado #{_selectedCountry.Id} por identificar no catálogo. A referência foi preservada, sem deduzir a jurisdição.";
        if ((_selectedProvince is not null && _selectedCountry?.Id is > 0 && _selectedProvince.ParentId != _selectedCountry.Id)
            || (_selectedLocality is not null && _selectedProvince?.Id is > 0 && _selectedLocality.ParentId != _selectedProvince.Id))
            return "A localização guardada possui ligações legadas incompatíveis. A selecção actual foi preservada; confirme o país, a província e a localidade.";
        return null;
    }

    /// <summary>
    /// Prepends the placeholder, then updates the list in place instead of clearing it. Example:
    /// target [—,A,B,C] with values [C,A] removes B, then moves C from index 2 to 1, giving
    /// [—,C,A]. An already equal list is left untouched.
    /// </summary>
    private static void Populate(ObservableCollection<EntityCatalogOption> target, IEnumerable<EntityCatalogOption> values)
    {
        var rows = new EntityCatalogOption[] { new(null, string.Empty, "—") }.Concat(values).ToArray();
        if (target.SequenceEqual(rows)) return;
        var retained = rows.ToHashSet();
        // Removal runs backwards so removing an item does not shift the indexes still to visit.
        for (var index = target.Count - 1; index >= 0; index--)
            if (!retained.Contains(target[index])) target.RemoveAt(index);
        for (var index = 0; index < rows.Length; index++)
        {
            if (index < target.Count && Equals(target[index], rows[index])) continue;
            var existingIndex = target.IndexOf(rows[index]);
            if (existingIndex >= 0) target.Move(existingIndex, index);
            else target.Insert(index, rows[index]);
        }
    }

    /// <summary>
    /// A null Id with a real label gives a text-only option, added once. A null Id with a blank
    /// label finds the first null-Id option, normally the placeholder at index 0. A positive Id is
    /// matched, or appended as e.g. "Kwanza (legado #3)".
    /// </summary>
    private static EntityCatalogOption? StoredOption(ObservableCollection<EntityCatalogOption> options, int? id, string label)
    {
        if (id is null && !string.IsNullOrWhiteSpace(label) && label.Trim() != "—")
        {
            var unresolved = new EntityCatalogOption(null, string.Empty, label);
            if (!options.Contains(unresolved)) options.Add(unresolved);
            return unresolved;
        }

        var existing = options.FirstOrDefault(option => option.Id == id);
        if (existing is not null || id is null) return existing;
        var replacement = new EntityCatalogOption(id, string.Empty,
            string.IsNullOrWhiteSpace(label) ? $"Origem legada #{id}" : $"{label} (legado #{id})");
        options.Add(replacement);
        return replacement;
    }

    /// <summary>
    /// Keeps a selection visible after filtering, such as a province linked to another country.
    /// </summary>
    private static void EnsureSelectedOption(ObservableCollection<EntityCatalogOption> options, EntityCatalogOption? selected)
    {
        if (selected is not null && !options.Contains(selected)) options.Add(selected);
    }

    /// <summary>
    /// Checks run in order: edit values present, numeric fields parse, a changed origin has a
    /// catalog Id, then the shared validation rules. On failure values holds an empty object and
    /// message the reason.
    /// </summary>
    private bool TryBuildEditValues(out EntityEditValues values, out string message)
    {
        values = new EntityEditValues();
        message = string.Empty;
        if (_originalEditValues is null) { message = "A ficha não tem uma versão de edição carregada."; return false; }
        if (!TryEditNumber(EditDiscount, out var discount) || !TryEditNumber(EditCreditLimit, out var creditLimit))
        {
            message = "Indique valores numéricos válidos no desconto e no limite de crédito.";
            return false;
        }
        // A changed origin without a catalog Id, such as the Angola and Portugal entries added for
        // consultation, cannot be saved.
        if (!Equals(SelectedTaxCountry, _originalTaxCountry) && SelectedTaxCountry is { Id: null })
        {
            message = "A origem escolhida ainda não tem um ID no catálogo. Disponibilize o país no Administrador antes de a gravar.";
            return false;
        }
        // Copying with "with" keeps every field of the stored values that this screen does not
        // edit.
        values = _originalEditValues with
        {
            Name = EditName,
            Nif = EditNif,
            Phone = EditPhone,
            Email = EditEmail,
            Address = EditAddress,
            Reference = EditReference,
            TaxCountryId = Equals(SelectedTaxCountry, _originalTaxCountry)
                ? _originalEditValues.TaxCountryId
                : SelectedTaxCountry?.Id,
            CountryId = SelectedCountry?.Id,
            ProvinceId = SelectedProvince?.Id,
            LocalityId = SelectedLocality?.Id,
            CurrencyCode = SelectedCurrency?.Code ?? string.Empty,
            PaymentTermsId = SelectedPaymentTerms?.Id,
            PaymentMethodId = SelectedPaymentMethod?.Id,
            PriceTier = SelectedPriceTier?.Id,
            DiscountPercent = discount,
            CreditLimit = creditLimit,
            ShowBalance = _editShowBalance,
            LimitCredit = _editLimitCredit,
            ConsumptionCard = _editConsumptionCard,
            IsCustomer = _editIsCustomer,
            IsSupplier = _editIsSupplier,
            IsThirdParty = _editIsThirdParty
        };
        // Validate returns null when the values are valid.
        message = EntityEditValidation.Validate(_originalEditValues, values) ?? string.Empty;
        return message.Length == 0;
    }

    /// <summary>
    /// Writes only while editable; a null value becomes an empty string.
    /// </summary>
    private void SetEditText(ref string target, string? value)
    {
        if (IsReadOnly || target == value) return;
        target = value ?? string.Empty;
        NotifyAll();
    }

    private void SetEditOption(ref EntityCatalogOption? target, EntityCatalogOption? value)
    {
        // Also ignored while RefreshLocationOptions rebuilds the lists.
        if (IsReadOnly || _refreshingOptions || Equals(target, value)) return;
        target = value;
        NotifyAll();
    }

    private void SetEditFlag(ref bool? target, bool? value)
    {
        if (IsReadOnly || target == value) return;
        target = value;
        NotifyAll();
    }

    /// <summary>
    /// CanEditFields is the same condition as !IsReadOnly.
    /// </summary>
    private void SetEditRole(ref bool target, bool value)
    {
        if (!CanEditFields || target == value) return;
        target = value;
        NotifyAll();
    }

    /// <summary>
    /// No grouping, comma decimal, trailing zeros dropped: 1234.50 gives "1234,5"; null gives an
    /// empty string.
    /// </summary>
    private static string EditNumber(decimal? value) =>
        value?.ToString("0.############################", DisplayCulture) ?? string.Empty;

    /// <summary>
    /// Trailing '%' and spaces are removed. The separator that appears last decides the culture:
    /// "1.234,5" parses with the comma as decimal to 1234.5, "1,234.5" invariantly to 1234.5, and
    /// "12" invariantly to 12.
    /// </summary>
    private static bool TryEditNumber(string text, out decimal? value)
    {
        value = null;
        var normalized = text.Trim().TrimEnd('%').Trim();
        // An empty field succeeds with null, which clears the stored value.
        if (normalized.Length == 0) return true;
        var culture = normalized.LastIndexOf(',') > normalized.LastIndexOf('.')
            ? DisplayCulture
            : CultureInfo.InvariantCulture;
        if (!decimal.TryParse(normalized, NumberStyles.Number, culture, out var parsed)) return false;
        value = parsed;
        return true;
    }

    /// <summary>
    /// Every editable value in one record so equality compares the whole draft at once.
    /// </summary>
    private sealed record DraftState(string Name, string Nif, string Phone, string Email, string Address, string Reference,
        string Discount, string CreditLimit, TaxCountry? TaxCountry, EntityCatalogOption? Province, EntityCatalogOption? Locality,
        EntityCatalogOption? Country, EntityCatalogOption? Currency, EntityCatalogOption? PaymentTerms,
        EntityCatalogOption? PaymentMethod, EntityCatalogOption? PriceTier, bool? ShowBalance, bool? LimitCredit, bool? ConsumptionCard,
        bool IsCustomer, bool IsSupplier, bool IsThirdParty);

    private DraftState CaptureDraft() => new(
        _editName,
        _editNif,
        _editPhone,
        _editEmail,
        _editAddress,
        _editReference,
        _editDiscount,
        _editCreditLimit,
        _selectedTaxCountry,
        _selectedProvince,
        _selectedLocality,
        _selectedCountry,
        _selectedCurrency,
        _selectedPaymentTerms,
        _selectedPaymentMethod,
        _selectedPriceTier,
        _editShowBalance,
        _editLimitCredit,
        _editConsumptionCard,
        _editIsCustomer,
        _editIsSupplier,
        _editIsThirdParty);

    /// <summary>
    /// Builds the origin list from the recorded countries, deduplicated by code, plus Angola and
    /// Portugal without Ids when the catalog lacks them. A read failure is tolerated and only
    /// changes the warning; a cancelled or superseded load leaves the list untouched.
    /// </summary>
    private async Task LoadTaxCountriesAsync(IOperationsReader reader, int revision, CancellationToken cancellationToken)
    {
        IReadOnlyList<TaxCountry> recorded = Array.Empty<TaxCountry>();
        var failed = false;
        try { recorded = await reader.GetTaxCountriesAsync(cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { failed = true; }
        if (cancellationToken.IsCancellationRequested || revision != Volatile.Read(in _revision)) return;

        var countries = CanonicalCountryRows(recorded, country => country.Code, country => country.Id).ToList();
        // Codes are canonicalised so a recorded "AGO" already counts as Angola.
        if (!countries.Any(country => CanonicalCountryCode(country.Code) == "AO"))
            countries.Add(new TaxCountry(null, "AO", "Angola", "Angolana"));
        if (!countries.Any(country => CanonicalCountryCode(country.Code) == "PT"))
            countries.Add(new TaxCountry(null, "PT", "Portugal", "Portuguesa"));

        // Searched in the raw list so an origin dropped by deduplication is still found by Id.
        var stored = _detail.TaxCountryId is > 0
            ? recorded.FirstOrDefault(country => country.Id == _detail.TaxCountryId)
            : null;
        // An Id missing from the catalog is rebuilt from the record's own origin fields and added
        // so the stored origin stays selectable.
        if (stored is null && _detail.TaxCountryId is > 0)
        {
            stored = new TaxCountry(
                _detail.TaxCountryId,
                _detail.TaxCountryCode,
                string.IsNullOrWhiteSpace(_detail.TaxCountryName) ? $"Origem legada #{_detail.TaxCountryId}" : _detail.TaxCountryName,
                _detail.Nationality);
            countries.Add(stored);
        }
        else if (stored is not null && countries.All(country => country.Id != stored.Id))
        {
            stored = stored with { Name = $"{stored.Name} (referência legada #{stored.Id})" };
            countries.Add(stored);
        }

        TaxCountries.Clear();
        foreach (var country in countries
                     .OrderBy(country => country.Name, StringComparer.Create(DisplayCulture, false))
                     .ThenBy(country => country.Code, StringComparer.Ordinal))
        {
            TaxCountries.Add(country);
        }

        // Both the stored and the current selection start at the stored origin, which may be null.
        _originalTaxCountry = stored;
        _selectedTaxCountry = stored;
        _taxCountryCatalogWarning = failed
            ? "O catálogo de países não pôde ser lido. As opções Angola e Portugal são apenas para esta consulta."
            : recorded.Count == 0
                ? "O catálogo legado de países está vazio. As opções Angola e Portugal são apenas para esta consulta."
                : string.Empty;
    }

    /// <summary>
    /// Checks the edit buffer while editing, otherwise the stored NIF, against the selected
    /// origin's canonical code. A failed call becomes an Unavailable result; a cancelled one shows
    /// nothing. The result is dropped if the record reloaded or the lookup was invalidated
    /// meanwhile.
    /// </summary>
    public async Task ConsultTaxIdAsync()
    {
        if (!CanConsultTaxId || _taxLookup is null || SelectedTaxCountry is null) return;
        var countryCode = CanonicalCountryCode(SelectedTaxCountry.Code);
        var nif = (IsEditing ? EditNif : _detail.Nif).Trim();
        var detailRevision = Volatile.Read(in _revision);
        var lookupRevision = Interlocked.Increment(ref _taxLookupRevision);
        // Linked to the lifetime token and stored so that closing the screen or
        // InvalidateTaxLookup cancels the request.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
        _taxLookupRequest = request;
        _taxLookupBusy = true;
        _taxLookupResult = null;
        _taxLookupMessage = "A consultar o NIF na origem seleccionada…";
        NotifyAll();

        TaxIdentityLookupResult? result = null;
        try { result = await _taxLookup.LookupAsync(countryCode, nif, request.Token); }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            result = new TaxIdentityLookupResult
            {
                Status = TaxIdentityLookupStatus.Unavailable,
                CountryCode = countryCode,
                Nif = nif,
                Message = "Não foi possível consultar o NIF. Tente novamente mais tarde."
            };
        }
        finally
        {
            // Only the current lookup clears the busy flag; an invalidation has already cleared it
            // and may have started another lookup.
            if (lookupRevision == Volatile.Read(in _taxLookupRevision) && ReferenceEquals(_taxLookupRequest, request))
            {
                _taxLookupRequest = null;
                _taxLookupBusy = false;
                NotifyAll();
            }
        }
        // Any reload or invalidation since the start makes the result stale.
        if (result is null || request.IsCancellationRequested || detailRevision != Volatile.Read(in _revision)
            || lookupRevision != Volatile.Read(in _taxLookupRevision)) return;
        _taxLookupResult = result;
        _taxLookupMessage = result.Message;
        NotifyAll();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TaxLookupResult)));
    }

    /// <summary>
    /// Callers raise NotifyAll themselves; the named notification here is sent only when a shown
    /// result disappears.
    /// </summary>
    private void InvalidateTaxLookup()
    {
        Interlocked.Increment(ref _taxLookupRevision);
        _taxLookupRequest?.Cancel();
        _taxLookupRequest = null;
        _taxLookupBusy = false;
        var shouldNotify = _taxLookupResult is not null;
        _taxLookupResult = null;
        _taxLookupMessage = string.Empty;
        if (shouldNotify)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TaxLookupResult)));
    }

    /// <summary>
    /// Accepts two or three ASCII letters after trimming: "AO" and "prt" pass, "A1" and "" fail.
    /// </summary>
    private static bool HasCountryCode(string? code)
    {
        var normalized = code?.Trim() ?? string.Empty;
        return normalized.Length is 2 or 3 && normalized.All(character =>
            character is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
    }

    /// <summary>
    /// Trims and uppercases, mapping "AGO" to "AO" and "PRT" to "PT"; null gives an empty string.
    /// </summary>
    private static string CanonicalCountryCode(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "AGO" => "AO",
        "PRT" => "PT",
        var value => value ?? string.Empty
    };

    /// <summary>
    /// Accepts English or Portuguese tab names, mapping anything else to "Geral"; selecting
    /// Documents starts the query.
    /// </summary>
    public async Task SelectTabAsync(string tab)
    {
        _selectedTab = tab switch
        {
            "Geral" or "General" => "Geral",
            "Comercial" or "Commercial" => "Comercial",
            "Account" or "Conta corrente" => "Conta corrente",
            "Documents" or "Documentos" => "Documentos",
            "History" or "Histórico" => "Histórico",
            "Files" or "Ficheiros" => "Ficheiros",
            _ => "Geral"
        };
        NotifyAll();
        if (IsDocuments) await LoadDocumentsAsync();
    }

    /// <summary>
    /// Queries once per load. Before the record is ready it only shows a message, and the user must
    /// reselect the tab. A reload or cancellation makes the result stale.
    /// </summary>
    private async Task LoadDocumentsAsync()
    {
        if (_documentsLoaded || _loadingDocuments || _lifetimeToken.IsCancellationRequested) return;
        if (_reader is null || !_loaded || _loadingDetail)
        {
            _documentsMessage = "A ligação à ficha ainda está a ser preparada. Volte a seleccionar este separador após o carregamento.";
            NotifyAll();
            return;
        }

        _loadingDocuments = true;
        var revision = Volatile.Read(in _revision);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
        _documentsRequest = request;
        _documentsMessage = "A consultar os documentos associados à entidade…";
        NotifyAll();
        try
        {
            var table = await _reader.GetEntityDocumentsAsync(EntityId, request.Token);
            if (request.IsCancellationRequested || revision != Volatile.Read(in _revision)) return;
            _documents = table.DefaultView;
            _documentsLoaded = true;
            // Zero rows, 200 or more rows, and other counts get different messages; 37 rows reads
            // "37 documentos associados à entidade."
            _documentsMessage = table.Rows.Count == 0
                ? "Não existem documentos associados a esta entidade."
                : table.Rows.Count >= 200
                    ? "Mostrados os 200 documentos mais recentes desta entidade."
                    : $"{table.Rows.Count.ToString("N0", DisplayCulture)} documentos associados à entidade.";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (revision == Volatile.Read(in _revision) && !request.IsCancellationRequested)
                _documentsMessage = "Não foi possível consultar os documentos desta entidade. Confirme a ligação e os acessos no Administrador.";
        }
        finally
        {
            // Only the current request clears the flags; after a reload LoadAsync has already
            // reset them.
            if (revision == Volatile.Read(in _revision) && ReferenceEquals(_documentsRequest, request))
            {
                _documentsRequest = null;
                _loadingDocuments = false;
                NotifyAll();
            }
        }
    }

    /// <summary>
    /// Two decimals in the display culture with the currency appended; Kwanza codes show as "Kz":
    /// 1234.5 in AKZ gives "1.234,50 Kz", and a blank currency gives only the number.
    /// </summary>
    private string FormatAmount(decimal? value)
    {
        if (value is null) return "—";
        var currency = _detail.Currency.Trim();
        if (currency.Equals("AOA", StringComparison.OrdinalIgnoreCase)
            || currency.Equals("AKZ", StringComparison.OrdinalIgnoreCase)
            || currency.Equals("KZ", StringComparison.OrdinalIgnoreCase))
        {
            currency = "Kz";
        }
        return value.Value.ToString("N2", DisplayCulture)
               + (currency.Length == 0 ? string.Empty : " " + currency);
    }

    private static string Display(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    private static readonly CultureInfo DisplayCulture = CreateDisplayCulture();

    /// <summary>
    /// The pt-AO culture is cloned with its separators forced to '.' for groups and ',' for
    /// decimals, then made read-only for shared static use.
    /// </summary>
    private static CultureInfo CreateDisplayCulture()
    {
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("pt-AO").Clone();
        culture.NumberFormat.NumberGroupSeparator = ".";
        culture.NumberFormat.NumberDecimalSeparator = ",";
        return CultureInfo.ReadOnly(culture);
    }

    /// <summary>
    /// Reformats a stored discount text: "12.5%" parses invariantly and shows "12,50 %". Text that
    /// does not parse is returned unchanged; blank shows "—".
    /// </summary>
    private static string FormatDiscount(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        var normalized = value.Trim().TrimEnd('%').TrimEnd();
        var culture = normalized.LastIndexOf(',') > normalized.LastIndexOf('.')
            ? DisplayCulture
            : CultureInfo.InvariantCulture;
        return decimal.TryParse(normalized, NumberStyles.Number, culture, out var percent)
            ? percent.ToString("N2", DisplayCulture) + " %"
            : value;
    }

    private static string SettingHint(bool? value) => !value.HasValue
        ? "Opção não definida ou indisponível no registo."
        : value.Value ? "Opção activa no registo." : "Opção inactiva no registo.";

    /// <summary>
    /// The empty property name tells bindings that every property changed; the four command
    /// refreshes make buttons reread CanExecute. SelectTabCommand has no predicate and raises its
    /// own changes.
    /// </summary>
    private void NotifyAll()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        (ConsultTaxIdCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (BeginEditCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (SaveCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (CancelEditCommand as AsyncCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// ICommand over an async delegate. With serialization on, it refuses to run again until the
    /// current run finishes.
    /// </summary>
    private sealed class AsyncCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Predicate<object?>? _canExecute;
        private readonly bool _serialize;
        private bool _executing;

        public AsyncCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null, bool serialize = true)
        {
            _execute = execute;
            _canExecute = canExecute;
            _serialize = serialize;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// Blocked while running only when serialized; otherwise the predicate alone decides.
        /// </summary>
        public bool CanExecute(object? parameter) => (!_serialize || !_executing) && (_canExecute?.Invoke(parameter) ?? true);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Checks CanExecute again because a caller may invoke it without checking; the finally
        /// block re-enables the command even when the delegate throws.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;
            _executing = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try { await _execute(parameter); }
            finally
            {
                _executing = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
