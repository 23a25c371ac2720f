/*
 * Modal dialog that collects a name and description and passes them to a save delegate supplied by
 * the caller. It closes with a positive dialog result only after that delegate completes without
 * throwing. While the save is awaited, the inputs are disabled and the window refuses to close.
 * The key returned by the delegate is exposed to the caller afterwards.
 */
#pragma warning disable CA1416

using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Small modal editor for family and subfamily names.</summary>
public partial class FamilyEditWindow : Window
{
    /// <summary>
    /// Called with the raw, untrimmed name and description text; the key it returns becomes
    /// SavedKey.
    /// </summary>
    private readonly Func<string, string, Task<FamilyCatalogKey>> _save;
    private bool _saving;

    internal FamilyCatalogKey? SavedKey { get; private set; }

    internal FamilyEditWindow(string title, string? parent,
        FamilyCatalogEntry? original,
        Func<string, string, Task<FamilyCatalogKey>> save)
    {
        InitializeComponent();
        Title = title;
        Icon = ZenvitorWindowIcon.Source;
        _save = save;
        NameBox.Text = original?.Name ?? "";
        DescriptionBox.Text = original?.Description ?? "";
        if (parent is not null)
        {
            ParentLabel.Text = "Família › " + parent;
            ParentLabel.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
        // Blocks every close attempt, including the title-bar button, while a save is awaited, so
        // the dialog cannot return before the delegate finishes.
        Closing += (_, e) => e.Cancel = _saving;
    }

    private async void SaveClick(object sender, RoutedEventArgs e)
    {
        // Only the name is required; a blank or whitespace-only name never reaches the save
        // delegate.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowNotice("Introduza o nome da classificação.");
            NameBox.Focus();
            return;
        }

        _saving = true;
        SaveNotice.Visibility = Visibility.Collapsed;
        SaveButton.IsEnabled = CancelButton.IsEnabled = NameBox.IsEnabled = DescriptionBox.IsEnabled = false;
        var saved = false;
        try
        {
            SavedKey = await _save(NameBox.Text, DescriptionBox.Text);
            saved = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowNotice(FamilyCatalogView.OperationError(ex, "guardar a classificação"));
        }
        finally
        {
            _saving = false;
            // Re-enabling happens in finally, so a failed save leaves the form editable.
            SaveButton.IsEnabled = CancelButton.IsEnabled = NameBox.IsEnabled = DescriptionBox.IsEnabled = true;
        }
        // Setting DialogResult closes the window, so it must happen after finally clears _saving;
        // otherwise the Closing handler would cancel that close.
        if (saved) DialogResult = true;
    }

    private void ShowNotice(string message)
    {
        SaveNotice.Text = message;
        SaveNotice.Visibility = Visibility.Visible;
    }
}
#pragma warning restore CA1416
