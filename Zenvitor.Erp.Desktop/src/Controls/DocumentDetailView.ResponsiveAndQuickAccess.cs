/*
 * Adapts the document detail view to the window width, edits line quantities through a small
 * calculator, and offers quick actions on grid lines. The calculator evaluates an expression in a
 * modal dialog, then commits the row's pending edit before writing the rounded quantity.
 * ApplyResponsiveLayout switches layouts at fixed widths (1450, 1300, 1200) and calls the button,
 * form and amount helpers, with a flag blocking reentry. Rounding lines come from
 * DocumentRoundingService and are swapped into the line table with _loading set. The context menu
 * records the target line on right-click or key press, snapshots it when opening, and raises
 * ArticleShortcutRequested.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Minuta editável de venda ou compra.
/// </summary>
public sealed partial class DocumentDetailView : UserControl, IDisposable
{
    /// <summary>Calculadora elementar das quantidades; aceita apenas números, parênteses e operadores aritméticos básicos.</summary>
    private void OpenQuantityCalculator(DataGrid grid, DataGridColumn column)
    {
        // Runs only when the document is editable, the selected row's key maps to a known line,
        // and that line is not a rounding adjustment.
        if (!CanEditCurrent || grid.SelectedItem is not DataRowView row ||
            !_originalLines.TryGetValue((Guid)row["Key"], out DocumentLine? selectedLine) ||
            selectedLine.Kind == DocumentLineKind.RoundingAdjustment) return;
        TextBox? edit = column.GetCellContent(row) as TextBox;
        // An open edit box supplies its uncommitted text; otherwise the stored quantity is
        // formatted without trailing zeros, so 2.50 shows as 2 followed by the culture's decimal
        // separator and 5.
        string current = edit?.Text ?? ((decimal)row["Quantity"]).ToString("0.########", OperationsUi.Culture);
        TextBox expression = new()
        {
            Text = current, MaxLength = 100, MinHeight = 34, FontSize = 18,
            Padding = new Thickness(8, 4, 8, 4)
        };
        var notice = OperationsUi.Text("Operações disponíveis: +, −, ×, ÷ e parênteses.", 13);
        notice.Margin = new Thickness(0, 7, 0, 12);
        // IsDefault lets Enter trigger the apply button, and IsCancel lets Esc close the dialog
        // without a true result.
        Button apply = new() { Content = "Aplicar quantidade", IsDefault = true, Padding = new Thickness(12, 7, 12, 7) };
        Button cancel = new() { Content = "Cancelar", IsCancel = true, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(8, 0, 0, 0) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(apply); buttons.Children.Add(cancel);
        StackPanel content = new() { Margin = new Thickness(20) };
        content.Children.Add(new Label { Content = "Quantidade ou expressão", Target = expression });
        content.Children.Add(expression); content.Children.Add(notice); content.Children.Add(buttons);
        Window dialog = new()
        {
            Title = "Calculadora de quantidade", Owner = Window.GetWindow(this), Icon = ZenvitorWindowIcon.Source, Width = 420,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = content
        };
        // Set by the apply handler and read only after ShowDialog returns true.
        decimal result = 0;
        apply.Click += (_, _) =>
        {
            // Rounds to 8 decimals, matching the display format; 10 ÷ 3 gives 3.33333333. Setting
            // DialogResult closes the dialog, and exceptions of other types propagate.
            try { result = decimal.Round(QuantityExpression.Evaluate(expression.Text), 8, MidpointRounding.AwayFromZero); dialog.DialogResult = true; }
            catch (Exception ex) when (ex is FormatException or DivideByZeroException or OverflowException)
            {
                // Division by zero gets its own message; format and overflow errors share the
                // generic one, and the dialog stays open.
                notice.Text = ex is DivideByZeroException ? "Não é possível dividir por zero." : "Reveja a expressão e os valores introduzidos.";
                expression.Focus();
            }
        };
        // Selecting all the text means typing replaces the starting value.
        dialog.Loaded += (_, _) => { expression.Focus(); expression.SelectAll(); };
        if (dialog.ShowDialog() != true) return;
        // An open edit on the quantity cell is cancelled so its stale text is not committed over
        // the calculated value; that text was already used as the starting expression.
        if (grid.CurrentColumn == column && Equals(grid.CurrentItem, row)) grid.CancelEdit(DataGridEditingUnit.Cell);
        // The whole row is committed first; if validation rejects it, the result is discarded and
        // the status explains why.
        if (!grid.CommitEdit(DataGridEditingUnit.Row, true))
        { _status.Text = "Corrija a linha em edição antes de aplicar a quantidade."; return; }
        // Skips rows that left the table or were deleted while the dialog was open.
        if (row.Row.RowState is not DataRowState.Detached and not DataRowState.Deleted) row.Row["Quantity"] = result;
    }

    /// <summary>Mantém a sequência de controlos inalterada e reflui-a consoante o espaço.</summary>
    private static void ArrangeFormRow(Grid row, double[] weights)
    {
        // Width is 0 before the first layout pass, so no columns are computed yet.
        if (row.ActualWidth <= 0) return;
        // With 5 weights: width ≥ 1100 gives 5 columns, 700–1099 gives 3, and below 700 gives 2;
        // rows = ceil(5 / 3) = 2 in the middle case.
        int columns = row.ActualWidth >= 1100 ? weights.Length :
            Math.Min(weights.Length, row.ActualWidth >= 700 ? 3 : 2);
        int rows = (int)Math.Ceiling(weights.Length / (double)columns);
        // Rebuilds only when the column or row count changes, not on every resize.
        if (row.ColumnDefinitions.Count == columns && row.RowDefinitions.Count == rows) return;
        row.ColumnDefinitions.Clear(); row.RowDefinitions.Clear();
        for (int c = 0; c < columns; c++)
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(columns == weights.Length ? weights[c] : 1, GridUnitType.Star)
            });
        for (int r = 0; r < rows; r++) row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Children are placed row by row in their original order; with 3 columns, child 4 lands in
        // row 1, column 1.
        for (int i = 0; i < row.Children.Count; i++)
        {
            Grid.SetRow(row.Children[i], i / columns);
            Grid.SetColumn(row.Children[i], i % columns);
        }
    }

    /// <summary>
    /// Subscribes to SizeChanged and caps each child at the panel width minus its horizontal
    /// margins, never below 0.
    /// </summary>
    private static void ConstrainFields(Panel panel) => panel.SizeChanged += (_, _) =>
    {
        if (panel.ActualWidth <= 0) return;
        foreach (FrameworkElement child in panel.Children.OfType<FrameworkElement>())
            child.MaxWidth = Math.Max(0, panel.ActualWidth - child.Margin.Left - child.Margin.Right);
    };

    /// <summary>Em formato compacto, dois ou quatro blocos por linha; em largura total, um bloco por linha.</summary>
    private void ArrangeAmounts(WrapPanel body, bool compact)
    {
        if (body.ActualWidth <= 0) return;
        // Compact mode gives 4 blocks per line from width 1000 and 2 below it; otherwise each
        // block takes a full line.
        int columns = compact ? body.ActualWidth >= 1000 ? 4 : 2 : 1;
        foreach (var layout in _amountLayouts)
        {
            // Width 800 with 2 columns and margins of 4 and 4 gives boxes 392 wide.
            layout.Box.Width = Math.Max(0, body.ActualWidth / columns -
                layout.Box.Margin.Left - layout.Box.Margin.Right);
            // Compact mode gives the caption the full head width, collapses the second column, and
            // moves the value to row 1 across both columns. Otherwise the value sits beside the
            // caption.
            layout.Head.ColumnDefinitions[0].Width = compact ?
                new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            layout.Head.ColumnDefinitions[1].Width = compact ?
                new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Grid.SetRow(layout.Value, compact ? 1 : 0);
            Grid.SetColumn(layout.Value, compact ? 0 : 1);
            Grid.SetColumnSpan(layout.Value, compact ? 2 : 1);
            // Emphasised blocks get larger fonts only in the full-width layout.
            layout.Caption.FontSize = compact ? 13 : layout.Emphasis ? 21 : 15;
            ((TextBlock)layout.Value.Child).FontSize = compact ? 17 : layout.Emphasis ? 23 : 15;
        }
    }

    /// <summary>
    /// Combina a largura útil de Detalhe e Totais: em largura ampla usa duas colunas; em janelas
    /// estreitas, o detalhe ocupa toda a largura e os totais baixam sem se sobrepor.
    /// </summary>
    private void ApplyResponsiveLayout(Grid root, Grid content, Grid left, StackPanel sidebar,
        WrapPanel amounts, WrapPanel toolbar, double[] widths, Grid lineTools, WrapPanel lineActions,
        DockPanel searchTools, Grid footer, DockPanel state)
    {
        // Layout changes here can raise size events that call back into this method; the flag,
        // reset in finally, ignores those nested calls.
        if (_arrangingResponsive || root.ActualWidth <= 0) return;
        _arrangingResponsive = true;
        try
        {
        // Below 1450 the sidebar column shrinks to 0, the detail spans both columns, and the
        // totals sidebar drops to row 1.
        bool stacked = root.ActualWidth < 1450;
        content.ColumnDefinitions[1].Width = new(stacked ? 0 : 354);
        Grid.SetColumnSpan(left, stacked ? 2 : 1);
        left.Margin = new(0, 0, stacked ? 0 : 14, 0);
        Grid.SetColumn(sidebar, stacked ? 0 : 1); Grid.SetRow(sidebar, stacked ? 1 : 0);
        Grid.SetColumnSpan(sidebar, stacked ? 2 : 1);
        sidebar.Margin = stacked ? new Thickness(8, 10, 0, 0) : new Thickness(0, 31, 0, 0);
        // Uses the same 1450 threshold, so the form height returns to automatic whenever the
        // layout is stacked.
        AlignFormWithTotals(root, left, sidebar);

        // Below 1300 the search tools move under the line actions and span both columns.
        bool lineTwoRows = root.ActualWidth < 1300;
        lineTools.ColumnDefinitions[0].Width = lineTwoRows ? new(1, GridUnitType.Star) : GridLength.Auto;
        Grid.SetColumnSpan(lineActions, lineTwoRows ? 2 : 1);
        Grid.SetRow(searchTools, lineTwoRows ? 1 : 0); Grid.SetColumn(searchTools, lineTwoRows ? 0 : 1);
        Grid.SetColumnSpan(searchTools, lineTwoRows ? 2 : 1);
        searchTools.Margin = new(lineTwoRows ? 0 : 20, 0, 0, 8);

        bool compact = root.ActualWidth < 1200;
        // Compact widths are paired with toolbar buttons by position; in wide mode the caller's
        // widths are used instead.
        double[] minimums = [190, 125, 155, 105, 140, 120, 125, 150];
        for (int i = 0; i < toolbar.Children.Count; i++)
            FitActionButton((Button)toolbar.Children[i], compact ? minimums[i] : widths[i], compact ? 14 : 16);
        // Line action buttons keep their current width as the request but are re-measured at size
        // 14 so the text still fits.
        foreach (Button add in lineActions.Children.OfType<Button>())
            FitActionButton(add, add.Width, 14);

        // Below 1200 the totals drop under the state panel, which then spans both columns.
        Grid.SetRow(_totals, compact ? 1 : 0);
        Grid.SetColumn(_totals, compact ? 0 : 1);
        Grid.SetColumnSpan(_totals, compact ? 2 : 1);
        Grid.SetColumnSpan(state, compact ? 2 : 1);
        _totals.Margin = new(0, compact ? 8 : 0, 0, 0);
        // The amount blocks switch to compact form at the 1450 stacking threshold, not at 1200.
        ArrangeAmounts(amounts, stacked);
        }
        finally { _arrangingResponsive = false; }
    }

    /// <summary>
    /// Em largura ampla, a ficha acompanha a altura dos totais; em janelas mais estreitas volta ao
    /// fluxo natural da página.
    /// </summary>
    private static void AlignFormWithTotals(Grid root, Grid form, StackPanel totals)
    {
        // Totals 600 high with a top margin of 31 give a form 631 high. NaN restores automatic
        // height, including when the totals are not measured yet.
        form.Height = root.ActualWidth >= 1450 && totals.ActualHeight > 0
            ? totals.ActualHeight + totals.Margin.Top + totals.Margin.Bottom : double.NaN;
    }

    /// <summary>Em largura ampla, apenas as caixas roláveis no interior do separador absorvem o espaço vertical.</summary>
    private static void ExpandDocumentPages(Grid form, TabControl tabs, bool wide)
    {
        // Only tab pages whose content is a Border wrapping a ScrollViewer are limited. When wide,
        // the limit is the form height minus 66, never below 236; a form 500 high gives 434.
        foreach (TabItem page in ((ItemsControl)tabs).Items.OfType<TabItem>().Where(p => p.Content is Border))
            if (((Border)page.Content).Child is ScrollViewer scroll)
                scroll.MaxHeight = wide ? Math.Max(236, form.ActualHeight - 66) : 236;
    }

    /// <summary>Mantém ícone sempre visível quando algum idioma ou definição local aumenta a largura do texto.</summary>
    private static void FitActionButton(Button button, double requestedWidth, double fontSize)
    {
        // Button content must be a StackPanel holding exactly one TextBlock and one LineIcon, or
        // Single throws.
        var content = (StackPanel)button.Content;
        TextBlock label = content.Children.OfType<TextBlock>().Single();
        label.FontSize = fontSize;
        var typeface = new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch);
        // Measures the label at the new font size and the button's DPI, so the width matches the
        // rendered text.
        var text = new FormattedText(label.Text, OperationsUi.Culture, label.FlowDirection,
            typeface, fontSize, label.Foreground, VisualTreeHelper.GetDpi(button).PixelsPerDip);
        LineIcon icon = content.Children.OfType<LineIcon>().Single();
        // The minimum is the text, icon and icon margins, padding and 4 spare units, rounded up.
        // Width takes the larger value, so longer text widens the button instead of hiding the
        // icon.
        button.MinWidth = Math.Ceiling(text.WidthIncludingTrailingWhitespace + icon.Width + icon.Margin.Left +
            icon.Margin.Right + button.Padding.Left + button.Padding.Right + 4);
        button.Width = Math.Max(requestedWidth, button.MinWidth);
    }

    /// <summary>Aplica o arredondamento do total à minuta através de uma linha técnica.</summary>
    private void ApplyRoundingAdjustment()
    {
        if (!CanEditCurrent || _saving) return;
        try
        {
            DocumentDraft draft = BuildDraft(true, false);
            // Falls back to 2 decimals when the catalog has no entry for the currency.
            int decimals = _catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2);
            DocumentRoundingResult result = new DocumentRoundingService().Apply(
                draft, _companyKey, "draft-preview-v1", decimals);
            // On failure only the message is shown and the grid is left untouched.
            if (!result.Succeeded) { _status.Text = result.Message; return; }
            ReplaceRoundingRows(result.Draft);
            // Marks the document as changed only after the rows are replaced.
            Changed();
            _status.Text = result.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
        { _status.Text = ex.Message; }
    }

    /// <summary>Substitui apenas a linha técnica; as restantes linhas e chaves continuam inalteradas.</summary>
    private void ReplaceRoundingRows(DocumentDraft draft)
    {
        // Keeps the previous flag so a call during loading restores it instead of clearing it
        // early.
        bool reenter = _loading; _loading = true;
        try
        {
            // Materialised with ToArray because rows are removed inside the loop.
            foreach (DataRow row in _lines.Rows.Cast<DataRow>().Where(row =>
                         _originalLines[(Guid)row["Key"]].Kind == DocumentLineKind.RoundingAdjustment).ToArray())
            {
                Guid key = (Guid)row["Key"];
                // Clears every per-key collection so no stale errors or discount state stays with
                // a removed key.
                _lines.Rows.Remove(row); _originalLines.Remove(key);
                _lineErrors.Remove(key); _discountAmountKeys.Remove(key);
            }
            // Removed rounding lines in the new draft are not added back.
            foreach (DocumentLine line in draft.Lines.Where(line => line.Kind == DocumentLineKind.RoundingAdjustment && !line.IsRemoved))
                AddRow(line);
        }
        finally { _loading = reenter; }
    }

    /// <summary>Revalida as linhas de arredondamento da minuta e substitui-as quando o cálculo mudou.</summary>
    private DocumentDraft ReconcileRounding(DocumentDraft draft)
    {
        // Drafts without rounding lines skip the service and come back unchanged.
        if (!draft.Lines.Any(line => line.Kind == DocumentLineKind.RoundingAdjustment)) return draft;
        int decimals = _catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2);
        var result = new DocumentRoundingService().Reconcile(draft, _companyKey, "draft-preview-v1", decimals);
        // Rounding lines are compared in order with their Equals, and the grid is rewritten only
        // when they differ. The reconciled draft is returned either way.
        if (!result.Draft.Lines.Where(line => line.Kind == DocumentLineKind.RoundingAdjustment)
                .SequenceEqual(draft.Lines.Where(line => line.Kind == DocumentLineKind.RoundingAdjustment)))
        {
            ReplaceRoundingRows(result.Draft);
            _status.Text = result.Message;
        }
        return result.Draft;
    }
    /// <summary>
    /// Raised from the context menu with the captured line and the chosen target.
    /// </summary>
    public event Action<DocumentArticleShortcut>? ArticleShortcutRequested;

    public void SetQuickAccessFeedback(string message)
    {
        // Messages arriving after disposal are ignored.
        if (!_disposed) _status.Text = message;
    }

    /// <summary>Captura o identificador; o projetor resolve os atributos no instante do clique contextual.</summary>
    private DocumentArticleShortcut? TryGetArticleShortcut(DocumentArticleQuickAccess target)
    {
        if (_disposed || _loading || _unavailable) return null;
        // Pointer mode uses the key recorded on right-click, which is null outside a row; keyboard
        // mode uses the selected row.
        Guid? pointer = _quickPointerContext ? _quickLineKey : (_grid.SelectedItem as DataRowView)?["Key"] as Guid?;
        if (pointer is not { } lineKey
            || !_originalLines.TryGetValue(lineKey, out DocumentLine? line)
            || line.Kind != DocumentLineKind.Item) return null;
        // RowState is checked first, so the Key of a deleted row is never read.
        DataRow? row = _lines.Rows.Cast<DataRow>().FirstOrDefault(r =>
            r.RowState != DataRowState.Deleted && (Guid)r["Key"] == lineKey);
        if (row is null) return null;
        string code = Convert.ToString(row["Code"])?.Trim() ?? "";
        // Needs a positive article id or a non-blank code; a line with no id and code "  " yields
        // null.
        return line.ArticleId is > 0 || code.Length > 0 ? new(lineKey, line.ArticleId, code, target) : null;
    }

    /// <summary>Atalhos de leitura sobre o artigo da linha e comandos gerais da ficha.</summary>
    private void InstallLineQuickAccessMenu(DataGrid grid)
    {
        ContextMenu menu = new();
        MenuItem quick = new() { Header = "Acessos rápidos", Padding = new(10, 5, 10, 5) };
        menu.Items.Add(quick);
        // Captured when the menu opens and cleared when it closes, so every item uses the line
        // that was current at opening.
        DocumentArticleShortcut? snapshot = null;
        (string Text, DocumentArticleQuickAccess Target)[] commands =
        [
            ("Ficha de artigo", DocumentArticleQuickAccess.Card),
            ("Extracto do artigo", DocumentArticleQuickAccess.Movements),
            ("Preços do artigo", DocumentArticleQuickAccess.Prices),
            ("Últimas compras", DocumentArticleQuickAccess.Purchases)
        ];
        foreach ((string text, DocumentArticleQuickAccess target) in commands)
        {
            MenuItem item = new() { Header = text, Padding = new(10, 5, 10, 5) };
            item.Click += (_, _) =>
            {
                // The snapshot is taken with Card, and the with expression swaps in this item's
                // target.
                if (!_disposed && snapshot is not null)
                    ArticleShortcutRequested?.Invoke(snapshot with { Target = target });
            };
            quick.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        Menu(menu, "Pesquisar documentos", () => SearchRequested?.Invoke(this, EventArgs.Empty));
        Menu(menu, "Explicar cálculo", ShowCalculation);
        Menu(menu, "Campos de lote, série e observações", ToggleAdvancedLines);
        Menu(menu, "Fechar ficha", () => CloseRequested?.Invoke(this, EventArgs.Empty));
        grid.ContextMenu = menu;
        // Clique direito regista a linha sob o ponteiro, independentemente da seleção.
        grid.PreviewMouseRightButtonDown += (_, args) =>
        {
            // Reset on each right-click so an earlier key is never reused; the walk below fills it
            // only when a row was hit.
            _quickPointerContext = true; _quickLineKey = null;
            for (DependencyObject? current = args.OriginalSource as DependencyObject;
                 current is not null && current != grid; current = QuickAccessParent(current))
            {
                // Clicks on column headers leave the key null.
                if (current is DataGridColumnHeader) break;
                if (current is DataGridRow { Item: DataRowView row }) { _quickLineKey = row["Key"] as Guid?; break; }
            }
        };
        // Pelo teclado, o menu usa a linha selecionada.
        grid.PreviewKeyDown += (_, args) =>
        {
            // Apps and Shift+F10 open the context menu from the keyboard, so the menu switches to
            // the selected row.
            if (args.Key == Key.Apps || (args.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
                _quickPointerContext = false;
        };
        // Hides the quick-access group and the separator at index 1 together when the line has no
        // usable shortcut.
        grid.ContextMenuOpening += (_, _) =>
        {
            snapshot = TryGetArticleShortcut(DocumentArticleQuickAccess.Card);
            quick.Visibility = snapshot is null ? Visibility.Collapsed : Visibility.Visible;
            ((Separator)menu.Items[1]).Visibility = quick.Visibility;
        };
        menu.Closed += (_, _) => { snapshot = null; _quickPointerContext = false; _quickLineKey = null; };
    }

    /// <summary>Sobe na árvore visual quando possível e, nos restantes elementos, na árvore lógica.</summary>
    private static DependencyObject? QuickAccessParent(DependencyObject value) =>
        value is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(value)
            : System.Windows.LogicalTreeHelper.GetParent(value);

    /// <summary>
    /// Loads only if the view is still waiting for its first load.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs args) { if (_loading) await LoadAsync(null); }
    /// <summary>
    /// Blank units count as known; other units must match a catalog name exactly.
    /// </summary>
    private bool IsUnknownUnit(string unit) => !string.IsNullOrWhiteSpace(unit) && !_catalogs.Units.Any(o => o.Name == unit);
    /// <summary>
    /// Blank or whitespace text is shown as an em dash.
    /// </summary>
    internal static string OrDash(string text) => string.IsNullOrWhiteSpace(text) ? "—" : text;
   }
