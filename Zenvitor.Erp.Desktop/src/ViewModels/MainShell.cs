using Zenvitor.Erp.Desktop.Controls;
using Microsoft.VisualBasic;

namespace Zenvitor.Erp.Desktop.ViewModels;
/// <summary>
/// IsNumeric is false when not given.
/// </summary>
public sealed record ArticleField(string Label, string Value, bool IsNumeric = false);
public sealed record ArticleComanda(string Destination, string Print, string Monitor);

/// <summary>
/// One tab of the shell's tab strip. Detail tabs carry their content and the delegates the shell
/// calls before closing, when releasing and on refresh; list and placeholder tabs carry none.
/// </summary>
public sealed class ShellTab(string target, string title, string icon, bool canClose) : System.ComponentModel.INotifyPropertyChanged
{
    private string _title = title;
    private bool _selected;
    private object? _detail;

    public string Target { get; } = target;
    public string Icon { get; } = icon;
    public bool CanClose { get; } = canClose;
    public string Title { get => _title; set { _title = value; Changed(nameof(Title)); } }
    public bool IsSelected { get => _selected; set { _selected = value; Changed(nameof(IsSelected)); } }
    public object? DetailContent { get => _detail; set { _detail = value; Changed(nameof(DetailContent)); } }
    public Func<bool>? ConfirmClose { get; set; }
    public Action? Release { get; set; }
    public Func<Task>? Refresh { get; set; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>A row of the shell's side lists (favourites, recent modules, notifications, activities).</summary>
public sealed record ShellRow(string Title, string Icon, string Detail, string Target);
