/*
 * Downloads an official Angolan budget-law PDF and turns its IRT Group A bracket table into an
 * HrFiscalPolicy. ReadAsync either uses a caller-supplied link or searches the finance ministry's
 * legislation portal, with a fixed gazette URL as a fallback for 2026 only. Every GET goes through
 * ReadResponseAsync, which follows redirects by hand and checks each hop with IsOfficial, and
 * through ReadBytesAsync, which caps the body size. ReadPdf confirms the document's identity from
 * its first pages, finds the table page, and hands that page's text to ReadBrackets. Errors reach
 * the user as HrException messages in Portuguese that point to the CSV template.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Zenvitor.Erp.Application.Operations;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Bounded reading of an official Angola PDF and conservative validation of its IRT schedule.</summary>
internal static class AgtIrtPublication
{
    /// <summary>
    /// 32 MiB (33,554,432 bytes). It is checked against the declared Content-Length and against the
    /// streamed byte count.
    /// </summary>
    private const int MaximumPdfBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Also serves as the base URI for resolving relative hrefs and redirect locations that come
    /// from the portal.
    /// </summary>
    private static readonly Uri Portal = new("https://portaldocontribuinte.minfin.gov.ao/legislacao");
    /// <summary>
    /// Used only when the year is 2026 and the portal returns no PDF or throws
    /// HttpRequestException.
    /// </summary>
    private static readonly Uri Gazette2026 = new(
        "https://www.ucm.minfin.gov.ao/cs/groups/public/documents/document/aw41/mje2/~edisp/minfin5216784.pdf");
    /// <summary>
    /// Shared by every regex in the class. A timeout surfaces as RegexMatchTimeoutException, which
    /// ReadAsync maps to a format error.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    public static async Task<HrFiscalPolicy> ReadAsync(int year, string officialLink, HrFiscalPolicy socialSecurity, CancellationToken token)
    {
        // The portal may answer GET with a redirect; a redirect to another host must not be followed
        // automatically because the system HTTP client can replay same-origin request headers.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // Each request has 15 s, while the linked token puts a 45 s ceiling on the whole
        // operation, PDF parsing included.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            byte[]? pdf;
            // An empty link means the PDF has to be discovered through the portal.
            if (officialLink.Length == 0)
            {
                // For 2026 a network failure on the portal is tolerated so the next line can try
                // the gazette. For other years it propagates and is mapped below.
                try { pdf = await ReadPortalAsync(client, year, deadline.Token); }
                catch (HttpRequestException) when (year == 2026) { pdf = null; }
                pdf ??= year == 2026 ? await ReadResponseAsync(client, Gazette2026, MaximumPdfBytes, deadline.Token) : null;
            }
            else
            {
                // Only absoluteness is checked here; the scheme and host are enforced by
                // IsOfficial inside ReadResponseAsync.
                if (!Uri.TryCreate(officialLink, UriKind.Absolute, out var uri))
                    throw new HrException("Indique a ligação HTTPS do PDF oficial da AGT ou do Ministério das Finanças.");
                pdf = await ReadResponseAsync(client, uri, MaximumPdfBytes, deadline.Token);
            }
            if (pdf is null)
                throw new HrException($"A AGT não disponibilizou o PDF de {year} nesta consulta. Indique a ligação oficial do documento ou use o CSV.");
            // Parsing runs on the thread pool under the same deadline token, so a slow PDF still
            // counts against the 45 s.
            return await Task.Run(() => ReadPdf(pdf, year, socialSecurity, deadline.Token), deadline.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the deadline or HttpClient's own timeout fired and the caller's
            // token did not; a cancellation by the caller propagates unchanged.
            throw new HrException("A consulta oficial demorou demasiado. Tente novamente ou utilize o modelo CSV.");
        }
        catch (HttpRequestException exception)
        {
            // HrException thrown by the helpers is not caught by any of these clauses, so it
            // passes through unchanged.
            throw new HrException("Não foi possível consultar o portal oficial. Verifique a ligação ou utilize o modelo CSV.", exception);
        }
        catch (IOException exception)
        {
            throw new HrException("Não foi possível receber o documento oficial. Tente novamente ou utilize o modelo CSV.", exception);
        }
        catch (RegexMatchTimeoutException exception)
        {
            throw new HrException("O formato da publicação oficial não foi reconhecido. Utilize o modelo CSV.", exception);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the page structure is not recognised, which lets
    /// ReadAsync fall back or report a missing PDF.
    /// </summary>
    private static async Task<byte[]?> ReadPortalAsync(HttpClient client, int year, CancellationToken token)
    {
        var html = await ReadResponseAsync(client, Portal, 2 * 1024 * 1024, token);
        var form = Encoding.UTF8.GetString(html);
        // A failed Match yields empty group values, so this chain degrades to empty strings rather
        // than throwing.
        var legislation = Match(form, "<form\\b[^>]*\\bid=\"form\"[^>]*>(?<body>[\\s\\S]*?)</form>").Groups["body"].Value;
        // For 2026 this matches an anchor whose text is, for example, "Lei que Aprova o OGE 2026".
        var titlePattern = $"<a\\b(?<attributes>[^>]*)>\\s*Lei que (?:a\\s+)?Aprova (?:o|a Revisão do) OGE\\s+{year}\\s*\\.?\\s*</a>";
        var anchor = Match(legislation, titlePattern).Groups["attributes"].Value;
        var link = Match(anchor, "\\bhref=\"(?<value>[^\"]+)\"").Groups["value"].Value;
        // An href starting with '#' points within the page, so it falls through to the form
        // postback. HtmlDecode turns entities such as &amp; back into '&' before the URI is built.
        if (link.Length > 0 && !link.StartsWith('#'))
            return await ReadResponseAsync(client, new Uri(Portal, WebUtility.HtmlDecode(link)), MaximumPdfBytes, token);

        // The anchor's form:accordion id is posted as both field name and value, imitating a click
        // on that accordion entry.
        var trigger = Match(anchor, "\\bid=\"(?<id>form:accordion:[a-z0-9_]+)\"").Groups["id"].Value;
        var state = Match(legislation, "name=\"javax\\.faces\\.ViewState\"[^>]*value=\"(?<state>[^\"]+)\"").Groups["state"].Value;
        // Without a trigger id or a view state no postback can be built.
        if (trigger.Length == 0 || state.Length == 0) return null;
        using var request = new HttpRequestMessage(HttpMethod.Post, Portal)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["form_SUBMIT"] = "1",
                ["form:accordion_active"] = "1",
                ["javax.faces.ViewState"] = WebUtility.HtmlDecode(state),
                [trigger] = trigger
            })
        };
        request.Headers.Referrer = Portal;
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The redirect target goes through ReadResponseAsync, so it is subject to the same host
        // check.
        if (response.Headers.Location is { } location && (int)response.StatusCode is >= 300 and < 400)
            return await ReadResponseAsync(client, new Uri(Portal, location), MaximumPdfBytes, token);
        // A text response (for example the HTML page again) means no document was served.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType?.StartsWith("text/", StringComparison.OrdinalIgnoreCase) == true) return null;
        var contents = await ReadBytesAsync(response, MaximumPdfBytes, token);
        return IsPdf(contents) ? contents : null;
    }

    /// <summary>
    /// Makes at most four requests, which is the original plus three redirects. If the fourth
    /// response is also a redirect, the method throws.
    /// </summary>
    private static async Task<byte[]> ReadResponseAsync(HttpClient client, Uri uri, int limit, CancellationToken token)
    {
        for (var redirect = 0; redirect < 4; redirect++)
        {
            // Runs before every request, including each redirect target.
            if (!IsOfficial(uri)) throw new HrException("A origem deve ser uma ligação HTTPS do portal oficial da AGT, do MINFIN ou do Diário da República.");
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                // Resolves a relative Location against the URI that produced it.
                uri = new Uri(uri, location);
                continue;
            }
            // A non-2xx status, or a 3xx without Location, throws HttpRequestException here.
            response.EnsureSuccessStatusCode();
            return await ReadBytesAsync(response, limit, token);
        }
        throw new HrException("A ligação oficial excedeu o limite de redireccionamentos.");
    }

    private static bool IsOfficial(Uri uri)
    {
        // Requires HTTPS on port 443 with no user info. The host must be minfin.gov.ao or a
        // subdomain of it, or one of the two Diário da República hosts. The leading dot rejects a
        // host such as "xminfin.gov.ao".
        var trusted = uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
            (uri.IdnHost == "minfin.gov.ao" || uri.IdnHost.EndsWith(".minfin.gov.ao", StringComparison.Ordinal) || uri.IdnHost is "diariodarepublica.gov.ao" or "www.diariodarepublica.gov.ao");
        return trusted;
    }

    private static async Task<byte[]> ReadBytesAsync(HttpResponseMessage response, int limit, CancellationToken token)
    {
        // Rejects early on the declared length, but the loop below still enforces the limit when
        // the header is absent or too small.
        if (response.Content.Headers.ContentLength is { } length && length > limit) throw new HrException("O documento oficial excede o tamanho permitido.");
        await using var source = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var bytes = new byte[64 * 1024];
        int count;
        while ((count = await source.ReadAsync(bytes, token)) != 0)
        {
            // Checks the running total before writing, so a body of exactly the limit is accepted
            // and one more byte is not.
            if (buffer.Length + count > limit) throw new HrException("O documento oficial excede o tamanho permitido.");
            buffer.Write(bytes, 0, count);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Internal so that callers can pass bytes obtained elsewhere. The token is checked only
    /// between pages.
    /// </summary>
    internal static HrFiscalPolicy ReadPdf(byte[] pdf, int year, HrFiscalPolicy socialSecurity, CancellationToken token = default)
    {
        if (!IsPdf(pdf)) throw new HrException("O portal devolveu um ficheiro que não é um PDF oficial de IRT.");
        try
        {
            using var document = PdfDocument.Open(pdf);
            // The identity checks use only the text of the first five pages.
            var text = string.Join(' ', Enumerable.Range(1, Math.Min(document.NumberOfPages, 5)).Select(index =>
                ContentOrderTextExtractor.GetText(document.GetPage(index))));
            // Captures a number such as "7 / 25"; spaces are removed later to give "7/25".
            var law = Match(text, "\\bLei\\s+n[^\\d\\s/]*[ .º°�]*\\s*(?<law>[0-9]+\\s*/\\s*[0-9]{2,4})")
                .Groups["law"].Value;
            // The year must appear within 65 characters after "orçamento geral do estado",
            // following either "exercício económico de" or "OGE".
            var approvesOge = Match(text, $"orçamento\\s+geral\\s+do\\s+estado[\\s\\S]{{0,65}}(?:exercício\\s+económico\\s+de\\s+|\\boge\\s+){year}\\b");
            var gazette = Match(text, "Diário\\s+da\\s+República");
            if (law.Length == 0 || !approvesOge.Success || !gazette.Success)
                throw new HrException($"O PDF deve ser o diploma publicado em Diário da República para o exercício de {year}.");

            // Once a page states entry into force on 1 January of the year, the flag stays set, so
            // the table may sit on that page or any later one within the first 100.
            var janeiroInText = false;
            for (var index = 1; index <= Math.Min(document.NumberOfPages, 100); index++)
            {
                token.ThrowIfCancellationRequested();
                var page = ContentOrderTextExtractor.GetText(document.GetPage(index));
                janeiroInText |= Match(page, $"entra\\s+em\\s+vigor\\s+a\\s+1\\s+de\\s+janeiro\\s+de\\s+{year}\\b").Success;
                var table = Match(page, "Tabela\\s+(?:do|de)\\s+IRT\\b");
                // The first page that has the table heading plus a Group A or exemption phrase is
                // the only one parsed; a ReadBrackets failure there is not retried on later pages.
                if (!table.Success || !janeiroInText || !Match(page, "isento\\s+de\\s+pagamento\\s+de\\s+IRT|grupo\\s+A\\b").Success) continue;
                // Only the text after the heading is parsed, so earlier band mentions on the page
                // are ignored.
                var brackets = ReadBrackets(page[(table.Index + table.Length)..]);
                // The INSS settings are copied from the socialSecurity argument; only the brackets
                // and the source description come from the PDF.
                var policy = new HrFiscalPolicy("AO", "A", new DateOnly(year, 1, 1),
                    $"Lei n.º {law.Replace(" ", "", StringComparison.Ordinal)} · OGE {year} · Tabela de IRT (Grupo A)",
                    socialSecurity.EmployeeInssPercent, socialSecurity.EmployerInssPercent, socialSecurity.DeductEmployeeInssFromIrt,
                    brackets) { UseExactIrtThresholds = true };
                policy.Validate();
                return policy;
            }
            // Reached when none of the first 100 pages qualifies.
            throw new HrException("O PDF oficial não apresenta uma tabela de IRT do Grupo A reconhecível com vigência em Janeiro. Utilize o modelo CSV.");
        }
        catch (Exception exception) when (exception is not HrException and not OperationCanceledException and not OutOfMemoryException and not RegexMatchTimeoutException)
        {
            // Wraps PdfPig parse errors and numeric overflow. HrException, cancellation,
            // out-of-memory and regex timeouts are left to propagate.
            throw new HrException("Não foi possível ler a tabela do PDF oficial. Utilize o modelo CSV.", exception);
        }
    }

    private static HrBracket[] ReadBrackets(string text)
    {
        // Matches headings such as "3º Escalão" or "3. Escalão", capturing 3.
        var markers = Regex.Matches(text, "(?<number>[0-9]{1,2})\\s*[º°ª.]\\s*Escalão\\b", RegexOptions.IgnoreCase, RegexTimeout);
        // Accepts between 2 and 100 bands.
        if (markers.Count is < 2 or > 100) throw new HrException("Confira os escalões do PDF no modelo CSV.");
        // The whole segment between two headings must be a single row of the form "Acima de L até
        // U Parcela Fixa F P % Excesso de E". Thousands groups may be separated by spaces, NBSP or
        // narrow NBSP. U may be missing for the open-ended top band.
        const string rowPattern = "^\\s*Acima\\s+de\\s+(?<lower>[0-9]+(?:[ \\u00A0\\u202F]+[0-9]{3})*)\\s+até\\s*(?<upper>[0-9]+(?:[ \\u00A0\\u202F]+[0-9]{3})*)?\\s*Parcela\\s+Fixa\\s+(?<fixed>[0-9]+(?:[ \\u00A0\\u202F]+[0-9]{3})*)\\s*(?:(?<percent>[0-9]+(?:[,\\.][0-9]+)?)\\s*%)?\\s*Excesso\\s+de\\s*(?<excess>[0-9]+(?:[ \\u00A0\\u202F]+[0-9]{3})*)?\\s*$";
        var brackets = new List<HrBracket>();
        for (var index = 0; index < markers.Count; index++)
        {
            var marker = markers[index];
            // A segment runs up to the next heading, and the last one runs to the end of the text.
            var end = index + 1 < markers.Count ? markers[index + 1].Index : text.Length;
            var rows = Match(text[(marker.Index + marker.Length)..end], rowPattern);
            // Bands must be numbered 1, 2, 3… in order. Only the first band may omit the rate and
            // the excess.
            if (!rows.Success || Integer(marker.Groups["number"].Value) != index + 1 || (index > 0 && (!rows.Groups["percent"].Success || !rows.Groups["excess"].Success)))
                throw new HrException($"O escalão {index + 1} do PDF não pôde ser lido com segurança. Utilize o modelo CSV.");
            var lower = Integer(rows.Groups["lower"].Value);
            var excess = rows.Groups["excess"].Success ? Integer(rows.Groups["excess"].Value) : 0;
            // For example, "Acima de 150 000 … Excesso de 150 000" passes. A first band without an
            // excess passes only if its lower limit is 0.
            if (excess != lower) throw new HrException($"Confira o limite e o excesso do escalão {index + 1} no PDF.");
            // A comma decimal such as "16,5" becomes 16.5.
            var percent = rows.Groups["percent"].Success
                ? decimal.Parse(rows.Groups["percent"].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)
                : 0m;
            // Only the first band includes its lower limit; every later band starts just above it.
            brackets.Add(new HrBracket(index == 0 ? lower : checked(lower + 1), rows.Groups["upper"].Success ? Integer(rows.Groups["upper"].Value) : null,
                Integer(rows.Groups["fixed"].Value), percent, excess));
        }
        // The brackets are returned in the order of their band numbers.
        return brackets.ToArray();
    }

    /// <summary>
    /// Keeps only ASCII digits, so "1 000 000" with any separator parses as 1000000. A value beyond
    /// long's range throws OverflowException, which ReadPdf wraps.
    /// </summary>
    private static long Integer(string value) => long.Parse(string.Concat(value.Where(char.IsAsciiDigit)),
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The matching is case-insensitive and culture-invariant.
    /// </summary>
    private static Match Match(string text, string pattern) => Regex.Match(text, pattern,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// Checks for the "%PDF-" header at offset 0. Nothing beyond the header is verified here.
    /// </summary>
    private static bool IsPdf(byte[] contents) => contents.AsSpan().StartsWith("%PDF-"u8);
}
