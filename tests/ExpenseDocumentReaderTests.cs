/*
 * Checks that WindowsExpenseDocumentReader turns the text lines of a generated PDF into field
 * suggestions and refuses a file that is not a PDF. One temporary file is written twice and read
 * after each write. The finally block deletes it whatever the outcome.
 */
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Recognition;

namespace Zenvitor.Tests;

/// <summary>The expense document reader (005 WindowsExpenseDocumentReader): a PDF's text into suggestions.</summary>
public sealed class ExpenseDocumentReaderTests
{
    [Fact]
    public async Task A_pdf_is_read_into_suggestions_and_a_photo_is_refused()
    {
        // A GUID in the name keeps parallel runs from sharing the file.
        var path = Path.Combine(Path.GetTempPath(), $"zt-expense-{Guid.NewGuid():N}.pdf");
        try
        {
            // Each string becomes a line of text in the PDF. Labels such as NIF, Factura, Data and
            // Total precede the values the reader must extract.
            await File.WriteAllBytesAsync(path, AgtIrtPublicationTests.Pdf("Fornecedor Exemplo Lda", "NIF 5000123456",
                "Factura FT A/123", "Data 15/03/2026", "Total 1.140,00"));
            var result = await new WindowsExpenseDocumentReader().ReadAsync(path);
            // Suggestions are ordered by field before comparing, so the expected list must follow
            // ExpenseDocumentField order. The total 1.140,00 is expected as 1140,00, without the
            // thousands separator.
            Assert.Equal([(ExpenseDocumentField.SupplierName, "Fornecedor Exemplo Lda"), (ExpenseDocumentField.TaxId, "5000123456"),
                    (ExpenseDocumentField.DocumentNumber, "FT A/123"), (ExpenseDocumentField.DocumentDate, "15/03/2026"),
                    (ExpenseDocumentField.TotalAmount, "1140,00")],
                result.Suggestions.Select(suggestion => (suggestion.Field, suggestion.Value)).OrderBy(pair => pair.Field));
            // The same path now holds four bytes with no PDF content, which the reader must reject
            // with its own exception type.
            await File.WriteAllBytesAsync(path, [0xFF, 0xD8, 0xFF, 0xE0]);
            await Assert.ThrowsAsync<ExpenseDocumentReadException>(() => new WindowsExpenseDocumentReader().ReadAsync(path));
        }
        finally { File.Delete(path); }
    }
}
