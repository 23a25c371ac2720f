/*
 * Implements the treasury service over MySQL through Dapper. It reads and saves rubrics, cost
 * centres, banks, accounts and budgets, lists balances, movements, operations and party
 * statements, and posts or reverses cash operations. Every public method runs through Read or
 * Write. These resolve the operator, open a connection and transaction, derive the operator's
 * treasury rights, and then run a lambda that shares that connection and transaction. Catalogue
 * saves compare the row locked FOR UPDATE with the caller's original copy, and budget saves
 * compare a version number. Postings write one operation row and then one or two lines, each
 * mirrored as a contas_movimentos row, keyed by a client request ID so a repeated request returns
 * the first result.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlTreasuryService(IDbConnectionFactory factory, bool editingEnabled, Func<CancellationToken, Task<OperatorProfile?>> operatorProvider) : ITreasuryService
{
    /// <summary>
    /// Both catalogues share one column shape, with rubrics tagged Kind 1 and centres Kind 2, so
    /// one UNION ALL returns them. The trailing ORDER BY sorts the combined result by kind first.
    /// </summary>
    public Task<IReadOnlyList<TreasuryDimension>> GetDimensionsAsync(CancellationToken token = default) =>
        Read(async (db, tx, _) => await Rows<TreasuryDimension>(db, tx, RubricsSql + " UNION ALL " + CentersSql + " ORDER BY Kind,Name,Id", null, token), token, requireAccess: true);

    /// <summary>
    /// Creates a rubric or cost centre when dimension.Id is 0 and updates it otherwise, returning
    /// the resulting ID; needs CanConfigure. original is the copy the caller last read, or null for
    /// a new record, and it must still equal the stored row.
    /// </summary>
    public Task<int> SaveDimensionAsync(TreasuryDimension dimension, TreasuryDimension original, CancellationToken token = default) =>
        Write(async (db, tx, actor) =>
        {
            Require(Enum.IsDefined(dimension.Kind), "Seleccione rubrica ou centro de custo.");
            var name = Required(dimension.Name, 50, "a designação");
            // Unlike the name, the description may be empty, but it is trimmed, capped at 255
            // characters and may not contain surrogate characters.
            var description = dimension.Description.Trim();
            Require(description.Length <= 255 && !description.Any(char.IsSurrogate), "A descrição deve ter até 255 caracteres.");
            var id = dimension.Id;
            var rubric = dimension.Kind == TreasuryDimensionKind.Rubric;
            // CentersSql already ends in a WHERE clause, so the ID filter is appended with AND,
            // while RubricsSql takes a fresh WHERE.
            var detail = rubric ? RubricsSql + " WHERE id=@id" : CentersSql + " AND ID=@id";
            var table = rubric ? "zenvitor_treasury_rubrics" : "centrosdecusto";
            var nameColumn = rubric ? "name" : "Nome";
            var descriptionColumn = rubric ? "description" : "Descricao";
            // Reading FOR UPDATE holds the row from the comparison below until commit, so no other
            // save can change it in between. A zero or negative ID skips the read and leaves
            // stored null.
            var stored = id > 0 ? (await Rows<TreasuryDimension>(db, tx, detail + " FOR UPDATE", new { id }, token)).SingleOrDefault() : null;
            // Records compare by value, so any field edited elsewhere since the caller's read
            // fails this check. For a new record the caller must pass null as original. A negative
            // ID fails because stored stays null while id is not 0.
            Require(stored == original && (id == 0 || stored is not null), "O registo foi alterado noutro posto. Actualize a lista.");
            // Names must be unique within the chosen catalogue. Excluding the record's own ID lets
            // an update keep its name; for a new record the ID is 0, so every row is compared.
            Require(await Scalar<int>(db, tx, $"SELECT COUNT(*) FROM {table} WHERE {nameColumn}=@name AND id<>@id", new { id, name }, token) == 0, "Já existe um registo com esta designação.");
            if (id > 0)
                await Execute(db, tx, $"UPDATE {table} SET {nameColumn}=@name,{descriptionColumn}=@description WHERE id=@id", new { id, name, description }, token);
            else if (rubric)
            {
                // Rubrics take an auto-increment ID, read back with LAST_INSERT_ID on the same
                // connection. Cost centres instead get MAX(ID)+1 below.
                await Execute(db, tx, "INSERT INTO zenvitor_treasury_rubrics (name,description) VALUES (@name,@description)", new { name, description }, token);
                id = await Scalar<int>(db, tx, "SELECT LAST_INSERT_ID()", token: token);
            }
            else
            {
                // Example: with centres 1, 2 and 5 the new centre gets ID 6, and an empty table
                // gives 1; gaps are not reused.
                var last = await Scalar<int>(db, tx, "SELECT COALESCE(MAX(ID),0) FROM centrosdecusto", token: token);
                id = NextId(last);
                await Execute(db, tx, "INSERT INTO centrosdecusto (ID,Nome,Descricao) VALUES (@id,@name,@description)", new { id, name, description }, token);
            }
            // The audit stores the locked row as before (null on creation) and the trimmed values
            // with the final ID as after.
            await Audit(db, tx, actor, rubric ? "rubric" : "cost_center", id, stored, dimension with { Id = id, Name = name, Description = description }, token);
            return id;
        }, token, configure: true);

    /// <summary>
    /// Builds the budget-against-actual report for one year and one dimension. A row appears for
    /// every dimension ID, flow and currency that has posted lines in the year or a budget row.
    /// Unbudgeted spending and unused budgets therefore both show.
    /// </summary>
    public Task<IReadOnlyList<TreasuryBudgetIndicator>> GetBudgetAsync(int year, TreasuryDimensionKind dimension, CancellationToken token = default) =>
        Read(async (db, tx, _) =>
        {
            // The year range keeps first and next valid for DateTime. next is exclusive, so the
            // query covers the half-open interval from the first day of the year to the first day
            // of the following year.
            Require(year is >= 1900 and <= 9998 && Enum.IsDefined(dimension), "Seleccione um ano e uma dimensão válidos.");
            var first = new DateTime(year, 1, 1);
            var next = first.AddYears(1);
            var rubric = dimension == TreasuryDimensionKind.Rubric;
            var column = rubric ? "p.rubric_id" : "p.cost_center_id";
            var catalogue = rubric ? RubricsSql : CentersSql;
            // actual sums signed amounts: lines with flow 1 count as stored, and other flows are
            // negated. An outgoing line stored as -500 with another flow reports 500, and its
            // reversal line of +500 with the same flow brings the total back to 0. Lines without a
            // flow, such as both lines of a transfer, are left out. A missing catalogue entry
            // shows as '#' plus the ID, Planned stays null without a budget, and Version 0 tells
            // SaveBudgetAsync to insert.
            return await Rows<TreasuryBudgetIndicator>(db, tx, $@"WITH actual AS (
    SELECT {column} AS dimension_id,l.flow,l.currency,SUM(IF(l.flow=1,l.amount,-l.amount)) AS amount
    FROM zenvitor_treasury_operations p JOIN zenvitor_treasury_lines l ON l.operation_id=p.id
    WHERE p.business_date>=@first AND p.business_date<@next AND l.flow IS NOT NULL AND {column} IS NOT NULL
    GROUP BY {column},l.flow,l.currency
), report_keys AS (
    SELECT dimension_id,flow,currency FROM actual
    UNION
    SELECT dimension_id,flow,currency FROM zenvitor_treasury_budgets WHERE budget_year=@year AND dimension=@dimension
), catalogue AS ({catalogue})
SELECT @year AS Year,@dimension AS Dimension,k.dimension_id AS DimensionId,
    COALESCE(c.Name,CONCAT('#',k.dimension_id)) AS Name,k.flow AS Flow,k.currency AS Currency,
    b.amount AS Planned,COALESCE(a.amount,0) AS Actual,COALESCE(b.version,0) AS Version
FROM report_keys k LEFT JOIN catalogue c ON c.Id=k.dimension_id
LEFT JOIN actual a USING (dimension_id,flow,currency)
LEFT JOIN zenvitor_treasury_budgets b ON b.budget_year=@year AND b.dimension=@dimension
    AND b.dimension_id=k.dimension_id AND b.flow=k.flow AND b.currency=k.currency
ORDER BY Name,k.flow,k.currency", new { year, dimension, first, next }, token);
        }, token, requireAccess: true);

    /// <summary>
    /// Inserts or updates one budget amount keyed by year, dimension, dimension ID, flow and
    /// normalised currency, using Version as an optimistic lock; needs CanConfigure.
    /// </summary>
    public Task SaveBudgetAsync(TreasuryBudget budget, CancellationToken token = default) =>
        Write(async (db, tx, actor) =>
        {
            Require(budget.Year is >= 1900 and <= 9998 && Enum.IsDefined(budget.Dimension) && Enum.IsDefined(budget.Flow)
                && budget.DimensionId > 0 && budget.Version >= 0, "Confirme o ano, a classificação e o sentido do orçamento.");
            Amount(budget.Amount, allowZero: true);
            // The code is resolved against the configured currencies and then normalised again. A
            // company that stores AKZ or KZ therefore still keys its budgets under AOA.
            var currency = Currency(await ConfiguredCurrency(db, tx, budget.Currency, token));
            var rubric = budget.Dimension == TreasuryDimensionKind.Rubric;
            // Only the ID of the chosen dimension is checked; the other argument is null and
            // skipped.
            await CheckDimensions(db, tx, rubric ? budget.DimensionId : null, rubric ? null : budget.DimensionId, token);
            var values = budget with { Currency = currency };
            // Scalar yields 0 when no row matches, so a missing budget reads as version 0 and the
            // caller must also send 0 to create it. A caller holding an older version fails the
            // next check.
            var version = await Scalar<int>(db, tx,
                @"SELECT version FROM zenvitor_treasury_budgets WHERE budget_year=@Year AND dimension=@Dimension AND dimension_id=@DimensionId AND flow=@Flow AND currency=@Currency",
                values, token);
            Require(version == budget.Version, "O orçamento foi alterado noutro posto. Actualize os indicadores.");
            decimal? previous = null;
            if (version == 0)
                await Execute(db, tx,
                    @"INSERT INTO zenvitor_treasury_budgets (budget_year,dimension,dimension_id,flow,currency,amount)
VALUES (@Year,@Dimension,@DimensionId,@Flow,@Currency,@Amount)", values, token);
            else
            {
                // The old amount is read only for the audit; a new budget is audited with a null
                // before value.
                previous = await Scalar<decimal>(db, tx,
                    @"SELECT amount FROM zenvitor_treasury_budgets WHERE budget_year=@Year AND dimension=@Dimension AND dimension_id=@DimensionId AND flow=@Flow AND currency=@Currency", values, token);
                // Each update bumps version by one, matching the version + 1 written to the audit.
                await Execute(db, tx,
                    @"UPDATE zenvitor_treasury_budgets SET amount=@Amount,version=version+1 WHERE budget_year=@Year AND dimension=@Dimension AND dimension_id=@DimensionId AND flow=@Flow AND currency=@Currency", values, token);
            }
            await Audit(db, tx, actor, "budget", budget.DimensionId, previous, values with { Version = version + 1 }, token);
            return true;
        }, token, configure: true);

    /// <summary>
    /// Validates optional rubric and cost-centre IDs. A null argument is skipped; a given one must
    /// be positive and match exactly one row, or a TreasuryException is thrown.
    /// </summary>
    private static async Task CheckDimensions(DbConnection db, DbTransaction tx, int? rubric, int? center, CancellationToken token)
    {
        if (rubric is int rubricId) Require(rubricId > 0 && await Scalar<int>(db, tx, "SELECT COUNT(*) FROM zenvitor_treasury_rubrics WHERE id=@rubricId", new { rubricId }, token) == 1, "Seleccione uma rubrica válida.");
        if (center is int centerId) Require(centerId > 0 && await Scalar<int>(db, tx, "SELECT COUNT(*) FROM centrosdecusto WHERE ID=@centerId", new { centerId }, token) == 1, "Seleccione um centro de custo válido.");
    }

    /// <summary>
    /// Column list shared by the catalogue reads and GetBudgetAsync's catalogue CTE, with the
    /// literal Kind 1 marking rubrics.
    /// </summary>
    private const string RubricsSql = "SELECT id AS Id,1 AS Kind,name AS Name,description AS Description FROM zenvitor_treasury_rubrics";
    /// <summary>
    /// Centre ID 0 is excluded, and null names or descriptions read as empty strings, so the mapped
    /// Name and Description are never null.
    /// </summary>
    private const string CentersSql = "SELECT ID AS Id,2 AS Kind,COALESCE(Nome,'') AS Name,COALESCE(Descricao,'') AS Description FROM centrosdecusto WHERE ID>0";
    /// <summary>
    /// Passes requireAccess false, so an authenticated operator without treasury keys still gets
    /// the flags rather than an exception; an unauthenticated caller still fails in Actor.
    /// </summary>
    public Task<TreasuryAccess> GetAccessAsync(CancellationToken token = default) => Read((_, _, access) => Task.FromResult(access), token, requireAccess: false);

    public Task<IReadOnlyList<TreasuryAccount>> GetAccountsAsync(CancellationToken token = default) =>
        Read(async (db, tx, _) => await Rows<TreasuryAccount>(db, tx, AccountsSql + " ORDER BY DESCRICAO, ID", null, token), token);

    /// <summary>
    /// Returns one balance per account and currency. Each non-cancelled movement counts its
    /// treasury line amount when one exists, otherwise its own VALOR. The currency is the
    /// movement's, falling back to the account's when blank, with AKZ and KZ read as AOA. Because
    /// cancellation is tested in the join, an account without live movements still appears with
    /// balance 0 in its own currency. Movements in two currencies give the account two rows.
    /// </summary>
    public Task<IReadOnlyList<TreasuryAccountBalance>> GetBalancesAsync(CancellationToken token = default) =>
        Read(async (db, tx, _) => await Rows<TreasuryAccountBalance>(db, tx,
            @"SELECT a.ID AS AccountId, COALESCE(NULLIF(
    CASE UPPER(TRIM(m.MOEDA)) WHEN 'AKZ' THEN 'AOA' WHEN 'KZ' THEN 'AOA' ELSE UPPER(TRIM(m.MOEDA)) END,''),
    CASE UPPER(TRIM(a.MOEDA)) WHEN 'AKZ' THEN 'AOA' WHEN 'KZ' THEN 'AOA' ELSE UPPER(TRIM(a.MOEDA)) END,'') AS Currency,
    SUM(COALESCE(l.amount, CAST(m.VALOR AS DECIMAL(24,4)),0)) AS Balance
FROM contas a LEFT JOIN contas_movimentos m ON m.CONTA_ID=a.ID AND m.anulado=0
LEFT JOIN zenvitor_treasury_lines l ON l.movement_id=m.ID
WHERE a.ID>0 AND (a.MovCaixa<>0 OR a.MovBanco<>0)
GROUP BY 1,2 ORDER BY AccountId, Currency", null, token), token);

    /// <summary>
    /// Lists an account's non-cancelled movements in the inclusive date range, newest first. Amount
    /// and currency prefer the treasury line, and OperationId is null for movements without one.
    /// </summary>
    public Task<IReadOnlyList<TreasuryMovement>> GetMovementsAsync(int accountId, DateOnly from, DateOnly through, CancellationToken token = default) =>
        Read(async (db, tx, _) =>
        {
            // Period turns the inclusive dates into a half-open range. Equal from and through give
            // exactly one day, up to midnight of the next.
            var (start, next) = Period(from, through);
            return await Rows<TreasuryMovement>(db, tx,
                @"SELECT m.ID AS Id, a.ID AS AccountId, COALESCE(a.DESCRICAO,'') AS Account, m.DATA AS Date,
    COALESCE(m.DESCRICAO,'') AS Description, COALESCE(l.currency,m.MOEDA,a.MOEDA,'') AS Currency,
    COALESCE(l.amount,CAST(m.VALOR AS DECIMAL(24,4)),0) AS Amount, l.operation_id AS OperationId
FROM contas_movimentos m JOIN contas a ON a.ID=m.CONTA_ID
LEFT JOIN zenvitor_treasury_lines l ON l.movement_id=m.ID
WHERE m.CONTA_ID=@accountId AND m.anulado=0 AND m.DATA>=@From AND m.DATA<@Until
ORDER BY m.DATA DESC,m.ID DESC", new { accountId, From = start, Until = next }, token);
        }, token);

    public Task<IReadOnlyList<TreasuryBank>> GetBanksAsync(CancellationToken token = default) =>
        Read(async (db, tx, _) => await Rows<TreasuryBank>(db, tx,
            "SELECT ID AS Id,COALESCE(Nome,'') AS Code,COALESCE(Descricao,'') AS Name FROM bancos WHERE ID>0 ORDER BY Name,Code,Id", null, token), token);

    /// <summary>
    /// Creates or updates a bank and returns its ID. The code is trimmed, upper-cased and at most
    /// four characters. As with the other catalogue saves, the row is locked and compared with
    /// original before writing.
    /// </summary>
    public Task<int> SaveBankAsync(TreasuryBank bank, TreasuryBank original, CancellationToken token = default) =>
        Write(async (db, tx, actor) =>
        {
            var code = Required(bank.Code, 4, "a sigla do banco").ToUpperInvariant();
            var name = Required(bank.Name, 50, "o nome do banco");
            var id = bank.Id;
            var stored = id > 0
                ? (await Rows<TreasuryBank>(db, tx, "SELECT ID AS Id,COALESCE(Nome,'') AS Code,COALESCE(Descricao,'') AS Name FROM bancos WHERE ID>0 AND ID=@id FOR UPDATE", new { id }, token)).SingleOrDefault()
                : null;
            Require(stored == original && (id == 0 || stored is not null), "O banco foi alterado noutro posto. Actualize a lista.");
            // The stored code is trimmed before comparison, so a padded code already in the table
            // still counts as a duplicate.
            Require(await Scalar<int>(db, tx, "SELECT COUNT(*) FROM bancos WHERE ID<>@id AND TRIM(Nome)=@code", new { id, code }, token) == 0, "Já existe um banco com esta sigla.");
            if (id == 0)
            {
                // New banks get MAX(ID)+1 through NextId, as cost centres and accounts do.
                var last = await Scalar<int>(db, tx, "SELECT COALESCE(MAX(ID),0) FROM bancos", token: token);
                id = NextId(last);
                await Execute(db, tx, "INSERT INTO bancos (ID,Nome,Descricao) VALUES (@id,@code,@name)", new { id, code, name }, token);
            }
            else await Execute(db, tx, "UPDATE bancos SET Nome=@code,Descricao=@name WHERE ID=@id", new { id, code, name }, token);
            // The after value is rebuilt from the normalised code and name rather than taken from
            // the caller's record.
            await Audit(db, tx, actor, "bank", id, stored, new TreasuryBank(id, code, name), token);
            return id;
        }, token, configure: true);

    /// <summary>
    /// Codes are normalised before Distinct, so AKZ, KZ and AOA collapse into a single AOA entry;
    /// the query already drops blank codes.
    /// </summary>
    public Task<IReadOnlyList<string>> GetCurrenciesAsync(CancellationToken token = default) =>
        Read<IReadOnlyList<string>>(async (db, tx, _) => (await Rows<string>(db, tx, "SELECT CODIGO FROM moedas WHERE TRIM(CODIGO)<>'' ORDER BY CODIGO", null, token)).Select(Currency).Distinct().Order().ToArray(), token);

    /// <summary>
    /// Creates or updates a treasury account and returns its ID. The currency is fixed at creation:
    /// the update never writes MOEDA, and a different currency on an existing account is rejected.
    /// </summary>
    public Task<int> SaveAccountAsync(TreasuryAccount account, TreasuryAccount original, CancellationToken token = default) =>
        Write(async (db, tx, actor) =>
        {
            var name = Required(account.Name, 255, "a designação");
            var reference = Required(account.Number, 35, "a referência da conta");
            // Returns the code as spelled in moedas, so a new account's MOEDA uses the configured
            // spelling. For example, input AOA becomes AKZ when only AKZ is configured.
            var currency = await ConfiguredCurrency(db, tx, account.Currency, token);
            Require(Enum.IsDefined(account.Kind), "Seleccione o tipo da conta.");
            // Kind is a flags value; AccountsSql builds it as 1 for cash, 2 for bank and 3 for
            // both. These two bits become the MovCaixa and MovBanco columns.
            var cash = (account.Kind & TreasuryAccountKind.Cash) != 0;
            var bank = (account.Kind & TreasuryAccountKind.Bank) != 0;
            // An account with the bank flag must name a bank. A cash-only account may still carry
            // one, and any given bank ID must exist.
            Require(!bank || account.BankId is > 0, "Seleccione o banco da conta.");
            Require(account.BankId is null || await Scalar<int>(db, tx, "SELECT COUNT(*) FROM bancos WHERE ID=@id", new { id = account.BankId }, token) == 1, "O banco seleccionado deixou de existir.");
            var stored = account.Id > 0
                ? (await Rows<TreasuryAccount>(db, tx, AccountsSql + " AND ID=@id FOR UPDATE", new { id = account.Id }, token)).SingleOrDefault()
                : null;
            Require(stored == original && (account.Id == 0 || stored is not null), "A conta foi alterada noutro posto. Actualize a lista.");
            // Currencies are compared after normalisation, so a stored AKZ and a submitted AOA are
            // not treated as a change.
            Require(stored is null || Currency(stored.Currency) == Currency(currency), "Abra outra conta ao mudar de moeda.");
            var bankId = account.BankId;
            // References must be unique per bank. BANCO_ID 0 is treated as no bank, and <=>
            // matches NULL with NULL, so two accounts without a bank also cannot share a
            // reference.
            Require(await Scalar<int>(db, tx,
                "SELECT COUNT(*) FROM contas WHERE ID<>@Id AND TRIM(CONTA)=@number AND NULLIF(BANCO_ID,0)<=>@bankId", new { account.Id, number = reference, bankId }, token) == 0,
                "Já existe uma conta com a mesma referência neste banco.");
            int id;
            if (account.Id == 0)
            {
                var last = await Scalar<int>(db, tx, "SELECT COALESCE(MAX(ID),0) FROM contas", token: token);
                id = NextId(last);
                await Execute(db, tx,
                    @"INSERT INTO contas (ID,CONTA,DESCRICAO,MOEDA,BANCO_ID,TIPO_ID,MovCaixa,MovBanco)
VALUES (@id,@number,@name,@currency,@bankId,NULL,@cash,@bank)", new { id, number = reference, name, currency, bankId, cash, bank }, token);
            }
            else
            {
                id = account.Id;
                await Execute(db, tx,
                    "UPDATE contas SET CONTA=@number,DESCRICAO=@name,BANCO_ID=@bankId,MovCaixa=@cash,MovBanco=@bank WHERE ID=@id", new { id, number = reference, name, bankId, cash, bank }, token);
            }
            // The audit records the stored currency on updates, because MOEDA is not changed
            // there.
            await Audit(db, tx, actor, "account", id, stored, account with { Id = id, Name = name, Number = reference, Currency = stored?.Currency ?? currency }, token);
            return id;
        }, token, configure: true);

    /// <summary>
    /// Treasury accounts are those allowing cash or bank movements, with ID 0 excluded. Currency is
    /// trimmed and upper-cased, and BANCO_ID 0 reads as null.
    /// </summary>
    private const string AccountsSql = @"SELECT ID AS Id, COALESCE(DESCRICAO,'') AS Name, COALESCE(CONTA,'') AS Number,
    UPPER(TRIM(COALESCE(MOEDA,''))) AS Currency,
    (MovCaixa<>0)+2*(MovBanco<>0) AS Kind, NULLIF(BANCO_ID,0) AS BankId
FROM contas WHERE ID>0 AND (MovCaixa<>0 OR MovBanco<>0)";
    private const string BanksSql = "SELECT ID AS Id,COALESCE(Nome,'') AS Code,COALESCE(Descricao,'') AS Name FROM bancos WHERE ID>0";
    /// <summary>
    /// Displays the document as its type code and its own number, falling back to NUMERO and then
    /// the internal ID when the earlier value is missing or blank.
    /// </summary>
    private const string DocumentNumber = "CONCAT(COALESCE(t.TIPO,''),' ',COALESCE(NULLIF(f.NrDOCUMENTO,''),CAST(f.NUMERO AS CHAR),CAST(f.ID AS CHAR)))";
    private const string OpenFilter = @"f.CLIENTE_ID=@entityId AND f.ANULADA=0 AND f.LANCADA<>0 AND f.DATA IS NOT NULL
AND COALESCE(t.ContaCorrente,0)<>0 AND t.DocLiquidacao=0
AND COALESCE(t.Devolucao,0)=0 AND UPPER(TRIM(COALESCE(NULLIF(t.SAFTInvoiceType,''),t.TIPO,''))) NOT IN ('NC','ND')
AND t.FINANCEIRO_TIPO_ID=IF(@customer,-1,1) AND f.TOTAL>0 AND TRIM(COALESCE(f.MOEDA_CODIGO,''))<>''";
    /// <summary>
    /// Pending is the total, less the absolute TOTAL_PAGO, less this service's signed settlements
    /// on the document, floored at 0. Only lines on the role's flow count, flow 1 as stored and
    /// others negated. Example: a customer invoice of 1000 with TOTAL_PAGO 200 and a receipt line
    /// of +300 leaves 500. Reversing the receipt adds a -300 line on the same flow and restores
    /// 800.
    /// </summary>
    private const string OpenAmounts = @"CAST(f.TOTAL AS DECIMAL(24,4)) AS Total,
GREATEST(CAST(f.TOTAL AS DECIMAL(24,4))-ABS(COALESCE(CAST(f.TOTAL_PAGO AS DECIMAL(24,4)),0))
    -COALESCE((SELECT SUM(IF(l.flow=1,l.amount,-l.amount))
        FROM zenvitor_treasury_operations p JOIN zenvitor_treasury_lines l ON l.operation_id=p.id
        WHERE p.document_id=f.ID AND l.flow=IF(@customer,1,2)),0),0) AS Pending";

    /// <summary>
    /// Every Read and Write starts here, so no connection is opened for an unauthenticated caller.
    /// </summary>
    private async Task<OperatorProfile> Actor(CancellationToken token) =>
        await operatorProvider(token) ?? throw new TreasuryException("Autentique o operador para aceder à Tesouraria.");

    /// <summary>
    /// Collects the treasury privilege keys granted to the operator's primary profile and any
    /// additional profiles. The user row must match both ID and trimmed login, with LOGIN_TIPO 0,
    /// OPTACESSO 0 to 2 and a non-zero primary profile; otherwise no keys are found. With locked
    /// set, the rows are read FOR SHARE.
    /// </summary>
    private async Task<TreasuryAccess> Access(DbConnection db, DbTransaction tx, OperatorProfile actor, bool locked, CancellationToken token)
    {
        var additional = await LegacyProfileAssignments.ReadAdditionalAsync(db, tx, actor.Id, locked, token);
        var privileges = (await Rows<string>(db, tx,
            "SELECT np.CHAVE FROM utilizador u JOIN utilizador_perfil primary_profile ON primary_profile.ID=u.PERFIL\n"
            + "JOIN utilizador_perfil p ON (p.ID=primary_profile.ID OR p.ID IN @additionalProfiles)\n"
            + "JOIN navegador_permissoes np ON np.UTILIZADOR_PERFIL=p.ID\n"
            + "WHERE u.ID=@Id AND TRIM(u.LOGIN_NOME)=@Login AND u.LOGIN_TIPO=0 AND u.OPTACESSO IN (0,1,2) AND primary_profile.ID<>0\n"
            + "  AND np.CHAVE IN ('CSharpTesouraria','CSharpTesourariaLancamentos','CSharpTesourariaConfiguracao')"
            + (locked ? " FOR SHARE" : ""), new { actor.Id, Login = actor.Login.Trim(), additionalProfiles = additional }, token))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first flag is set by any of the three keys. The posting and configuration flags also
        // need editingEnabled, so a service built with it off only reads.
        return new TreasuryAccess(privileges.Count > 0, editingEnabled && privileges.Contains("CSharpTesourariaLancamentos"),
            editingEnabled && privileges.Contains("CSharpTesourariaConfiguracao"));
    }

    /// <summary>
    /// Runs a query in a RepeatableRead transaction, so every statement in work sees one snapshot.
    /// requireAccess defaults to true and demands read rights. A DbException is rethrown as a
    /// TreasuryException that receives it; TreasuryExceptions from validation pass through
    /// unchanged.
    /// </summary>
    private async Task<T> Read<T>(Func<DbConnection, DbTransaction, TreasuryAccess, Task<T>> work, CancellationToken token,
        bool requireAccess = true)
    {
        var actor = await Actor(token);
        try
        {
            await using var db = await factory.OpenConnectionAsync(token);
            await using var tx = await db.BeginTransactionAsync(IsolationLevel.RepeatableRead, token);
            var access = await Access(db, tx, actor, locked: false, token);
            // Access is computed even when it is not required, so GetAccessAsync can return it.
            Require(!requireAccess || access.CanRead, "O perfil do operador não tem acesso à Tesouraria.");
            var result = await work(db, tx, access);
            await tx.CommitAsync(token);
            return result;
        }
        catch (DbException exception)
        { throw new TreasuryException("A consulta falhou. Confirme a ligação, a migração 0020 e os acessos MySQL.", exception); }
    }

    /// <summary>
    /// Writes run under the permission rows read FOR SHARE, so the right checked here holds until
    /// commit: posting and reversal need CanPost, catalogue and budget saves CanConfigure.
    /// </summary>
    private async Task<T> Write<T>(Func<DbConnection, DbTransaction, OperatorProfile, Task<T>> work, CancellationToken token,
        bool configure = false)
    {
        var actor = await Actor(token);
        try
        {
            await using var db = await factory.OpenConnectionAsync(token);
            // Writes use ReadCommitted, so each statement sees the latest committed data, while
            // the FOR UPDATE and FOR SHARE reads in the lambdas hold the rows they check until
            // commit.
            await using var tx = await db.BeginTransactionAsync(IsolationLevel.ReadCommitted, token);
            var access = await Access(db, tx, actor, locked: true, token);
            // configure defaults to false, so posting rights are demanded unless a save asks for
            // configuration rights.
            Require(configure ? access.CanConfigure : access.CanPost, configure
                ? "O perfil do operador não permite configurar a Tesouraria."
                : "O perfil do operador não permite lançar na Tesouraria.");
            // work receives the operator so audit and operation rows can record who acted. If it
            // throws, the transaction is disposed without a commit and its changes are rolled
            // back.
            var result = await work(db, tx, actor);
            await tx.CommitAsync(token);
            return result;
        }
        catch (DbException exception)
        { throw new TreasuryException("A gravação falhou. Confirme a ligação, a migração 0020 e os acessos MySQL.", exception); }
    }

    /// <summary>
    /// Resolves an entered code to the spelling stored in moedas. AOA also matches stored AKZ or
    /// KZ; an exact match is preferred, then the lowest code. Example: input 'kz' normalises to AOA
    /// and returns AOA if present, otherwise AKZ before KZ. Throws when nothing matches.
    /// </summary>
    private static async Task<string> ConfiguredCurrency(DbConnection db, DbTransaction tx, string input, CancellationToken token)
    {
        var currency = Currency(input);
        Require(currency.Length == 3, "Seleccione uma moeda válida.");
        return await Scalar<string?>(db, tx, @"SELECT CODIGO FROM moedas WHERE UPPER(TRIM(CODIGO))=@currency
    OR (@currency='AOA' AND UPPER(TRIM(CODIGO)) IN ('AKZ','KZ'))
ORDER BY (UPPER(TRIM(CODIGO))=@currency) DESC,CODIGO LIMIT 1", new { currency }, token)
            ?? throw new TreasuryException("A moeda não está configurada nesta empresa.");
    }

    /// <summary>
    /// Trims and upper-cases a code and maps AKZ and KZ to AOA. Other codes pass through unchecked,
    /// so callers test the length themselves.
    /// </summary>
    private static string Currency(string input)
    {
        var code = input.Trim().ToUpperInvariant();
        return code is "AKZ" or "KZ" ? "AOA" : code;
    }

    /// <summary>
    /// Trims the input and requires 1 to max UTF-16 characters with no surrogate characters, then
    /// returns the trimmed text. Text of only spaces fails, and characters outside the Basic
    /// Multilingual Plane are rejected.
    /// </summary>
    private static string Required(string input, int max, string label)
    {
        var value = input.Trim();
        Require(value.Length > 0 && value.Length <= max && !value.Any(char.IsSurrogate), $"Indique {label} (até {max} caracteres).");
        return value;
    }

    /// <summary>
    /// Accepts 0.0001 up to 999999999999 with at most four decimals, and also 0 when allowZero is
    /// set. Example: 12.3456 passes, but 12.34567 fails because rounding it to four places changes
    /// it.
    /// </summary>
    private static void Amount(decimal amount, bool allowZero = false) =>
        Require(amount >= (allowZero ? 0m : 0.0001m) && amount <= 999999999999m && decimal.Round(amount, 4) == amount,
            "Indique um montante válido, com até quatro casas decimais.");

    /// <summary>
    /// Converts a business date to midnight, limited to the same year range as the budget checks.
    /// </summary>
    private static DateTime SqlDate(DateOnly date)
    {
        Require(date.Year is >= 1900 and <= 9998, "Indique uma data válida.");
        return date.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Rejects a from date later than through.
    /// </summary>
    private static (DateTime From, DateTime Until) Period(DateOnly from, DateOnly through)
    {
        Require(from <= through, "A data final deve ser igual ou posterior à inicial.");
        return (SqlDate(from), SqlDate(through).AddDays(1));
    }

    /// <summary>
    /// Returns the next sequential ID after last. A negative last yields 1, and int.MaxValue is
    /// refused before the addition could overflow.
    /// </summary>
    private static int NextId(int last)
    {
        Require(last < int.MaxValue, "A sequência de identificadores está esgotada.");
        return Math.Max(0, last) + 1;
    }

    private static void Require(bool ok, string message)
    {
        if (!ok) throw new TreasuryException(message);
    }

    /// <summary>
    /// Stores one audit row per change, with before and after serialised as JSON and before null on
    /// creation. Each row is stamped with the operator and the database's UTC time to microseconds.
    /// </summary>
    private static Task Audit(DbConnection db, DbTransaction tx, OperatorProfile actor, string kind, int id, object? before, object after, CancellationToken token) =>
        Execute(db, tx, @"INSERT INTO zenvitor_treasury_audit (target_kind,target_id,before_json,after_json,actor_id,actor_login,recorded_utc)
VALUES (@kind,@id,@previous,@current,@actorId,@Login,UTC_TIMESTAMP(6))",
            new
            {
                kind,
                id,
                previous = before is null ? null : JsonSerializer.Serialize(before),
                current = JsonSerializer.Serialize(after),
                actorId = actor.Id,
                actor.Login
            }, token);

    /// <summary>
    /// Each helper passes the caller's transaction and cancellation token, so every statement runs
    /// inside the transaction opened by Read or Write.
    /// </summary>
    private static async Task<IReadOnlyList<T>> Rows<T>(DbConnection db, DbTransaction tx, string sql, object? args, CancellationToken token) =>
        (await db.QueryAsync<T>(new CommandDefinition(sql, args, tx, cancellationToken: token))).AsList();

    /// <summary>
    /// Dapper returns default(T) when the query yields no row or NULL, which callers rely on, e.g.
    /// version 0 for a missing budget or null precision.
    /// </summary>
    private static Task<T> Scalar<T>(DbConnection db, DbTransaction tx, string sql, object? args = null, CancellationToken token = default) =>
        db.ExecuteScalarAsync<T>(new CommandDefinition(sql, args, tx, cancellationToken: token))!;

    private static Task<int> Execute(DbConnection db, DbTransaction tx, string sql, object? args, CancellationToken token) =>
        db.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: token));

    /// <summary>
    /// Returns one row per operation in the range, newest first. The negative line supplies the
    /// source account and Outgoing, flipped to positive; the positive line supplies the destination
    /// and Incoming. An inflow has no source line and an outflow no destination, so those columns
    /// come back null or empty. Reversed is set when another operation names this one in
    /// reversal_of.
    /// </summary>
    public Task<IReadOnlyList<TreasuryOperation>> GetOperationsAsync(DateOnly from, DateOnly through, CancellationToken token = default) =>
        Read(async (db, tx, _) =>
        {
            var (start, next) = Period(from, through);
            return await Rows<TreasuryOperation>(db, tx,
                @"SELECT p.id AS Id,p.kind AS Kind,p.business_date AS Date,p.reference AS Reference,p.description AS Description,
    p.actor_login AS Operator,COALESCE(e.NOME,'') AS Entity,p.document_id AS DocumentId,
    p.reversal_of AS ReversalOf,(rv.id IS NOT NULL) AS Reversed,p.exchange_rate AS ExchangeRate,
    COALESCE(src.DESCRICAO,'') AS Source,COALESCE(dst.DESCRICAO,'') AS Destination,
    -l1.amount AS Outgoing,COALESCE(l1.currency,'') AS SourceCurrency,
    l2.amount AS Incoming,COALESCE(l2.currency,'') AS DestinationCurrency
FROM zenvitor_treasury_operations p LEFT JOIN clientes e ON e.ID=p.entity_id
LEFT JOIN zenvitor_treasury_operations rv ON rv.reversal_of=p.id
LEFT JOIN zenvitor_treasury_lines l1 ON l1.operation_id=p.id AND l1.amount<0
LEFT JOIN zenvitor_treasury_lines l2 ON l2.operation_id=p.id AND l2.amount>0
LEFT JOIN contas src ON src.ID=l1.account_id LEFT JOIN contas dst ON dst.ID=l2.account_id
WHERE p.business_date>=@From AND p.business_date<@Until ORDER BY p.business_date DESC,p.id DESC",
                new { From = start, Until = next }, token);
        }, token);

    /// <summary>
    /// Posts a treasury operation and returns its ID; needs CanPost. The steps run in this order:
    /// idempotency check, validation by kind, account locking, exchange and base-currency
    /// conversion, then one operation row and one line per account side.
    /// </summary>
    public Task<long> PostAsync(TreasuryPosting posting, CancellationToken token = default) =>
        Write(async (db, tx, actor) =>
        {
            var kind = posting.Kind;
            var day = SqlDate(posting.Date);
            var reference = Required(posting.Reference, 100, "a referência");
            var description = Required(posting.Description, 145, "a descrição");
            // The hash covers the whole posting with trimmed text, so a retry under the same
            // RequestId must repeat the same data.
            var hash = Hash(posting with { Reference = reference, Description = description });
            // An already recorded RequestId returns the earlier operation's ID without posting
            // again, before any other validation runs.
            var retry = await Retry(db, tx, actor, posting.RequestId, hash, token);
            if (retry is not null) return retry.Value;
            // Paired kinds use two accounts, inflows only a destination and outflows only a
            // source. Settlement kinds are the receipt and payment, which are tied to a document.
            var paired = kind is TreasuryOperationKind.Transfer or TreasuryOperationKind.Exchange or TreasuryOperationKind.TerminalClose or TreasuryOperationKind.Deposit;
            var inflow = kind is TreasuryOperationKind.Receipt or TreasuryOperationKind.Income;
            var outflow = kind is TreasuryOperationKind.Payment or TreasuryOperationKind.Expense;
            var settlement = kind is TreasuryOperationKind.Receipt or TreasuryOperationKind.Payment;
            Require(paired || inflow || outflow, "Seleccione uma operação válida.");
            // The side not used by the kind must be null, so an income with a SourceId fails.
            // Paired kinds also need two different accounts.
            Require(((paired || outflow) ? posting.SourceId is > 0 : posting.SourceId is null)
                && ((paired || inflow) ? posting.DestinationId is > 0 : posting.DestinationId is null)
                && (!paired || posting.SourceId != posting.DestinationId), "Seleccione contas válidas e distintas para a operação.");
            Require(settlement ? posting.DocumentId is > 0 : posting.DocumentId is null, "A referência a um documento aplica-se a recibos e notas de pagamento.");
            Require(!paired || (posting.RubricId is null && posting.CostCenterId is null), "A classificação orçamental aplica-se a entradas e saídas.");
            Amount(posting.Amount);
            // A missing side becomes 0, which the ID>0 filter never returns. Rows are locked in ID
            // order, so postings touching the same accounts take the locks in the same order.
            var ids = new[] { posting.SourceId ?? 0, posting.DestinationId ?? 0 };
            var rows = await Rows<TreasuryAccount>(db, tx,
                @"SELECT ID AS Id, COALESCE(DESCRICAO,'') AS Name, COALESCE(CONTA,'') AS Number,
    UPPER(TRIM(COALESCE(MOEDA,''))) AS Currency,
    (MovCaixa<>0)+2*(MovBanco<>0) AS Kind, NULLIF(BANCO_ID,0) AS BankId
FROM contas WHERE ID>0 AND (MovCaixa<>0 OR MovBanco<>0) AND ID IN @ids ORDER BY ID FOR UPDATE", new { ids }, token);
            var accounts = rows.ToDictionary(x => x.Id);
            var source = posting.SourceId is int sourceId ? accounts.GetValueOrDefault(sourceId) : null;
            var destination = posting.DestinationId is int destinationId ? accounts.GetValueOrDefault(destinationId) : null;
            // Fewer rows than expected means an account is missing or not flagged for cash or bank
            // movements. Each currency must also normalise to three characters.
            Require(accounts.Count == (paired ? 2 : 1) && accounts.Values.All(a => Currency(a.Currency).Length == 3), "Confirme as contas e respectivas moedas.");
            var exchange = kind == TreasuryOperationKind.Exchange;
            // The null-forgiving operators hold because paired kinds were just checked to have
            // both accounts. A cross-currency pair is allowed only as an Exchange, and an Exchange
            // requires one.
            var foreign = paired && Currency(source!.Currency) != Currency(destination!.Currency);
            Require(exchange == foreign, exchange ? "Uma operação cambial exige duas moedas diferentes." : "Seleccione contas da mesma moeda ou use uma operação cambial.");
            // The conditional operator binds last. The rate must be null when not exchanging, and
            // otherwise above 0, at most one million and with at most eight decimals.
            Require(!exchange ? posting.ExchangeRate is null : posting.ExchangeRate is > 0m and <= 1000000m
                && decimal.Round(posting.ExchangeRate.Value,8)==posting.ExchangeRate.Value, "Indique a taxa de câmbio com até oito casas decimais.");
            if (kind is TreasuryOperationKind.Deposit or TreasuryOperationKind.TerminalClose)
            {
                Require(source!.Kind.HasFlag(TreasuryAccountKind.Cash) && destination!.Kind.HasFlag(TreasuryAccountKind.Bank),
                    "Seleccione um caixa ou conta de trânsito como origem e um banco como destino.");
                // For deposits and terminal closes, a reference may appear only once per source
                // account among unreversed operations of the same kind. Once an operation is
                // reversed, its reference can be used again.
                Require(await Scalar<int>(db,tx,@"SELECT COUNT(*) FROM zenvitor_treasury_operations p
JOIN zenvitor_treasury_lines ln ON ln.operation_id=p.id AND ln.amount<0 AND ln.account_id=@sourceId
WHERE p.kind=@kind AND p.reference=@reference
  AND NOT EXISTS (SELECT 1 FROM zenvitor_treasury_operations r WHERE r.reversal_of=p.id)",
                    new { sourceId = source.Id,kind,reference },token)==0,
                    "Já existe um lançamento activo com esta referência na conta de origem.");
            }
            var destinationAmount = posting.Amount;
            if (exchange)
            {
                // The destination currency's Decimais sets the rounding, defaulting to 2 when
                // absent and clamped to 0..4 to fit four-decimal amounts. Example: 1000 at rate
                // 1.23456789 with 2 decimals gives 1234.56789, rounded away from zero to 1234.57.
                var precision = await Scalar<int?>(db,tx,"SELECT Decimais FROM moedas WHERE CODIGO=@currency",new{currency=destination!.Currency},token);
                destinationAmount=decimal.Round(posting.Amount*posting.ExchangeRate!.Value,Math.Clamp(precision??2,0,4),MidpointRounding.AwayFromZero);
                // Rounding can shrink a tiny converted amount to 0, which Amount then rejects.
                Amount(destinationAmount);
            }
            await CheckDimensions(db, tx, posting.RubricId, posting.CostCenterId, token);
            // Receipts have only a destination and payments only a source. The one present is the
            // account whose currency must match the document.
            var entity = settlement ? await CheckSettlement(db, tx, posting, source ?? destination!, token) : null;
            // The operation row is written before its lines so they can reference its ID. The
            // rubric and cost centre are stored only on the operation.
            var id = await InsertOperation(db, tx, actor, posting.RequestId, hash, kind, day, reference, description, entity, posting.DocumentId,
                posting.RubricId, posting.CostCenterId, null, posting.ExchangeRate, token);
            // The base currency comes from the operator's sub-unit. Null means rate 1 with no
            // conversion, except for exchanges, which fall back to the source currency.
            var baseCurrency = await Scalar<string?>(db, tx,
                @"SELECT NULLIF(TRIM(s.MOEDA_CODIGO),'') FROM utilizador u JOIN sub_unidades s ON s.ID=u.SUBUNIDADE_ID WHERE u.ID=@Id",
                new { actor.Id }, token);
            if (exchange && string.IsNullOrWhiteSpace(baseCurrency)) baseCurrency = source!.Currency;
            // When an exchange pays into the base currency, the base rate is derived from the
            // rounded result, so base and destination amounts agree exactly. Example: 100
            // converted to 90000 gives rate 900 and base amount 90000. Otherwise the rate comes
            // from the average rates of the source account's currency, or the destination's when
            // there is no source.
            var destinationIsBase = exchange && Currency(destination!.Currency) == Currency(baseCurrency!);
            var baseRate = destinationIsBase
                ? decimal.Round(destinationAmount / posting.Amount, 8, MidpointRounding.AwayFromZero)
                : await RateToBase(db, tx, (source ?? destination!).Currency, baseCurrency, token);
            Require(baseRate > 0, "A taxa de conversão é demasiado pequena para o lançamento.");
            // Movement type codes depend on kind. Expenses from a bank-only account take 7 and
            // from any other account 4, while transfers and exchanges take TransferType.
            var outgoingType = kind switch
            {
                TreasuryOperationKind.Deposit => 4,
                TreasuryOperationKind.TerminalClose => 15,
                TreasuryOperationKind.Payment => 13,
                TreasuryOperationKind.Expense => source!.Kind == TreasuryAccountKind.Bank ? 7 : 4,
                _ => TransferType(source, destination)
            };
            // Deposits take different codes on each side, terminal closes the same code. Transfers
            // and exchanges reuse the outgoing code.
            var incomingType = kind switch
            {
                TreasuryOperationKind.Deposit => 3,
                TreasuryOperationKind.TerminalClose => 15,
                TreasuryOperationKind.Receipt => 12,
                TreasuryOperationKind.Income => 5,
                _ => outgoingType
            };
            // Movement IDs continue from the higher of the last movement ID and every account's
            // UltimoMovimento, so a number already recorded on an account is not issued again.
            var last = await LastMovement(db, tx, token);
            // baseAmount is the value in the base currency, rounded to four decimals. Both lines
            // carry it, negated on the source.
            var baseAmount = destinationIsBase
                ? destinationAmount
                : decimal.Round(posting.Amount * baseRate, 4, MidpointRounding.AwayFromZero);
            if (source is not null)
            {
                // The source takes last+1 and the destination the number after it, so a paired
                // posting uses two consecutive movement IDs. A destination-only posting takes
                // last+1.
                last = NextId(last);
                await InsertLine(db, tx, actor, id, day, reference, description, entity,
                    posting.DocumentId, new(last, source.Id, source.Currency, -posting.Amount, -baseAmount, baseRate, outgoingType,
                        outflow ? TreasuryFlow.Outflow : null), null, token);
            }
            if (destination is not null)
            {
                // For exchanges the destination rate is recomputed from the shared base amount, so
                // each line's amount times its rate matches the base; e.g. 90000 over 90000 gives
                // 1. Same-currency pairs reuse baseRate.
                var destinationRate=exchange?decimal.Round(baseAmount/destinationAmount,8,MidpointRounding.AwayFromZero):baseRate;
                Require(destinationRate>0,"A taxa de conversão é demasiado pequena para o lançamento.");
                await InsertLine(db, tx, actor, id, day, reference, description, entity,
                    posting.DocumentId, new(NextId(last), destination.Id, destination.Currency, destinationAmount, baseAmount,
                        destinationRate, incomingType, inflow ? TreasuryFlow.Inflow : null), null, token);
            }
            return id;
        }, token);

    /// <summary>
    /// Reverses an operation that is not itself a reversal and has not been reversed, by posting a
    /// new Reversal operation on the given day; returns the new operation's ID. Each original line
    /// is copied with negated amounts and a new movement ID, keeping its account, currency, base
    /// rate and flow. Budget and pending-balance sums therefore net back to zero.
    /// </summary>
    public Task<long> ReverseAsync(long operationId, Guid requestId, DateOnly date, string reason, CancellationToken token = default) =>
        Write(async (db, tx, actor) =>
        {
            var day = SqlDate(date);
            var description = Required(reason, 145, "o motivo do estorno");
            // The hash covers the operation, date and trimmed reason, so RequestId retries follow
            // the same rules as postings.
            var payload = new { operationId, date, description };
            var hash = Hash(payload);
            var retry = await Retry(db, tx, actor, requestId, hash, token);
            if (retry is not null) return retry.Value;
            // The reversal date may not precede the original's business date, and an operation
            // that already has a reversal is refused.
            var original = (await Rows<OriginalOperation>(db, tx,
                @"SELECT kind AS Kind,business_date AS Date,entity_id AS EntityId,document_id AS DocumentId,
    rubric_id AS RubricId,cost_center_id AS CostCenterId
FROM zenvitor_treasury_operations p WHERE id=@operationId AND kind<>@reversalKind AND business_date<=@day
  AND NOT EXISTS (SELECT 1 FROM zenvitor_treasury_operations r WHERE r.reversal_of=p.id)",
                new { operationId, day, reversalKind = TreasuryOperationKind.Reversal }, token)).SingleOrDefault()
                ?? throw new TreasuryException("Seleccione um lançamento activo e uma data de estorno válida.");
            // Lines are joined to their non-cancelled movements and locked FOR SHARE. The currency
            // is taken from the movement as stored.
            var lines = await Rows<PostingLine>(db, tx,
                @"SELECT l.movement_id AS MovementId,l.account_id AS AccountId,m.MOEDA AS Currency,l.amount AS Amount,
    l.base_amount AS BaseAmount,l.base_rate AS BaseRate,l.movement_type AS MovementType,l.flow AS Flow
FROM zenvitor_treasury_lines l JOIN contas_movimentos m ON m.ID=l.movement_id AND m.anulado=0
WHERE l.operation_id=@operationId ORDER BY l.account_id FOR SHARE", new { operationId }, token);
            // Paired kinds must still have two live lines and the others one. A movement cancelled
            // elsewhere drops out of the join and blocks the reversal.
            Require(lines.Count == (original.Kind is (int)TreasuryOperationKind.Transfer or (int)TreasuryOperationKind.Exchange or (int)TreasuryOperationKind.TerminalClose or (int)TreasuryOperationKind.Deposit ? 2 : 1),
                "O diário contém movimentos alterados ou anulados. Confira o lançamento original.");
            // The reference is EST- followed by the original operation ID, e.g. EST-42.
            var reference = $"EST-{operationId}";
            var id = await InsertOperation(db, tx, actor, requestId, hash, TreasuryOperationKind.Reversal, day, reference, description,
                original.EntityId, original.DocumentId, original.RubricId, original.CostCenterId, operationId, null, token);
            var last = await LastMovement(db, tx, token);
            foreach (var source in lines)
            {
                last = NextId(last);
                // Types 12 and 13 map to 11 and 10, and 4 and 5 swap; every other type is kept.
                // The original movement ID is passed last and lands in TipoMovID.
                var type = source.MovementType switch { 12 => 11, 13 => 10, 4 => 5, 5 => 4, _ => source.MovementType };
                await InsertLine(db, tx, actor, id, day, reference, description, original.EntityId, original.DocumentId,
                    source with { MovementId = last, Amount = -source.Amount, BaseAmount = -source.BaseAmount, MovementType = type },
                    source.MovementId, token);
            }
            return id;
        }, token);

    /// <summary>
    /// Hashes the JSON serialisation of the request with SHA-256 and returns it as uppercase hex.
    /// JSON follows property declaration order, so equal values give equal hashes.
    /// </summary>
    private static string Hash(object request) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));

    /// <summary>
    /// Rejects an empty GUID. Returns null for a new request ID and the existing operation's ID for
    /// a reused one from the same operator with the same hash. Throws when the ID belongs to
    /// another operator or a different payload.
    /// </summary>
    private static async Task<long?> Retry(DbConnection db, DbTransaction tx, OperatorProfile actor, Guid requestId, string hash, CancellationToken token)
    {
        Require(requestId != Guid.Empty, "Identificador do lançamento em falta.");
        var previous = (await Rows<OperationIdentity>(db, tx,
            "SELECT id AS Id,request_hash AS Hash,actor_id AS ActorId FROM zenvitor_treasury_operations WHERE request_id=@request",
            new { request = requestId.ToString("D") }, token)).SingleOrDefault();
        Require(previous is null || (previous.ActorId == actor.Id && previous.Hash == hash),
            "Esta tentativa já corresponde a outro lançamento.");
        return previous?.Id;
    }

    /// <summary>
    /// Writes the operation header and returns its auto-increment ID via LAST_INSERT_ID. reversal
    /// is the reversed operation's ID or null, and rate is passed only for exchanges.
    /// </summary>
    private static async Task<long> InsertOperation(DbConnection db, DbTransaction tx, OperatorProfile actor, Guid requestId, string hash,
        TreasuryOperationKind kind, DateTime day, string reference, string description, int? entity, int? document,
        int? rubric, int? center, long? reversal, decimal? rate, CancellationToken token)
    {
        await Execute(db, tx,
            @"INSERT INTO zenvitor_treasury_operations (request_id,request_hash,kind,business_date,reference,description,entity_id,
    document_id,rubric_id,cost_center_id,reversal_of,exchange_rate,actor_id,actor_login,recorded_utc)
VALUES (@request,@hash,@kind,@day,@reference,@description,@entity,@document,@rubric,@center,@reversal,@rate,@actorId,@Login,UTC_TIMESTAMP(6))",
            new { request = requestId.ToString("D"), hash, kind, day, reference, description, entity, document, rubric, center, reversal, rate, actorId = actor.Id, actor.Login }, token);
        return await Scalar<long>(db, tx, "SELECT LAST_INSERT_ID()", token: token);
    }

    /// <summary>
    /// Takes the larger of the movement table's MAX(ID) and the highest UltimoMovimento on any
    /// account, or 0 when both are empty.
    /// </summary>
    private static Task<int> LastMovement(DbConnection db, DbTransaction tx, CancellationToken token) =>
        Scalar<int>(db, tx, "SELECT GREATEST(COALESCE((SELECT MAX(ID) FROM contas_movimentos),0),COALESCE((SELECT MAX(UltimoMovimento) FROM contas),0))", token: token);

    /// <summary>
    /// Writes one posting line in three places: a contas_movimentos row, the treasury line linking
    /// it to the operation, and the account's UltimoMovimento mark.
    /// </summary>
    private static async Task InsertLine(DbConnection db, DbTransaction tx, OperatorProfile actor, long operation, DateTime day,
        string reference, string description, int? entity, int? document, PostingLine line, int? original, CancellationToken token)
    {
        // HORA gets the same midnight value as DATA. The memo joins reference and description with
        // ' · ', up to 248 characters given their limits. CREDEB is D for negative amounts and C
        // otherwise, TAXA_CONVERSAO is the inverse of the base rate computed in SQL, and TipoMovID
        // holds the reversed movement ID or null.
        await Execute(db, tx,
            @"INSERT INTO contas_movimentos (ID,CONTA_ID,DATA,HORA,DESCRICAO,CREDEB,VALOR,VALOR_MDA1,MOEDA,
    TAXA_CONVERSAO,CAMBIO,ENTIDADE_ID,UTILIZADOR_ID,FACTURA_ID,RECIBO_ID,TIPO_MOVIMENTO,TipoMovID,idCaixaMov)
VALUES (@MovementId,@AccountId,@day,@day,@memo,@direction,@Amount,@BaseAmount,@Currency,
    1/@BaseRate,@BaseRate,@entity,@actorId,@document,NULL,@MovementType,@original,NULL)",
            new
            {
                line.MovementId,
                line.AccountId,
                day,
                memo = reference + " · " + description,
                direction = line.Amount < 0 ? "D" : "C",
                line.Amount,
                line.BaseAmount,
                line.Currency,
                line.BaseRate,
                entity,
                actorId = actor.Id,
                document,
                line.MovementType,
                original
            }, token);
        // The treasury line stores the normalised currency, while the movement row keeps the code
        // as given.
        await Execute(db, tx,
            @"INSERT INTO zenvitor_treasury_lines (movement_id,operation_id,account_id,currency,amount,base_amount,base_rate,movement_type,flow)
VALUES (@MovementId,@operation,@AccountId,@currency,@Amount,@BaseAmount,@BaseRate,@MovementType,@Flow)",
            new { line.MovementId, operation, line.AccountId, currency = Currency(line.Currency), line.Amount, line.BaseAmount, line.BaseRate, line.MovementType, line.Flow }, token);
        // GREATEST keeps UltimoMovimento from moving backwards, so LastMovement stays at or above
        // every issued ID.
        await Execute(db, tx, "UPDATE contas SET UltimoMovimento=GREATEST(COALESCE(UltimoMovimento,0),@MovementId) WHERE ID=@AccountId",
            new { line.MovementId, line.AccountId }, token);
    }

    /// <summary>
    /// Returns 8 when both accounts have the same bank, 9 for two different banks and 14 when
    /// either side has no bank.
    /// </summary>
    private static int TransferType(TreasuryAccount? source, TreasuryAccount? destination) =>
        source?.BankId is int a && destination?.BankId is int b ? (a != b ? 9 : 8) : 14;

    /// <summary>
    /// Divides the currency's average exchange rate in moedas by the base currency's, rounded to
    /// eight decimals; e.g. averages 900 and 1 give 900. No base currency, or the same currency,
    /// gives 1. Missing or non-positive averages, or a result outside (0, 1000000], throw.
    /// </summary>
    private static async Task<decimal> RateToBase(DbConnection db, DbTransaction tx, string currency, string? baseCurrency, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(baseCurrency) || Currency(currency) == Currency(baseCurrency)) return 1m;
        var rate = await Scalar<decimal?>(db,tx,"SELECT CAST(CambioMedio AS DECIMAL(22,8)) FROM moedas WHERE CODIGO=@currency",new{currency},token);
        var baseRate = await Scalar<decimal?>(db,tx,"SELECT CAST(CambioMedio AS DECIMAL(22,8)) FROM moedas WHERE CODIGO=@currency",new{currency=baseCurrency},token);
        Require(rate is > 0 && baseRate is > 0,"Configure o câmbio médio das moedas para calcular o contravalor.");
        var result = decimal.Round(rate!.Value/baseRate!.Value, 8, MidpointRounding.AwayFromZero);
        Require(result is > 0 and <= 1000000,"O contravalor calculado excede o intervalo suportado.");
        return result;
    }

    /// <summary>
    /// Finds up to 150 customers or suppliers whose name, code or tax number contains the trimmed
    /// search text, ordered by name. MySQL's LOCATE returns 1 for an empty needle, so a blank
    /// search lists the first 150 of that role.
    /// </summary>
    public Task<IReadOnlyList<TreasuryEntity>> FindEntitiesAsync(TreasuryPartyRole role, string search, CancellationToken token = default) =>
        Read(async (db, tx, _) =>
        {
            Require(Enum.IsDefined(role), "Seleccione clientes ou fornecedores.");
            var query = search.Trim();
            return await Rows<TreasuryEntity>(db, tx,
                @"SELECT ID AS Id,COALESCE(CODIGO,'') AS Code,COALESCE(NOME,'') AS Name,COALESCE(NIF,'') AS TaxId
FROM clientes WHERE ID>0 AND IF(@customer,TIPO_CLIENTE,TIPO_FORNECEDOR)<>0
  AND (LOCATE(@query,COALESCE(NOME,''))>0 OR LOCATE(@query,COALESCE(CODIGO,''))>0 OR LOCATE(@query,COALESCE(NIF,''))>0)
ORDER BY NOME,ID LIMIT 150", new { customer = role == TreasuryPartyRole.Customer, query }, token);
        }, token);

    /// <summary>
    /// Returns an entity's statement lines and open documents for one role, after confirming the
    /// entity exists with that role.
    /// </summary>
    public Task<TreasuryStatement> GetStatementAsync(int entityId, TreasuryPartyRole role, CancellationToken token = default) =>
        Read(async (db, tx, _) =>
        {
            var customer = role == TreasuryPartyRole.Customer;
            Require(Enum.IsDefined(role) && await Scalar<int>(db, tx,
                "SELECT COUNT(*) FROM clientes WHERE ID=@entityId AND ID>0 AND IF(@customer,TIPO_CLIENTE,TIPO_FORNECEDOR)<>0",
                new { entityId, customer }, token) == 1, "Seleccione uma entidade válida.");
            // Open documents reuse the settlement filter and amounts and are kept only while
            // Pending is above 0; MySQL accepts HAVING on the alias without GROUP BY.
            var documents = await Rows<TreasuryOpenDocument>(db, tx,
                "SELECT f.ID AS Id," + DocumentNumber + @" AS Number,f.DATA AS Date,f.LIMITE_DATA AS DueDate,
    UPPER(TRIM(f.MOEDA_CODIGO)) AS Currency," + OpenAmounts
+ @"
FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID
WHERE " + OpenFilter + @" HAVING Pending>0 ORDER BY f.DATA,f.ID", new { entityId, customer }, token);
            // Unions the current-account rows, labelled by receipt or document, with this
            // service's lines for the entity on the role's flow. Treasury lines with a negative
            // amount show as debit and positive as credit, so a customer receipt of +300 is a 300
            // credit and its reversal a 300 debit. Rows without a document type always show, and
            // typed rows follow the side rules in the CASE.
            var statement = await Rows<TreasuryStatementLine>(db, tx,
                @"SELECT COALESCE(r.DATA,f.DATA) AS Date,
    CASE WHEN r.ID IS NOT NULL THEN CONCAT(COALESCE(rt.TIPO,'Rec.'),' ',COALESCE(r.CODIGO,r.ID))
         WHEN f.ID IS NOT NULL THEN CONCAT(COALESCE(t.TIPO,''),' ',COALESCE(NULLIF(f.NrDOCUMENTO,''),CAST(f.NUMERO AS CHAR),CAST(f.ID AS CHAR))) ELSE CONCAT('CC ',c.ID) END AS Reference,
    COALESCE(NULLIF(c.DESCRICAO,''),t.DESCRICAO,'') AS Description,
    CASE UPPER(TRIM(f.MOEDA_CODIGO)) WHEN 'AKZ' THEN 'AOA' WHEN 'KZ' THEN 'AOA'
        ELSE COALESCE(UPPER(TRIM(f.MOEDA_CODIGO)),'') END AS Currency,
    CAST(COALESCE(c.DEB,0) AS DECIMAL(24,4)) AS Debit,CAST(COALESCE(c.CRE,0) AS DECIMAL(24,4)) AS Credit,
    f.ID AS DocumentId,NULL AS OperationId
FROM conta_corrente c LEFT JOIN recibos r ON r.ID=c.RECIBO_ID AND r.ID>0
LEFT JOIN recibos_tipo rt ON rt.ID=r.TIPO_ID
LEFT JOIN facturas f ON f.ID=COALESCE(NULLIF(c.FACTURA_ID,0),NULLIF(r.FACTURA_ID,0))
LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID
WHERE c.CLIENTE_ID=@entityId AND COALESCE(c.ANULADO,0)=0 AND COALESCE(r.ANULADO,0)=0 AND COALESCE(f.ANULADA,0)=0
  AND (t.ID IS NULL OR CASE
    WHEN COALESCE(t.TIPO_CLIENTE,0)<>0 AND COALESCE(t.TIPO_FORNECEDOR,0)=0 THEN @customer
    WHEN COALESCE(t.TIPO_FORNECEDOR,0)<>0 AND COALESCE(t.TIPO_CLIENTE,0)=0 THEN NOT @customer
    WHEN COALESCE(t.ModuloCompras,0)<>0 THEN NOT @customer
    WHEN COALESCE(t.ModuloVendas,0)<>0 THEN @customer
    ELSE t.FINANCEIRO_TIPO_ID IN (IF(@customer,-1,1),IF(@customer,3,-3)) END)
UNION ALL
SELECT p.business_date, CONCAT('TES ', p.id, ' · ', p.reference), p.description,l.currency,
    CASE WHEN l.amount<0 THEN ABS(l.amount) ELSE 0 END,
    CASE WHEN l.amount>0 THEN l.amount ELSE 0 END,p.document_id,p.id
FROM zenvitor_treasury_operations p JOIN zenvitor_treasury_lines l ON l.operation_id=p.id
WHERE p.entity_id=@entityId AND l.flow=IF(@customer,1,2)
ORDER BY Date, Reference", new { entityId, customer }, token);
            return new TreasuryStatement(statement, documents);
        }, token);

    /// <summary>
    /// Checks that a receipt or payment can settle its document and returns the document's entity
    /// ID, which the operation then records. The entity must be active with the matching role, the
    /// joined rows are read FOR SHARE, and the document must pass the open-document filter.
    /// </summary>
    private static async Task<int?> CheckSettlement(DbConnection db, DbTransaction tx, TreasuryPosting posting, TreasuryAccount account, CancellationToken token)
    {
        var id = posting.DocumentId!.Value;
        var customer = posting.Kind == TreasuryOperationKind.Receipt;
        var entityId = await Scalar<int?>(db, tx,
            @"SELECT f.CLIENTE_ID FROM facturas f JOIN clientes e ON e.ID=f.CLIENTE_ID
WHERE f.ID=@id AND e.ID>0 AND COALESCE(e.ClienteAnulado,0)=0 AND IF(@customer,e.TIPO_CLIENTE,e.TIPO_FORNECEDOR)<>0
FOR SHARE", new { id, customer }, token);
        Require(entityId is > 0, "Confirme o documento e a entidade activa.");
        var document = (await Rows<TreasuryOpenDocument>(db, tx,
            "SELECT f.ID AS Id," + DocumentNumber + @" AS Number,f.DATA AS Date,f.LIMITE_DATA AS DueDate,
    UPPER(TRIM(f.MOEDA_CODIGO)) AS Currency," + OpenAmounts
+ @"
FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID
WHERE f.ID=@id AND " + OpenFilter,
            new { id, entityId, customer }, token)).SingleOrDefault();
        // The account and document must share a currency, the posting may not predate the
        // document, and the amount may not exceed Pending. Example: with 500 pending, 500 passes
        // and 500.01 fails.
        Require(document is not null && Currency(document.Currency) == Currency(account.Currency)
            && posting.Date >= DateOnly.FromDateTime(document.Date) && posting.Amount <= document.Pending,
            "Confirme a moeda, a data e o saldo pendente do documento.");
        return entityId;
    }

    /// <summary>
    /// One side of an operation as written by InsertLine and read back by ReverseAsync. The
    /// parameterless constructor gives Dapper an instance to create before it fills the properties
    /// from columns by name.
    /// </summary>
    private sealed record PostingLine(int MovementId, int AccountId, string Currency, decimal Amount, decimal BaseAmount,
        decimal BaseRate, int MovementType, TreasuryFlow? Flow)
    {
        public PostingLine() : this(0, 0, "", 0m, 0m, 0m, 0, null) { }
    }
    /// <summary>
    /// Identity of an earlier operation with the same request ID, read by Retry.
    /// </summary>
    private sealed record OperationIdentity(long Id, string Hash, int ActorId);
    /// <summary>
    /// Header fields of the operation being reversed, copied onto the reversal. Kind is read as an
    /// int and compared with the enum's integer values.
    /// </summary>
    private sealed record OriginalOperation(int Kind, DateTime Date, int? EntityId, int? DocumentId, int? RubricId, int? CostCenterId)
    {
        public OriginalOperation() : this(0, default, null, null, null, null) { }
    }
}
