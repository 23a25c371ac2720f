/*
 * Keeps an internal register of expenses in MySQL beside a legacy invoice store that it only
 * reads, and serves the catalogs, pages and single records a client needs to browse and edit them.
 * Every read opens its own connection, starts a read-only repeatable-read transaction, resolves
 * the operator's permissions through ReadAccess and filters results by document-type and warehouse
 * keys. Every change goes through Write. Write claims an operation id, runs one mutation delegate
 * under row locks, re-reads the permissions to confirm nothing moved, stores the result for replay
 * and commits. Internal rows carry a row_version for optimistic concurrency, and each change
 * leaves an audit row with before and after JSON.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
using System.Data.Common;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// Registo de despesas próprio e reversível. Não altera stocks nem cria factura,
/// movimento bancário, IVA ou diários ERP.
/// </summary>
public sealed class MySqlExpenseService : IExpenseService
{
    /// <summary>
    /// Source of connections. Each public call opens and disposes its own connection, so no
    /// connection or transaction is shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Gate for all writes. When it is false, CanEditExpenses is false, so the catalog and records
    /// offer no create, edit, cancel or configure rights, and every write delegate throws an access
    /// error.
    /// </summary>
    private readonly bool _editingEnabled;
    /// <summary>
    /// Supplies the signed-in operator. When it is absent, ReadAccess throws on every call, reads
    /// included, and CanEditExpenses is false.
    /// </summary>
    private readonly Func<CancellationToken, Task<OperatorProfile?>>? _operatorProvider;
    public MySqlExpenseService(IDbConnectionFactory factory, bool editingEnabled = false,
        Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider = null)
    {
        _factory = factory; _editingEnabled = editingEnabled; _operatorProvider = operatorProvider;
    }
    /// <summary>
    /// Only the service-level half of each right. The operator's permission keys are combined with
    /// it separately wherever create, edit, cancel or configure rights are computed.
    /// </summary>
    public bool CanEditExpenses => _editingEnabled && _operatorProvider is not null;
    /// <summary>
    /// Maps one facturas_tipo row. Level is the type's authorisation level, and a null Level makes
    /// CanReadType deny the type whatever keys the operator holds.
    /// </summary>
    private sealed class TypeRow { public int Id { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public int? Level { get; set; } }
    /// <summary>
    /// Maps one internal expense row. The amount columns are the totals calculated at save time,
    /// and ReadOwn returns them as stored rather than recalculating them from the payload snapshot.
    /// </summary>
    private sealed class OwnRow { public long Id { get; set; } public long Version { get; set; } public string State { get; set; } = ""; public string Payload { get; set; } = ""; public string Author { get; set; } = ""; public DateTime CreatedAt { get; set; } public string? CancellationReason { get; set; } public decimal Net { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public decimal Withholding { get; set; } public decimal Payable { get; set; } }
    /// <summary>
    /// Maps the single configuration row of a company. Version drives the optimistic check in
    /// saving and resetting the configuration.
    /// </summary>
    private sealed class ConfigurationRow { public long Version { get; set; } public string Payload { get; set; } = ""; }
    /// <summary>
    /// Storage holds the literal 0 for internal and 1 for legacy rows, as emitted by the union in
    /// GetExpensesAsync, and is cast back to ExpenseStorageKind. Those literals must therefore stay
    /// equal to the enum's integer values.
    /// </summary>
    private sealed class ListKey { public int Storage { get; set; } public long Id { get; set; } public DateTime Date { get; set; } }
    /// <summary>
    /// Amounts are typed as object so Money can accept whatever numeric type the driver returns.
    /// For legacy rows they are left empty by the query and filled in afterwards from summed lines.
    /// </summary>
    private sealed class ExpenseListRaw { public long Id { get; set; } public DateTime Date { get; set; } public string Reference { get; set; } = ""; public string Supplier { get; set; } = ""; public string Currency { get; set; } = ""; public object? Net { get; set; } public object? Tax { get; set; } public object? Total { get; set; } public string State { get; set; } = ""; public int TypeId { get; set; } }
    /// <summary>
    /// Maps one legacy line's recorded net and tax. The rows are grouped by DocumentId when list
    /// totals are built.
    /// </summary>
    private sealed class LegacyAmount { public long DocumentId { get; set; } public object? Net { get; set; } public object? Tax { get; set; } }
    /// <summary>
    /// Maps the header of a legacy invoice. Cancelled comes from ANULADA and only changes the state
    /// label shown.
    /// </summary>
    private sealed class LegacyHeader { public int Id { get; set; } public DateTime Date { get; set; } public int TypeId { get; set; } public int WarehouseId { get; set; } public int? EntityId { get; set; } public string Reference { get; set; } = ""; public string Supplier { get; set; } = ""; public string TaxId { get; set; } = ""; public string Address { get; set; } = ""; public string Email { get; set; } = ""; public string Phone { get; set; } = ""; public string Currency { get; set; } = ""; public string Notes { get; set; } = ""; public string SourceHash { get; set; } = ""; public int? ProjectId { get; set; } public bool Cancelled { get; set; } }
    /// <summary>
    /// Maps one legacy line. CostCentreId is read from the Veiculo_ID column, and the amounts stay
    /// untyped for Money.
    /// </summary>
    private sealed class LegacyLine { public int Id { get; set; } public string Code { get; set; } = ""; public string Description { get; set; } = ""; public int? CostCentreId { get; set; } public int? WarehouseId { get; set; } public int? TaxId { get; set; } public object? Net { get; set; } public object? Tax { get; set; } }
    private const string LegacyEligible = """
        t.COD_Permissao=1 AND t.DocLiquidacao=0 AND t.FINANCEIRO_TIPO_ID IN(1,-1)
        AND f.SUB_UNIDADE_ID IN @warehouses AND f.TIPO_ID IN @types
        AND EXISTS(SELECT 1 FROM facturas_itens ei JOIN produtos ep ON ep.CODIGO=ei.P_CODIGO JOIN produtos_tipo et ON et.ID=ep.TIPO_ID
            WHERE ei.FACTURA_ID=f.ID AND et.COD_Permissao=1 AND COALESCE(ei.linhaRemovida,0)=0)
        """;
    /// <summary>
    /// Every query goes through this helper, so all statements share a 60-second timeout, the
    /// caller's transaction and its cancellation token.
    /// </summary>
    private static CommandDefinition Cmd(string sql, object? args, DbTransaction? tx, CancellationToken ct)
        => new(sql, args, tx, commandTimeout: 60, cancellationToken: ct);
    /// <summary>
    /// Returns the catalog as seen by the current operator. Nothing is written.
    /// </summary>
    public async Task<ExpenseCatalog> GetExpenseCatalogAsync(CancellationToken cancellationToken = default)
    {
        await using var cn = await _factory.OpenConnectionAsync(cancellationToken);
        // Issued before BeginTransaction because MySQL applies a plain SET TRANSACTION only to the
        // next transaction. Repeatable read then lets the permission and catalog queries see one
        // snapshot.
        await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY", cancellationToken: cancellationToken));
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken);
        // Passing false reads the permission rows without share locks, because nothing is changed
        // on this path.
        var access = await ReadAccess(cn, tx, false, cancellationToken);
        var result = await Catalog(cn, tx, access, cancellationToken);
        await tx.CommitAsync(cancellationToken); return result;
    }

    /// <summary>
    /// Builds the option lists for the editor inside the caller's transaction. PreviewExpenseAsync
    /// and the save and configuration writes reuse it, so drafts and defaults are validated against
    /// exactly what the operator is allowed to pick.
    /// </summary>
    private async Task<ExpenseCatalog> Catalog(DbConnection cn, DbTransaction tx, Access access, CancellationToken ct)
    {
        // Nine result sets in a fixed order, and the ReadAsync calls below must consume them in
        // the same order. @level limits types and rubric articles to the operator's authorisation
        // level. Rubrics and projects are capped at 5000 rows and entities at 1000. The last set
        // is the company's own currency code.
        using var reads = await cn.QueryMultipleAsync(Cmd("""
            SELECT ID Id,COALESCE(CONVERT(TIPO USING utf8mb4),'') Code,COALESCE(CONVERT(DESCRICAO USING utf8mb4),'') Name,
                LiquidacaoObrigatoria<>0 RequiresSettlement,FINANCEIRO_TIPO_ID FinancialDirection
            FROM facturas_tipo WHERE COD_Permissao=1 AND DocLiquidacao=0 AND FINANCEIRO_TIPO_ID IN(1,-1) AND NivelAutorizacao<=@level ORDER BY DESCRICAO,ID;
            SELECT p.CODIGO Code,COALESCE(CONVERT(p.NOME USING utf8mb4),'') Name,p.ID ArticleId FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID
                WHERE t.COD_Permissao=1 AND p.DESCONTINUADO=0 AND p.NivelAutorizacao<=@level AND TRIM(COALESCE(p.CODIGO,''))<>'' ORDER BY p.NOME,p.ID LIMIT 5000;
            SELECT ID Id,COALESCE(CONVERT(Codigo USING utf8mb4),'') Code,COALESCE(CONVERT(Motivo USING utf8mb4),'') Name,Taxa Rate FROM facturas_iva_isencao ORDER BY ID;
            SELECT ID Id,'' Code,COALESCE(CONVERT(NOME USING utf8mb4),'') Name FROM sub_unidades WHERE ID>0 AND UNIDADE_ID=@company ORDER BY NOME,ID;
            SELECT ID Id,'' Code,COALESCE(CONVERT(Nome USING utf8mb4),'') Name FROM centrosdecusto WHERE ID>0 ORDER BY Nome,ID;
            SELECT ID Id,COALESCE(CONVERT(CODIGO USING utf8mb4),'') Code,COALESCE(NULLIF(CONVERT(DESTINADA_A USING utf8mb4),''),CONVERT(NUMERO USING utf8mb4),CAST(ID AS CHAR CHARACTER SET utf8mb4)) Name FROM projectos WHERE ID>0 ORDER BY ID DESC LIMIT 5000;
            SELECT NULL Id,CODIGO Code,CONCAT(CONVERT(CODIGO USING utf8mb4),' — ',COALESCE(CONVERT(MOEDA USING utf8mb4),'')) Name FROM moedas ORDER BY CODIGO;
            SELECT c.ID Id,COALESCE(CONVERT(c.CODIGO USING utf8mb4),'') Code,COALESCE(CONVERT(c.NOME USING utf8mb4),'') Name,
                COALESCE(CONVERT(c.NIF USING utf8mb4),'') TaxId,COALESCE(CONVERT(p.CODIGO USING utf8mb4),'') TaxCountryCode,
                COALESCE(CONVERT(c.M_Morada USING utf8mb4),'') Address,COALESCE(CONVERT(c.M_Email USING utf8mb4),'') Email,COALESCE(CONVERT(c.M_Telefone USING utf8mb4),'') Phone
            FROM clientes c LEFT JOIN paises p ON p.ID=c.idNacionalidade WHERE c.ID>0 AND c.ClienteAnulado=0 ORDER BY c.NOME,c.ID LIMIT 1000;
            SELECT MOEDA_CODIGO FROM unidades WHERE ID=@company;
            """, new { level = access.Level, company = access.CompanyId }, tx, ct));
        // A type is listed only when a DocTipo key grants view, add or edit on it. Delete alone
        // does not list it.
        var types = (await reads.ReadAsync<ExpenseDocumentType>())
            .Where(t => access.Document(t.Id, t.Code, "view") || access.Document(t.Id, t.Code, "add") || access.Document(t.Id, t.Code, "edit")).ToArray();
        var rubrics = (await reads.ReadAsync<ExpenseRubric>()).AsList();
        var taxes = (await reads.ReadAsync<ExpenseTaxOption>()).AsList();
        // Warehouses are limited to the company's sub-units that an Armazem key names. Rows
        // without an id are dropped.
        var warehouses = (await reads.ReadAsync<ExpenseOption>()).Where(w => w.Id is { } id && access.Warehouse(id)).ToArray();
        var costCentres = (await reads.ReadAsync<ExpenseOption>()).AsList();
        var projects = (await reads.ReadAsync<ExpenseOption>()).AsList();
        var currencies = (await reads.ReadAsync<ExpenseOption>()).AsList();
        var entities = (await reads.ReadAsync<ExpenseOption>()).AsList();
        // A missing row or a null code gives an empty string. Surrounding spaces are trimmed so
        // the code can be compared with the currency catalog.
        var companyCurrency = (await reads.ReadAsync<string>()).SingleOrDefault()?.Trim() ?? "";
        var warnings = new List<string>();
        // Case-insensitive match. When the company's currency is missing from moedas, it is
        // blanked so that no proposed default points to a currency that cannot be selected, and a
        // warning explains why.
        if (!currencies.Any(c => c.Code.Equals(companyCurrency, StringComparison.OrdinalIgnoreCase)))
        {
            companyCurrency = "";
            warnings.Add("A moeda da empresa não está disponível no catálogo. Configure-a no Administrador.");
        }
        // At most one configuration row exists per company, keyed by company_id.
        var configRow = await cn.QuerySingleOrDefaultAsync<ConfigurationRow>(Cmd("""
            SELECT row_version Version,payload_json Payload FROM zenvitor_expense_configuration WHERE company_id=@company
            """, new { company = access.CompanyId }, tx, ct));
        // Without a stored row, a default is proposed: the company currency, plus a warehouse only
        // when exactly one is accessible. A stored payload keeps its own fields but takes Version
        // from the row, so the client's next save sends the version the row actually has.
        var configuration = configRow is null
            ? new ExpenseBaseConfiguration
            {
                CurrencyCode = companyCurrency,
                WarehouseId = warehouses.Length == 1 ? warehouses[0].Id : null
            }
            : ReadJson<ExpenseBaseConfiguration>(configRow.Payload) with { Version = configRow.Version };
        // RequiresSettlement is read from LiquidacaoObrigatoria. Such types are still offered, and
        // a warning is added once if any are present.
        if (types.Any(t => t.RequiresSettlement)) warnings.Add("Alguns tipos exigem liquidação no ERP antigo. Este registo interno não executa pagamentos nem altera caixa ou banco.");
        // A count equal to the query's LIMIT of 1000 is treated as possibly truncated.
        if (entities.Count == 1000) warnings.Add("A lista inicial de entidades está limitada a 1.000 registos; o nome e NIF do documento de origem podem ser registados sem criar uma entidade.");
        // Each right needs both CanEditExpenses and the matching module key. Configuring uses the
        // same edit key as editing.
        return new()
        {
            CanCreate = CanEditExpenses && access.Add,
            CanEdit = CanEditExpenses && access.Edit,
            CanCancel = CanEditExpenses && access.Cancel,
            CanConfigure = CanEditExpenses && access.Edit,
            DocumentTypes = types,
            Rubrics = rubrics,
            Taxes = taxes,
            Warehouses = warehouses,
            CostCentres = costCentres,
            Projects = projects,
            Currencies = currencies,
            Entities = entities,
            CompanyCurrencyCode = companyCurrency,
            Configuration = configuration,
            Warnings = warnings
        };
    }
    /// <summary>
    /// Calculates and validates a draft without saving it.
    /// </summary>
    public async Task<ExpensePreview> PreviewExpenseAsync(ExpenseDraft draft, CancellationToken cancellationToken = default)
    {
        // The calculation needs no database, so it runs before the connection is opened.
        var calculation = ExpenseCalculationService.Calculate(draft);
        await using var cn = await _factory.OpenConnectionAsync(cancellationToken);
        await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY", cancellationToken: cancellationToken));
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken);
        var access = await ReadAccess(cn, tx, false, cancellationToken);
        var catalogs = await Catalog(cn, tx, access, cancellationToken);
        // previous is null, so every reference is checked against the current catalog as for a new
        // expense. Distinct drops messages that the calculator and the validator both produce.
        var errors = calculation.Errors.Concat(ValidateDraft(draft, null, catalogs)).Distinct().ToArray();
        await tx.CommitAsync(cancellationToken);
        // Catalog warnings, such as a missing company currency, are merged into the preview's own
        // warnings.
        return calculation with { Errors = errors, Warnings = calculation.Warnings.Concat(catalogs.Warnings).Distinct().ToArray() };
    }

    /// <summary>
    /// Loads one expense of either kind. It returns null when the key is invalid or the record is
    /// missing, and throws when the operator may not see the record.
    /// </summary>
    public async Task<ExpenseRecord?> GetExpenseAsync(ExpenseKey key, CancellationToken cancellationToken = default)
    {
        // Invalid keys return null without touching the database: ids of zero or below, storage
        // values outside the enum, and legacy ids above int.MaxValue, because legacy documents use
        // int ids.
        if (key.Id <= 0 || !Enum.IsDefined(key.Storage) || key.Storage == ExpenseStorageKind.Legacy && key.Id > int.MaxValue) return null;
        await using var cn = await _factory.OpenConnectionAsync(cancellationToken);
        await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY", cancellationToken: cancellationToken));
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken);
        var access = await ReadAccess(cn, tx, false, cancellationToken);
        // Internal reads go through ReadOwn without locks. The checked cast for legacy keys cannot
        // fail, because the range test above has already passed.
        var value = key.Storage == ExpenseStorageKind.Internal ? await ReadOwn(cn, tx, key.Id, access, false, cancellationToken)
            : await ReadLegacy(cn, tx, checked((int)key.Id), access, cancellationToken);
        await tx.CommitAsync(cancellationToken); return value;
    }

    /// <summary>
    /// Loads one internal expense of the operator's company and rebuilds its draft from the JSON
    /// snapshot. A missing row gives null, but a row outside the operator's scope throws
    /// ExpenseAccessException. With locked set, FOR UPDATE keeps the row locked until the write
    /// transaction ends.
    /// </summary>
    private async Task<ExpenseRecord?> ReadOwn(DbConnection cn, DbTransaction tx, long id, Access access, bool locked, CancellationToken ct)
    {
        var row = await cn.QuerySingleOrDefaultAsync<OwnRow>(Cmd("""
            SELECT id Id,row_version Version,state State,payload_json Payload,actor_login Author,created_at_utc CreatedAt,cancellation_reason CancellationReason,net_amount Net,tax_amount Tax,total_amount Total,withholding_amount Withholding,payable_amount Payable FROM zenvitor_expenses WHERE id=@id AND company_id=@company
            """ + (locked ? " FOR UPDATE" : ""), new { id, company = access.CompanyId }, tx, ct));
        if (row is null) return null;
        // ReadJson throws ExpenseRuleException when the payload deserialises to null.
        var draft = ReadJson<ExpenseDraft>(row.Payload);
        var type = await Type(cn, tx, draft.DocumentTypeId, ct);
        // Scope is judged from the snapshot's type and warehouse. A type that no longer exists, a
        // type above the operator's level or without a key, and a snapshot without a warehouse all
        // deny access.
        if (type is null || !CanReadType(access, type) || draft.WarehouseId is not { } w || !access.Warehouse(w)) throw new ExpenseAccessException("O operador não tem acesso ao âmbito desta despesa.");
        // Editing needs the module edit key plus the type's edit key. Cancelling needs the module
        // key and the type's "del" key. Both also need state Registered, so a cancelled expense
        // stays read-only. Withholding and payable come from stored columns.
        return new(ExpenseKey.Internal(id), row.Version, row.State, draft,
            new ExpensePreview(row.Net, row.Tax, row.Total, row.Withholding, row.Payable, [], ["Registo interno; não emite factura nem executa pagamentos."]))
        { CanEdit = CanEditExpenses && access.Edit && access.Document(type.Id, type.Code, "edit") && row.State == "Registered", CanCancel = CanEditExpenses && access.Cancel && access.Document(type.Id, type.Code, "del") && row.State == "Registered",
            Author = row.Author, RecordedAtUtc = row.CreatedAt, CancellationReason = row.CancellationReason ?? "" };
    }

    /// <summary>
    /// Returns the stored original file of an internal expense. It returns null for an id of zero
    /// or below, a missing expense or an expense without an attachment.
    /// </summary>
    public async Task<byte[]?> GetExpenseAttachmentAsync(long expenseId, CancellationToken cancellationToken = default)
    {
        if (expenseId <= 0) return null;
        await using var cn = await _factory.OpenConnectionAsync(cancellationToken);
        await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY", cancellationToken: cancellationToken));
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken);
        var access = await ReadAccess(cn, tx, false, cancellationToken);
        // Going through ReadOwn applies the same company, type and warehouse checks as viewing the
        // expense, so a forbidden expense throws here too.
        var expense = await ReadOwn(cn, tx, expenseId, access, false, cancellationToken);
        if (expense?.Draft.Attachment is not { } attachment) return null;
        // The evidence row must match both the expense and the hash recorded in the current
        // snapshot. Any other evidence row kept for the same expense under a different hash is not
        // returned.
        var content = await cn.ExecuteScalarAsync<byte[]?>(Cmd("SELECT original_content FROM zenvitor_expense_evidence WHERE expense_id=@expenseId AND sha256=@hash",
            new { expenseId, hash = attachment.Sha256 }, tx, cancellationToken));
        await tx.CommitAsync(cancellationToken);
        return content;
    }
    /// <summary>
    /// Shared by snapshot and configuration payloads. A null result becomes a rule error instead of
    /// a null reference later on.
    /// </summary>
    private static T ReadJson<T>(string json) => JsonSerializer.Deserialize<T>(json) ?? throw new ExpenseRuleException("O registo interno não contém um snapshot válido.");
    /// <summary>
    /// The same view, add or edit test as the catalog, plus the type's level must be set and not
    /// above the operator's. Example: a type at level 3 read by an operator at level 2 is denied
    /// whatever keys exist.
    /// </summary>
    private static bool CanReadType(Access access, TypeRow type) => type.Level is { } level && level <= access.Level && (access.Document(type.Id, type.Code, "view") || access.Document(type.Id, type.Code, "add") || access.Document(type.Id, type.Code, "edit"));
    /// <summary>
    /// Unfiltered lookup of one type by id. It returns null when the id does not exist.
    /// </summary>
    private static Task<TypeRow?> Type(DbConnection cn, DbTransaction tx, int id, CancellationToken ct) => cn.QuerySingleOrDefaultAsync<TypeRow>(Cmd("SELECT ID Id,COALESCE(TIPO,'') Code,COALESCE(DESCRICAO,'') Name,NivelAutorizacao Level FROM facturas_tipo WHERE ID=@id", new { id }, tx, ct));
    /// <summary>
    /// Returns one page of internal and legacy rows, mixed in date order.
    /// </summary>
    public async Task<ExpensePage> GetExpensesAsync(ExpenseFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Rejects From after To, years outside 1000 to 9998, pages outside 0 to 1,000,000, page
        // sizes outside 1 to 200, and a null search or one over 150 characters. Nothing catches
        // this exception here, so it reaches the caller.
        if (filter.From > filter.To || filter.From.Year < 1000 || filter.To.Year >= 9999 || filter.Page is < 0 or > 1_000_000 || filter.PageSize is < 1 or > 200 || filter.Search is null || filter.Search.Length > 150) throw new ExpenseRuleException("Reveja o período, a pesquisa e a página das despesas.");
        await using var cn = await _factory.OpenConnectionAsync(cancellationToken);
        await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY", cancellationToken: cancellationToken));
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken);
        var access = await ReadAccess(cn, tx, false, cancellationToken);
        // Keeps every readable type as a full row, so MapList can show type names.
        var typeRows = (await cn.QueryAsync<TypeRow>(Cmd("SELECT ID Id,COALESCE(TIPO,'') Code,COALESCE(DESCRICAO,'') Name,NivelAutorizacao Level FROM facturas_tipo", null, tx, cancellationToken))).Where(t => CanReadType(access, t)).ToArray();
        // The company's warehouses, narrowed to those named by an Armazem key.
        var warehouses = (await cn.QueryAsync<int>(Cmd("SELECT ID FROM sub_unidades WHERE ID>0 AND UNIDADE_ID=@company", new { company = access.CompanyId }, tx, cancellationToken))).Where(access.Warehouse).ToArray();
        // An optional filter narrows the list to one type. If that type is not readable, the list
        // ends up empty.
        var types = typeRows.Where(t => filter.DocumentTypeId is null || t.Id == filter.DocumentTypeId).Select(t => t.Id).ToArray();
        // An empty scope returns an empty page with total 0 and a message before any expense query
        // runs.
        if (warehouses.Length == 0 || types.Length == 0) return new([], 0, filter.Page, filter.PageSize, ["O operador não tem armazéns ou tipos de documento disponíveis neste âmbito."]);
        // Legacy eligibility: the type must carry the permission flags, not be a settlement
        // document and have a financial direction of 1 or -1, and the invoice needs at least one
        // non-removed line whose product type is enabled. The period, cancelled and search filters
        // follow. The @legacy=1 term switches the whole legacy half off when IncludeLegacy is
        // false.
        const string legacyWhere = """
            t.COD_Permissao=1 AND t.DocLiquidacao=0 AND t.FINANCEIRO_TIPO_ID IN(1,-1)
            AND f.SUB_UNIDADE_ID IN @warehouses AND f.TIPO_ID IN @types
            AND EXISTS(SELECT 1 FROM facturas_itens ei JOIN produtos ep ON ep.CODIGO=ei.P_CODIGO JOIN produtos_tipo et ON et.ID=ep.TIPO_ID
                WHERE ei.FACTURA_ID=f.ID AND et.COD_Permissao=1 AND COALESCE(ei.linhaRemovida,0)=0) AND @legacy=1 AND f.DATA>=@from AND f.DATA<@until AND (@include=1 OR COALESCE(f.ANULADA,0)=0) AND (@empty=1 OR f.DocExterno LIKE @search ESCAPE '!' OR f.C_Nome LIKE @search ESCAPE '!' OR f.C_NIF LIKE @search ESCAPE '!')
            """;
        // until is midnight of the day after To, and both halves use >= from and < until, so the
        // whole To day is included. skip is checked: page 3 with size 50 skips 150 rows, and page
        // 0 is the first page.
        var args = new {
            company = access.CompanyId, from = filter.From.ToDateTime(TimeOnly.MinValue), until = filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue), types, warehouses,
            include = filter.IncludeCancelled, legacy = filter.IncludeLegacy, empty = string.IsNullOrWhiteSpace(filter.Search), search = MySqlOperationsReader.SearchPattern(filter.Search),
            take = filter.PageSize, skip = checked(filter.Page * filter.PageSize) };
        // The total is the sum of two counts built from the same predicates as the key query, so
        // it matches the union's row count.
        var total = await cn.ExecuteScalarAsync<long>(Cmd($"""
            SELECT (SELECT COUNT(*) FROM zenvitor_expenses e WHERE {"e.company_id=@company AND e.document_type_id IN @types AND e.warehouse_id IN @warehouses AND e.registration_date>=@from AND e.registration_date<@until AND (@include=1 OR e.state<>'Cancelled') AND (@empty=1 OR e.source_reference LIKE @search ESCAPE '!' OR e.supplier_name LIKE @search ESCAPE '!' OR e.supplier_tax_id LIKE @search ESCAPE '!')"})+(SELECT COUNT(*) FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE {legacyWhere})
            """, args, tx, cancellationToken));
        // Only the keys are paged. The union sorts by date descending, then by Storage so internal
        // rows come before legacy ones on the same date, then by id descending, and LIMIT/OFFSET
        // cuts the page. Details are loaded afterwards with one query per kind.
        var keys = await cn.QueryAsync<ListKey>(Cmd($"""
            SELECT 0 Storage,e.id Id,e.registration_date Date FROM zenvitor_expenses e WHERE {"e.company_id=@company AND e.document_type_id IN @types AND e.warehouse_id IN @warehouses AND e.registration_date>=@from AND e.registration_date<@until AND (@include=1 OR e.state<>'Cancelled') AND (@empty=1 OR e.source_reference LIKE @search ESCAPE '!' OR e.supplier_name LIKE @search ESCAPE '!' OR e.supplier_tax_id LIKE @search ESCAPE '!')"} UNION ALL SELECT 1 Storage,f.ID Id,f.DATA Date FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE {legacyWhere} ORDER BY Date DESC,Storage,Id DESC LIMIT @take OFFSET @skip
            """, args, tx, cancellationToken));
        var keyRows = keys.ToArray();
        var ids = keyRows.Where(k => k.Storage == (int)ExpenseStorageKind.Internal).Select(k => k.Id).ToArray();
        var legacyIds = keyRows.Where(k => k.Storage == (int)ExpenseStorageKind.Legacy).Select(k => k.Id).ToArray();
        var mapped = new Dictionary<ExpenseKey, ExpenseListRow>();
        // Internal details are filtered by company again, and each row is stored under its key for
        // reordering.
        if (ids.Length > 0) foreach (var r in await cn.QueryAsync<ExpenseListRaw>(Cmd("SELECT id Id,registration_date Date,source_reference Reference,supplier_name Supplier,currency_code Currency,net_amount Net,tax_amount Tax,total_amount Total,state State,document_type_id TypeId FROM zenvitor_expenses WHERE company_id=@company AND id IN @ids", new { company = access.CompanyId, ids }, tx, cancellationToken)))
                mapped[ExpenseKey.Internal(r.Id)] = MapList(r, ExpenseStorageKind.Internal, typeRows);
        if (legacyIds.Length > 0)
        {
            // Legacy details. The state label is derived from ANULADA, and the amounts are filled
            // in below.
            var rows = await cn.QueryAsync<ExpenseListRaw>(Cmd("""
            SELECT f.ID Id,f.DATA Date,COALESCE(f.DocExterno,'') Reference,COALESCE(f.C_Nome,'') Supplier,COALESCE(f.MOEDA_CODIGO,'') Currency,
                CASE WHEN COALESCE(f.ANULADA,0)<>0 THEN 'Anulado (legado)' ELSE 'Legado' END State,f.TIPO_ID TypeId
            FROM facturas f WHERE f.ID IN @ids
            """, new { ids = legacyIds }, tx, cancellationToken));
            // Only lines that are not removed and whose product type is enabled are counted, the
            // same rule ReadLegacy uses, so list totals agree with the single-record view.
            var lines = (await cn.QueryAsync<LegacyAmount>(Cmd("""
            SELECT i.FACTURA_ID DocumentId,i.TOTAL_ITEM Net,i.IVA_Valor Tax FROM facturas_itens i
            WHERE i.FACTURA_ID IN @ids AND COALESCE(i.linhaRemovida,0)=0
                AND EXISTS(SELECT 1 FROM produtos p JOIN produtos_tipo pt ON pt.ID=p.TIPO_ID WHERE p.CODIGO=i.P_CODIGO AND pt.COD_Permissao=1) ORDER BY i.FACTURA_ID,i.ID
            """, new { ids = legacyIds }, tx, cancellationToken))).ToLookup(line => line.DocumentId);
            foreach (var row in rows)
            {
                // A document without eligible lines gets an empty group, which SumRecorded turns
                // into null amounts.
                var own = lines[row.Id].ToArray();
                row.Net = SumRecorded(own.Select(l => l.Net)); row.Tax = SumRecorded(own.Select(l => l.Tax));
                // The total is null when either net or tax is null, or when their sum overflows.
                row.Total = AddRecorded(Money(row.Net), Money(row.Tax));
                mapped[ExpenseKey.Legacy(checked((int)row.Id))] = MapList(row, ExpenseStorageKind.Legacy, typeRows);
            }
        }
        await tx.CommitAsync(cancellationToken);
        // Rebuilds the page in key order. A key without a matching detail row is dropped, so the
        // page can then hold fewer rows than the key query returned.
        var ordered = keyRows.Select(k => new ExpenseKey((ExpenseStorageKind)k.Storage, k.Id)).Where(mapped.ContainsKey).Select(k => mapped[k]).ToArray();
        return new(ordered, total, filter.Page, filter.PageSize,
            ["Histórico legado identificado pelos tipos e rubricas configurados. Valores guardados em cada moeda; não foi efectuada conversão nem somas entre moedas."]);
    }
    /// <summary>
    /// The type name comes from the readable types and is left blank when the type is not among
    /// them.
    /// </summary>
    private static ExpenseListRow MapList(ExpenseListRaw row, ExpenseStorageKind storage, TypeRow[] types) => new(new(storage, row.Id), row.Date, row.Reference, row.Supplier, row.Currency, Money(row.Net), Money(row.Tax), Money(row.Total), row.State)
    {
        TypeName = types.FirstOrDefault(t => t.Id == row.TypeId)?.Name ?? ""
    };
    /// <summary>
    /// Builds a read-only view of one legacy invoice in the same draft shape as internal expenses.
    /// It returns null when the document does not exist or its type is not eligible, and throws
    /// when the type or warehouse is outside the operator's scope.
    /// </summary>
    private async Task<ExpenseRecord?> ReadLegacy(DbConnection cn, DbTransaction tx, int id, Access access, CancellationToken ct)
    {
        var header = await cn.QuerySingleOrDefaultAsync<LegacyHeader>(Cmd("""
            SELECT f.ID Id,f.DATA Date,f.TIPO_ID TypeId,f.SUB_UNIDADE_ID WarehouseId,f.CLIENTE_ID EntityId,
                COALESCE(f.DocExterno,'') Reference,COALESCE(f.C_Nome,'') Supplier,COALESCE(f.C_NIF,'') TaxId,
                COALESCE(f.M_Morada,'') Address,COALESCE(f.M_Email,'') Email,COALESCE(f.M_Telefone,'') Phone,
                COALESCE(f.MOEDA_CODIGO,'') Currency,COALESCE(f.OBS,'') Notes,COALESCE(f.Hash,'') SourceHash,f.idProjecto ProjectId,COALESCE(f.ANULADA,0)<>0 Cancelled
            FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID=@id AND t.COD_Permissao=1 AND t.DocLiquidacao=0 AND t.FINANCEIRO_TIPO_ID IN(1,-1)
            """, new { id }, tx, ct));
        if (header is null) return null;
        var type = await Type(cn, tx, header.TypeId, ct);
        // The count must be exactly 1, which confirms the warehouse belongs to the operator's
        // company. An Armazem key alone is not enough.
        var accessibleWarehouse = await cn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM sub_unidades WHERE ID=@warehouse AND UNIDADE_ID=@company", new { warehouse = header.WarehouseId, company = access.CompanyId }, tx, ct));
        if (type is null || !CanReadType(access, type) || !access.Warehouse(header.WarehouseId) || accessibleWarehouse != 1) throw new ExpenseAccessException("O operador não tem acesso ao documento histórico.");
        var lines = (await cn.QueryAsync<LegacyLine>(Cmd("""
            SELECT i.ID Id,i.P_CODIGO Code,COALESCE(i.DESCRICAO,'') Description,i.Veiculo_ID CostCentreId,i.ArmazemID WarehouseId,i.IVA_ID TaxId,
                i.TOTAL_ITEM Net,i.IVA_Valor Tax
            FROM facturas_itens i
            WHERE i.FACTURA_ID=@id AND EXISTS(SELECT 1 FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID WHERE p.CODIGO=i.P_CODIGO AND t.COD_Permissao=1) AND COALESCE(i.linhaRemovida,0)=0 ORDER BY i.ID
            """, new { id }, tx, ct))).ToArray();
        // Header totals are summed from the same eligible lines. They are null when any amount is
        // unreadable or when there are no lines.
        var net = SumRecorded(lines.Select(l => l.Net)); var tax = SumRecorded(lines.Select(l => l.Tax)); var total = AddRecorded(net, tax);
        // Each line gets a deterministic key from LegacyGuid, so repeated reads give the same
        // keys. Ids of zero or below become null. The plain amounts default to 0 for display,
        // while the Recorded amounts keep null to show an unreadable value.
        var drafts = lines.Select(line => new ExpenseLineDraft
        {
            Key = LegacyGuid(id, line.Id),
            RubricCode = line.Code,
            Description = line.Description,
            CostCentreId = PositiveId(line.CostCentreId),
            WarehouseId = PositiveId(line.WarehouseId),
            ProjectId = PositiveId(header.ProjectId),
            TaxDefinitionId = line.TaxId,
            NetAmount = Money(line.Net) ?? 0,
            TaxAmount = Money(line.Tax) ?? 0,
            TotalAmount = AddRecorded(Money(line.Net), Money(line.Tax)) ?? 0,
            IsLegacySnapshot = true,
            RecordedNetAmount = Money(line.Net),
            RecordedTaxAmount = Money(line.Tax),
            RecordedTotalAmount = AddRecorded(Money(line.Net), Money(line.Tax))
        }).ToArray();
        // OperationId is Guid.Empty and the lines are flagged IsLegacySnapshot. ValidateDraft
        // rejects both, so this draft cannot be saved back as an internal expense.
        var draft = new ExpenseDraft { OperationId = Guid.Empty, RegistrationDate = header.Date, DocumentDate = header.Date, DocumentTypeId = header.TypeId,
            SourceDocumentNumber = header.Reference, EntityId = PositiveId(header.EntityId), SupplierName = header.Supplier, SupplierTaxId = header.TaxId, Address = header.Address,
            Email = header.Email, Phone = header.Phone, CurrencyCode = header.Currency, WarehouseId = header.WarehouseId, ProjectId = PositiveId(header.ProjectId), Notes = header.Notes, SourceHash = header.SourceHash, Lines = drafts };
        // Version is null and both rights are false. Withholding and payable are null because they
        // are not read from the legacy document.
        return new(ExpenseKey.Legacy(id), null, header.Cancelled ? "Anulado (legado)" : "Legado", draft,
            new ExpensePreview(net, tax, total, null, null, [], ["Valores históricos guardados; retenção e pagamento não foram inferidos."]))
        { LegacyDocument = DocumentKey.Legacy(id), CanEdit = false, CanCancel = false, Warnings = ["Documento legado apenas de consulta. Não foi recalculado nem alterado."] };
    }
    /// <summary>
    /// Converts a database value to decimal. It returns null for null, DBNull, NaN, infinity and
    /// values that cannot convert. Doubles and floats go through their round-trip string, so double
    /// 0.1 becomes "0.1" and then 0.1m. A double of 1e30 exceeds decimal's range, the parse throws
    /// OverflowException, and the result is null.
    /// </summary>
    private static decimal? Money(object? value) { try
    {
            return (value switch { null or DBNull => null, double d when double.IsFinite(d) => decimal.Parse(d.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture), float f when float.IsFinite(f) => decimal.Parse(f.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture), double or float => null, _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture) });
        } catch (Exception ex) when (ex is OverflowException or FormatException or InvalidCastException) { return null; } }
    /// <summary>
    /// All or nothing. [10.5, 2.25] gives 12.75. [10, null] returns null as soon as the null is
    /// met. An empty sequence gives null rather than 0, and an overflowing sum also gives null.
    /// </summary>
    private static decimal? SumRecorded(IEnumerable<object?> values)
    {
        decimal total = 0; var any = false;
        foreach (var value in values)
        {
            var amount = Money(value); if (amount is null) return null;
            try { total = checked(total + amount.Value); } catch (OverflowException) { return null; }
            any = true;
        }
        return any ? total : null;
    }
    /// <summary>
    /// Returns null when either operand is null or when the sum overflows decimal.
    /// </summary>
    private static decimal? AddRecorded(decimal? first, decimal? second)
    {
        try { return first is not null && second is not null ? checked(first.Value + second.Value) : null; }
        catch (OverflowException) { return null; }
    }
    /// <summary>
    /// Maps 0 and negative ids to null, so placeholder ids never reach the draft.
    /// </summary>
    private static int? PositiveId(int? id) => id is > 0 ? id : null;
    private static Guid LegacyGuid(int document, int line)
    {
        Span<byte> bytes = stackalloc byte[16]; bytes.Clear();
        BitConverter.TryWriteBytes(bytes, document); BitConverter.TryWriteBytes(bytes[8..], line);
        return new Guid(bytes);
    }
    /// <summary>
    /// The operator's resolved scope: the operator, the single company, the authorisation level and
    /// the permission keys. Stamp is a hash of everything read, and VerifyAccess compares it after
    /// a write.
    /// </summary>
    private sealed record Access(OperatorProfile Actor, int CompanyId, int Level, string[] Keys, string Stamp)
    {
        /// <summary>
        /// A bare "TesourariaDespesas" key grants every action. Otherwise the key needs at least
        /// three parts, with the module first and the action third, and the middle part is ignored.
        /// Example: "TesourariaDespesas;x;add" grants Add and therefore View.
        /// </summary>
        private bool Module(string action) => Keys.Any(key => key.Equals("TesourariaDespesas", StringComparison.OrdinalIgnoreCase) || Parts(key, "TesourariaDespesas", action));
        /// <summary>
        /// View is granted by view, add or edit. A "del" key alone does not grant View, and
        /// ReadAccess refuses such operators.
        /// </summary>
        public bool View => Module("view") || Module("add") || Module("edit");
        public bool Add => Module("add"); public bool Edit => Module("edit"); public bool Cancel => Module("del");
        /// <summary>
        /// Matching of DocTipo keys is delegated to LegacyDocumentPermissionKey for the given type
        /// id, code and action.
        /// </summary>
        public bool Document(int typeId, string code, string action) => Keys.Any(key => LegacyDocumentPermissionKey.MatchesAction(key, typeId, code, action));
        /// <summary>
        /// "Armazem;12" grants warehouse 12. The prefix is compared case-insensitively, the id is
        /// parsed with the invariant culture, and extra parts are ignored, so "Armazem;12;x" also
        /// grants 12.
        /// </summary>
        public bool Warehouse(int id) => Keys.Any(key => { var p = key.Split(';'); return p.Length >= 2 && p[0].Equals("Armazem", StringComparison.OrdinalIgnoreCase) && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value == id; });
        private static bool Parts(string key, string module, string action) { var p = key.Split(';'); return p.Length >= 3 && p[0].Equals(module, StringComparison.OrdinalIgnoreCase) && p[2].Equals(action, StringComparison.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// Maps the operator's account. AccessMode and ProfileId are read as decimals, and ReadAccess
    /// requires both to be whole numbers.
    /// </summary>
    private sealed class Account { public int Id { get; set; } public string Login { get; set; } = ""; public int? LoginType { get; set; } public decimal? AccessMode { get; set; } public decimal? ProfileId { get; set; } public int? Level { get; set; } }
    /// <summary>
    /// The three private exception types are mapped by Write to NotAuthorized, Conflict and
    /// ValidationFailed. On the read paths they propagate to the caller.
    /// </summary>
    private sealed class ExpenseAccessException(string message) : InvalidOperationException(message);
    private sealed class ExpenseRuleException(string message) : InvalidOperationException(message);
    private sealed class ExpenseConflictException(string message) : InvalidOperationException(message);
    /// <summary>
    /// Maps the stored operation row: its company, its request hash and any saved result JSON.
    /// </summary>
    private sealed class OperationRow { public int CompanyId { get; set; } public string Hash { get; set; } = ""; public string Result { get; set; } = ""; }
    /// <summary>
    /// Resolves who is acting and what they may do. It checks the account against the operator
    /// profile, requires exactly one company, gathers the permission keys of the effective profiles
    /// and hashes the lot into a stamp. Every public method calls it first.
    /// </summary>
    private async Task<Access> ReadAccess(DbConnection cn, DbTransaction tx, bool locked, CancellationToken ct)
    {
        // A missing provider, or one that returns null, fails before any query runs.
        var actor = _operatorProvider is null ? null : await _operatorProvider(ct);
        if (actor is null) throw new ExpenseAccessException("Entre com um operador autorizado para consultar as despesas.");
        // On the write path, FOR SHARE keeps the account and permission rows from changing until
        // commit.
        var suffix = locked ? " FOR SHARE" : "";
        var user = await cn.QuerySingleOrDefaultAsync<Account>(Cmd("SELECT u.ID Id,COALESCE(u.LOGIN_NOME,'') Login,u.LOGIN_TIPO LoginType,u.OPTACESSO AccessMode,p.ID ProfileId,u.NIVEL_ID Level FROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL WHERE u.ID=@id" + suffix, new { id = actor.Id }, tx, ct));
        // The account must have a positive id and a login equal to the operator's after trimming
        // and ignoring case. It also needs login type 0, a whole access mode from 0 to 2, a whole
        // profile id other than 0, and a level of 0 or more.
        if (user is null || user.Id <= 0 || !user.Login.Trim().Equals(actor.Login.Trim(), StringComparison.OrdinalIgnoreCase) || user.LoginType is not 0 || user.AccessMode is null or < 0 or > 2 || user.AccessMode != decimal.Truncate(user.AccessMode.Value) || user.ProfileId is null or 0 || user.ProfileId != decimal.Truncate(user.ProfileId.Value) || user.Level is null or < 0) throw new ExpenseAccessException("A sessão ou o perfil do operador não autoriza esta operação.");
        var companies = await MySqlWarehouseScope.ReadCompanyIdsAsync(cn, tx, ct);
        // Exactly one company is required, because Access carries a single CompanyId.
        if (companies.Length != 1) throw new ExpenseRuleException("Confirme no Administrador a empresa e os armazéns desta ligação.");
        var profiles = await LegacyProfileAssignments.ReadEffectiveAsync(cn, tx, user.Id, user.ProfileId.Value, locked, ct);
        // Only the module, DocTipo and Armazem key families are read. LIMIT 20001 fetches one row
        // beyond the cap, so overflow is detected without loading every key.
        var rows = (await cn.QueryAsync<string>(Cmd("""
            SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL IN @profiles AND (CHAVE='TesourariaDespesas' OR CHAVE LIKE 'TesourariaDespesas;%' OR CHAVE LIKE 'DocTipo;%' OR CHAVE LIKE 'Armazem;%') ORDER BY CHAVE LIMIT 20001
            """ + suffix, new { profiles }, tx, ct))).ToArray();
        if (rows.Length > 20000) throw new ExpenseAccessException("O perfil contém demasiadas chaves para ser validado com segurança.");
        // The stamp covers every input that shapes the permissions. The keys are sorted by CHAVE,
        // so the same rows always give the same hash.
        var stamp = Hash(new { user.Id, user.Login, user.ProfileId, profiles, user.Level, user.LoginType, user.AccessMode, companies, keys = rows });
        var access = new Access(actor, companies[0], user.Level.Value, rows, stamp);
        // View is required for every call, reads and writes alike.
        if (!access.View) throw new ExpenseAccessException("O operador não tem acesso à área Tesouraria — Despesas.");
        return access;
    }
    /// <summary>
    /// Re-reads the access with share locks after the mutation. Any change in account, profiles,
    /// level, company or keys throws, and Write then rolls everything back.
    /// </summary>
    private async Task VerifyAccess(DbConnection cn, DbTransaction tx, Access before, CancellationToken ct)
    { if ((await ReadAccess(cn, tx, true, ct)).Stamp != before.Stamp) throw new ExpenseAccessException("A sessão ou as permissões mudaram durante a gravação. Nenhum registo foi alterado."); }
    /// <summary>
    /// Refuses a write when the posting month is locked for the document type's diary.
    /// </summary>
    private static async Task CheckPeriod(DbConnection cn, DbTransaction tx, DateTime date, int type, CancellationToken ct)
    {
        // The type's diary is read as a string, and a null diary becomes an empty string.
        var diary = await cn.ExecuteScalarAsync<string?>(Cmd("SELECT CAST(DIARIO AS CHAR) FROM facturas_tipo WHERE ID=@type", new { type }, tx, ct)) ?? "";
        // Any locked row for the same year and month blocks the write when its diary matches, or
        // when its diary is null or blank, which applies it to all diaries. A type without a diary
        // is blocked by any locked row for the month. FOR SHARE keeps matching lock rows unchanged
        // until commit.
        if ((await cn.QueryAsync<int>(Cmd("SELECT ID FROM bloqueios WHERE Bloqueado<>0 AND Ano=@year AND Mes=@month AND (@diary='' OR Diario IS NULL OR TRIM(Diario)='' OR Diario=@diary) FOR SHARE", new { year = date.Year, month = date.Month, diary }, tx, ct))).Any())
            throw new ExpenseRuleException("O diário ou o mês de lançamento está bloqueado. Confirme a data no Administrador.");
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the value's JSON. The result depends on the serialised property
    /// order, so a retried request must be built with the same shape to reproduce the same hash.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Returns the first failing message, or null. Every default is optional, but a default that is
    /// set must appear in the catalog the operator sees.
    /// </summary>
    private static string? ValidateConfiguration(ExpenseBaseConfiguration config, ExpenseCatalog catalog)
    {
        if (config.Notes is null || config.Notes.Length > 2_000) return "As notas da configuração admitem até 2.000 caracteres.";
        // A null code fails and an empty code passes as "no default". A non-empty code must match
        // a catalog currency exactly, including case.
        if (config.CurrencyCode is null || config.CurrencyCode.Length > 0 && !catalog.Currencies.Any(c => c.Code == config.CurrencyCode)) return "Seleccione uma moeda do catálogo.";
        if (config.DocumentTypeId is { } type && !catalog.DocumentTypes.Any(t => t.Id == type)) return "O tipo padrão não está autorizado para o operador.";
        if (config.WarehouseId is { } warehouse && !catalog.Warehouses.Any(w => w.Id == warehouse)) return "O armazém padrão não está autorizado.";
        if (!string.IsNullOrEmpty(config.RubricCode) && !catalog.Rubrics.Any(r => r.Code == config.RubricCode)) return "A rubrica padrão não existe no catálogo de tesouraria.";
        if (config.TaxDefinitionId is { } tax && !catalog.Taxes.Any(t => t.Id == tax)) return "O código de imposto padrão não existe.";
        if (config.CostCentreId is { } centre && !catalog.CostCentres.Any(c => c.Id == centre)) return "O centro de custo padrão não existe.";
        if (config.ProjectId is { } project && !catalog.Projects.Any(p => p.Id == project)) return "O projecto padrão não existe.";
        return null;
    }

    /// <summary>
    /// Checks an attachment and returns it with server-computed metadata. A null attachment gives
    /// null.
    /// </summary>
    private static ExpenseAttachment? ValidateAttachment(ExpenseAttachment? attachment, ExpenseAttachment? previous)
    {
        if (attachment is null) return null;
        // Without bytes, the client is keeping the attachment already stored, so all four metadata
        // fields must equal the previous ones. A new expense has no previous attachment and
        // therefore fails.
        if (attachment.Content is null)
        {
            if (previous is null || attachment.FileName != previous.FileName || attachment.MediaType != previous.MediaType || attachment.Sha256 != previous.Sha256 || attachment.Length != previous.Length)
                throw new ExpenseRuleException("Seleccione o ficheiro original para anexar este documento.");
            return attachment;
        }
        var content = attachment.Content;
        // Content must be 1 to 20,971,520 bytes (20 MiB).
        if (content.Length is <= 0 or > 20 * 1024 * 1024) throw new ExpenseRuleException("O original deve ter conteúdo e ocupar, no máximo, 20 MiB.");
        // The name must be a bare file name: Path.GetFileName must return it unchanged, which
        // rejects any directory part. Control characters are also rejected.
        if (string.IsNullOrWhiteSpace(attachment.FileName) || attachment.FileName.Length > 255 || Path.GetFileName(attachment.FileName) != attachment.FileName || attachment.FileName.Any(char.IsControl))
            throw new ExpenseRuleException("O nome do ficheiro original é inválido.");
        // The hash is recomputed from the bytes. A null declared hash fails, and a non-empty one
        // must match ignoring case.
        var hash = Convert.ToHexString(SHA256.HashData(content));
        if (attachment.Sha256 is null || attachment.Sha256.Length > 0 && !hash.Equals(attachment.Sha256, StringComparison.OrdinalIgnoreCase)) throw new ExpenseRuleException("O ficheiro foi alterado depois de seleccionado. Volte a ler o original.");
        // A declared length of 0 is treated as undeclared. Any other length must equal the byte
        // count.
        if (attachment.Length != 0 && attachment.Length != content.LongLength) throw new ExpenseRuleException("O tamanho do original não coincide com os dados seleccionados.");
        var mediaType = attachment.MediaType?.ToLowerInvariant() ?? "";
        // The declared media type is lowercased and must be one of those listed, and the bytes
        // must start with that format's own signature. WebP checks two four-byte markers at
        // offsets 0 and 8, so it needs at least 12 bytes. Any other type is invalid.
        var valid = mediaType switch
        {
            "application/pdf" => content.AsSpan().StartsWith("%PDF-"u8),
            "image/png" => content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
            "image/jpeg" => content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]),
            "image/tiff" => content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x49, 0x49, 0x2A, 0x00]) || content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x4D, 0x4D, 0x00, 0x2A]),
            "image/bmp" => content.AsSpan().StartsWith("BM"u8),
            "image/gif" => content.AsSpan().StartsWith("GIF87a"u8) || content.AsSpan().StartsWith("GIF89a"u8),
            "image/webp" => content.Length >= 12 && content.AsSpan(0, 4).SequenceEqual("RIFF"u8) && content.AsSpan(8, 4).SequenceEqual("WEBP"u8),
            _ => false
        };
        if (!valid) throw new ExpenseRuleException("Anexe um PDF ou uma imagem compatível; o conteúdo deve corresponder ao formato indicado.");
        // The returned copy takes hash, length and media type from the bytes, not from the
        // client's values.
        return attachment with { Sha256 = hash, Length = content.LongLength, MediaType = mediaType };
    }
    /// <summary>
    /// Exactly 64 hexadecimal characters, in either case.
    /// </summary>
    private static bool IsSha(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Lazy validator that yields every problem found. Preview collects them all, while save takes
    /// only the first. previous is the stored snapshot when editing, and it lets values that are
    /// unchanged pass even when they are no longer in the catalog, such as an entity beyond the
    /// 1000-row list.
    /// </summary>
    private static IEnumerable<string> ValidateDraft(ExpenseDraft draft, ExpenseDraft? previous, ExpenseCatalog catalog)
    {
        if (draft.OperationId == Guid.Empty) yield return "A operação não possui um identificador válido.";
        if (draft.RegistrationDate.Year is < 1000 or >= 9999 || draft.DocumentDate.Year is < 1000 or >= 9999) yield return "Indique datas válidas para o documento e o lançamento.";
        if (draft.DueDate is { } due && (due.Year is < 1000 or >= 9999 || due.Date < draft.DocumentDate.Date)) yield return "O vencimento não pode ser anterior ao documento de origem.";
        if (string.IsNullOrWhiteSpace(draft.SourceDocumentNumber)) yield return "Indique o número do documento de origem.";
        if (string.IsNullOrWhiteSpace(draft.SupplierName)) yield return "Indique o fornecedor constante do documento de origem.";
        if (!catalog.DocumentTypes.Any(t => t.Id == draft.DocumentTypeId)) yield return "Seleccione um tipo de despesa permitido e configurado.";
        if (!catalog.Currencies.Any(c => c.Code.Equals(draft.CurrencyCode, StringComparison.Ordinal))) yield return "Seleccione uma moeda existente no catálogo.";
        if (draft.WarehouseId is null || !catalog.Warehouses.Any(w => w.Id == draft.WarehouseId)) yield return "Seleccione um armazém permitido desta empresa.";
        // The entity is checked against the catalog only when it differs from the stored one.
        if (draft.EntityId != previous?.EntityId && draft.EntityId is { } entityId && !catalog.Entities.Any(e => e.Id == entityId))
            yield return "A entidade seleccionada não está disponível. Seleccione-a no catálogo ou registe apenas os dados do comprovativo.";
        // Tax id and country are compared with the selected entity whenever any of the three
        // values changed. A blank value on either side skips its comparison.
        if ((draft.EntityId != previous?.EntityId || draft.SupplierTaxId != previous?.SupplierTaxId || draft.SupplierTaxCountryCode != previous?.SupplierTaxCountryCode) && draft.EntityId is { } selectedEntity)
        {
            var entity = catalog.Entities.SingleOrDefault(e => e.Id == selectedEntity);
            if (entity is not null && !string.IsNullOrWhiteSpace(entity.TaxId) && !string.IsNullOrWhiteSpace(draft.SupplierTaxId) && !entity.TaxId.Trim().Equals(draft.SupplierTaxId.Trim(), StringComparison.OrdinalIgnoreCase))
                yield return "O NIF do comprovativo difere do NIF da entidade seleccionada. Confirme a entidade ou retire a ligação ao cadastro antes de guardar.";
            if (entity is not null && !string.IsNullOrWhiteSpace(entity.TaxCountryCode) && !string.IsNullOrWhiteSpace(draft.SupplierTaxCountryCode) && !entity.TaxCountryCode.Trim().Equals(draft.SupplierTaxCountryCode.Trim(), StringComparison.OrdinalIgnoreCase))
                yield return "A origem do NIF no comprovativo difere da entidade seleccionada. Confirme a entidade ou retire a ligação ao cadastro antes de guardar.";
        }
        if (draft.ProjectId != previous?.ProjectId && draft.ProjectId is { } project && !catalog.Projects.Any(p => p.Id == project)) yield return "Seleccione um projecto existente.";
        // A null value also fails its limit, so every text field must hold at least an empty
        // string.
        var limits = new (string? Value, int Maximum, string Label)[]
        {
            (draft.SourceDocumentNumber, 255, "Referência"), (draft.SupplierName, 200, "Fornecedor"), (draft.SupplierTaxId, 50, "NIF"),
            (draft.SupplierTaxCountryCode, 3, "Origem do NIF"), (draft.Address, 2000, "Morada"), (draft.Email, 255, "E-mail"), (draft.Phone, 100, "Telefone"),
            (draft.Iban, 100, "IBAN"), (draft.SourceHash, 255, "Hash do documento"), (draft.Notes, 10000, "Observações")
        };
        foreach (var (value, maximum, label) in limits)
            if (value is null || value.Length > maximum) yield return $"{label}: máximo de {maximum} caracteres.";
        // When recognition was used, the source hash must be a valid SHA-256 hex string and the
        // operator must have marked the recognised data as reviewed.
        if (draft.RecognitionSourceSha256 is not null && (!IsSha(draft.RecognitionSourceSha256) || !draft.RecognizedDataReviewed))
            yield return "Reveja explicitamente os dados reconhecidos antes de guardar a despesa.";
        // The comparison ignores case, so the uppercase hash stored on an attachment matches
        // lowercase input.
        if (draft.RecognitionSourceSha256 is not null && draft.Attachment is not null && !draft.RecognitionSourceSha256.Equals(draft.Attachment.Sha256, StringComparison.OrdinalIgnoreCase))
            yield return "O original anexado não corresponde ao documento utilizado no reconhecimento.";
        // Stops at this point, so the line checks below never meet a null list or more than 500
        // lines.
        if (draft.Lines is null || draft.Lines.Count is < 1 or > 500) { yield return "Introduza de 1 a 500 rubricas."; yield break; }
        // A null line also ends validation, because the per-line checks would dereference it.
        if (draft.Lines.Any(line => line is null)) { yield return "Uma rubrica está incompleta."; yield break; }
        // Keys must be non-empty and unique. They pair each line with its stored counterpart and
        // are saved as line_key.
        if (draft.Lines.Any(line => line.Key == Guid.Empty) || draft.Lines.GroupBy(line => line.Key).Any(g => g.Count() > 1))
            yield return "As linhas da despesa precisam de identificadores únicos.";
        // Any positive tax requires the supplier's tax id.
        if (draft.Lines.Any(l => l.TaxAmount > 0) && string.IsNullOrWhiteSpace(draft.SupplierTaxId))
            yield return "Uma despesa com imposto declarado precisa do NIF do fornecedor, conforme o documento de origem.";
        foreach (var line in draft.Lines)
        {
            // The stored line with the same Key, if there is one.
            var previousLine = previous?.Lines.SingleOrDefault(l => l.Key == line.Key);
            // A line counts as unchanged when its net, tax and total all equal the stored line.
            // Only then may its rubric or tax code stay when it has left the catalog.
            var unchanged = previousLine is not null && previousLine.NetAmount == line.NetAmount && previousLine.TaxAmount == line.TaxAmount && previousLine.TotalAmount == line.TotalAmount;
            if (line.IsLegacySnapshot) yield return "Linhas de um documento legado não podem ser gravadas como uma edição do histórico.";
            // The rubric must be non-blank, at most 20 characters, and present in the catalog with
            // exact case, unless the line is unchanged and keeps its stored rubric.
            if (string.IsNullOrWhiteSpace(line.RubricCode) || line.RubricCode.Length > 20
                || !(unchanged && previousLine?.RubricCode == line.RubricCode) && !catalog.Rubrics.Any(r => r.Code.Equals(line.RubricCode, StringComparison.Ordinal)))
                yield return "Seleccione uma rubrica de tesouraria válida em cada linha.";
            if (string.IsNullOrWhiteSpace(line.Description)) yield return "Escolha uma rubrica do catálogo ou preencha a descrição da linha.";
            else if (line.Description.Length > 2000) yield return "A descrição da rubrica admite até 2.000 caracteres.";
            // Line warehouses are always checked against the catalog, even on unchanged lines.
            if (line.WarehouseId is { } warehouse && !catalog.Warehouses.Any(w => w.Id == warehouse)) yield return "Um armazém de linha não está autorizado nesta empresa.";
            // Line cost centres and projects are checked only when they differ from the stored
            // line.
            if (line.CostCentreId != previousLine?.CostCentreId && line.CostCentreId is { } centre && !catalog.CostCentres.Any(c => c.Id == centre)) yield return "Seleccione um centro de custo existente.";
            if (line.ProjectId != previousLine?.ProjectId && line.ProjectId is { } projectId && !catalog.Projects.Any(p => p.Id == projectId)) yield return "Seleccione um projecto existente na linha.";
            var tax = catalog.Taxes.SingleOrDefault(t => t.Id == line.TaxDefinitionId);
            var taxUnchanged = unchanged && previousLine?.TaxDefinitionId == line.TaxDefinitionId;
            if (!taxUnchanged && line.TaxDefinitionId is not null && tax is null) yield return "Seleccione um código de imposto existente.";
            // Positive tax needs a tax definition with a positive rate. Example: a tax amount of
            // 23 on a code whose rate is 0 fails, unless the line and its code are unchanged.
            if (!taxUnchanged && line.TaxAmount > 0 && (line.TaxDefinitionId is null || tax?.Rate is not > 0))
                yield return "O imposto declarado precisa de um código de imposto compatível do catálogo.";
        }
    }

    /// <summary>
    /// Creates an expense when id and version are both null, and edits one when both are set. The
    /// early rejections below return without opening a connection.
    /// </summary>
    public Task<ExpenseSaveResult> SaveExpenseAsync(long? id, long? originalVersion, ExpenseDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Checked before the bytes are copied and hashed. ValidateAttachment applies the same
        // limit again inside the transaction.
        if (draft.Attachment?.Content?.Length > 20 * 1024 * 1024)
            return Task.FromResult(new ExpenseSaveResult(ExpenseSaveStatus.ValidationFailed, "O original excede o limite de 20 MiB.", null, null));
        // Accepts only a positive id with a version, or no id with no version.
        if (id is <= 0 || id is null && originalVersion is not null || id is not null && originalVersion is null)
            return Task.FromResult(new ExpenseSaveResult(ExpenseSaveStatus.ValidationFailed, "A versão da despesa não corresponde à operação.", null, null));
        // Copies the lines and bytes, so later changes to the caller's list or array cannot reach
        // what is hashed, validated and stored.
        var input = draft with
        {
            Lines = draft.Lines?.ToArray() ?? [],
            Attachment = draft.Attachment is null ? null : draft.Attachment with { Content = draft.Attachment.Content?.ToArray() }
        };
        // The content hash is part of the request hash, so retrying an operation id with a
        // different file is refused as a conflict.
        var attachmentHash = input.Attachment?.Content is { } attachmentBytes ? Convert.ToHexString(SHA256.HashData(attachmentBytes)) : null;
        return Write(input.OperationId, new { Action = "Save", id, originalVersion, Draft = input, ContentSha256 = attachmentHash }, async (cn, tx, access, ct) =>
        {
            // The locked read holds the row until the transaction ends, which makes the version
            // check below stable.
            var current = id is { } currentId ? await ReadOwn(cn, tx, currentId, access, true, ct) : null;
            // For an edit, a missing row also yields a conflict, because its version reads as
            // null.
            if (id is not null && current?.Version != originalVersion) throw new ExpenseConflictException("A despesa foi alterada noutro posto. Actualize antes de guardar.");
            // Creating needs the module add right. Editing needs the record's own CanEdit, which
            // includes the edit key on its stored type and state Registered.
            if (current is null ? !(CanEditExpenses && access.Add) : !current.CanEdit) throw new ExpenseAccessException("O operador não tem permissão para criar ou alterar esta despesa.");
            if (current is not null && current.State != "Registered") throw new ExpenseRuleException("Uma despesa anulada permanece apenas de consulta.");
            var catalog = await Catalog(cn, tx, access, ct);
            var calculation = ExpenseCalculationService.Calculate(input);
            // Only the first calculation or validation error is reported.
            var error = calculation.Errors.Concat(ValidateDraft(input, current?.Draft, catalog)).FirstOrDefault();
            if (error is not null) throw new ExpenseRuleException(error);
            // Single finds exactly one type, because validation has already required the type to
            // be in the catalog.
            var type = catalog.DocumentTypes.Single(t => t.Id == input.DocumentTypeId);
            // The right is checked on the draft's type: add when creating, edit when changing.
            // Moving an expense to another type therefore needs edit on the new type as well.
            if (!access.Document(type.Id, type.Code, current is null ? "add" : "edit")) throw new ExpenseAccessException("O operador não tem permissão para este tipo de documento.");
            // Both the new date and the stored date are checked, so an expense cannot be moved
            // into or out of a locked month.
            await CheckPeriod(cn, tx, input.RegistrationDate, input.DocumentTypeId, ct);
            if (current is not null) { await CheckPeriod(cn, tx, current.Draft.RegistrationDate, current.Draft.DocumentTypeId, ct); }
            var attachment = ValidateAttachment(input.Attachment, current?.Draft.Attachment);
            // The stored snapshot drops the bytes, which live only in the evidence table, and
            // carries a newly generated OperationId rather than the request's.
            var persisted = input with { OperationId = Guid.NewGuid(), Attachment = attachment is null ? null : attachment with { Content = null } };
            // A new expense gets 1, matching the literal row_version in the INSERT. An edit gets
            // original+1, matching row_version+1 in the UPDATE.
            var newVersion = (originalVersion ?? 0) + 1;
            long storedId = id ?? 0;
            var payload = JsonSerializer.Serialize(persisted);
            if (id is null)
            {
                // Inserts the row as Registered with the calculated amounts. LAST_INSERT_ID in the
                // same command returns the new id.
                storedId = await cn.ExecuteScalarAsync<long>(Cmd("""
                INSERT INTO zenvitor_expenses(company_id,document_type_id,registration_date,document_date,warehouse_id,source_reference,supplier_name,supplier_tax_id,currency_code,
                    net_amount,tax_amount,total_amount,withholding_amount,payable_amount,state,row_version,payload_json,actor_operator_id,actor_login,created_at_utc,updated_at_utc)
                VALUES(@company,@type,@registered,@date,@warehouse,@reference,@supplier,@nif,@currency,@net,@tax,@total,@withholding,@payable,'Registered',1,@payload,@actor,@login,UTC_TIMESTAMP(6),UTC_TIMESTAMP(6));
                SELECT LAST_INSERT_ID();
                """, new { company = access.CompanyId, type = input.DocumentTypeId, registered = input.RegistrationDate, date = input.DocumentDate, warehouse = input.WarehouseId, reference = input.SourceDocumentNumber, supplier = input.SupplierName, nif = input.SupplierTaxId, currency = input.CurrencyCode, net = calculation.NetAmount, tax = calculation.TaxAmount, total = calculation.TotalAmount, withholding = calculation.WithholdingAmount, payable = calculation.PayableAmount, payload, actor = access.Actor.Id, login = access.Actor.Login }, tx, ct));
            }
            else
            {
                // Guarded by id, company, version and state, so a row changed or cancelled since
                // the locked read updates nothing.
                var updated = await cn.ExecuteAsync(Cmd("""
                UPDATE zenvitor_expenses SET document_type_id=@type,registration_date=@registered,document_date=@date,warehouse_id=@warehouse,source_reference=@reference,
                    supplier_name=@supplier,supplier_tax_id=@nif,currency_code=@currency,net_amount=@net,tax_amount=@tax,total_amount=@total,withholding_amount=@withholding,payable_amount=@payable,
                    row_version=row_version+1,payload_json=@payload,updated_at_utc=UTC_TIMESTAMP(6)
                WHERE id=@id AND company_id=@company AND row_version=@original AND state='Registered'
                """, new { id, company = access.CompanyId, original = originalVersion, type = input.DocumentTypeId, registered = input.RegistrationDate, date = input.DocumentDate, warehouse = input.WarehouseId, reference = input.SourceDocumentNumber, supplier = input.SupplierName, nif = input.SupplierTaxId, currency = input.CurrencyCode, net = calculation.NetAmount, tax = calculation.TaxAmount, total = calculation.TotalAmount, withholding = calculation.WithholdingAmount, payable = calculation.PayableAmount, payload }, tx, ct));
                if (updated != 1) throw new ExpenseConflictException("A despesa mudou durante a gravação. Actualize a ficha.");
                // Lines are replaced as a whole rather than merged.
                await cn.ExecuteAsync(Cmd("DELETE FROM zenvitor_expense_lines WHERE expense_id=@id", new { id }, tx, ct));
            }
            var position = 0;
            // Positions run from 0 in draft order. Keys are stored in the hyphenated "D" format.
            foreach (var line in persisted.Lines) await cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_expense_lines(expense_id,line_key,position_no,rubric_code,net_amount,tax_amount,total_amount,payload_json) VALUES(@id,@key,@position,@code,@net,@tax,@total,@payload)", new { id = storedId, key = line.Key.ToString("D"), position = position++, code = line.RubricCode, net = line.NetAmount, tax = line.TaxAmount, total = line.TotalAmount, payload = JsonSerializer.Serialize(line) }, tx, ct));
            // Only freshly uploaded bytes are stored. INSERT IGNORE skips the row instead of
            // failing when it collides with an existing one.
            if (attachment?.Content is { } bytes)
                await cn.ExecuteAsync(Cmd("INSERT IGNORE INTO zenvitor_expense_evidence(expense_id,file_name,media_type,sha256,byte_length,original_content,recorded_at_utc) VALUES(@id,@name,@media,@sha,@length,@content,UTC_TIMESTAMP(6))",
                    new { id = storedId, name = attachment.FileName, media = attachment.MediaType, sha = attachment.Sha256, length = attachment.Length, content = bytes }, tx, ct));
            // The audit keeps the previous snapshot as before and the persisted snapshot, without
            // bytes, as after, under the request's operation id.
            await Audit(cn, tx, access, input.OperationId, storedId, current is null ? "Created" : "Updated", current?.Draft, persisted, ct);
            return new ExpenseSaveResult(ExpenseSaveStatus.Saved, "Despesa registada internamente. Não foi emitida factura nem executado pagamento.", storedId, newVersion);
        }, cancellationToken);
    }
    /// <summary>
    /// Marks an internal expense as Cancelled with a reason. The row and its history are kept.
    /// </summary>
    public Task<ExpenseSaveResult> CancelExpenseAsync(long id, long originalVersion, string reason, Guid operationId,
        CancellationToken cancellationToken = default) => Write(operationId, new { Action = "Cancel", id, originalVersion, reason }, async (cn, tx, access, ct) =>
    {
        // Rejects ids or versions of zero or below, and reasons that are blank or over 1,000
        // characters.
        if (id <= 0 || originalVersion <= 0 || string.IsNullOrWhiteSpace(reason) || reason.Length > 1_000) throw new ExpenseRuleException("Indique a despesa e um motivo de anulação até 1.000 caracteres.");
        var current = await ReadOwn(cn, tx, id, access, true, ct);
        // A missing row gives a null version and a conflict, so current is non-null from here on.
        if (current?.Version != originalVersion) throw new ExpenseConflictException("A despesa mudou. Actualize antes de anular.");
        // Requires the record's CanCancel, which includes the type's "del" key and state
        // Registered, as well as the module cancel key.
        if (!current.CanCancel || !access.Cancel) throw new ExpenseAccessException("O operador não tem permissão para anular esta despesa.");
        // The stored registration date must not fall in a locked month.
        await CheckPeriod(cn, tx, current.Draft.RegistrationDate, current.Draft.DocumentTypeId, ct);
        await cn.ExecuteAsync(Cmd("UPDATE zenvitor_expenses SET state='Cancelled',cancellation_reason=@reason,row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id AND row_version=@version AND company_id=@company", new { id, version = originalVersion, reason, company = access.CompanyId }, tx, ct));
        await Audit(cn, tx, access, operationId, id, "Cancelled", new { current.State, current.Draft }, new { State = "Cancelled", Reason = reason }, ct);
        // The returned version is the new row_version, one above the version that was read.
        return new ExpenseSaveResult(ExpenseSaveStatus.Saved, "Despesa interna anulada. O documento de origem e o histórico foram preservados.", id, originalVersion + 1);
    }, cancellationToken);

    /// <summary>
    /// Saves the company's default values for new expenses, creating or updating its single row.
    /// </summary>
    public Task<ExpenseSaveResult> SaveExpenseConfigurationAsync(ExpenseBaseConfiguration configuration,
        long? originalVersion, Guid operationId, CancellationToken cancellationToken = default)
        => Write(operationId, new { Action = "Configuration", originalVersion, configuration }, async (cn, tx, access, ct) =>
    {
        // Configuring requires the module edit right.
        if (!CanEditExpenses || !access.Edit) throw new ExpenseAccessException("O operador não tem permissão para alterar a configuração base de despesas.");
        var current = await cn.QuerySingleOrDefaultAsync<ConfigurationRow>(Cmd("SELECT row_version Version,payload_json Payload FROM zenvitor_expense_configuration WHERE company_id=@company FOR UPDATE",
            new { company = access.CompanyId }, tx, ct));
        // Creating requires originalVersion null. Updating requires it to equal the stored
        // version.
        if (current?.Version != originalVersion) throw new ExpenseConflictException("A configuração mudou noutro posto. Actualize antes de guardar.");
        var catalog = await Catalog(cn, tx, access, ct);
        var validation = ValidateConfiguration(configuration, catalog);
        if (validation is not null) throw new ExpenseRuleException(validation);
        // Creation gives 1, matching the INSERT literal. An update gives original+1, matching
        // row_version+1.
        var next = (originalVersion ?? 0) + 1;
        var persisted = configuration with { Version = next };
        var payload = JsonSerializer.Serialize(persisted);
        if (current is null)
            await cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_expense_configuration(company_id,row_version,payload_json,updated_by_operator_id,updated_at_utc) VALUES(@company,1,@payload,@actor,UTC_TIMESTAMP(6))",
                new { company = access.CompanyId, payload, actor = access.Actor.Id }, tx, ct));
        else await cn.ExecuteAsync(Cmd("""
            UPDATE zenvitor_expense_configuration SET row_version=row_version+1,payload_json=@payload,updated_by_operator_id=@actor,updated_at_utc=UTC_TIMESTAMP(6)
            WHERE company_id=@company AND row_version=@version
            """, new { company = access.CompanyId, payload, actor = access.Actor.Id, version = originalVersion }, tx, ct));
        // The audit keeps the previous payload, or null when the row is created.
        await Audit(cn, tx, access, operationId, null, "ConfigurationSaved", current is null ? null : ReadJson<ExpenseBaseConfiguration>(current.Payload), persisted, ct);
        return new ExpenseSaveResult(ExpenseSaveStatus.Saved, "Configuração base da empresa guardada.", null, next);
    }, cancellationToken);

    /// <summary>
    /// Deletes the company's stored defaults, so the catalog proposes built-in defaults again.
    /// Existing expenses are not touched.
    /// </summary>
    public Task<ExpenseSaveResult> ResetExpenseConfigurationAsync(long originalVersion, Guid operationId,
        CancellationToken cancellationToken = default)
        => Write(operationId, new { Action = "ResetConfiguration", originalVersion }, async (cn, tx, access, ct) =>
    {
        if (!CanEditExpenses || !access.Edit) throw new ExpenseAccessException("O operador não tem permissão para repor a configuração base.");
        var current = await cn.QuerySingleOrDefaultAsync<ConfigurationRow>(Cmd("SELECT row_version Version,payload_json Payload FROM zenvitor_expense_configuration WHERE company_id=@company FOR UPDATE",
            new { company = access.CompanyId }, tx, ct));
        // A row must exist and carry the expected version.
        if (current is null || current.Version != originalVersion) throw new ExpenseConflictException("A configuração mudou. Actualize antes de repor os padrões.");
        await cn.ExecuteAsync(Cmd("DELETE FROM zenvitor_expense_configuration WHERE company_id=@company AND row_version=@version",
            new { company = access.CompanyId, version = originalVersion }, tx, ct));
        await Audit(cn, tx, access, operationId, null, "ConfigurationReset", ReadJson<ExpenseBaseConfiguration>(current.Payload), null, ct);
        return new ExpenseSaveResult(ExpenseSaveStatus.Saved, "Padrões específicos removidos. A configuração da empresa volta a ser proposta sem alterar despesas existentes.", null, null);
    }, cancellationToken);
    /// <summary>
    /// Runs one mutation as an idempotent, audited transaction keyed by operationId. A repeated
    /// call with the same id and request returns the stored result without mutating again.
    /// </summary>
    private async Task<ExpenseSaveResult> Write(Guid operationId, object request, Func<DbConnection, DbTransaction, Access, CancellationToken, Task<ExpenseSaveResult>> mutate, CancellationToken ct)
    {
        // Rejected before any connection is opened.
        if (operationId == Guid.Empty) return new(ExpenseSaveStatus.ValidationFailed, "A operação não possui um identificador válido.", null, null);
        // The request object carries the action name and every argument, so the hash identifies
        // exactly what was asked.
        var hash = Hash(request);
        await using var cn = await _factory.OpenConnectionAsync(ct);
        // Lock waits fail after 5 seconds, and the session isolation matches the transaction's
        // read committed.
        await cn.ExecuteAsync(new CommandDefinition("SET SESSION innodb_lock_wait_timeout=5,transaction_isolation='READ-COMMITTED'", cancellationToken: ct));
        await using var tx = await cn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
        // The three private exception types become result statuses. Returning from a catch leaves
        // the transaction uncommitted, so its disposal rolls back everything, including the
        // operation row. Other exceptions propagate.
        try
        {
            // The locked read keeps the permission rows stable until VerifyAccess runs.
            var access = await ReadAccess(cn, tx, true, ct);
            var now = DateTime.UtcNow;
            // The first attempt creates an InProgress row, and a repeat with the same id leaves
            // the existing row in place. Kind is read by reflection from the request's Action
            // property, so every request object must have a string Action. The user and machine
            // names are truncated to the column sizes.
            await cn.ExecuteAsync(Cmd("INSERT IGNORE INTO zenvitor_expense_operations(id,company_id,kind,request_hash,actor_login,actor_windows,terminal,created_at_utc,completed_at_utc,result_json,status) VALUES(@id,@company,@kind,@hash,@login,@windows,@terminal,@now,@now,NULL,'InProgress')",
                new { id = operationId, company = access.CompanyId, kind = (string)request.GetType().GetProperty("Action")!.GetValue(request)!, hash, login = access.Actor.Login,
                    windows = Limit(Environment.UserDomainName + "\\" + Environment.UserName, 256), terminal = Limit(Environment.MachineName, 128), now }, tx, ct));
            // FOR UPDATE serialises concurrent calls with the same id. The second waits until the
            // first commits or rolls back, and then sees its result.
            var row = await cn.QuerySingleAsync<OperationRow>(Cmd("SELECT company_id CompanyId,request_hash Hash,COALESCE(result_json,'') Result FROM zenvitor_expense_operations WHERE id=@id FOR UPDATE", new { id = operationId }, tx, ct));
            // The same id used by another company or for a different request is refused.
            if (row.CompanyId != access.CompanyId || row.Hash != hash) throw new ExpenseConflictException("Este identificador de operação já foi usado num acção diferente.");
            // A completed operation is replayed from its stored JSON without running the mutation.
            if (row.Result.Length > 0) { await tx.CommitAsync(ct); return JsonSerializer.Deserialize<ExpenseSaveResult>(row.Result)!; }
            var result = await mutate(cn, tx, access, ct);
            // Permissions are re-checked after the mutation, so a change made meanwhile voids the
            // whole write.
            await VerifyAccess(cn, tx, access, ct);
            // The result is stored for replay in the same transaction as the change.
            await cn.ExecuteAsync(Cmd("UPDATE zenvitor_expense_operations SET completed_at_utc=UTC_TIMESTAMP(6),result_json=@result,status='Completed' WHERE id=@id", new { id = operationId, result = JsonSerializer.Serialize(result) }, tx, ct));
            await tx.CommitAsync(ct);
            return result;
        }
        catch (ExpenseAccessException ex) { return new(ExpenseSaveStatus.NotAuthorized, ex.Message, null, null); }
        catch (ExpenseConflictException ex) { return new(ExpenseSaveStatus.Conflict, ex.Message, null, null); }
        catch (ExpenseRuleException ex) { return new(ExpenseSaveStatus.ValidationFailed, ex.Message, null, null); }
    }
    /// <summary>
    /// Writes one audit row with the operator, the Windows account, the machine, the database
    /// account, and the before and after states as JSON. Null states are stored as NULL.
    /// </summary>
    private static async Task Audit(DbConnection cn, DbTransaction tx, Access access, Guid operation, long? id, string action, object? before, object? after, CancellationToken ct)
    {
        // The database account actually used for the connection, as reported by MySQL.
        var currentUser = await cn.ExecuteScalarAsync<string?>(Cmd("SELECT CURRENT_USER()", null, tx, ct));
        await cn.ExecuteAsync(Cmd("""
            INSERT INTO zenvitor_expense_audit(company_id,expense_id,event_kind,operation_id,actor_operator_id,actor_login,actor_windows,terminal,database_principal,before_json,after_json,recorded_at_utc)
            VALUES(@company,@id,@action,@operation,@actor,@login,@windows,@terminal,@principal,@before,@after,UTC_TIMESTAMP(6))
            """, new { company = access.CompanyId, id, action, operation = operation.ToString("D"), actor = access.Actor.Id, login = access.Actor.Login,
                windows = Limit(Environment.UserDomainName + "\\" + Environment.UserName, 256), terminal = Limit(Environment.MachineName, 128), principal = Limit(currentUser ?? "", 288),
                before = before is null ? null : JsonSerializer.Serialize(before), after = after is null ? null : JsonSerializer.Serialize(after) }, tx, ct));
    }
    /// <summary>
    /// Truncates to at most length characters: "ABCDEF" with 4 gives "ABCD", and shorter strings
    /// are returned unchanged.
    /// </summary>
    private static string Limit(string value, int length) => value.Length <= length ? value : value[..length];
}
