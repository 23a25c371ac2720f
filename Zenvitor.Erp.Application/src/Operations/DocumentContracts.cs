/*
 * Small records carry new-document defaults with warnings, a price-list choice with an optional
 * warning, and issuer details for printing.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentNewDefaults(
    DocumentHeader Header,
    IReadOnlyList<string> Warnings);

public sealed record DocumentPriceContext(
    int? PriceListId,
    string? Warning);

public sealed record DocumentPrintIssuer(
    string Address,
    string TaxId,
    string Telephone,
    string Email);
