using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Shows the key of each action; pressing a key in an action's box assigns it. Saved for this
/// workstation.
/// </summary>
public sealed class ShortcutSettingsWindow : OperatorDialogWindow
{
    private readonly Dictionary<ShortcutAction, ShortcutKey> _keys = [];
    private readonly Dictionary<ShortcutAction, TextBox> _boxes = [];

    public ShortcutSettingsWindow(Window owner) : base("Atalhos de teclado")
    {
        Owner = owner;
        foreach (var definition in ShortcutPreferences.Definitions)
        {
            var box = new TextBox { Height = 32, IsReadOnly = true, IsReadOnlyCaretVisible = false };
            box.PreviewKeyDown += (_, e) =>
            {
                var key = ShortcutKey.Read(e);
                // Tab keeps moving between boxes, and a modifier alone waits for the key.
                if (key.Key is Key.Tab or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
                    or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;
                e.Handled = true;
                Assign(definition.Action, key);
            };
            Label(definition.Label);
            Form.Children.Add(box);
            _boxes[definition.Action] = box;
            if (ShortcutPreferences.Current.GestureFor(definition.Action) is { } current)
                Assign(definition.Action, current);
        }
        Button("Repor predefinições", isPrimary: false, () =>
        {
            foreach (var definition in ShortcutPreferences.Definitions) Assign(definition.Action, definition.Default);
        });
        Button("Cancelar", isPrimary: false, Close, isCancel: true);
        Button("Guardar", isPrimary: true, Save);
    }

    private void Assign(ShortcutAction action, ShortcutKey key)
    {
        _keys[action] = key;
        _boxes[action].Text = key.ToString();
        StatusText.Text = _keys.Values.Distinct().Count() == _keys.Count ? "" : "A mesma tecla está atribuída a duas acções.";
    }

    private void Save()
    {
        try
        {
            ShortcutPreferences.Current.Save(_keys);
            DialogResult = true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = exception is InvalidOperationException ? exception.Message : "Não foi possível guardar os atalhos neste posto.";
        }
    }
}
