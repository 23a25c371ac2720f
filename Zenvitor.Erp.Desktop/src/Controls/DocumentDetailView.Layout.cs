/*
 * Builds the document editor's visual tree, opens the entity pickers, and turns grid edits of a
 * line's unit, discount or total into recalculated line values. CreateLayout returns the lines
 * grid and the save, add and remove buttons to its caller. It also registers further buttons in
 * _editable and hooks resize handlers that pass the built parts to ApplyResponsiveLayout,
 * AlignFormWithTotals and ExpandDocumentPages. LineValueChanged shares the _lineErrors,
 * _discountAmountKeys and _lineEditSync state with the rest of the view. It runs
 * DocumentLineEditingService on a header copy built from the form's current values. Actions that
 * need a stored document go through RaiseForSaved, which requires a saved key.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDetailView
{
    /// <summary>
    /// Builds the editor from top to bottom: the hero, the action bar, the document form beside the
    /// totals, the lines and the status footer. ApplyResponsiveLayout rearranges these parts on
    /// every size change.
    /// </summary>
    private (DataGrid Grid, Button Save, Button Add, Button Remove) CreateLayout()
    {
        // There are five rows: hero, toolbar, form with totals, lines and footer. Only the lines
        // row is star-sized, so it takes whatever height is left. The hero is not given a row, so
        // it stays in row 0; the other parts are placed in rows 1 to 4 below.
        var root = new Grid { Margin = new Thickness(18, 14, 18, 12) };
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        Content = root;
        root.Children.Add(BuildHero());

        // The action bar. Every button here must come from ActionButton, because
        // ApplyResponsiveLayout fits each one by its icon and label at the widths below.
        var toolbar = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        // Each width pairs by position with a toolbar button in the order of the array further
        // down: 210 for save and so on, up to 185 for the rounding button. There are eight widths
        // for eight buttons, so a new button needs a width at the same position.
        double[] widths = [210, 140, 165, 130, 145, 150, 175, 185];
        var save = ActionButton("Guardar rascunho", "Save", async () => await SaveCurrentAsync(), true).WithShortcut(ShortcutAction.Save);
        // The variable is declared first so that the click lambda can hand the print button itself
        // to ShowPrintMenu. The lambda captures the variable, which holds the button by the time
        // it can be clicked.
        Button print = null!;
        print = ActionButton("Imprimir", "Print", () => ShowPrintMenu(print));
        var rounding = ActionButton("Acerto de cêntimo", "Coins", ApplyRoundingAdjustment);
        // In CreateLayout, the rounding button, the entity chooser, the duplicate-line button and
        // the two move buttons are added to _editable. The other toolbar and line buttons are not.
        _editable.Add(rounding);
        // This array sets the toolbar order that the widths above follow. Transform, deliveries
        // and returns go through RaiseForSaved, so they need a saved key.
        foreach (var button in new[]
        {
            save,
            ActionButton("Duplicar", "Copy", async () => await DuplicateAsync()),
            ActionButton("Transformar", "Refresh", () => RaiseForSaved(TransformRequested)),
            print,
            ActionButton("Entregas", "Truck", () => RaiseForSaved(DeliveriesRequested)),
            ActionButton("Devoluções", "Receive", () => RaiseForSaved(ReturnsRequested)),
            ActionButton("Explicar cálculo", "Info", ShowCalculation),
            rounding
        })
            toolbar.Children.Add(button);
        Grid.SetRow(toolbar, 1);
        root.Children.Add(toolbar);

        // The form: one tab per part of the header. Each page is a Border around a ScrollViewer,
        // the shape ExpandDocumentPages sizes.
        var tabs = new TabControl { Margin = new Thickness(10, 8, 10, 10), BorderThickness = new Thickness(0) };
        // Every tab body gets the same margin, and its scroll viewer is capped at 236 pixels.
        void Page(string header, Panel body)
        {
            body.Margin = new Thickness(6, 14, 6, 4);
            tabs.Items.Add(new TabItem
            {
                Header = header,
                Content = new Border { Child = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 236 } }
            });
        }
        var general = new StackPanel();
        // Each Row call passes as many relative widths as its row has cells, and the Cell indexes
        // stay within that count; identity has six widths for cells 0 to 5.
        var identity = Row(1.4, 0.7, 0.9, 1, 1, 1.3);
        // These string keys name the fields that other code reads back: _combos["CurrencyCode"],
        // Number("GlobalDiscountPercent") and Id("AssetId") further down use the same names, so
        // renaming a key here breaks those lookups.
        Cell(identity, 0, panel => Combo(panel, "Tipo de documento *", "Type"));
        // The series combo is created disabled and kept in _series, so other code can fill it.
        _series = new ComboBox { Style = (Style)FindResource("DocumentCombo"), IsEnabled = false };
        Cell(identity, 1, panel => panel.Children.Add(DocumentField("Série", _series, 120)));
        Cell(identity, 2, panel => Input(panel, "Número", "Number", 120, false));
        Cell(identity, 3, panel => Date(panel, "Data *", "Date"));
        Cell(identity, 4, panel => Date(panel, "Vencimento", "DueDate"));
        Cell(identity, 5, panel => Combo(panel, "Armazém *", "WarehouseId"));
        var chooseEntity = ActionButton("Escolher entidade", "Search", ChooseEntity).WithShortcut(ShortcutAction.ChooseEntity);
        // Bottom alignment puts the button on the same line as the input boxes below their labels.
        chooseEntity.VerticalAlignment = VerticalAlignment.Bottom;
        _editable.Add(chooseEntity);
        var entity = Row(2, 1, 1, 0.8, 0.8);
        Cell(entity, 0, panel => Input(panel, "Entidade *", "EntityName", 300, false));
        Cell(entity, 1, panel => Input(panel, "NIF", "EntityTaxId", 160, false));
        Cell(entity, 2, panel => panel.Children.Add(chooseEntity));
        Cell(entity, 3, panel => Combo(panel, "Moeda *", "CurrencyCode"));
        Cell(entity, 4, panel => Input(panel, "Câmbio", "ExchangeRate", 120));
        var address = Row(2, 1, 0.7, 1, 1, 1);
        Cell(address, 0, panel => Input(panel, "Morada", "Address", 300));
        Cell(address, 1, panel => Input(panel, "Bairro", "AddressDistrict", 160));
        Cell(address, 2, panel => Input(panel, "Código postal", "PostalCode", 110));
        Cell(address, 3, panel => Input(panel, "Localidade", "LocalityName", 160));
        Cell(address, 4, panel => Input(panel, "Província", "ProvinceName", 160));
        Cell(address, 5, panel => Input(panel, "País", "CountryName", 160));
        var contact = Row(1, 1.5, 1.5);
        Cell(contact, 0, panel => Input(panel, "Telefone", "Phone", 160));
        Cell(contact, 1, panel => Input(panel, "E-mail", "Email", 240));
        Cell(contact, 2, panel => Input(panel, "Referência externa", "ExternalReference", 240));
        foreach (var row in new[] { identity, entity, address, contact }) general.Children.Add(row);
        Page("Geral", general);

        var conditions = new StackPanel();
        var payment = Row(1.3, 1.3, 0.7, 1);
        Cell(payment, 0, panel => Combo(panel, "Condição de pagamento", "PaymentTermsId"));
        Cell(payment, 1, panel => Combo(panel, "Modo de pagamento", "PaymentMethodId"));
        Cell(payment, 2, panel => Input(panel, "Parcelas", "Installments", 90));
        Cell(payment, 3, panel => Date(panel, "Válido até", "ValidUntil"));
        var prices = Row(1.5, 1.2, 0.9, 0.9, 0.9);
        Cell(prices, 0, panel => Combo(panel, "Lista de preços", "PriceListId"));
        Cell(prices, 1, panel => Combo(panel, "PVP", "PriceTier"));
        Cell(prices, 2, panel => Input(panel, "Desconto global %", "GlobalDiscountPercent", 120));
        Cell(prices, 3, panel => Input(panel, "Transporte", "Freight", 120));
        Cell(prices, 4, panel => Input(panel, "Outros encargos", "OtherCharges", 120));
        var assignment = Row(1, 1, 1, 0.8);
        Cell(assignment, 0, panel => Combo(panel, "Projecto", "ProjectId"));
        Cell(assignment, 1, panel => Combo(panel, "Vendedor", "SalespersonId"));
        Cell(assignment, 2, panel => Combo(panel, "Equipamento", "AssetId"));
        // Nothing happens when no equipment is chosen, because Id returns no asset and the pattern
        // does not match.
        var equipment = ActionButton("Abrir equipamento", "Box", () => { if (Id("AssetId") is { } asset) EquipmentRequested?.Invoke(asset); });
        equipment.VerticalAlignment = VerticalAlignment.Bottom;
        Cell(assignment, 3, panel => panel.Children.Add(equipment));
        // The tax-included check box only marks the document changed here; LineValueChanged reads
        // it as PricesIncludeTax.
        _included.Checked += (_, _) => Changed();
        _included.Unchecked += (_, _) => Changed();
        _priceNotice.Margin = new Thickness(0, 0, 0, 12);
        foreach (var part in new UIElement[] { payment, prices, _included, _priceNotice, assignment }) conditions.Children.Add(part);
        Page("Condições", conditions);

        var delivery = new StackPanel();
        var places = Row(2, 2, 1);
        Cell(places, 0, panel => Input(panel, "Morada de carga", "OriginAddress", 300));
        Cell(places, 1, panel => Input(panel, "Morada de entrega", "DeliveryAddress", 300));
        Cell(places, 2, panel => Date(panel, "Data de entrega", "DeliveryDate"));
        delivery.Children.Add(places);
        // Notes are a single wide, taller input placed below the delivery row rather than in a Row
        // cell.
        Input(delivery, "Observações", "Notes", 900, true, 72);
        Page("Entrega e observações", delivery);

        var commercial = new StackPanel();
        BuildCommercialSection(commercial);
        Page("Entidade comercial", commercial);
        var origins = new StackPanel();
        BuildOriginsSection(origins);
        Page("Origens", origins);

        var left = new Grid();
        left.Children.Add(PanelCard("Dados do documento", "File", tabs));
        var amounts = new WrapPanel { Margin = new Thickness(6, 6, 6, 10) };
        AmountRow(amounts, "Total ilíquido", "Gross");
        // Discounts and withholdings are marked as negative amounts, and net and total are
        // emphasised.
        AmountRow(amounts, "Descontos", "Discount", negative: true);
        AmountRow(amounts, "Base tributável", "Net", emphasis: true);
        AmountRow(amounts, "Imposto", "Tax");
        AmountRow(amounts, "Retenções", "Withholding", negative: true);
        AmountRow(amounts, "Encargos", "Charges");
        AmountRow(amounts, "Acerto", "Rounding");
        AmountRow(amounts, "Total", "Total", emphasis: true, total: true);
        var sidebar = new StackPanel();
        sidebar.Children.Add(PanelCard("Totais", "Coins", amounts));
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        // The totals sidebar is fixed at 354 pixels beside the form. content, left and sidebar are
        // all passed to the resize handlers so they can be rearranged.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(354) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.Children.Add(left);
        Grid.SetColumn(sidebar, 1);
        content.Children.Add(sidebar);
        Grid.SetRow(content, 2);
        root.Children.Add(content);

        // The lines: actions on the left, article search on the right (below them when narrow).
        var grid = CreateLinesGrid();
        var add = ActionButton("Inserir artigo", "Plus", ChooseArticle, true).WithShortcut(ShortcutAction.Insert);
        var remove = ActionButton("Remover", "Trash", RemoveLine).WithShortcut(ShortcutAction.Remove);
        // An InvalidOperationException from DuplicateLine is shown in the status line instead of
        // escaping the click handler.
        var copyLine = ActionButton("Duplicar linha", "Copy", () =>
        {
            try { DuplicateLine(); }
            catch (InvalidOperationException exception) { _status.Text = exception.Message; }
        });
        // The move buttons have no label, only an icon; -1 moves the line up and 1 moves it down.
        var up = ActionButton("", "ArrowUp", () => MoveLine(-1));
        var down = ActionButton("", "ArrowDown", () => MoveLine(1));
        _editable.AddRange([copyLine, up, down]);
        var lineActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Each line button gets a fixed width, with 44 pixels for the icon-only move buttons. The
        // toggle for lot, serial and notes is not added to _editable.
        foreach (var (button, width) in new[] { (add, 170d), (copyLine, 160d), (up, 44d), (down, 44d), (remove, 125d), (ActionButton("Lote, série e notas", "Tag", ToggleAdvancedLines), 190d) })
        {
            button.Width = width;
            lineActions.Children.Add(button);
        }
        _lineSearch = new TextBox { Style = (Style)FindResource("DocumentInput"), ToolTip = "Código ou designação do artigo; Enter abre a pesquisa." };
        _lineSearch.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter) return;
            // The key is marked handled, so the Enter press goes no further than opening the
            // article search.
            args.Handled = true;
            ChooseArticle();
        };
        var searchLabel = OperationsUi.Text("Pesquisar artigo", 13);
        searchLabel.Margin = new Thickness(0, 0, 10, 0);
        var searchTools = new DockPanel();
        DockPanel.SetDock(searchLabel, Dock.Left);
        searchTools.Children.Add(searchLabel);
        searchTools.Children.Add(_lineSearch);
        var lineTools = new Grid();
        lineTools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        lineTools.ColumnDefinitions.Add(new ColumnDefinition());
        lineTools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The second row is left empty here; it gives ApplyResponsiveLayout a place to move the
        // search below the actions.
        lineTools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lineTools.Children.Add(lineActions);
        Grid.SetColumn(searchTools, 1);
        lineTools.Children.Add(searchTools);
        var linesBody = new DockPanel { Margin = new Thickness(12, 10, 12, 12) };
        DockPanel.SetDock(lineTools, Dock.Top);
        linesBody.Children.Add(lineTools);
        linesBody.Children.Add(grid);
        var lines = PanelCard("Linhas", "Grid", linesBody);
        lines.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(lines, 3);
        root.Children.Add(lines);

        var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Like lineTools, the footer has a spare second row for the responsive layout.
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var state = new DockPanel();
        state.Children.Add(_status);
        footer.Children.Add(state);
        Grid.SetColumn(_totals, 1);
        footer.Children.Add(_totals);
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);

        root.SizeChanged += (_, _) => ApplyResponsiveLayout(root, content, left, sidebar, amounts, toolbar, widths,
            lineTools, lineActions, searchTools, footer, state);
        // The totals grow once amounts are shown; the form follows their height.
        sidebar.SizeChanged += (_, _) => AlignFormWithTotals(root, left, sidebar);
        // Wider layouts, from 1450 pixels of root width, are passed to ExpandDocumentPages as
        // true.
        left.SizeChanged += (_, _) => ExpandDocumentPages(left, tabs, root.ActualWidth >= 1450);
        return (grid, save, add, remove);
    }

    private DocumentEntityOption? PickEntity(string title)
    {
        // The picker searches through the service's entity search and shows the code, name and tax
        // number columns.
        var picker = new OperationsPicker<DocumentEntityOption>(Window.GetWindow(this), title, _service.SearchEntitiesAsync,
            ("Código", nameof(DocumentEntityOption.Code), false),
            ("Nome", nameof(DocumentEntityOption.Name), false),
            ("NIF", nameof(DocumentEntityOption.TaxId), false));
        // Returns null when the picker is cancelled.
        return picker.ShowDialog() == true ? picker.Selected : null;
    }

    private void ChooseEntity()
    {
        // CanEditCurrent is checked first, so the picker never opens on a document that cannot be
        // edited.
        if (CanEditCurrent && PickEntity("Escolher entidade") is { } entity) ApplySelectedEntity(entity);
    }

    private void ChooseCommercialEntity()
    {
        if (CanEditCurrent && PickEntity("Escolher entidade comercial") is { } entity) ApplyCommercialEntity(entity);
    }

    /// <summary>
    /// Duplicate, transformation, deliveries and returns work on the stored document. A document
    /// never saved has none; with unsaved edits the operator confirms that the saved version is used.
    /// </summary>
    private bool ConfirmSavedForAction()
    {
        // A null key means the document has never been saved.
        if (_key is null)
        {
            Show("Guarde o rascunho antes de continuar.");
            return false;
        }
        // With no unsaved changes the action goes ahead without asking; otherwise only a Yes
        // answer lets it continue.
        return !_dirty || ZenvitorMessageBox.Show(Window.GetWindow(this),
            "Existem alterações por guardar. A acção usa a última versão guardada. Continuar?", "Documento",
            MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;
    }

    private void RaiseForSaved(Action<DocumentKey>? requested)
    {
        // The null-forgiving _key! holds because ConfirmSavedForAction returns false whenever _key
        // is null. A null handler means nothing is raised.
        if (!_disposed && ConfirmSavedForAction()) requested?.Invoke(_key!.Value);
    }

    /// <summary>
    /// A unit typed outside the catalogue, a discount in percent or in value, or a final total
    /// (turned into the unit price) edited in the grid. A refused edit is kept as the line's error,
    /// which BuildDraft reports until the line is corrected. Values written by the view itself are
    /// not edits.
    /// </summary>
    private void LineValueChanged(object? sender, DataColumnChangeEventArgs args)
    {
        // Loading, recalculation and this method's own write-back, guarded by _lineEditSync, all
        // change row values without counting as edits. Detached or deleted rows are ignored too.
        // Without the _lineEditSync guard, the writes at the end of this method would raise this
        // event again.
        if (_loading || _calculating || _lineEditSync || _disposed || args.Row.RowState is DataRowState.Detached or DataRowState.Deleted) return;
        // Each line's Key column is the Guid that _lineErrors and _discountAmountKeys use.
        var key = (Guid)args.Row["Key"];
        var column = args.Column?.ColumnName;
        if (column == "Unit")
        {
            if (IsUnknownUnit(args.Row["Unit"] as string ?? "")) _lineErrors[key] = "A unidade da linha não existe no catálogo. Escolha uma unidade da lista.";
            else _lineErrors.Remove(key);
        }
        else if (column is "DiscountPercent" or "DiscountAmount" or "Total" && args.Row[column] is decimal value)
        {
            // Only a decimal value triggers recalculation, so a cleared cell holding DBNull skips
            // it; Changed(true) still runs.
            try
            {
                var line = RowLine(args.Row);
                // The header copy takes the form's current global discount and tax-included flag,
                // so the result follows what is on screen rather than the last stored header.
                var header = _header with { GlobalDiscountPercent = Number("GlobalDiscountPercent"), PricesIncludeTax = _included.IsChecked == true };
                // Uses the selected currency, or the header's currency when none is selected, and
                // falls back to 2 decimals when the currency has no entry.
                var decimals = _catalogs.CurrencyDecimals.GetValueOrDefault(_combos["CurrencyCode"].SelectedValue as string ?? _header.CurrencyCode, 2);
                var editing = new DocumentLineEditingService();
                var result = column switch
                {
                    "DiscountPercent" => editing.SetDiscountPercent(line, header, value, _companyKey, "draft-preview-v1", decimals),
                    "DiscountAmount" => editing.SetDiscountAmount(line, header, value, _companyKey, "draft-preview-v1", decimals),
                    _ => editing.EditFinalTotal(line, header, value, _companyKey, "draft-preview-v1", decimals)
                };
                if (!result.Succeeded)
                {
                    // A refused edit keeps the typed value in the row and only records the
                    // message.
                    _lineErrors[key] = result.Message;
                }
                else
                {
                    _lineErrors.Remove(key);
                    // _discountAmountKeys holds the lines whose result carries a discount amount;
                    // a line whose result has none is removed.
                    if (result.Line.DiscountAmount is null) _discountAmountKeys.Remove(key);
                    else _discountAmountKeys.Add(key);
                    // The flag is reset in finally, so a failed write cannot leave later edits
                    // ignored.
                    _lineEditSync = true;
                    try
                    {
                        args.Row["UnitPrice"] = result.Line.UnitPrice;
                        args.Row["DiscountPercent"] = result.Line.DiscountPercent;
                        // A missing discount amount is written as DBNull, the value a DataRow
                        // takes for an empty cell.
                        args.Row["DiscountAmount"] = (object?)result.Line.DiscountAmount ?? DBNull.Value;
                    }
                    finally { _lineEditSync = false; }
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException or InvalidCastException)
            {
                // Failures while reading the row or converting its values become the line's error,
                // in the same way as a refused edit.
                _lineErrors[key] = exception.Message;
            }
        }
        // Runs for every change that passes the guard at the top, including unit changes and
        // columns that are not recalculated.
        Changed(true);
    }
}
