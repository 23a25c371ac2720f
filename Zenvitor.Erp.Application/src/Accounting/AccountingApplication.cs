/*
 * Describes legacy sales and purchase documents for a read-only audit, and gives the accounting
 * module's Portuguese labels and permission keys. An AccountingHistoryFilter asks for one year,
 * one month, an optional kind and a page, with the page defaulting to 0. The answer is an
 * AccountingHistoryPage holding that page's documents and the total number of matches. Each
 * document works out its key, reference, category and status from its own fields. The catalog
 * turns enum values into text, and any value its switch does not list throws
 * ArgumentOutOfRangeException.
 */
using Zenvitor.Erp.Application;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Application.Accounting;

/// <summary>A paginated legacy fiscal-document search.</summary>
public sealed record AccountingHistoryFilter(
    int Year,
    int Month,
    AccountingDocumentKind? Kind = null,
    int Page = 0)
{
    /// <summary>
    /// Fixed number of documents per page. The filter has no size field, so every page request uses
    /// this value.
    /// </summary>
    public const int PageSize = 100;
}

/// <summary>A legacy sales/purchase document exposed for read-only audit.</summary>
public sealed record AccountingSourceDocument(
    int Id,
    DateTime Date,
    string TypeCode,
    string Number,
    string FiscalCode,
    AccountingDocumentKind Kind,
    string Party,
    string Currency,
    decimal? Tax,
    decimal? Total,
    bool IsVoided,
    string ExternalReference)
{
    public DocumentKey Key => DocumentKey.Legacy(Id);
    /// <summary>
    /// Trim drops the separating space when Number is empty. For example, TypeCode "FT" with an
    /// empty Number gives "FT", not "FT ".
    /// </summary>
    public string Reference => $"{TypeCode} {Number}".Trim();
    /// <summary>
    /// Throws for any kind that CategoryName does not list, so reading this property can fail.
    /// </summary>
    public string Category => CategoryName(Kind);
    /// <summary>
    /// The status is only one of these two Portuguese labels, chosen by the voided flag alone.
    /// </summary>
    public string Status => IsVoided ? "Anulado" : "Registado";

    /// <summary>
    /// Covers the six listed document kinds. Any other value throws instead of falling back to a
    /// default label.
    /// </summary>
    public static string CategoryName(AccountingDocumentKind kind) => kind switch
    {
        AccountingDocumentKind.Sales => "Vendas",
        AccountingDocumentKind.Purchases => "Compras",
        AccountingDocumentKind.CustomerReceipts => "Recebimentos",
        AccountingDocumentKind.SupplierPayments => "Pagamentos",
        AccountingDocumentKind.SalesCredits => "Notas de crédito de vendas",
        AccountingDocumentKind.PurchaseCredits => "Notas de crédito de compras",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}

/// <summary>One page of fiscal documents with the total number of matches.</summary>
public sealed record AccountingHistoryPage(
    IReadOnlyList<AccountingSourceDocument> Documents,
    long Total);

/// <summary>The product vocabulary of the accounting module.</summary>
public static class AccountingCatalog
{
    public const string Module = "Contabilidade";
    public const string PermissionPrefix = "CSharpContabilidade";

    /// <summary>
    /// Each permission adds a suffix to the prefix. View adds an empty suffix, so its key is the
    /// bare prefix "CSharpContabilidade", while Post gives "CSharpContabilidadeConfirmar".
    /// </summary>
    public static string PermissionKey(AccountingPermission permission) =>
        PermissionPrefix + permission switch
        {
            AccountingPermission.View => "",
            AccountingPermission.Prepare => "Preparar",
            AccountingPermission.Post => "Confirmar",
            AccountingPermission.Reverse => "Estornar",
            AccountingPermission.Configure => "Configuracao",
            AccountingPermission.Close => "Fechar",
            AccountingPermission.Reopen => "Reabrir",
            _ => throw new ArgumentOutOfRangeException(nameof(permission))
        };

    /// <summary>
    /// Lists the same seven permissions as PermissionKey, giving each one a readable Portuguese
    /// description in place of a key.
    /// </summary>
    public static string PermissionName(AccountingPermission permission) => permission switch
    {
        AccountingPermission.View => "Consultar lançamentos, extratos e apurações",
        AccountingPermission.Prepare => "Preparar e descartar propostas",
        AccountingPermission.Post => "Confirmar lançamentos",
        AccountingPermission.Reverse => "Estornar lançamentos",
        AccountingPermission.Configure => "Configurar contas, diários, centros e mapeamentos",
        AccountingPermission.Close => "Fechar períodos",
        AccountingPermission.Reopen => "Reabrir períodos",
        _ => throw new ArgumentOutOfRangeException(nameof(permission))
    };

    /// <summary>
    /// Labels the eight listed account roles. An unlisted role throws ArgumentOutOfRangeException.
    /// </summary>
    public static string RoleName(AccountingAccountRole role) => role switch
    {
        AccountingAccountRole.Customers => "Clientes a receber",
        AccountingAccountRole.Suppliers => "Fornecedores a pagar",
        AccountingAccountRole.Bank => "Banco",
        AccountingAccountRole.Cash => "Caixa",
        AccountingAccountRole.Sales => "Vendas e serviços",
        AccountingAccountRole.Expenses => "Despesas",
        AccountingAccountRole.InputVat => "IVA dedutível",
        AccountingAccountRole.OutputVat => "IVA das vendas",
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };
}
