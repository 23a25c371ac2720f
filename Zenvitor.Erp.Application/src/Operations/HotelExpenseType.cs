/*
 * Expense type record whose parameterless constructor gives a zero id and price and empty strings.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HotelExpenseType(int Id, string Name, string Article, decimal UnitPrice)
{
    public HotelExpenseType()
        : this(0, "", "", 0m)
    {
    }
}
