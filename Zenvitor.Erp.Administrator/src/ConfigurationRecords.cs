/*
 * Declares the record for a configuration row, with an all-default constructor, and a tax choice
 * pairing an id with a name.
 */
namespace Zenvitor.Erp.Administrator;

internal sealed record ConfigurationRecord(
    int Id,
    string Name,
    string FiscalCode,
    int? TaxId,
    decimal? Rate,
    string Region,
    string Reason)
{
    public ConfigurationRecord() : this(0, "", "", null, null, "", "")
    {
    }
}

internal sealed record TaxChoice(int Id, string Name);
