/*
 * Drives the price, origin and print parts of the document editor: it builds read-only combo
 * columns for the line grid, duplicates item lines, shows totals and batches recalculation, and
 * runs printing, PDF export or preview from either the loaded document or the current edits.
 * Origins sit in a dictionary keyed by document key, and adding or removing a manual origin also
 * rewrites the header's ManualOriginIds. The warehouse-driven price list lookup is guarded by a
 * revision counter, so a late response can never overwrite a newer lookup or a list the user
 * picked by hand. While a lookup is pending, Add and Save stay disabled.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDetailView : UserControl, IDisposable
{
    /// <summary>
    /// Builds a combo column whose display element ignores the mouse, so a cell not in edit mode
    /// cannot open its drop-down. The editing element uses the plain DocumentCombo style, and the
    /// binding pushes each change at once, turning setter exceptions into validation errors.
    /// </summary>
    private DataGridComboBoxColumn LineCombo(string title, string path, string value, string display, double width)
    {
        var cell = new Style(typeof(ComboBox), (Style)FindResource("DocumentCombo"));
        cell.Setters.Add(new Setter(IsHitTestVisibleProperty, false));
        cell.Setters.Add(new Setter(MarginProperty, new Thickness(4, 2, 4, 2)));
        return new DataGridComboBoxColumn
        {
            Header = title,
            SelectedValueBinding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true },
            SelectedValuePath = value, DisplayMemberPath = display, Width = width,
            ElementStyle = cell, EditingElementStyle = (Style)FindResource("DocumentCombo")
        };
    }

    private void DuplicateLine()
    {
        // Needs an editable document and a selected DataRowView row. Otherwise nothing happens.
        if (!CanEditCurrent || _grid.SelectedItem is not DataRowView { Row: { } row }) return;
        // The line is read back from a freshly built draft, so the copy carries the row's current
        // edited values. First throws if no draft line has the row's key.
        var draft = BuildDraft(true, false);
        var line = draft.Lines.First(l => l.Key == (Guid)row["Key"]);
        if (line.Kind != DocumentLineKind.Item) return;
        // The copy gets a new key and no LegacyLineId, so it is saved as a separate line and not
        // as the original. Only item lines are duplicated; a rounding line never is.
        AddRow(line with { Key = Guid.NewGuid(), LegacyLineId = null });
        Changed(false);
    }

    private void SetAmounts(DocumentPreview? preview)
    {
        var stored = _document?.StoredTotals;
        // With no preview, Discount, Tax, Charges and Total fall back to the stored totals, while
        // Gross, Net, Withholding and Rounding show empty. Discount and Withholding are shown
        // negated: a discount of 12.50 displays as -12.50, and null stays null.
        foreach (var item in new Dictionary<string, decimal?>
        {
            ["Gross"] = preview?.Gross,
            ["Discount"] = preview is { } ? preview.Discount : stored?.Discount,
            ["Net"] = preview?.Net,
            ["Tax"] = preview is { } ? preview.Tax : stored?.Tax,
            ["Withholding"] = preview?.Withholding,
            ["Charges"] = preview is { } ? preview.Charges : stored?.Charges,
            ["Rounding"] = preview?.Rounding,
            ["Total"] = preview is { } ? preview.Total : stored?.Total
        })
            _amounts[item.Key].Text = Money(item.Key is "Discount" or "Withholding" && item.Value is { } v ? -v : item.Value);
        // The header net has no stored fallback and is blank whenever there is no preview.
        _headerNet.Text = Money(preview?.Net);
    }

    /// <summary>
    /// Coalesces bursts of edits: however many calls arrive before the dispatcher reaches
    /// Background priority, Recalculate runs once.
    /// </summary>
    private void QueueLinePreview()
    {
        if (_linePreviewQueued)
        {
            return;
        }
        _linePreviewQueued = true;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before recalculating, so an edit made during or after
            // Recalculate queues a fresh pass and is not lost.
            _linePreviewQueued = false;
            Recalculate();
        });
    }

    /// <summary>
    /// Accepts only whole numbers from 0 to 10,000. For example, 3.5 fails because Truncate gives
    /// 3, while 12 returns 12. The message is for the user.
    /// </summary>
    private int ReadInstallments()
    {
        var value = Number("Installments");
        if (value is < 0 or > 10_000 || decimal.Truncate(value) != value) throw new InvalidOperationException("Indique um número inteiro de parcelas entre 0 e 10.000.");
        return (int)value;
    }

    /// <summary>
    /// When unset, printing falls back to default settings and the print manager cannot be opened.
    /// </summary>
    internal DocumentPrintStore? PrintStore { get; set; }
    /// <summary>
    /// When set, the print menu gains a separator and a management entry that calls it.
    /// </summary>
    internal Action? ManagePrintTemplates { get; set; }

    private void ShowPrintMenu(Button anchor)
    {
        // The three fixed entries map to print (false), PDF (true) and preview with template
        // choice (null) in PrintCurrentAsync.
        var menu = new ContextMenu { PlacementTarget = anchor };
        Menu(menu, "Imprimir", async () => await PrintCurrentAsync(false));
        Menu(menu, "Exportar PDF", async () => await PrintCurrentAsync(true));
        Menu(menu, "Pré-visualizar e escolher modelo", async () => await PrintCurrentAsync(null));
        if (ManagePrintTemplates is { } manage)
        {
            menu.Items.Add(new Separator());
            Menu(menu, "Gestão de impressão", manage);
        }
        menu.IsOpen = true;
    }

    internal void OpenPrintManager(string companyName)
    {
        // Does nothing without a PrintStore. The dialog is modal and owned by the hosting window.
        if (PrintStore is { } store) new DocumentPrintManagerWindow(Window.GetWindow(this)!, store, companyName, _catalogs!.Types).ShowDialog();
    }

    private CommercialDocument PrintableDocument()
    {
        // Read-only documents, return proposals and hotel stays print the loaded document as it
        // stands. Every other case prints the unsaved edits.
        if (IsReadOnly || _header.ReturnProposalId is > 0 || _header.HotelReceptionStayId is > 0)
        {
            return _document ?? throw new InvalidOperationException("Documento indisponível.");
        }
        // The draft's totals are computed here with the document currency's decimals, and the
        // result is labelled as a draft under a draft key.
        var draft = BuildDraft(true, false);
        return new CommercialDocument
        {
            Key = Zenvitor.Erp.Application.Operations.DocumentKey.Draft(draft.Id),
            Header = draft.Header,
            Lines = draft.Lines,
            Preview = new DocumentCalculationService().Calculate(draft, _companyKey, "draft-preview-v1", PrintDecimals(draft.Header)),
            State = "Rascunho"
        };
    }

    /// <summary>
    /// A currency missing from the catalog map prints with 2 decimals.
    /// </summary>
    private int PrintDecimals(DocumentHeader header) => _catalogs!.CurrencyDecimals.GetValueOrDefault(header.CurrencyCode, 2);

    private async Task PrintCurrentAsync(bool? pdf)
    {
        // Blocks re-entry while a print or preview is being prepared, since the awaited issuer
        // lookup leaves a window for a second click.
        if (_openingPrintPreview || _disposed)
        {
            return;
        }
        _openingPrintPreview = true;
        try
        {
            var document = PrintableDocument();
            var settings = PrintStore?.Read() ?? new DocumentPrintSettings();
            var model = settings.Resolve(document.Header.DocumentTypeId);
            DocumentPrintIssuer? issuer = null;
            // && binds tighter than ||, so the issuer is fetched for any preview, or for print or
            // PDF only when the model has a design to fill.
            if (pdf is null || model.SupportsDesign && model.Design is not null)
            {
                try
                {
                    // On a database error the issuer stays null and printing goes on without
                    // issuer details.
                    issuer = await _service.GetPrintIssuerAsync(document.Header.WarehouseId, _lifetime.Token);
                }
                catch (System.Data.Common.DbException)
                {
                    // Empresa incompleta não deve impedir rever e imprimir o documento.
                }
            }
            // The control may have been disposed during the await, so no window is opened after
            // that.
            if (_disposed)
            {
                return;
            }
            var type = _catalogs!.Types.FirstOrDefault(option => option.Id == document.Header.DocumentTypeId);
            // A document type missing from the catalog counts as not a purchase.
            var printData = new DocumentPrintDetails(issuer, IsPurchase: type?.IsPurchase == true);
            if (pdf is { } asPdf)
            {
                DocumentPrintWindows.TryPrint(Window.GetWindow(this), document, model, PrintDecimals(document.Header), asPdf, _companyKey, printData);
            }
            else
            {
                DocumentPrintWindows.Preview(Window.GetWindow(this), document, settings, PrintDecimals(document.Header), _companyKey, printData);
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed)
            {
                // InvalidOperationException messages, such as "Documento indisponível.", are shown
                // as written. Other errors get a generic message that depends on the mode.
                Show(exception is InvalidOperationException ? exception.Message : pdf is null ? "Não foi possível pré-visualizar o documento." : "Não foi possível preparar a impressão.");
            }
        }
        finally
        {
            // Always cleared, even after an error, so the menu can be used again.
            _openingPrintPreview = false;
        }
    }

    /// <summary>
    /// Raised with the key of an origin the user opens, and only when that origin is available.
    /// </summary>
    public event Action<Zenvitor.Erp.Application.Operations.DocumentKey>? OriginRequested;

    private void BuildOriginsSection(Panel page)
    {
        var panel = new DockPanel();
        page.Children.Add(panel);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        _addOrigin = ActionButton("Adicionar origem", "Plus", ChooseOrigin, false);
        _removeOrigin = ActionButton("Remover origem", "Trash", RemoveOrigin, false);
        actions.Children.Add(_addOrigin);
        actions.Children.Add(_removeOrigin);
        actions.Children.Add(_originsHint);
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        _originsGrid = OperationsUi.Grid(this);
        // The grid is read-only with single selection and a capped height, so a long origin list
        // scrolls inside the section.
        _originsGrid.EnableColumnVirtualization = false;
        _originsGrid.IsReadOnly = true;
        _originsGrid.SelectionMode = DataGridSelectionMode.Single;
        _originsGrid.MaxHeight = 158;
        _originsGrid.ToolTip = "Faça duplo clique numa origem ou prima Enter para abrir o documento.";
        OperationsUi.Column(_originsGrid, "Referência", nameof(DocumentOrigin.Reference), wrap: true, width: 210);
        OperationsUi.Column(_originsGrid, "Data", nameof(DocumentOrigin.Date), wrap: true, width: 110, format: "d");
        OperationsUi.Column(_originsGrid, "Entidade", nameof(DocumentOrigin.EntityName), wrap: true, width: 300);
        OperationsUi.Column(_originsGrid, "Moeda", nameof(DocumentOrigin.CurrencyCode), wrap: true, width: 85);
        OperationsUi.Column(_originsGrid, "Total", nameof(DocumentOrigin.Total), number: true, wrap: true, width: 125, format: "N2");
        OperationsUi.Column(_originsGrid, "Estado", nameof(DocumentOrigin.Status), wrap: true, width: 120);
        // Selection decides whether Remove is enabled, so it is re-evaluated on every change.
        _originsGrid.SelectionChanged += (_, _) => UpdateOriginActions();
        _originsGrid.MouseDoubleClick += (_, args) =>
        {
            // The row is found from the element that was clicked, so double-clicking a header or
            // empty space opens nothing.
            if (args.OriginalSource is DependencyObject source
                && ItemsControl.ContainerFromElement(_originsGrid, source) is DataGridRow
                {
                    Item: DocumentOrigin origin
                })
            {
                OpenOrigin(origin);
            }
        };
        _originsGrid.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter && _originsGrid.SelectedItem is DocumentOrigin origin)
            {
                // Marking the key handled stops the grid's default Enter behaviour of moving to
                // the next row.
                args.Handled = true;
                OpenOrigin(origin);
            }
        };
        panel.Children.Add(_originsGrid);
    }

    private void LoadOrigins()
    {
        _origins.Clear();
        // Keys are unique in the dictionary, so if the loaded document repeats an origin key the
        // last entry wins.
        foreach (var origin in _document?.Origins ?? [])
        {
            _origins[origin.Key] = origin;
        }
        RefreshOrigins();
    }

    private void RefreshOrigins()
    {
        // Sorting by storage and then id gives a stable order, whatever order the entries were
        // added in.
        _originsGrid.ItemsSource = _origins.Values
            .OrderBy(origin => origin.Key.Storage)
            .ThenBy(origin => origin.Key.Id)
            .ToArray();
        _originsHint.Text = _origins.Count == 0
            ? "Sem origem registada"
            : "";
        UpdateOriginActions();
    }

    private void UpdateOriginActions()
    {
        // Both buttons are hidden entirely, not just disabled, when the document cannot be edited.
        _addOrigin.Visibility = _removeOrigin.Visibility = CanEditCurrent
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Only legacy origins whose id is in ManualOriginIds can be removed.
        _removeOrigin.IsEnabled = _originsGrid.SelectedItem is DocumentOrigin
        {
            Key:
            {
                Storage: DocumentStorageKind.Legacy
            }
        } selected && _header.ManualOriginIds?.Contains((int)selected.Key.Id) == true;
    }

    private void ChooseOrigin()
    {
        if (!CanEditCurrent)
        {
            return;
        }
        // The search skips drafts and voided documents and returns at most the first 100 matches
        // for the text.
        var picker = new OperationsPicker<DocumentListItem>(
            Window.GetWindow(this)!,
            "Escolher documento de origem",
            async (search, token) => (await _service.SearchDocumentsAsync(new DocumentSearchFilter
            {
                Search = search,
                IncludeDrafts = false,
                IncludeVoided = false,
                Page = 0,
                PageSize = 100
            }, token)).Items,
            ("Tipo", nameof(DocumentListItem.TypeCode), false),
            ("Número", nameof(DocumentListItem.Number), false),
            ("Entidade", nameof(DocumentListItem.EntityName), false),
            ("Moeda", nameof(DocumentListItem.CurrencyCode), false),
            ("Total", nameof(DocumentListItem.Total), true));
        // A cancelled dialog, or a document already listed as an origin, leaves everything
        // unchanged.
        if (picker.ShowDialog() != true || picker.Selected is not { } item
            || _origins.ContainsKey(item.Key))
        {
            return;
        }
        // checked throws OverflowException for an id beyond the int range instead of storing a
        // wrapped number.
        var id = checked((int)item.Key.Id);
        // The header record is replaced with a copy, and a null id list is treated as empty before
        // the new id is appended.
        _header = _header with
        {
            ManualOriginIds = (_header.ManualOriginIds ?? [])
                .Append(id)
                .ToArray()
        };
        _origins[item.Key] = new DocumentOrigin(
            item.Key, item.TypeCode, item.Number, item.Date, item.EntityName,
            item.CurrencyCode, item.Total, true);
        RefreshOrigins();
        Changed(false);
    }

    private void RemoveOrigin()
    {
        // Repeats the enablement test from UpdateOriginActions, because the handler can run after
        // the selection or header has changed.
        if (!CanEditCurrent
            || _originsGrid.SelectedItem is not DocumentOrigin
            {
                Key:
                {
                    Storage: DocumentStorageKind.Legacy
                }
            } origin
            || _header.ManualOriginIds?.Contains((int)origin.Key.Id) != true)
        {
            return;
        }
        _header = _header with
        {
            ManualOriginIds = _header.ManualOriginIds
                ?.Where(id => id != origin.Key.Id)
                .ToArray()
        };
        // An automatic origin stays listed after its manual id is dropped. Only a purely manual
        // entry leaves the grid.
        if (!origin.IsAutomatic)
        {
            _origins.Remove(origin.Key);
        }
        RefreshOrigins();
        Changed(false);
    }

    private void OpenOrigin(DocumentOrigin origin)
    {
        // Unavailable origins are ignored without any message.
        if (origin.IsAvailable)
        {
            OriginRequested?.Invoke(origin.Key);
        }
    }

    private IReadOnlyList<EntityCatalogOption> AvailablePriceLists()
    {
        var options = _catalogs!.PriceLists.ToList();
        // Keeps a stored price list selectable when the catalog lacks it: id 7 missing from the
        // catalog is added as "Origem guardada #7 — indisponível no catálogo".
        if (_header.PriceListId is > 0 && options.All(list => list.Id != _header.PriceListId))
        {
            options.Add(new EntityCatalogOption(_header.PriceListId, _header.PriceListId.Value.ToString(),
                "Origem guardada #" + _header.PriceListId + " — indisponível no catálogo"));
        }
        return options;
    }

    private static IReadOnlyList<EntityCatalogOption> PriceTierOptions(int current)
    {
        var options = new List<EntityCatalogOption>
        {
            new(0, "0", "Do documento (PVP 1)"),
            new(1, "1", "PVP 1 — Unidade base"),
            new(2, "2", "PVP 2 — Unidade compra"),
            new(3, "3", "PVP 3 — Unidade venda")
        };
        // Tiers 0 to 3 are fixed. A stored tier above 3, such as 5, is appended so it can still be
        // shown, while negative values get no entry.
        if (current > 3)
        {
            options.Add(new EntityCatalogOption(current, current.ToString(),
                "PVP legado " + current + " — rever selecção"));
        }
        return options;
    }

    private async Task RefreshPriceContextAsync()
    {
        if (_loading || !CanEditCurrent || _disposed)
        {
            return;
        }
        // Each call takes a new revision. A manual list choice also bumps it, which makes any
        // result still in flight stale.
        var revision = ++_priceContextRevision;
        var warehouse = Id("WarehouseId");
        _resolvingPriceContext = true;
        // Add and Save stay disabled until this lookup settles, so no line or save can use a
        // half-resolved price list.
        _add.IsEnabled = false;
        _save.IsEnabled = false;
        try
        {
            // With no warehouse, the service is not called and the list is cleared with a prompt
            // as the warning.
            var context = warehouse is { } value
                ? await _service.GetPriceContextAsync(value, _lifetime.Token)
                : new DocumentPriceContext(null, "Seleccione o armazém para obter a origem dos preços.");
            // The result is dropped if the control was disposed, a newer lookup or manual choice
            // happened, or the warehouse changed during the await.
            if (_disposed || revision != _priceContextRevision || warehouse != Id("WarehouseId"))
            {
                return;
            }
            // This flag makes PriceListChanged treat the assignment as programmatic, so it neither
            // bumps the revision nor replaces the notice.
            _applyingPriceContext = true;
            try
            {
                _combos["PriceListId"].SelectedValue = context.PriceListId;
            }
            finally
            {
                _applyingPriceContext = false;
            }
            _priceNotice.Text = string.IsNullOrWhiteSpace(context.Warning)
                ? "Origem de preços definida pelo armazém. PVP 1, 2 e 3 sem impostos; pode seleccionar outra lista para inserir artigos."
                : context.Warning;
            Changed(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // On failure, only the current lookup clears the selection, so an older failing
            // request cannot wipe a newer result.
            if (!_disposed && revision == _priceContextRevision)
            {
                _applyingPriceContext = true;
                try
                {
                    _combos["PriceListId"].SelectedIndex = -1;
                }
                finally
                {
                    _applyingPriceContext = false;
                }
                _priceNotice.Text = "Não foi possível obter a origem dos preços. Actualize a ligação ou seleccione uma lista existente.";
            }
        }
        finally
        {
            // Only the latest lookup restores the buttons. A stale one leaves them to whichever
            // request or manual choice superseded it.
            if (!_disposed && revision == _priceContextRevision)
            {
                _resolvingPriceContext = false;
                _add.IsEnabled = CanEditCurrent;
                _save.IsEnabled = CanEditCurrent;
            }
        }
    }

    private void PriceListChanged()
    {
        // A user's own choice cancels any pending warehouse lookup and re-enables Add and Save at
        // once. Programmatic changes and loading skip this step.
        if (!_loading && !_applyingPriceContext)
        {
            _priceContextRevision++;
            _resolvingPriceContext = false;
            _add.IsEnabled = CanEditCurrent;
            _save.IsEnabled = CanEditCurrent;
            _priceNotice.Text = "PVP 1, 2 e 3 sem impostos. A lista seleccionada aplica-se aos próximos artigos inseridos.";
        }
        Changed(false);
    }

    private void ApplySelectedArticle(DocumentArticleOption article)
    {
        if (!CanEditCurrent)
        {
            return;
        }
        // An article with no price in the chosen list is refused, showing its own warning if it
        // has one or a generic message otherwise.
        if (!article.Price.HasValue)
        {
            Show(string.IsNullOrWhiteSpace(article.PriceWarning)
                ? "O artigo não tem um preço disponível nesta lista. Confirme a origem e o PVP seleccionado."
                : article.PriceWarning);
            return;
        }
        // The line starts at quantity 1 and records the catalog list, tier and net price the price
        // came from.
        AddRow(new DocumentLine
        {
            ArticleId = article.Id,
            Code = article.Code,
            Description = article.Name,
            Unit = article.Unit,
            Quantity = 1,
            UnitPrice = article.Price.Value,
            DiscountPercent = article.DiscountPercent,
            TaxDefinitionId = article.TaxDefinitionId,
            PreviewTaxRate = article.TaxRate,
            WarehouseId = Id("WarehouseId"),
            UnitId = article.UnitId,
            UnitFactor = article.UnitFactor,
            CatalogPriceListId = article.PriceListId,
            CatalogPriceTier = article.PriceTier,
            CatalogNetUnitPrice = article.NetPrice
        });
        Changed(false);
        // A missing tax definition is reported before any price warning, and only one status
        // message is shown.
        if (article.TaxDefinitionId is null)
        {
            _status.Text = "O artigo não tem uma definição fiscal disponível. Seleccione o imposto da linha.";
            return;
        }
        if (!string.IsNullOrWhiteSpace(article.PriceWarning))
        {
            _status.Text = article.PriceWarning;
        }
    }
}
