/*
 * This WPF dialog lists the print templates saved on this workstation and lets the user create,
 * duplicate, open and delete custom ones, and choose a default template overall or for each
 * document type. The current settings live in _settings: Load fills it from the store, and each
 * change is handed to Save, which keeps whatever the store returns. Both then call Refresh, which
 * rebuilds the grid, then the default combo, then the button states, in that order. If reading
 * fails, _settings stays null, the grid is empty and the editing actions are disabled.
 */
using Zenvitor.Erp.Application.Operations;
using System.Windows;
using System.Windows.Controls;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed class DocumentPrintManagerWindow : Window
{
    private readonly DocumentPrintStore _store;
    private readonly string _companyName;
    private readonly DataGrid _models;
    private readonly ComboBox _type;
    private readonly ComboBox _default;
    private readonly TextBlock _status = OperationsUi.Text("", 13);
    private readonly Button _new, _duplicate, _edit, _remove, _apply;
    /// <summary>
    /// Null after a failed read; every action checks it before doing anything.
    /// </summary>
    private DocumentPrintSettings? _settings;

    public DocumentPrintManagerWindow(Window owner, DocumentPrintStore store, string companyName,
        IReadOnlyList<DocumentTypeOption> types)
    {
        _store = store;
        _companyName = companyName;
        DocumentPrintWindows.Prepare(this, owner, "Gestão de impressão", 1040, 620);
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(OperationsUi.Text("Modelos de impressão", 25));
        header.Children.Add(OperationsUi.Text(companyName + " · Guardados neste posto", 13));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var close = OperationsUi.Button(this, "Fechar", Close);
        close.IsCancel = true;
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var panel = new StackPanel();
        panel.Children.Add(OperationsUi.Text("Modelo predefinido", 18));
        // Id 0 is the general entry, so types with an Id of zero or less are filtered out to keep
        // that value unique; the rest are sorted by display name.
        _type = DocumentPrintWindows.Combo(this,
        (TypeChoice[])[
            new(0, "Todos os tipos (geral)"),
            .. types.Where(item => item.Id > 0).OrderBy(item => item.DisplayName).Select(item => new TypeChoice(item.Id, item.DisplayName))
        ], nameof(TypeChoice.Name));
        // Starts empty; RefreshDefault fills it again whenever the selected type or the settings
        // change.
        _default = DocumentPrintWindows.Combo(this, Array.Empty<DefaultChoice>(), nameof(DefaultChoice.Name));
        panel.Children.Add(DocumentPrintWindows.Field("Tipo de documento", _type));
        panel.Children.Add(DocumentPrintWindows.Field("Modelo", _default));
        _apply = OperationsUi.Button(this, "Guardar predefinição", AssignDefault, true);
        _apply.HorizontalAlignment = HorizontalAlignment.Left;
        _apply.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(_apply);
        panel.Children.Add(new TextBlock
        {
            Text = "Os tipos sem modelo próprio usam a predefinição geral.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = OperationsUi.Brush("#526C82"),
            Margin = new Thickness(0, 12, 0, 0)
        });
        var assign = OperationsUi.Card(panel);
        assign.Width = 282;
        assign.Margin = new Thickness(14, 0, 0, 0);
        DockPanel.SetDock(assign, Dock.Right);
        root.Children.Add(assign);

        var models = new DockPanel();
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(actions, Dock.Top);
        models.Children.Add(actions);
        _new = OperationsUi.Button(this, "Novo", () => EditTemplate(true), true);
        _duplicate = OperationsUi.Button(this, "Duplicar", () => EditTemplate(false, true));
        _edit = OperationsUi.Button(this, "Abrir", () => EditTemplate(false));
        _remove = OperationsUi.Button(this, "Eliminar", RemoveTemplate);
        foreach (var button in new[]
                 { _new, _duplicate, _edit, _remove, OperationsUi.Button(this, "Actualizar", Load) })
        {
            button.Margin = new Thickness(0, 0, 6, 6);
            actions.Children.Add(button);
        }
        _models = OperationsUi.Grid(this);
        _models.SelectionMode = DataGridSelectionMode.Single;
        _models.MinColumnWidth = 60;
        OperationsUi.Column(_models, "Modelo", nameof(DocumentPrintTemplate.Name), false, true, 120);
        _models.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        OperationsUi.Column(_models, "Papel", nameof(DocumentPrintTemplate.SizeLabel), false, true, 126);
        System.Windows.Automation.AutomationProperties.SetName(_models, "Modelos de impressão");
        models.Children.Add(_models);
        root.Children.Add(models);

        // Handlers are attached before SelectedIndex is set, so that assignment already runs
        // RefreshDefault (with no settings yet); Load then fills everything.
        _type.SelectionChanged += (_, _) => RefreshDefault();
        _default.SelectionChanged += (_, _) => RefreshActions();
        _models.SelectionChanged += (_, _) => RefreshActions();
        _models.MouseDoubleClick += (_, e) =>
        {
            // Only a double-click on an actual row opens the editor, not one on a header or on
            // empty grid space.
            if (ItemsControl.ContainerFromElement(_models, e.OriginalSource as DependencyObject) is DataGridRow) EditTemplate();
        };
        _type.SelectedIndex = 0;
        Load();
    }

    private DocumentPrintTemplate? SelectedModel => _models.SelectedItem as DocumentPrintTemplate;
    /// <summary>
    /// With nothing selected this is 0, which the rest of the code treats as the general default.
    /// </summary>
    private int TypeId => (_type.SelectedItem as TypeChoice)?.Id ?? 0;

    private void Load()
    {
        // The selected template's Id is kept so that a reload reselects the same template if it
        // still exists.
        var selected = SelectedModel?.Id;
        try
        {
            _settings = _store.Read();
            _status.Text = "";
        }
        catch (InvalidOperationException exception)
        {
            _settings = null;
            _status.Text = exception.Message;
        }
        Refresh(selected);
    }

    private void Refresh(string? selected)
    {
        var models = _settings?.Templates.ToArray() ?? [];
        _models.ItemsSource = models;
        // Falls back to the first template, or to no selection when the list is empty.
        _models.SelectedItem = models.FirstOrDefault(model => model.Id == selected) ?? models.FirstOrDefault();
        RefreshDefault();
    }

    private void RefreshDefault()
    {
        var choices = new List<DefaultChoice>();
        if (_settings is { } settings)
        {
            // For a specific type, a first choice with a null Id means "no own template, use the
            // general one". Its label names the template that Resolve(0) returns. Because
            // AssignedId is null for an unmapped type, this choice is the one preselected.
            if (TypeId > 0) choices.Add(new(null, "Modelo geral (" + settings.Resolve(0).Name + ")"));
            choices.AddRange(settings.Templates.Select(model => new DefaultChoice(model.Id, model.Name)));
        }
        _default.ItemsSource = choices;
        // If the assigned Id matches no choice, the combo is left with no selection.
        _default.SelectedItem = choices.FirstOrDefault(choice => choice.Id == AssignedId());
        RefreshActions();
    }

    /// <summary>
    /// Type 0 reads the general default; any other type reads its entry in the map, which is null
    /// when there is none.
    /// </summary>
    private string? AssignedId() => TypeId == 0
        ? _settings?.GeneralDefault
        : _settings?.TypeDefaults.GetValueOrDefault(TypeId);

    private void RefreshActions()
    {
        _new.IsEnabled = _settings is not null;
        _duplicate.IsEnabled = _edit.IsEnabled = SelectedModel is not null;
        // Only templates in CustomTemplates can be removed; built-in ones appear in Templates but
        // never enable this button.
        _remove.IsEnabled = SelectedModel is { } selected && _settings?.CustomTemplates.Any(model => model.Id == selected.Id) == true;
        // Saving is enabled only when the choice differs from the current assignment. For example,
        // if type 5 already maps to "abc", choosing "abc" leaves the button disabled.
        _apply.IsEnabled = _settings is not null && _default.SelectedItem is DefaultChoice choice &&
            choice.Id != AssignedId();
    }

    private void AssignDefault()
    {
        if (_settings is not { } settings || _default.SelectedItem is not DefaultChoice choice) return;
        // Changes go into a new dictionary, so the current settings are not altered unless the
        // save succeeds.
        var assignments = new Dictionary<int, string>(settings.TypeDefaults);
        if (TypeId > 0)
        {
            // Picking the null "general" choice removes the type's entry, so that type falls back
            // to the general default.
            if (choice.Id is { } id) assignments[TypeId] = id;
            else assignments.Remove(TypeId);
        }
        // With type 0 only GeneralDefault changes, and the map is passed through unchanged.
        Save(settings with
        {
            GeneralDefault = TypeId == 0 ? choice.Id : settings.GeneralDefault,
            TypeDefaults = assignments
        }, SelectedModel?.Id, "Predefinição guardada.");
    }

    private void EditTemplate(bool create = false, bool duplicate = false)
    {
        if (_settings is not { } settings) return;
        // A new template starts as a copy of the first standard template.
        var selected = create ? DocumentPrintTemplate.Standard[0] : SelectedModel;
        if (selected is null) return;
        // A created or duplicated template gets a new GUID in "N" format, which is 32 hex digits
        // without hyphens, and a name no other template uses.
        var model = create || duplicate
            ? selected with { Id = Guid.NewGuid().ToString("N"), Name = FreeName(create ? "Novo modelo" : "Cópia de " + selected.Name) }
            : selected;
        // True only when an existing standard template is opened as it is, not when it is copied.
        var builtIn = !create && !duplicate && DocumentPrintTemplate.Standard.Any(item => item.Id == model.Id);
        // The editor gets the names of all other templates, compared case-insensitively, so it can
        // reject duplicate names.
        var names = settings.Templates.Where(item => item.Id != model.Id)
            .Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var window = new DocumentPrintEditorWindow(this, _companyName, model, builtIn, names);
        // If the editor is cancelled or returns no result, nothing changes.
        if (window.ShowDialog() != true || window.Result is not { } changed) return;
        // New templates are appended; an edited one replaces the entry with the same Id.
        var customs = create || duplicate
            ? settings.CustomTemplates.Append(changed).ToArray()
            : settings.CustomTemplates.Select(item => item.Id == changed.Id ? changed : item).ToArray();
        Save(settings with { CustomTemplates = customs }, changed.Id, "Modelo guardado.");
    }

    private string FreeName(string suggestion)
    {
        // The suggestion is cut to 72 characters and trailing spaces are trimmed. A numeric suffix
        // is added after this step, so the result can be longer than 72.
        var trimmed = suggestion[..Math.Min(72, suggestion.Length)].TrimEnd();
        var existing = _settings!.Templates.Select(model => model.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = trimmed;
        var number = 2;
        // For example, if "Novo modelo" and "novo modelo (2)" both exist, the loop returns "Novo
        // modelo (3)", because the comparison ignores case.
        while (existing.Contains(candidate))
        {
            candidate = $"{trimmed} ({number})";
            number++;
        }
        return candidate;
    }

    private void RemoveTemplate()
    {
        // Nothing happens unless the selected template is a custom one.
        if (_settings is not { } settings || SelectedModel is not { } model ||
            settings.CustomTemplates.All(item => item.Id != model.Id)) return;
        var text = "Eliminar o modelo «" + model.Name + "»?";
        // The extra warning appears when the template is the general default or is assigned to any
        // type; Settings.Remove handles the actual reassignment.
        if (settings.GeneralDefault == model.Id || settings.TypeDefaults.ContainsValue(model.Id))
            text += "\n\nA predefinição geral regressa ao A4 se usar este modelo. Os tipos associados passam a usar a predefinição geral.";
        // The selection Id passed on is null, so after deletion Refresh selects the first
        // template.
        if (ZenvitorMessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.None) ==
            MessageBoxResult.Yes) Save(settings.Remove(model.Id), null, "Modelo eliminado.");
    }

    /// <summary>
    /// The settings returned by the store replace the current state rather than next. If the save
    /// fails, _settings and the grid keep their previous values and only the status text changes.
    /// </summary>
    private void Save(DocumentPrintSettings next, string? selected, string message)
    {
        try
        {
            _settings = _store.Save(next);
            Refresh(selected);
            _status.Text = message;
        }
        catch (InvalidOperationException exception)
        {
            _status.Text = exception.Message;
        }
    }

    private sealed record TypeChoice(int Id, string Name);
    /// <summary>
    /// A null Id stands for falling back to the general default.
    /// </summary>
    private sealed record DefaultChoice(string? Id, string Name);
}
