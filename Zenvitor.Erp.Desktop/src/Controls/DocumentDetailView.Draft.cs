/*
 * Builds the editable header fields of a document editor and turns their values, together with the
 * line grid, into a DocumentDraft that can be previewed and saved. Each text box, combo box and
 * date picker is stored by key in `_text`, `_combos` or `_dates`, and those keys are what
 * BuildDraft, Number and Id read back. User edits go through Changed, which marks the draft dirty,
 * issues a new operation id and either queues a line preview or calls Recalculate, which writes
 * totals back into the grid rows. The `_loading`, `_calculating`, `_settingTypeOptions` and
 * `_settingCommercial` flags keep programmatic updates from counting as user edits or re-entering
 * the calculation. SaveCurrentAsync builds the draft, checks write access, sends it with the
 * current row version and reloads the saved document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;
using WpfButton = System.Windows.Controls.Button;
using WpfStyle = System.Windows.Style;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDatePicker = System.Windows.Controls.DatePicker;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfPanel = System.Windows.Controls.Panel;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDetailView : UserControl, IDisposable
{
    /// <summary>
    /// Adds a labelled text box to the panel and registers it under `key`. A height above 34 makes
    /// it multi-line with an automatic scrollbar. Editable boxes call Changed on every text change,
    /// while the read-only "Number" box only refreshes the heading.
    /// </summary>
    private WpfTextBox Input(WpfPanel panel, string label, string key, double width, bool editable = true, double height = 34)
    {
        var input = new WpfTextBox
        {
            Style = (WpfStyle)FindResource("DocumentInput"),
            Height = height,
            IsReadOnly = !editable,
            AcceptsReturn = height > 34,
            VerticalScrollBarVisibility = height > 34 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
        };
        // These four keys hold numbers, so their text is right-aligned.
        if (key is "ExchangeRate" or "Freight" or "OtherCharges" or "GlobalDiscountPercent")
            input.TextAlignment = TextAlignment.Right;
        // BuildDraft, Number and ApplySelectedEntity all find this box later by this key.
        _text[key] = input;

        if (editable)
        {
            input.TextChanged += (_, _) =>
            {
                // A "Commercial…" key is recorded as changed only for user typing; fills made
                // while loading or while `_settingCommercial` is set are not recorded.
                if (!_loading && !_settingCommercial &&
                    key.StartsWith("Commercial", StringComparison.Ordinal))
                    MarkCommercialChange(key);
                Changed();
            };
            input.Tag = "Editable";
        }
        else if (key == "Number")
        {
            input.TextChanged += (_, _) =>
            {
                // The heading follows the document number when it is set outside loading.
                if (!_loading) RefreshDocumentHeading();
            };
        }

        panel.Children.Add(DocumentField(label, input, width));
        return input;
    }

    private void Combo(WpfPanel panel, string label, string key, double width = 210)
    {
        // The currency combo selects by its Code string and every other combo by Id, which is why
        // BuildDraft reads CurrencyCode as a string and Id() expects an int.
        var combo = new WpfComboBox
        {
            Style = (WpfStyle)FindResource("DocumentCombo"),
            DisplayMemberPath = "DisplayName",
            SelectedValuePath = key == "CurrencyCode" ? "Code" : "Id",
        };
        _combos[key] = combo;
        // A warehouse change marks the draft changed, then refreshes the price context and the
        // creation-type options at the same time.
        if (key == "WarehouseId")
            combo.SelectionChanged += async (_, _) =>
            {
                Changed();
                await Task.WhenAll(RefreshPriceContextAsync(), RefreshCreationTypeOptionsAsync());
            };
        else if (key == "PriceListId")
            combo.SelectionChanged += (_, _) => PriceListChanged();
        else
            combo.SelectionChanged += (_, _) => Changed();

        panel.Children.Add(DocumentField(label, combo, width));
    }

    private void Date(WpfPanel panel, string label, string key)
    {
        var picker = new WpfDatePicker { Style = (WpfStyle)FindResource("DocumentDate"), SelectedDateFormat = DatePickerFormat.Short };
        _dates[key] = picker;
        picker.SelectedDateChanged += (_, _) => Changed();
        // For the issue date, typing in the picker's inner text box also counts as a change, so an
        // edit registers before the picker commits a SelectedDate.
        if (key == "Date")
            picker.AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, _) => Changed()));
        panel.Children.Add(DocumentField(label, picker, 155));
    }

    /// <summary>
    /// Restyles the caption that OperationsUi.Field produces; the cast assumes it returns a
    /// StackPanel whose first child is the caption TextBlock. A trailing asterisk becomes a
    /// separate red run: "Cliente *" shows as "Cliente" followed by a red " *".
    /// </summary>
    private static FrameworkElement DocumentField(string label, FrameworkElement input, double width)
    {
        var field = (StackPanel)OperationsUi.Field(label, input, width);
        var caption = (TextBlock)field.Children[0];
        caption.Foreground = OperationsUi.Brush("#15171A");
        caption.FontSize = 14;
        if (label.EndsWith('*'))
        {
            // Text is set before the run is added, because setting Text replaces the caption's
            // existing inlines.
            caption.Text = label.TrimEnd('*').TrimEnd();
            caption.Inlines.Add(new Run(" *")
            {
                Foreground = OperationsUi.Brush("#AE003B"),
            });
        }
        return field;
    }

    /// <summary>
    /// Ignored while loading, while type options are being set, when the document cannot be edited,
    /// or after disposal. Each accepted edit gets a new operation Guid, and BuildDraft sends it as
    /// the draft's OperationId. With `previewAfterEdit` the line preview is queued; otherwise the
    /// totals are recalculated at once.
    /// </summary>
    private void Changed(bool previewAfterEdit = false)
    {
        if (_loading || _settingTypeOptions || !CanEditCurrent || _disposed) return;
        _dirty = true;
        _operation = Guid.NewGuid();
        _status.Text = "Alterações por guardar · rascunho sem movimentos fiscais, financeiros ou de stock";
        RefreshDocumentHeading();
        if (previewAfterEdit) QueueLinePreview();
        else Recalculate();
    }

    /// <summary>
    /// Does nothing while a save is running. Confirmation is asked only when there are unsaved
    /// edits, and answering No keeps them.
    /// </summary>
    public async Task RequestRefreshAsync()
    {
        if (_saving) return;
        if (_dirty &&
            ZenvitorMessageBox.Show(Window.GetWindow(this), "Descartar as alterações e reler o documento?",
                "Actualizar documento", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return;
        await LoadAsync();
    }

    private void ShowDocumentState()
    {
        // A document counts as cancelled when a credit note cancelled it or its header is voided;
        // the icon kind then tells these two cases apart.
        var isCancelled = _document?.IsCancelledByCreditNote == true ||
                          _document?.Header.IsVoided == true;
        var isCancelledByCreditNote = _document?.IsCancelledByCreditNote == true;
        // Read-only documents show their own state, or "Consulta" when there is no document;
        // editable ones always show the draft badge.
        _badge.Text = IsReadOnly
            ? _document?.DisplayState ?? "Consulta"
            : "✓ Rascunho";
        // The tooltip lists the badge text and any synchronization message, skipping blank
        // entries.
        _badgeSurface.ToolTip = string.Join("\n",
            new[] { _badge.Text, _document?.SynchronizationMessage }
                .Where(message => !string.IsNullOrWhiteSpace(message)));
        _badgeIcon.Visibility = isCancelled ? Visibility.Visible : Visibility.Collapsed;
        _badgeIcon.Kind = isCancelledByCreditNote ? "CancelledNC" : "Cancelled";
        // Red means cancelled or failed synchronization. Grey means read-only and not yet
        // validated. Green covers drafts and validated documents.
        var accent = isCancelled || _document?.SynchronizationState == DocumentAgtState.Invalid ? "#A61936" :
            IsReadOnly && _document?.SynchronizationState != DocumentAgtState.Validated ? "#374753" : "#008348";
        _badgeSurface.Background = OperationsUi.Brush(accent);
        // Both total displays are struck through when the document is cancelled.
        _total.TextDecorations = _amounts["Total"].TextDecorations = isCancelled ? TextDecorations.Strikethrough : null;
    }

    /// <summary>
    /// Shows the preview stored with the document instead of recalculating. Without a stored
    /// preview it shows an unavailable notice and leaves the rows untouched.
    /// </summary>
    private void ApplyPreservedDraftPreview()
    {
        var preview = _document?.Preview;
        if (preview is null)
        {
            _total.Text = "Prévia indisponível";
            _status.Text = "Reveja o rascunho a partir do registo de origem.";
            return;
        }

        _total.Text = Money(preview.Total);
        SetAmounts(preview);
        _totals.Text = $"Base: {Money(preview.Net)}   |   Descontos: {Money(preview.Discount)}   |   IVA: {Money(preview.Tax)}   |   Retenções: {Money(preview.Withholding)}   |   Encargos: {Money(preview.Charges)}";
        // `_calculating` makes Recalculate return at once while row totals are written.
        _calculating = true;
        try
        {
            foreach (var line in preview.Lines)
            {
                // Preview lines with no matching row are skipped.
                var row = _lines.Rows.Cast<DataRow>().FirstOrDefault(r => (Guid)r["Key"] == line.Key);
                if (row is not null) row["Total"] = line.Total;
            }
        }
        finally { _calculating = false; }
    }

    /// <summary>
    /// Commits any cell being edited through BuildDraft, so an invalid cell or line throws here.
    /// Currencies missing from the catalogue use 2 decimals.
    /// </summary>
    private DocumentPreview CalculatePreview()
    {
        var draft = BuildDraft();
        return new DocumentCalculationService().Calculate(draft, _companyKey,
            "draft-preview-v1", _catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2));
    }

    /// <summary>
    /// Read-only documents format in the header currency; editable ones use the selected currency
    /// and fall back to the header currency. A null value shows as "—"; otherwise the value is
    /// formatted with "N" plus the currency's decimals (2 by default) and followed by the code.
    /// </summary>
    private string Money(decimal? value)
    {
        var currency = IsReadOnly ? _header.CurrencyCode : _combos["CurrencyCode"].SelectedValue as string ?? _header.CurrencyCode;
        var decimals = _catalogs.CurrencyDecimals.GetValueOrDefault(currency, 2);
        return value is null ? "—" : value.Value.ToString("N" + decimals, OperationsUi.Culture) + " " + currency;
    }

    /// <summary>
    /// Remembers the source line by key, because RowLine rebuilds the draft line from it. A line
    /// that arrives with a discount amount is marked as having a user-entered amount. `_loading`
    /// suppresses change handling while the row is added, and the previous value is restored so
    /// nested calls keep the outer state.
    /// </summary>
    private void AddRow(DocumentLine line)
    {
        _originalLines[line.Key] = line;
        if (line.DiscountAmount is not null) _discountAmountKeys.Add(line.Key);
        var loading = _loading;
        _loading = true;
        try
        {
            // Values are positional and must follow the table's column order. An item line without
            // its own warehouse takes the header warehouse on editable documents. The last value
            // numbers the row one past the current count.
            _lines.Rows.Add(line.Key, line.Code, line.Description, line.Unit, line.TaxDefinitionId ?? "",
                line.Lot, line.SerialNumber, line.Notes,
                line.Quantity, line.UnitPrice, line.DiscountPercent, line.WithholdingPercent,
                (object?)line.StoredLineTotal ?? DBNull.Value, (object?)line.DiscountAmount ?? DBNull.Value,
                (object?)(line.WarehouseId ?? (IsReadOnly || line.Kind != DocumentLineKind.Item ? null : _header.WarehouseId)) ?? DBNull.Value,
                _lines.Rows.Count + 1);
        }
        finally { _loading = loading; }
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected value is not an int.
    /// </summary>
    private int? Id(string key) => _combos[key].SelectedValue is int id ? id : null;

    /// <summary>
    /// Parses with the same culture the amounts are shown in. Empty or malformed text throws
    /// InvalidOperationException, which Recalculate shows as a review message and SaveCurrentAsync
    /// shows as is.
    /// </summary>
    private decimal Number(string key)
    {
        if (!decimal.TryParse(_text[key].Text, NumberStyles.Number, OperationsUi.Culture, out var value))
            throw new InvalidOperationException("Valor inválido: " + _text[key].Text);
        return value;
    }

    /// <summary>
    /// The checks run in order: the edited cell and row are committed, then the first line error is
    /// thrown, then the issue date and the document type are required. `commit: false` lets
    /// Recalculate read the grid without forcing a pending edit, and `ignoreLineErrors` skips the
    /// line-error check.
    /// </summary>
    public DocumentDraft BuildDraft(bool commit = true, bool ignoreLineErrors = false)
    {
        if (commit &&
            (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) ||
             !_grid.CommitEdit(DataGridEditingUnit.Row, true)))
            throw new InvalidOperationException("Corrija o valor da célula em edição antes de continuar.");
        if (!ignoreLineErrors && _lineErrors.Count > 0)
            throw new InvalidOperationException(_lineErrors.Values.First());
        if (CurrentDocumentDate() is not { } documentDate)
            throw new InvalidOperationException("Indique uma data de emissão válida no formato dia/mês/ano.");
        var type = _combos["Type"].SelectedItem as DocumentTypeOption ?? throw new InvalidOperationException("Escolha o tipo de documento.");
        var header = _header with
        {
            DocumentTypeId = type.Id, TypeCode = type.Code, TypeName = type.Name,
            Date = documentDate, DueDate = _dates["DueDate"].SelectedDate,
            WarehouseId = Id("WarehouseId"),
            CurrencyCode = _combos["CurrencyCode"].SelectedValue as string ?? "",
            ExchangeRate = Number("ExchangeRate"), PaymentTermsId = Id("PaymentTermsId"),
            PaymentMethodId = Id("PaymentMethodId"), ProjectId = Id("ProjectId"),
            AssetId = Id("AssetId"), SalespersonId = Id("SalespersonId"),
            Address = _text["Address"].Text, Phone = _text["Phone"].Text, Email = _text["Email"].Text,
            ExternalReference = _text["ExternalReference"].Text,
            OriginAddress = _text["OriginAddress"].Text, DeliveryAddress = _text["DeliveryAddress"].Text,
            DeliveryDate = _dates["DeliveryDate"].SelectedDate, Notes = _text["Notes"].Text,
            Freight = Number("Freight"), OtherCharges = Number("OtherCharges"),
            GlobalDiscountPercent = Number("GlobalDiscountPercent"), PricesIncludeTax = _included.IsChecked == true,
        };
        // Rows marked Deleted are skipped, because their fields cannot be read.
        var lines = _lines.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(RowLine).ToArray();
        header = header with
        {
            AddressDistrict = _text["AddressDistrict"].Text,
            PostalCode = _text["PostalCode"].Text, LocalityName = _text["LocalityName"].Text,
            ProvinceName = _text["ProvinceName"].Text, CountryName = _text["CountryName"].Text,
            PriceTier = Id("PriceTier") ?? 1, PriceListId = Id("PriceListId"),
            Installments = ReadInstallments(), ValidUntil = _dates["ValidUntil"].SelectedDate,
        };
        // An unsaved draft has no key and is sent with Id 0. CommercialHeader is the last step
        // applied to the header.
        return new DocumentDraft
        {
            Id = _key?.Id ?? 0,
            Header = CommercialHeader(header),
            Lines = lines,
            OperationId = _operation,
        };
    }

    /// <summary>
    /// A grid row as a draft line. The row holds what the grid edits; kind, article, unit id,
    /// catalogue price and stored totals come from the line the row was added from.
    /// </summary>
    private DocumentLine RowLine(DataRow r)
    {
        // Accepts a decimal cell as it is or parses its text with the UI culture, then rounds to 6
        // places away from zero: 1.2345675 becomes 1.234568.
        decimal Money(string column)
        {
            var value = r[column] is decimal money ? money : decimal.Parse(r[column]?.ToString() ?? "", NumberStyles.Number, OperationsUi.Culture);
            return Math.Round(value, 6, MidpointRounding.AwayFromZero);
        }
        decimal? NullableMoney(string column) =>
            r[column] is System.DBNull ? null : Money(column);
        // A DBNull cell becomes null.
        int? Int(string column) => r[column] is System.DBNull ? null : Convert.ToInt32(r[column]);
        var line = _originalLines[(Guid)r["Key"]];
        // An empty tax cell means no tax definition.
        var tax = r["TaxDefinitionId"] as string is { Length: > 0 } id ? id : null;
        // Fields the row does not hold are kept from the original line by the `with` copy.
        return line with
        {
            Code = (string)r["Code"], Description = (string)r["Description"], Unit = (string)r["Unit"],
            Quantity = Money("Quantity"), UnitPrice = Money("UnitPrice"),
            DiscountPercent = Money("DiscountPercent"), WithholdingPercent = Money("WithholdingPercent"),
            // A tax chosen in the grid previews at its catalogue rate.
            TaxDefinitionId = tax,
            PreviewTaxRate = tax == line.TaxDefinitionId ? line.PreviewTaxRate : _catalogs.Taxes.FirstOrDefault(option => option.Id == tax)?.Rate,
            Lot = r["Lot"] as string ?? "", SerialNumber = r["SerialNumber"] as string ?? "", Notes = r["Notes"] as string ?? "",
            WarehouseId = Int("WarehouseId"),
            // Recalculate shows the computed discount amount on every line; only an amount the user
            // entered is sent as the line's discount.
            DiscountAmount = _discountAmountKeys.Contains(line.Key) ? NullableMoney("DiscountAmount") : null,
        };
    }

    /// <summary>
    /// Skipped while loading, after disposal, on read-only documents, on drafts linked to a return
    /// proposal or hotel reception stay, and while a calculation is already running. The draft is
    /// read without committing the current cell and passes through ReconcileRounding before the
    /// calculation.
    /// </summary>
    private void Recalculate()
    {
        if (_loading || _disposed || IsReadOnly ||
            _header.ReturnProposalId is > 0 || _header.HotelReceptionStayId is > 0 || _calculating) return;
        _calculating = true;
        try
        {
            var draft = ReconcileRounding(BuildDraft(commit: false));
            var preview = new DocumentCalculationService().Calculate(draft, _companyKey,
                "draft-preview-v1", _catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2));
            // The headline total uses the selected currency's decimals directly, while the
            // breakdown below uses Money.
            _total.Text = preview.Total.ToString("N" + _catalogs.CurrencyDecimals.GetValueOrDefault(_combos["CurrencyCode"].SelectedValue as string ?? "", 2), OperationsUi.Culture) + " " + _combos["CurrencyCode"].SelectedValue as string;
            _totals.Text = $"Base: {Money(preview.Net)}   |   Descontos: {Money(preview.Discount)}   |   IVA: {Money(preview.Tax)}   |   Retenções: {Money(preview.Withholding)}   |   Encargos: {Money(preview.Charges)}   |   Acerto: {Money(preview.Rounding)}";
            SetAmounts(preview);
            // LineIndex is renumbered from 1 on every pass, so moved or removed lines get
            // consecutive numbers.
            for (var index = 0; index < _lines.Rows.Count; index++)
                _lines.Rows[index]["LineIndex"] = index + 1;
            foreach (var line in preview.Lines)
            {
                // First() expects every preview line to have a matching row.
                var row = _lines.Rows.Cast<DataRow>().First(r => (Guid)r["Key"] == line.Key);
                row["Total"] = line.Total;
                // Lines without a user-entered amount show the computed discount as a positive
                // amount; user-entered amounts are left as typed.
                if (!_discountAmountKeys.Contains(line.Key))
                    row["DiscountAmount"] = Math.Abs(line.LineDiscount);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException
            or OverflowException or InvalidCastException)
        {
            // Only these exception types become a review message; any other exception propagates.
            _total.Text = "Rever valores";
            _status.Text = "Corrija os campos e as linhas antes de guardar. " + exception.Message;
        }
        finally
        {
            _calculating = false;
        }
    }

    /// <summary>
    /// Copies the chosen entity's ids into the header and its contact and address details into the
    /// text boxes.
    /// </summary>
    private void ApplySelectedEntity(DocumentEntityOption entity)
    {
        _header = _header with
        {
            EntityId = entity.Id, EntityName = entity.Name, EntityTaxId = entity.TaxId,
            LocalityId = entity.LocalityId, ProvinceId = entity.ProvinceId, CountryId = entity.CountryId,
        };
        _text["EntityName"].Text = entity.Name;
        _text["EntityTaxId"].Text = entity.TaxId;
        _text["Address"].Text = entity.Address;
        _text["AddressDistrict"].Text = entity.AddressDistrict;
        _text["PostalCode"].Text = entity.PostalCode;
        _text["LocalityName"].Text = entity.LocalityName;
        _text["ProvinceName"].Text = entity.ProvinceName;
        _text["CountryName"].Text = entity.CountryName;
        _text["Phone"].Text = entity.Phone;
        _text["Email"].Text = entity.Email;
        // The currency changes only when the entity's trimmed code matches a catalogue currency,
        // ignoring case; otherwise the current selection stays.
        if (!string.IsNullOrWhiteSpace(entity.CurrencyCode))
        {
            var currency = _catalogs.Currencies.FirstOrDefault(c => c.Code.Equals(entity.CurrencyCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (currency is not null) _combos["CurrencyCode"].SelectedValue = currency.Code;
        }
        _combos["PaymentTermsId"].SelectedValue = entity.PaymentTermsId;
        _combos["PaymentMethodId"].SelectedValue = entity.PaymentMethodId;
        // The percent is written in the culture that Number parses, so BuildDraft can read it
        // back.
        _text["GlobalDiscountPercent"].Text = entity.DiscountPercent.ToString(OperationsUi.Culture);
        Changed();
    }

    private void ChooseArticle()
    {
        // Blocked while the price context is being resolved. A warehouse is required because the
        // search prices articles for that warehouse, the price tier (default 1), the price list
        // and the prices-include-tax setting.
        if (!CanEditCurrent || _resolvingPriceContext) return;
        if (Id("WarehouseId") is null)
        {
            Show("Escolha o armazém antes de inserir artigos e consultar os respectivos preços.");
            return;
        }
        var search = _lineSearch.Text.Trim();
        // The picker opens with the text already typed in the line search box.
        var picker = new OperationsPicker<DocumentArticleOption>(Window.GetWindow(this), "Inserir artigo",
            (s, token) => _service.SearchArticlesAsync(s, Id("WarehouseId"), Id("PriceTier") ?? 1, Id("PriceListId"),
            _included.IsChecked == true, token),
            ("Código", nameof(DocumentArticleOption.Code), false),
            ("Designação", nameof(DocumentArticleOption.Name), false),
            ("Unidade", nameof(DocumentArticleOption.Unit), false),
            ("Preço líquido", nameof(DocumentArticleOption.NetPrice), true),
            ("Preço na linha", nameof(DocumentArticleOption.Price), true)) { SearchText = search };
        // A cancelled dialog or an empty selection leaves the lines unchanged.
        if (picker.ShowDialog() != true || picker.Selected is not { } selected) return;
        ApplySelectedArticle(selected);
    }

    private void RemoveLine()
    {
        if (!CanEditCurrent || _grid.SelectedItem is not DataRowView view) return;
        // Rows.Remove takes the row out of the table entirely rather than marking it Deleted.
        _lines.Rows.Remove(view.Row);
        Changed();
    }

    /// <summary>
    /// Moves the selected row by `direction` positions; a target outside the table is ignored.
    /// Moving row 2 with direction -1 gives target 1.
    /// </summary>
    private void MoveLine(int direction)
    {
        if (!CanEditCurrent || _grid.SelectedItem is not DataRowView view) return;
        var original = _lines.Rows.IndexOf(view.Row);
        var target = original + direction;
        if (target < 0 || target >= _lines.Rows.Count) return;
        // The row's values are copied into a new row inserted at the target, with `_loading` set
        // so the removal and insertion do not count as edits. Changed then renumbers LineIndex
        // through Recalculate.
        var values = view.Row.ItemArray;
        _loading = true;
        _lines.Rows.RemoveAt(original);
        var restored = _lines.NewRow();
        restored.ItemArray = values;
        _lines.Rows.InsertAt(restored, target);
        // Selecting DefaultView[target] assumes the view's order matches the table's order.
        _grid.SelectedItem = _lines.DefaultView[target];
        _loading = false;
        Changed();
    }

    /// <summary>
    /// `_saving` and the disabled control prevent overlapping saves. Each await is followed by a
    /// disposal check so a closed view is not touched. The current row version is sent along, and
    /// it is null for a document not yet loaded.
    /// </summary>
    public async Task SaveCurrentAsync()
    {
        if (_saving || _resolvingPriceContext || !CanEditCurrent || _disposed) return;
        _saving = true;
        IsEnabled = false;
        try
        {
            var draft = BuildDraft();
            await CheckWriteAccessAsync(draft);
            if (_disposed) return;
            var result = await _service.SaveDraftAsync(draft, _document?.RowVersion, _lifetime.Token);
            if (_disposed) return;
            _status.Text = result.Message;
            // Only a successful save that returns an id switches the key to the new draft, clears
            // the dirty flag, reloads and raises Saved with a "type · Rascunho id" label.
            if (result.Status == DocumentSaveStatus.Saved && result.DraftId is { } id)
            {
                _key = Zenvitor.Erp.Application.Operations.DocumentKey.Draft(id);
                _dirty = false;
                await LoadSavedDocumentAsync(result);
                Saved?.Invoke(_key.Value, $"{_header.TypeCode} · Rascunho {id}");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Validation messages from BuildDraft and Number are shown as they are; any other
            // failure gets a generic retry message.
            if (!_disposed) _status.Text = exception is InvalidOperationException
                ? exception.Message : "Não foi possível guardar. O rascunho mantém as alterações; tente novamente.";
        }
        finally
        {
            _saving = false;
            // Re-enabled unless the view has been marked unavailable.
            if (!_disposed) IsEnabled = !_unavailable;
        }
    }
}
