using System.Text;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;

namespace Zenvitor.Tests;

/// <summary>
/// The IRT table import from the tax portal (005 AgtIrtPublication): the Group A table of the
/// published budget law, in a PDF written here with the wording the reader looks for.
/// </summary>
public sealed class AgtIrtPublicationTests
{
    private static readonly HrFiscalPolicy InForce = new("AO", "A", new DateOnly(2025, 1, 1), "OGE 2025", 3m, 8m, true, []);

    [Fact]
    public async Task The_group_A_table_is_read_from_the_official_pdf_with_the_inss_rates_in_force()
    {
        var policy = AgtIrtPublication.ReadPdf(Pdf(), 2026, InForce);
        Assert.Equal(("AO", "A", new DateOnly(2026, 1, 1), "Lei n.º 14/2025 · OGE 2026 · Tabela de IRT (Grupo A)"),
            (policy.Country, policy.Group, policy.EffectiveFrom, policy.Reference));
        Assert.Equal([new HrBracket(0, 150_000, 0, 0, 0), new(150_001, 200_000, 12_500, 16, 150_000), new(200_001, null, 20_500, 18, 200_000)],
            policy.Brackets);
        Assert.Equal((3m, 8m, true, true), (policy.EmployeeInssPercent, policy.EmployerInssPercent, policy.DeductEmployeeInssFromIrt, policy.UseExactIrtThresholds));
        // The law must approve the budget of the year asked for, and a link must be on the official hosts.
        Assert.Throws<HrException>(() => AgtIrtPublication.ReadPdf(Pdf(), 2027, InForce));
        await Assert.ThrowsAsync<HrException>(() => AgtIrtPublication.ReadAsync(2026, "https://example.com/oge-2026.pdf", InForce, default));
    }

    /// <summary>One page, Helvetica with WinAnsi encoding, one text line per row.</summary>
    internal static byte[] Pdf(params string[] lines)
    {
        if (lines.Length == 0) lines = ["Diário da República", "Lei n.º 14/2025", "Aprova o Orçamento Geral do Estado para o exercício económico de 2026",
            "A presente lei entra em vigor a 1 de Janeiro de 2026.", "Tabela de IRT do grupo A",
            "1º Escalão", "Acima de 0 até 150 000 Parcela Fixa 0 Excesso de 0",
            "2º Escalão", "Acima de 150 000 até 200 000 Parcela Fixa 12 500 16% Excesso de 150 000",
            "3º Escalão", "Acima de 200 000 até Parcela Fixa 20 500 18% Excesso de 200 000"];
        var text = string.Concat(lines.Select((line, i) => $"BT /F1 10 Tf 40 {780 - 20 * i} Td ({line}) Tj ET\n"));
        string[] objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(text)} >>\nstream\n{text}endstream"];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = objects.Select((item, i) => { var at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{item}\nendobj\n"); return at; }).ToArray();
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(at => $"{at:D10} 00000 n \n")))
            .Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
