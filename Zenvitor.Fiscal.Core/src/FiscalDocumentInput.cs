/*
 * Immutable input records: a document holds its context and lines, with global discount percent
 * and charges defaulting to zero, and each line lists its own rules.
 */
namespace Zenvitor.Fiscal.Core;

public sealed record FiscalLineInput(
    string Key,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    IReadOnlyList<FiscalRule> Rules,
    decimal? LineDiscountAmount = null);

public sealed record FiscalDocumentInput(
    FiscalContext Context,
    IReadOnlyList<FiscalLineInput> Lines,
    decimal GlobalDiscountPercent = 0m,
    decimal Charges = 0m);
