namespace Zenvitor.Erp.Application.Operations;

/// <summary>O pagamento de um funcionário num mês: a data o quando, a referência o como; revertido depois para não voltar a surgir como em cobrança.</summary>
public sealed record HrPayment(long EmployeeId, DateOnly Date, string Reference, string Operator, bool Reversed = false)
{
    /// <summary>
    /// Each link stays null unless an initializer sets it; with-copies keep them.
    /// </summary>
    public int? BankMovementId { get; init; }
    public int? ReversalMovementId { get; init; }
    public int? BankAccountId { get; init; }
}
