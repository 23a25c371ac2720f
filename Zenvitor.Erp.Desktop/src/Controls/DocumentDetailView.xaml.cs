/*
 * Loads a sales document, or the defaults for a new one, into the editor, and provides a small
 * parser for arithmetic typed into quantity fields. LoadAsync fetches the catalogs, then either
 * the existing document or the allowed creation types and their defaults. It builds the header
 * record and copies its properties into the text, combo and date controls, using the dictionary
 * keys as property names. It then rebuilds the line rows, enables or locks every input according
 * to CanEditCurrent, and picks a status message. After each await it checks _disposed. The finally
 * block re-enables the view and either recalculates or shows the preserved draft preview.
 * QuantityExpression evaluates the typed text by recursive descent.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;
#pragma warning disable MA0045, CA1031
namespace Zenvitor.Erp.Desktop.Controls;
public sealed partial class DocumentDetailView
{
    async System.Threading.Tasks.Task LoadAsync(CommercialDocument? savedDocument = null)
    {
        if (_disposed) return;
        // unchecked lets these counters wrap instead of throwing when they overflow in a checked
        // context.
        _priceContextRevision = unchecked(_priceContextRevision + 1);
        _typeAccessRevision = unchecked(_typeAccessRevision + 1);
        _resolvingPriceContext = false;
        _unavailable = false;
        // The view stays disabled and _loading stays set for the whole load; the finally block
        // always resets both.
        _loading = true;
        IsEnabled = false;
        try
        {
            _catalogs = await _service.GetCatalogsAsync(_lifetime.Token);
            // A document passed in by the caller is used as it is; a fetch happens only when a key
            // exists, so a new document leaves this null.
            var document = savedDocument ?? (_key.HasValue
                ? await _service.GetDocumentAsync(_key.Value, _lifetime.Token)
                : null);
            if (_disposed) return;
            // A key that resolves to nothing marks the view unavailable, so the finally block
            // leaves it disabled and skips recalculation.
            if (_key.HasValue && document is null)
            {
                _unavailable = true;
                _status.Text = "Documento indisponível nesta empresa.";
                return;
            }
            DocumentNewDefaults? defaults = null;
            _creationTypes = (await _service.GetCreationTypesAsync(_lifetime.Token))
                .Where(type => type.Id > 0 && type.CanCreate).ToArray();
            if (_disposed) return;
            // An initial type id that is not among the creatable types gives null; for an existing
            // document this is harmless because its own header is kept.
            var selectedType = _initialDocumentTypeId is { } initialTypeId
                ? _creationTypes.FirstOrDefault(type => type.Id == initialTypeId)
                : _creationTypes.FirstOrDefault();
            if (document is null && selectedType is null)
            {
                _unavailable = true;
                _status.Text = "Não existe autorização para criar este tipo com uma série válida. Actualize o menu de facturação.";
                return;
            }
            if (document is null)
            {
                defaults = await _service.GetNewDocumentDefaultsAsync(selectedType?.Id ?? 0, _lifetime.Token);
            }
            if (_disposed) return;
            _document = document;
            // with binds tighter than ??, so an existing document's header is kept unchanged,
            // while new defaults get the selected type and today's date.
            _header = document?.Header ?? (defaults?.Header ?? new()) with
            {
                DocumentTypeId = selectedType?.Id ?? 0,
                TypeCode = selectedType?.Code ?? "",
                TypeName = selectedType?.Name ?? "",
                Date = DateTime.Today
            };
            // A new document started from an origin takes its customer, address and currency, and
            // its reference, e.g. TypeCode "FT" and Number 12 give "FT 12".
            if (document is null && _origin is not null)
            {
                _header = _header with
                {
                    EntityId = _origin.EntityId,
                    EntityName = _origin.EntityName,
                    EntityTaxId = _origin.EntityTaxId,
                    Address = _origin.Address,
                    CurrencyCode = _origin.CurrencyCode,
                    ExchangeRate = _origin.ExchangeRate,
                    ExternalReference = $"{_origin.TypeCode} {_origin.Number}".Trim()
                };
            }
            UpdateCommercialProvenance();
            _combos["Type"].ItemsSource = EditorDocumentTypes();
            _combos["WarehouseId"].ItemsSource = _catalogs.Warehouses;
            _combos["PriceListId"].ItemsSource = AvailablePriceLists();
            _combos["CurrencyCode"].ItemsSource = _catalogs.Currencies;
            _combos["CurrencyCode"].DisplayMemberPath = "Code";
            _combos["PaymentTermsId"].ItemsSource = _catalogs.PaymentTerms;
            _combos["PaymentMethodId"].ItemsSource = _catalogs.PaymentMethods;
            _combos["ProjectId"].ItemsSource = _catalogs.Projects;
            _combos["SalespersonId"].ItemsSource = _catalogs.Salespeople;
            _combos["AssetId"].ItemsSource = _catalogs.Assets;
            _combos["PriceTier"].ItemsSource = PriceTierOptions(_header.PriceTier);
            // Each dictionary key must name a DocumentHeader property; an unknown key or a null
            // value leaves the box empty.
            foreach (var pair in _text)
            {
                var value = typeof(DocumentHeader).GetProperty(pair.Key)?.GetValue(_header);
                pair.Value.Text = value is null ? "" : Convert.ToString(value, OperationsUi.Culture) ?? "";
            }
            _combos["Type"].SelectedValue = _header.DocumentTypeId;
            // "Type" is skipped here because its value was set just above from DocumentTypeId.
            foreach (var pair in _combos.Where(p => p.Key != "Type"))
                pair.Value.SelectedValue =
                    typeof(DocumentHeader).GetProperty(pair.Key)?.GetValue(_header);
            foreach (var pair in _dates)
                pair.Value.SelectedDate = typeof(DocumentHeader).GetProperty(pair.Key)
                    ?.GetValue(_header) as DateTime?;
            // Overrides the generic text so the exchange rate always shows six decimals.
            _text["ExchangeRate"].Text = _header.ExchangeRate.ToString("N6", OperationsUi.Culture);
            _included.IsChecked = _header.PricesIncludeTax;
            // Per-line state is cleared before AddRow rebuilds the rows, so nothing from a
            // previous load survives.
            _originalLines.Clear(); _discountAmountKeys.Clear(); _lineErrors.Clear();
            _lines.Clear();
            foreach (var line in document?.Lines ?? [])
                AddRow(line);
            LoadOrigins();
            _taxColumn.ItemsSource = _catalogs.Taxes;
            _warehouseColumn.ItemsSource = _catalogs.Warehouses;
            // Units used on lines but missing from the catalog are added once each, so those cells
            // can still show their value.
            _unitColumn.ItemsSource = _catalogs.Units
                .Concat((document?.Lines ?? []).Select(l => l.Unit).Where(u => !string.IsNullOrWhiteSpace(u) && !_catalogs.Units.Any(o => o.Name == u)).Distinct()
                    .Select(u => new EntityCatalogOption(null, u, u, null)))
                .ToArray();
            _series.ItemsSource = new[] { _header.TypeCode };
            _series.SelectedIndex = 0;
            // Only text boxes tagged "Editable" are toggled; the other boxes keep their read-only
            // state.
            foreach (var box in _text.Values.Where(t => Equals(t.Tag, "Editable"))) box.IsReadOnly = !CanEditCurrent;
            foreach (var box in _combos.Values) box.IsEnabled = CanEditCurrent;
            foreach (var date in _dates.Values) date.IsEnabled = CanEditCurrent;
            _included.IsEnabled = CanEditCurrent;
            foreach (var button in _editable) button.IsEnabled = CanEditCurrent;
            _grid.IsReadOnly = !CanEditCurrent;
            _grid.SelectedIndex = _lines.Rows.Count > 0 ? 0 : -1;
            _save.IsEnabled = CanEditCurrent;
            _add.IsEnabled = CanEditCurrent;
            _remove.IsEnabled = CanEditCurrent;
            RefreshDocumentHeading();
            ShowDocumentState();
            // Cleared after all controls are filled, so the freshly loaded state counts as
            // unchanged.
            _dirty = false;
            _status.Text = _header.ReturnProposalId is > 0
                ? "Rascunho de NC vinculado à proposta. Quantidades e valores preservados; consulta e impressão disponíveis."
                : IsReadOnly
                    ? "Documento de consulta. Utilize Transformar para preparar outro documento."
                : "Rascunho · guardar não emite documentos nem altera stock.";
            // Later assignments win: a hotel stay replaces the earlier message, and default
            // warnings replace both.
            if (_header.HotelReceptionStayId is int hotelStayId)
            {
                _status.Text = $"Rascunho de recepção · Fólio #{hotelStayId}. Actualize os valores na conta de hospedagem.";
            }
            if (defaults?.Warnings.Count > 0)
                _status.Text = string.Join(" ", defaults.Warnings);
            // Read-only documents show their stored totals instead of recalculated ones, except
            // accepted drafts, which use the preserved preview.
            if (IsReadOnly)
            {
                if (document?.Key.Storage == DocumentStorageKind.Draft)
                    ApplyPreservedDraftPreview();
                else
                {
                    _total.Text = Money(document?.StoredTotals?.Total);
                    _totals.Text = $"Imposto: {Money(document?.StoredTotals?.Tax)}     Desconto: {Money(document?.StoredTotals?.Discount)}     Liquidado: {Money(document?.StoredTotals?.Paid)}";
                    SetAmounts(null);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the status untouched; the finally block still runs.
            return;
        }
        catch (Exception)
        {
            // A failure during disposal is ignored; otherwise the view is marked unavailable and
            // stays disabled.
            if (!_disposed)
            {
                _unavailable = true;
                _status.Text = "Não foi possível carregar o documento. Confirme a ligação e os acessos.";
            }
        }
        finally
        {
            _loading = false;
            if (!_disposed)
            {
                IsEnabled = !_unavailable;
                if (!_unavailable)
                {
                    // Proposal-linked and hotel drafts always show their preserved amounts; other
                    // documents are recalculated only when they are editable.
                    if (_header.ReturnProposalId is > 0 || _header.HotelReceptionStayId is > 0)
                        ApplyPreservedDraftPreview();
                    else if (!IsReadOnly)
                        Recalculate();
                }
            }
        }
    }
}
/// <summary>
/// Grammar: Sum is Products joined by + or -, Product is Terms joined by * or /, and Term is a
/// signed Term, a bracketed Sum or a number; operators are left-associative. For example,
/// "2*(3+1)-1,5" evaluates to 6.5.
/// </summary>
internal sealed class QuantityExpression
{
    readonly string text;
    int position;
    QuantityExpression(string text) => this.text = text;
    internal static decimal Evaluate(string text)
    {
        // Empty text, or text longer than 100 characters, is rejected before parsing.
        if (text.Length is < 1 or > 100) throw new FormatException();
        var parser = new QuantityExpression(text);
        var result = parser.Sum();
        parser.SkipWhiteSpace();
        // Input left over after a full Sum is rejected, e.g. "2 3" stops after 2.
        if (parser.position != text.Length) throw new FormatException();
        return result;
    }
    decimal Sum()
    {
        var value = Product();
        while (true)
        {
            // The Unicode minus sign is accepted as well as the ASCII hyphen.
            if (Take('+')) value += Product();
            else if (Take('-', '−')) value -= Product();
            else return value;
        }
    }
    decimal Product()
    {
        var value = Term();
        while (true)
        {
            if (Take('*', '×')) value *= Term();
            else if (Take('/', '÷')) value /= Term();
            else return value;
        }
    }
    decimal Term()
    {
        // Signs recurse, so "--2" gives 2 and "-+2" gives -2.
        if (Take('+')) return Term();
        if (Take('-', '−')) return -Term();
        if (Take('('))
        {
            var inner = Sum();
            if (!Take(')')) throw new FormatException();
            return inner;
        }
        var start = position;
        // Scans digits, commas and periods; commas become periods, so "1,5" parses as 1.5, but
        // "1.000,5" becomes "1.000.5" and fails. An empty run also fails.
        while (position < text.Length && (char.IsAsciiDigit(text[position])
            || text[position] is ',' or '.')) position++;
        if (!decimal.TryParse(text[start..position].Replace(',', '.'),
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var number)) throw new FormatException();
        return number;
    }
    /// <summary>
    /// Skips whitespace before matching; the default second character means there is no alternative
    /// to match.
    /// </summary>
    bool Take(char first, char second = default)
    {
        SkipWhiteSpace();
        if (position >= text.Length || (text[position] != first
            && (second == default || text[position] != second))) return false;
        position++;
        return true;
    }
    void SkipWhiteSpace()
    { while (position < text.Length && char.IsWhiteSpace(text[position])) position++; }
}
