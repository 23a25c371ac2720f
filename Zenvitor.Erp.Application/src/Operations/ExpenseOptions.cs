/*
 * Holds immutable lookup data for expenses: a key that pairs a storage kind with a numeric id, and
 * option records for counterparties, document types and taxes. Each option record has a
 * parameterless constructor that fills empty strings, zero or null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Zenvitor.Erp.Application.Operations;

public readonly record struct ExpenseKey(ExpenseStorageKind Storage, long Id)
{
    public static ExpenseKey Internal(long id) => new(ExpenseStorageKind.Internal, id);
    /// <summary>
    /// Legacy ids arrive as int and are widened to the long Id.
    /// </summary>
    public static ExpenseKey Legacy(int id) => new(ExpenseStorageKind.Legacy, id);
}

public sealed record ExpenseOption(
    int? Id,
    string Code,
    string Name)
{
    public ExpenseOption() : this(null, "", "")
    {
    }

    /// <summary>
    /// Returns Name unchanged.
    /// </summary>
    public string DisplayName => Name;

    public string TaxId { get; init; } = "";

    public string TaxCountryCode { get; init; } = "";
    public string Address { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
}

public sealed record ExpenseDocumentType(
    int Id,
    string Code,
    string Name,
    bool RequiresSettlement,
    int FinancialDirection)
{
    public ExpenseDocumentType() : this(0, "", "", false, 0)
    {
    }
}

public sealed record ExpenseTaxOption(
    int Id,
    string Code,
    string Name,
    decimal? Rate)
{
    /// <summary>
    /// Rate defaults to null, not to a zero rate.
    /// </summary>
    public ExpenseTaxOption() : this(0, "", "", null)
    {
    }
}
