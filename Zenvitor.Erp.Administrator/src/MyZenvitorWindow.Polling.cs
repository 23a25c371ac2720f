using System.Windows;

namespace Zenvitor.Erp.Administrator;

internal sealed partial class MyZenvitorWindow
{
    /// <summary>
    /// Asks the portal once (the timer repeats it). Approved licences issued to another tax number
    /// are listed without a licence, so they cannot be selected. A refusal or an expired code stops
    /// the polling; an unreachable portal is tried again at the next tick.
    /// </summary>
    private async Task CheckAsync()
    {
        if (working || importedIds is not null) return;
        if (DateTimeOffset.Now > pairing.Expires)
        {
            timer.Stop(); poll.IsEnabled = false;
            status.Text = "O código expirou. Feche esta janela e volte a pedir a autorização.";
            return;
        }
        working = true; poll.IsEnabled = false;
        try
        {
            var answer = await service.CheckAsync(pairing, lifetime.Token);
            if (answer.Count == 0) { status.Text = $"A aguardar autorização. O código expira às {pairing.Expires.LocalDateTime:t}."; return; }
            timer.Stop();
            approved = answer.Select(item => item.License is { } license && LocalLicense.TaxId(license.TaxPayer) != tax ? item with { License = null } : item).ToArray();
            choices.ItemsSource = approved; choices.Visibility = Visibility.Visible;
            import.IsEnabled = approved.Any(item => item.License is not null);
            status.Text = import.IsEnabled ? "Seleccione as licenças a importar." : "Nenhuma licença aprovada é válida para o NIF desta empresa.";
        }
        catch (InvalidOperationException exception) { timer.Stop(); status.Text = exception.Message; }
        catch (Exception exception) when (exception is HttpRequestException or System.Text.Json.JsonException ||
            exception is OperationCanceledException && !lifetime.IsCancellationRequested)
        {
            status.Text = "O MyZenvitor não respondeu. Nova consulta em breve.";
        }
        catch (OperationCanceledException) { }
        // Polling by hand stays possible while the timer polls.
        finally { working = false; poll.IsEnabled = timer.IsEnabled; }
    }
}
