/*
 * A text box with a search button that queries the operations service as the user types, lists up
 * to seven matches in a popup below the box, and keeps the chosen entity's id. Each edit clears
 * the id, cancels any pending query, waits briefly, then searches. Arrow keys, Enter and Escape
 * drive the list while keyboard focus stays in the box. Selecting writes the name back with
 * _updating set, so that text change starts no new search.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Reusable, keyboard-first search surface for existing core entities.
/// </summary>
internal sealed partial class HotelEntitySearch : DockPanel
{
    private readonly HotelForm _owner;
    private readonly IHotelOperationsService _service;
    private readonly string _label;
    private readonly ListBox _list = new() { DisplayMemberPath = nameof(EntitySuggestion.Caption), MaxHeight = 240 };
    private readonly Popup _popup;
    /// <summary>
    /// Token source of the search in flight. Only the request that still owns it clears it, so an
    /// older search that finishes late never resets a newer one.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// True while Select writes the chosen name, so SuggestAsync ignores that text change.
    /// </summary>
    private bool _updating;

    public TextBox Input { get; }
    public int EntityId { get; private set; }

    public HotelEntitySearch(
        HotelForm owner, IHotelOperationsService service, string label, string name, int entityId, bool editable)
    {
        _owner = owner;
        _service = service;
        _label = label;
        EntityId = entityId;
        Input = HotelForm.Box(name, 100);
        Input.IsReadOnly = !editable;
        Input.ToolTip = "Pesquisar por nome, código, telefone, e-mail ou NIF";
        AutomationProperties.SetName(Input, label);

        var pick = OperationsUi.Button(owner, "Pesquisar", OpenPicker, primary: false);
        pick.IsEnabled = editable;
        pick.Margin = new(6f, 0, 0, 0);
        DockPanel.SetDock(pick, Dock.Right);
        Children.Add(pick);
        Children.Add(Input);

        AutomationProperties.SetName(_list, $"Sugestões de {label}");
        // StaysOpen is true, so the popup closes only through Dismiss or an empty result.
        // Focusable is false, so keyboard focus stays in Input.
        _popup = new() { PlacementTarget = Input, Placement = PlacementMode.Bottom, StaysOpen = true, Focusable = false };
        _popup.Child = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = OperationsUi.Brush("#C5D4E0"), BorderThickness = new(1), CornerRadius = new(6),
            Child = _list
        };
        _popup.AllowsTransparency = true;
        Input.TextChanged += async (_, _) => await SuggestAsync();
        Input.PreviewKeyDown += HandleKey;
        Input.LostKeyboardFocus += (_, _) => Dismiss();
        Input.IsVisibleChanged += (_, _) => { if (!Input.IsVisible) Dismiss(); };
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject source) return;
            var item = ItemsControl.ContainerFromElement(_list, source) as ListBoxItem;
            if (item?.DataContext is not EntitySuggestion suggestion) return;
            Select(suggestion.Entity);
            e.Handled = true;
        };
        owner.Closed += (_, _) => Dismiss();
    }

    private async Task SuggestAsync()
    {
        if (_updating || Input.IsReadOnly) return;
        // Any edit makes the earlier pick invalid. EntityId stays 0 until a suggestion is chosen
        // again.
        EntityId = 0;
        Dismiss();
        var term = Input.Text.Trim();
        if (term.Length < 2 || !Input.IsKeyboardFocused) return;
        using var request = new CancellationTokenSource();
        _request = request;
        try
        {
            // 225 ms debounce. Every keystroke runs Dismiss first, which cancels the previous
            // delay, so only the last pause reaches the service.
            await Task.Delay(225, request.Token);
            var matches = (await _service.FindEntitiesAsync(term, request.Token))
                .Take(7).Select(entity => new EntitySuggestion(entity)).ToArray();
            // Results are dropped if the request was cancelled, or if the box has lost focus or is
            // hidden.
            if (request.IsCancellationRequested || !Input.IsKeyboardFocused || !Input.IsVisible) return;
            _list.ItemsSource = matches;
            _list.SelectedIndex = -1;
            _list.MinWidth = Math.Max(235, Input.ActualWidth);
            // The popup opens only when there is at least one match.
            _popup.IsOpen = _list.Items.Count > 0;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (HotelOperationException) { if (_request == request) _popup.IsOpen = false; }
        finally { if (_request == request) _request = null; }
    }

    private void HandleKey(object sender, KeyEventArgs e)
    {
        if (!_popup.IsOpen) return;
        // Down stops at the last item. Up can go back to -1, where nothing is highlighted.
        if (e.Key is Key.Down) _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
        else if (e.Key is Key.Up) _list.SelectedIndex = Math.Max(-1, _list.SelectedIndex - 1);
        else if (e.Key is Key.Enter && (_list.SelectedItem ?? _list.Items[0]) is
            EntitySuggestion suggestion) Select(suggestion.Entity);
        else if (e.Key is Key.Escape) Dismiss();
        else return;
        if (_list.SelectedItem is { } selected) _list.ScrollIntoView(selected);
        e.Handled = true;
    }

    private void Select(EntityCatalogOption entity)
    {
        Dismiss();
        _updating = true;
        Input.Text = entity.Name;
        // A null Id is stored as 0, the same value used for no selection.
        EntityId = entity.Id ?? 0;
        _updating = false;
        Input.CaretIndex = Input.Text.Length;
    }

    private void Dismiss()
    {
        _request?.Cancel();
        _popup.IsOpen = false;
    }

    private sealed record EntitySuggestion(EntityCatalogOption Entity)
    {
        /// <summary>
        /// Example: name "Ana", blank code, Id 12 gives "Ana   ·   #12".
        /// </summary>
        public string Caption => Entity.Name + "   ·   " +
            (string.IsNullOrWhiteSpace(Entity.Code) ? $"#{Entity.Id}" : Entity.Code);
    }
}
