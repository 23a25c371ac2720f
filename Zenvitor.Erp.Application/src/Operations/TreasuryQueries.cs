using Zenvitor.Fiscal.Core;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Documento comercial com montante pendente.</summary>
public sealed record TreasuryOpenDocument(int Id, string Number, DateTime Date, DateTime? DueDate, string Currency, decimal Total, decimal Pending)
{
    /// <summary>
    /// Parameterless form for callers that fill values later; strings start empty rather than null,
    /// DueDate stays null and Total and Pending are zero.
    /// </summary>
    public TreasuryOpenDocument() : this(0, "", default, null, "", 0m, 0m) { }
}

/// <summary>Linha de extrato, opcionalmente ligada a um documento ou a uma operacao.</summary>
public sealed record TreasuryStatementLine(DateTime? Date, string Reference, string Description, string Currency, decimal Debit, decimal Credit, int? DocumentId, long? OperationId)
{
    /// <summary>
    /// Empty default line: no date, zero debit and credit, and null DocumentId and OperationId, so
    /// it is linked to nothing.
    /// </summary>
    public TreasuryStatementLine() : this(null, "", "", "", 0m, 0m, null, null) { }
}

/// <summary>Extrato: linhas e documentos em aberto num unico conjunto.</summary>
public sealed record TreasuryStatement(IReadOnlyList<TreasuryStatementLine> Lines, IReadOnlyList<TreasuryOpenDocument> Documents);

/// <summary>Orcamento de tesouraria: valor por ano, eixo e fluxo, com versao.</summary>
public sealed record TreasuryBudget(int Year, TreasuryDimensionKind Dimension, int DimensionId, TreasuryFlow Flow, string Currency, decimal Amount, int Version = 0);
