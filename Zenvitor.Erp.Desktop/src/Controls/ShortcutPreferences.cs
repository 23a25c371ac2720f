using System.ComponentModel;
using System.Text.Json;
using System.Windows.Input;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>A key with its modifiers, as pressed or as assigned to an action.</summary>
public readonly record struct ShortcutKey(Key Key, ModifierKeys Modifiers)
{
    /// <summary>Alt combinations arrive as Key.System with the real key in SystemKey.</summary>
    public static ShortcutKey Read(KeyEventArgs e) =>
        new(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);

    /// <summary>For example "Ctrl+Shift+F" or "F5".</summary>
    public override string ToString() =>
        (Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "")
        + (Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "") + (Key is >= Key.D0 and <= Key.D9 ? ((int)(Key - Key.D0)).ToString() : Key.ToString());
}

public sealed record ShortcutDefinition(ShortcutAction Action, string Label, ShortcutKey Default);

/// <summary>
/// The workstation's key assignments, one key per action, kept in Shortcuts.json beside the other
/// local settings. The indexer gives the gesture text of an action by name, for bindings.
/// </summary>
public sealed class ShortcutPreferences : INotifyPropertyChanged
{
    public static IReadOnlyList<ShortcutDefinition> Definitions { get; } =
    [
        new(ShortcutAction.Search, "Pesquisar", new(Key.F, ModifierKeys.Control)),
        new(ShortcutAction.Refresh, "Actualizar", new(Key.F5, ModifierKeys.None)),
        new(ShortcutAction.CloseTab, "Fechar separador", new(Key.W, ModifierKeys.Control)),
        new(ShortcutAction.New, "Novo", new(Key.N, ModifierKeys.Control)),
        new(ShortcutAction.Insert, "Inserir linha", new(Key.Insert, ModifierKeys.None)),
        new(ShortcutAction.Remove, "Remover linha", new(Key.Delete, ModifierKeys.None)),
        new(ShortcutAction.Confirm, "Confirmar", new(Key.F9, ModifierKeys.None)),
        new(ShortcutAction.Edit, "Alterar", new(Key.F2, ModifierKeys.None)),
        new(ShortcutAction.Save, "Guardar", new(Key.S, ModifierKeys.Control)),
        new(ShortcutAction.Cancel, "Cancelar", new(Key.F8, ModifierKeys.None)),
        new(ShortcutAction.Reverse, "Estornar", new(Key.E, ModifierKeys.Control)),
        new(ShortcutAction.ChooseRubric, "Escolher rubrica", new(Key.F6, ModifierKeys.None)),
        new(ShortcutAction.ChooseEntity, "Escolher entidade", new(Key.F7, ModifierKeys.None)),
        new(ShortcutAction.ReadSource, "Ler documento", new(Key.L, ModifierKeys.Control))
    ];

    private static readonly Lazy<ShortcutPreferences> Instance = new(Load);
    private readonly Dictionary<ShortcutAction, ShortcutKey> _keys;

    private ShortcutPreferences(Dictionary<ShortcutAction, ShortcutKey> keys) => _keys = keys;

    public static ShortcutPreferences Current => Instance.Value;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor ERP", "Shortcuts.json");

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string action] =>
        Enum.TryParse(action, out ShortcutAction value) && GestureFor(value) is { } key ? key.ToString() : "";

    public ShortcutKey? GestureFor(ShortcutAction action) => _keys.TryGetValue(action, out var key) ? key : null;

    public ShortcutAction Find(ShortcutKey pressed) =>
        _keys.FirstOrDefault(pair => pair.Value == pressed).Key;

    /// <summary>
    /// Replaces every assignment and saves them; a key given to two actions is refused.
    /// </summary>
    public void Save(IReadOnlyDictionary<ShortcutAction, ShortcutKey> keys)
    {
        if (keys.Values.Distinct().Count() != keys.Count)
            throw new InvalidOperationException("A mesma tecla está atribuída a duas acções.");
        _keys.Clear();
        foreach (var pair in keys) _keys[pair.Key] = pair.Value;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_keys.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>Defaults for every action, replaced by the saved keys that still read well.</summary>
    private static ShortcutPreferences Load()
    {
        var keys = Definitions.ToDictionary(item => item.Action, item => item.Default);
        try
        {
            if (File.Exists(FilePath))
            {
                var saved = JsonSerializer.Deserialize<Dictionary<string, ShortcutKey>>(File.ReadAllText(FilePath)) ?? [];
                foreach (var pair in saved)
                    if (Enum.TryParse(pair.Key, out ShortcutAction action) && keys.ContainsKey(action)) keys[action] = pair.Value;
                if (keys.Values.Distinct().Count() != keys.Count)
                    keys = Definitions.ToDictionary(item => item.Action, item => item.Default);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new(keys);
    }
}
