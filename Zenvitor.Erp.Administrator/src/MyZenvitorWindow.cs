/*
 * WPF dialog that pairs this installation with the MyZenvitor portal and imports the licenses
 * approved there. It shows the verification link as a QR image and the pairing code, and checks
 * for approval on a timer and on demand through CheckAsync. Approved licenses appear as
 * checkboxes, and only those holding a LocalLicense can be ticked. Importing writes the selected
 * licenses through the administration object, then reports their ids to the pairing service. The
 * flags working and changingDatabase, and the importedIds array, connect the click handlers, the
 * close guard and a later retry.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using MySqlConnector;
namespace Zenvitor.Erp.Administrator;

internal sealed partial class MyZenvitorWindow : Window
{
    private readonly MyZenvitorPairing service;
    private readonly PairingRequest pairing;
    private readonly string tax;
    private readonly OperatorAdministration administration;
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer timer;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly ListBox choices = new() { MinHeight = 100, MaxHeight = 230 };
    private readonly Button import = new() { Content = "Importar licenças seleccionadas", IsEnabled = false };
    private readonly Button poll = new() { Content = "Consultar aprovação" };
    /// <summary>
    /// Guards ImportAsync against a second click while an earlier call is still awaiting.
    /// </summary>
    private bool working;
    /// <summary>
    /// True while the database import or its confirmation is running; the Closing handler blocks
    /// closing the window during that time.
    /// </summary>
    private bool changingDatabase;
    private IReadOnlyList<ApprovedLicense> approved = Array.Empty<ApprovedLicense>();
    /// <summary>
    /// Set once the database import succeeds, so a retry only repeats the confirmation and never
    /// inserts the same licenses twice.
    /// </summary>
    private string[]? importedIds;
    /// <summary>
    /// True only after at least one license was written to the database, even if the portal
    /// confirmation later failed.
    /// </summary>
    internal bool Imported => importedIds is { Length: > 0 };

    internal MyZenvitorWindow(Window owner, MyZenvitorPairing service, PairingRequest pairing, string tax, OperatorAdministration administration)
    {
        this.service = service; this.pairing = pairing; this.tax = tax; this.administration = administration; Owner = owner;
        Title = "Autorizar licenças no MyZenvitor"; Width = 560; SizeToContent = SizeToContent.Height; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var layout = new StackPanel { Margin = new Thickness(20) };
        layout.Children.Add(new TextBlock { Text = "Leia o QR Code ou introduza o código no portal MyZenvitor.", TextWrapping = TextWrapping.Wrap });
        layout.Children.Add(new Image { Source = RenderQr(pairing.Verification), Width = 170, Height = 170, Margin = new Thickness(0, 8, 0, 2) });
        layout.Children.Add(new TextBlock { Text = pairing.Code, FontSize = 24, TextAlignment = TextAlignment.Center });
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        // UseShellExecute hands the link to the system's default handler; a Win32Exception is
        // shown in the status line instead of escaping the click handler.
        var open = new Button { Content = "Abrir MyZenvitor" }; open.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(pairing.Verification.AbsoluteUri) { UseShellExecute = true })?.Dispose(); } catch (System.ComponentModel.Win32Exception) { status.Text = "Não foi possível abrir o portal automaticamente."; } };
        var copy = new Button { Content = "Copiar código" }; copy.Click += (_, _) => { try { Clipboard.SetText(pairing.Code); } catch (System.Runtime.InteropServices.ExternalException) { status.Text = "A área de transferência não está disponível."; } };
        poll.Click += async (_, _) => await CheckAsync();
        foreach (Button action in new[] { open, copy, poll }) { action.Margin = new Thickness(4); action.Padding = new Thickness(10, 5, 10, 5); actions.Children.Add(action); }
        layout.Children.Add(actions); layout.Children.Add(status);
        // Shows the expiry in local time using the short time format "t".
        status.Text = $"A aguardar autorização. O código expira às {pairing.Expires.LocalDateTime:t}.";
        var itemTemplate = new FrameworkElementFactory(typeof(CheckBox));
        itemTemplate.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ApprovedLicense.Description)));
        itemTemplate.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ApprovedLicense.Selected)) { Mode = BindingMode.TwoWay });
        // A checkbox is enabled only when its item's License is a LocalLicense, so approved
        // entries without one can't be selected.
        itemTemplate.SetBinding(IsEnabledProperty, new Binding(nameof(ApprovedLicense.License)) { Converter = new HasLicenseConverter() });
        choices.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
        choices.Visibility = Visibility.Collapsed; layout.Children.Add(choices);
        import.Margin = new Thickness(0, 8, 0, 0); import.Padding = new Thickness(12, 6, 12, 6); import.Click += async (_, _) => await ImportAsync(); layout.Children.Add(import);
        Content = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The poll interval comes from the pairing request; each tick runs the same check as the
        // "Consultar aprovação" button.
        timer = new DispatcherTimer { Interval = pairing.Interval };
        timer.Tick += async (_, _) => await CheckAsync();
        Loaded += (_, _) => timer.Start();
        // Cancels any attempt to close while licenses are being written or confirmed.
        Closing += (_, args) => args.Cancel = changingDatabase;
        // Stops polling and cancels the shared token, which aborts a pending confirmation call.
        Closed += (_, _) => { timer.Stop(); lifetime.Cancel(); };
    }

    private async Task ImportAsync()
    {
        if (working) return;
        working = true; changingDatabase = true; import.IsEnabled = false;
        try
        {
            if (importedIds is null)
            {
                var selected = approved.Where(x => x.Selected && x.License is not null).ToArray();
                // This exception is caught below, and its message is shown because importedIds is
                // still null.
                if (selected.Length == 0) throw new InvalidOperationException("Seleccione pelo menos uma licença válida.");
                await administration.ImportLicensesAsync(selected.Select(x => x.License!).ToArray());
                // Ids are stored before the confirmation call, and the list is locked so the
                // selection can't change between a failed confirmation and its retry.
                importedIds = selected.Select(x => x.Id).ToArray(); choices.IsEnabled = false;
            }
            await service.CompleteAsync(pairing, importedIds, lifetime.Token);
            // Cleared before setting DialogResult so the Closing handler lets the window close.
            changingDatabase = false;
            DialogResult = true;
        }
        catch (MySqlException exception) { status.Text = $"A importação falhou no MySQL (código {exception.Number})."; }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or OperationCanceledException) { status.Text = importedIds is null ? exception.Message : "As licenças já estão na base. Volte a tentar confirmar a recepção com o MyZenvitor."; if (importedIds is not null) import.Content = "Confirmar recepção"; }
        finally
        {
            changingDatabase = false;
            working = false;
            import.IsEnabled = true;
        }
    }

    private static BitmapImage RenderQr(Uri uri)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(uri.AbsoluteUri, QRCodeGenerator.ECCLevel.M);
        using PngByteQRCode png = new(data);
        // Renders 6 pixels per QR module as PNG bytes.
        byte[] pixels = png.GetGraphic(6);
        using MemoryStream stream = new(pixels);
        BitmapImage image = new();
        // OnLoad decodes the image during EndInit, so the stream can be disposed on return. Freeze
        // makes the bitmap immutable.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    private sealed class HasLicenseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is LocalLicense;
        /// <summary>
        /// One-way converter: edits never flow back to License.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
