/*
 * Serves the accounting workspace from MySQL through Dapper: it reads a year's ledger, applies
 * accounting commands once per request id with an audit trail, and pages the ERP's historical
 * documents. Each public method resolves the operator, opens a connection and a transaction,
 * checks the operator's permissions, and requires exactly one company. It then does its work
 * through LedgerScope, checks again that the operator session is unchanged, and only then commits.
 * LedgerScope carries the connection, transaction, company and cancellation token, so every query
 * it runs stays inside the caller's transaction and that company. Database failures become
 * AccountingException with the original as inner exception.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Accounting;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlAccountingService : IAccountingService
{
    const string HistorySource = """
        WITH types AS (
            SELECT ID, COALESCE(TIPO,'') AS TypeCode, UPPER(TRIM(COALESCE(SAFTInvoiceType,''))) AS FiscalCode,
                   UPPER(TRIM(COALESCE(SAFTSourceDocuments,''))) AS Family,
                   COALESCE(ModuloCompras,0)<>0 OR COALESCE(TIPO_FORNECEDOR,0)<>0 AS IsPurchase
            FROM facturas_tipo
        ), classified AS (
            SELECT ID, TypeCode, FiscalCode, CASE
              WHEN Family='PURCHASEINVOICES' AND FiscalCode='NL' THEN 3
              WHEN Family IN ('PAYMENTS','FE','PURCHASEINVOICES') AND FiscalCode IN ('RC','RG') THEN IF(IsPurchase,3,2)
              WHEN Family IN ('FE','SALESINVOICES','PURCHASEINVOICES') AND FiscalCode='NC'
                THEN IF(Family='PURCHASEINVOICES' OR (Family='FE' AND IsPurchase),5,4)
              WHEN Family IN ('FE','SALESINVOICES','PURCHASEINVOICES') AND FiscalCode IN ('FT','FR','ND')
                THEN IF(Family='PURCHASEINVOICES' OR (Family='FE' AND IsPurchase),1,0)
            END AS Kind
            FROM types
        ), historical AS (
            SELECT f.ID AS Id,f.DATA AS Date,t.TypeCode,CAST(f.NUMERO AS CHAR) AS Number,t.FiscalCode,t.Kind,
                   COALESCE(f.C_Nome,'') AS Party,UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) AS Currency,
                   CAST(f.total_IVA AS DECIMAL(28,8)) AS Tax,CAST(f.TOTAL AS DECIMAL(28,8)) AS Total,
                   COALESCE(f.ANULADA,0)<>0 AS IsVoided,COALESCE(f.DocExterno,'') AS ExternalReference
            FROM facturas f INNER JOIN classified t ON t.ID=f.TIPO_ID
            WHERE f.ID>0 AND f.NUMERO>0 AND f.DATA>=@from AND f.DATA<@until
              AND t.Kind IS NOT NULL AND (@kind IS NULL OR t.Kind=@kind)
        )
        """;
    /// <summary>
    /// Every enum value; used both to build the permission keys sent to SQL and to decide which
    /// granted permissions are returned.
    /// </summary>
    static readonly AccountingPermission[] Permissions = Enum.GetValues<AccountingPermission>();
    readonly IDbConnectionFactory factory;
    /// <summary>
    /// When false, ReadAccessAsync grants only View, whatever keys the database holds.
    /// </summary>
    readonly bool editingEnabled;
    /// <summary>
    /// Called at the start of each operation and again just before commit, so a change of operator
    /// in between aborts the work.
    /// </summary>
    readonly Func<CancellationToken, Task<OperatorProfile>> operatorProvider;

    public MySqlAccountingService(IDbConnectionFactory factory, bool editingEnabled, Func<CancellationToken, Task<OperatorProfile>> operatorProvider)
    {
        this.factory = factory;
        this.editingEnabled = editingEnabled;
        this.operatorProvider = operatorProvider;
    }
    /// <summary>
    /// Builds a read-only snapshot of one fiscal year, including opening balances carried from
    /// earlier years.
    /// </summary>
    public async Task<AccountingWorkspace> ReadAsync(int year, CancellationToken token = default)
    {
        CheckYear(year);
        try
        {
            var actor = await ActorAsync(token);
            await using var db = await factory.OpenConnectionAsync(token);
            // RepeatableRead keeps the permission read, entries, catalog and openings consistent
            // with each other within one transaction.
            await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, token);
            var access = await ReadAccessAsync(db, tx, actor, write: false, token);
            Require(access.Allows(AccountingPermission.View), "O perfil do operador não tem permissão para consultar a Contabilidade.");
            int company = await CompanyAsync(db, tx, token);
            var scope = new LedgerScope(db, tx, company, token);
            var currency = await scope.CurrencyAsync();
            var entries = await scope.EntriesAsync(year);
            var book = await scope.BookAsync(year, currency, entries, includeOpening: true);
            // If this throws, the transaction is disposed without commit, so the read is
            // discarded.
            await VerifySessionAsync(actor, token);
            await tx.CommitAsync(token);
            return new AccountingWorkspace(access, book);
        }
        catch (DbException ex)
        {
            // Only DbException is wrapped; AccountingException raised by Require passes through
            // unchanged.
            throw new AccountingException("Não foi possível consultar a Contabilidade. Confirme a ligação, a actualização 0022 e os privilégios MySQL.", ex);
        }
    }
    /// <summary>
    /// Applies one command and returns the id of the inserted or confirmed entry, or null. A
    /// request id is applied at most once per company, and a repeated call returns the stored
    /// result.
    /// </summary>
    public async Task<int?> ExecuteAsync(Guid requestId, AccountingCommand command, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        Require(requestId != Guid.Empty, "Identificador do pedido em falta.");
        var permission = command.Permission;
        // The hash covers the command's type and values, so a retry of the same request is
        // recognised and a request id reused for another command is refused.
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(command, command.GetType())));
        try
        {
            var actor = await ActorAsync(token);
            await using var db = await factory.OpenConnectionAsync(token);
            // VerifyWriteAsync reads permissions with FOR SHARE, and the audit lookup uses FOR
            // UPDATE, so both rows it finds stay locked until commit.
            await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, token);
            await VerifyWriteAsync(db, tx, actor, permission, token);
            int company = await CompanyAsync(db, tx, token);
            var request = requestId.ToString("D");
            // The request id is stored in its hyphenated 36-character form and looked up per
            // company.
            var replay = await db.QuerySingleOrDefaultAsync<AuditReplay>(new("SELECT actor_id ActorId,actor_login ActorLogin,request_hash Hash,result_id Result FROM zenvitor_accounting_audit WHERE company_id=@company AND request_id=@request FOR UPDATE", new { company, request }, tx, cancellationToken: token));
            if (replay is not null)
            {
                // A request already applied returns its result without applying it again.
                Require(replay.ActorId == actor.Id && replay.ActorLogin.Equals(actor.Login, StringComparison.OrdinalIgnoreCase) && replay.Hash == hash,
                    "Este pedido já corresponde a outra operação.");
                // Commits even on a replay to release the lock, and the stored result may be null.
                await tx.CommitAsync(token);
                return replay.Result;
            }
            var scope = new LedgerScope(db, tx, company, token);
            var currency = await scope.CurrencyAsync();
            // Commands on one entry load that entry alone, whatever its year; the others load the
            // year they act on.
            int? entryId = command switch
            {
                AccountingCommand.Confirm c => c.Id,
                AccountingCommand.Discard d => d.Id,
                AccountingCommand.Reverse r => r.Id,
                _ => null
            };
            // Loads only entries in status D or P. If the id matches none, the list is empty and
            // Confirm or Discard falls back to the current year below.
            var entries = entryId is null ? null : await scope.EntriesAsync(null, entryId);
            // Example: Confirm on an entry dated 2023-05-10 gives 2023, and Close for 2024 gives
            // 2024 even if the month is in another period.
            int year = command switch
            {
                AccountingCommand.Prepare p => p.Input.Date.Year,
                AccountingCommand.Manual m => m.Date.Year,
                AccountingCommand.Reverse r => r.Date.Year,
                AccountingCommand.Close c => c.Year,
                AccountingCommand.Reopen r => r.Year,
                _ => entries?.FirstOrDefault()?.Date.Year ?? DateTime.Today.Year
            };
            // Rejects years outside the range before any year-based query builds dates from them.
            CheckYear(year);
            // Commands without a target entry work on the whole year's entries.
            entries ??= await scope.EntriesAsync(year);
            var book = await scope.BookAsync(year, currency, entries);
            // Apply works on the loaded book. Its returned value is the local id that PersistAsync
            // uses to find a newly built entry.
            var result = await scope.PersistAsync(command, book, command.Apply(book));
            // The audit row is written in the same transaction as the change, so a committed
            // change always has its replay record and its result.
            await db.ExecuteAsync(new("INSERT INTO zenvitor_accounting_audit (company_id,request_id,command_kind,request_hash,result_id,actor_id,actor_login,recorded_utc)\nVALUES (@company,@request,@kind,@hash,@result,@Id,@Login,UTC_TIMESTAMP(6))",
                new { company, request, kind = command.GetType().Name, hash, result, actor.Id, actor.Login }, tx, cancellationToken: token));
            await VerifySessionAsync(actor, token);
            await tx.CommitAsync(token);
            return result;
        }
        catch (DbException ex)
        {
            throw new AccountingException("Não foi possível gravar na Contabilidade. Actualize os lançamentos e confirme a ligação, a actualização 0022 e os privilégios MySQL.", ex);
        }
    }
    /// <summary>
    /// A null profile is refused, and InvalidOperationException from the provider is wrapped; other
    /// exceptions propagate.
    /// </summary>
    async Task<OperatorProfile> ActorAsync(CancellationToken token)
    {
        try { return await operatorProvider(token) ?? throw new AccountingException("Autentique o operador para aceder à Contabilidade.", null); }
        catch (InvalidOperationException ex) { throw new AccountingException("Não foi possível verificar a sessão do operador.", ex); }
    }
    async Task VerifySessionAsync(OperatorProfile actor, CancellationToken token)
    {
        var current = await ActorAsync(token);
        // Login is compared case-insensitively, matching the replay check in ExecuteAsync.
        Require(current.Id == actor.Id && current.Login.Equals(actor.Login, StringComparison.OrdinalIgnoreCase), "A sessão do operador mudou durante a operação.");
    }
    /// <summary>
    /// Session first, then a locking re-read of permissions, so a write proceeds only if the
    /// operator still holds the permission inside this transaction.
    /// </summary>
    async Task VerifyWriteAsync(DbConnection db, DbTransaction tx, OperatorProfile actor, AccountingPermission permission, CancellationToken token)
    {
        await VerifySessionAsync(actor, token);
        var current = await ReadAccessAsync(db, tx, actor, write: true, token);
        Require(current.Allows(permission), "As permissões mudaram durante a operação.");
    }
    /// <summary>
    /// Collects the permission keys reachable through the user's primary profile and any additional
    /// profiles. The user must match id and trimmed login, have LOGIN_TIPO 0 and OPTACESSO 0, 1 or
    /// 2, and a non-zero primary profile. Example: with editing disabled and keys for View and
    /// Confirm present, only View is returned.
    /// </summary>
    async Task<AccountingAccess> ReadAccessAsync(DbConnection db, DbTransaction tx, OperatorProfile actor, bool write, CancellationToken token)
    {
        int[] additional = await LegacyProfileAssignments.ReadAdditionalAsync(db, tx, actor.Id, write, token);
        // Keys are compared case-insensitively, and FOR SHARE is added only for writes.
        var keys = (await db.QueryAsync<string>(new("SELECT np.CHAVE FROM utilizador u JOIN utilizador_perfil primary_profile ON primary_profile.ID=u.PERFIL\nJOIN utilizador_perfil p ON (p.ID=primary_profile.ID OR p.ID IN @additionalProfiles)\nJOIN navegador_permissoes np ON np.UTILIZADOR_PERFIL=p.ID\nWHERE u.ID=@Id AND TRIM(u.LOGIN_NOME)=@login AND u.LOGIN_TIPO=0 AND u.OPTACESSO IN (0,1,2)\n    AND primary_profile.ID<>0 AND np.CHAVE IN @keys" + (write ? " FOR SHARE" : ""), new { actor.Id, login = actor.Login.Trim(), additionalProfiles = additional, keys = Permissions.Select(AccountingCatalog.PermissionKey).ToArray() }, tx, cancellationToken: token))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new(Permissions.Where(permission => (permission == AccountingPermission.View || editingEnabled) && keys.Contains(AccountingCatalog.PermissionKey(permission))).ToHashSet());
    }
    /// <summary>
    /// Zero or several company ids are both refused.
    /// </summary>
    static async Task<int> CompanyAsync(DbConnection db, DbTransaction tx, CancellationToken token)
    {
        int[] ids = await MySqlWarehouseScope.ReadCompanyIdsAsync(db, tx, token);
        Require(ids.Length == 1, "A Contabilidade exige uma empresa identificada na ligação. Confirme a empresa e os armazéns no Administrador.");
        return ids[0];
    }
    /// <summary>
    /// The upper bound keeps new DateTime(year + 1, 1, 1), used as an exclusive end date, inside
    /// DateTime's maximum year 9999.
    /// </summary>
    static void CheckYear(int year) => Require(year is >= 1900 and <= 9998, "Indique um exercício entre 1900 e 9998.");
    /// <summary>
    /// Throws without an inner exception; used for every business-rule failure in this class.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new AccountingException(message, null); }
    /// <summary>
    /// Maps the audit row used to recognise a repeated request.
    /// </summary>
    sealed class AuditReplay { public int ActorId { get; set; } public string ActorLogin { get; set; } = ""; public string Hash { get; set; } = ""; public int? Result { get; set; } }
    /// <summary>
    /// Maps the aliased columns of the historical CTE one to one. Kind is never NULL there because
    /// the CTE filters those rows out.
    /// </summary>
    sealed class HistoryRow
    {
        public int Id { get; init; }
        public DateTime Date { get; init; }
        public string TypeCode { get; init; } = "";
        public string Number { get; init; } = "";
        public string FiscalCode { get; init; } = "";
        public int Kind { get; init; }
        public string Party { get; init; } = "";
        public string Currency { get; init; } = "";
        public decimal? Tax { get; init; }
        public decimal? Total { get; init; }
        public bool IsVoided { get; init; }
        public string ExternalReference { get; init; } = "";
    }
    /// <summary>
    /// Binds every query to the caller's connection, transaction, company and token, so nothing
    /// here commits or runs outside that transaction.
    /// </summary>
    sealed class LedgerScope(DbConnection db, DbTransaction tx, int company, CancellationToken token)
    {
        CommandDefinition Command(string sql, object args) => new(sql, args, tx, cancellationToken: token);
        public Task<int> ExecuteAsync(string sql, object args) => db.ExecuteAsync(Command(sql, args));
        public Task<T?> SingleOrDefaultAsync<T>(string sql, object args) => db.QuerySingleOrDefaultAsync<T>(Command(sql, args));
        Task<IEnumerable<T>> RowsAsync<T>(string sql, object args) => db.QueryAsync<T>(Command(sql, args));
        /// <summary>
        /// Converts to midnight of that date for the date column parameters.
        /// </summary>
        static DateTime SqlDate(DateOnly date) => date.ToDateTime(TimeOnly.MinValue);
        /// <summary>
        /// Prefers the accounting book's stored currency and returns that row as is. Otherwise it
        /// reads the company unit's currency, maps AKZ or KZ to AOA, and requires three ASCII
        /// letters and 0 to 4 decimals, so a missing row also fails.
        /// </summary>
        public async Task<CurrencyRow> CurrencyAsync()
        {
            var book = await SingleOrDefaultAsync<CurrencyRow>("SELECT currency Currency,currency_decimals Decimals FROM zenvitor_accounting_book WHERE company_id=@company", new { company });
            if (book is not null) return book;
            var row = await SingleOrDefaultAsync<CurrencyRow>("SELECT UPPER(TRIM(u.MOEDA_CODIGO)) Currency,CAST(m.Decimais AS SIGNED) Decimals\nFROM unidades u JOIN moedas m ON m.CODIGO=u.MOEDA_CODIGO WHERE u.ID=@company", new { company });
            if (row?.Currency is "AKZ" or "KZ") row.Currency = "AOA";
            Require(row is not null && row.Currency.Length == 3 && row.Currency.All(char.IsAsciiLetter) && row.Decimals is >= 0 and <= 4, "Configure a moeda e a precisão da empresa no Administrador antes de usar a Contabilidade.");
            return row!;
        }
        /// <summary>
        /// Loads either all entries dated within the year or one entry by id, only in status D or
        /// P. The query returns one row per line with the entry columns repeated. Example: year
        /// 2024 gives from 2024-01-01 and until 2025-01-01. Entries without lines are absent
        /// because of the inner join.
        /// </summary>
        public async Task<IReadOnlyList<AccountingEntry>> EntriesAsync(int? year, int? id = null)
        {
            string extra = id is null
                ? " AND e.business_date>=@from AND e.business_date<@until"
                : " AND e.id=@id";
            DateTime? from = year is null ? null : new DateTime(year.Value, 1, 1);
            var rows = await RowsAsync<EntryLineRow>("SELECT e.id Id,e.business_date Date,e.journal_code Journal,e.reference_text Reference,e.description Description,\n    e.party Party,COALESCE(e.cost_center,'') CostCenter,e.entry_status Status,e.reversal_of ReversalOf,\n    EXISTS(SELECT 1 FROM zenvitor_accounting_entries r WHERE r.company_id=e.company_id AND r.reversal_of=e.id) Reversed,\n    l.account_code Account,l.debit Debit,l.credit Credit\nFROM zenvitor_accounting_entries e\nJOIN zenvitor_accounting_lines l ON l.company_id=e.company_id AND l.entry_id=e.id\nWHERE e.company_id=@company AND e.entry_status IN ('D','P')" + extra + " ORDER BY e.business_date,e.id,l.position_no", new { company, id, from, until = from?.AddYears(1) });
            // GroupBy keeps first-appearance order, so entries stay sorted by date and id and
            // lines by position. Status P becomes Confirmed, and Reversed is true when another
            // entry names this one in reversal_of.
            return rows.GroupBy(row => row.Id).Select(group => { var head = group.First(); var lines = group.Select(row => new AccountingLine(row.Account, row.Debit, row.Credit)).ToArray(); return new AccountingEntry(head.Id, DateOnly.FromDateTime(head.Date), head.Journal, head.Reference, head.Description, head.Party, head.CostCenter, Array.AsReadOnly(lines), head.Status == "P", head.ReversalOf, head.Reversed); }).ToArray();
        }
        /// <summary>
        /// The five result sets must be read in the same order as the SELECTs. Openings sum debit
        /// minus credit per account and party over posted entries dated before January 1 of the
        /// year.
        /// </summary>
        public async Task<AccountingBook> BookAsync(int year, CurrencyRow currency, IReadOnlyList<AccountingEntry> entries, bool includeOpening = false)
        {
            using var catalog = await db.QueryMultipleAsync(Command("SELECT code Code,name Name,account_type Type FROM zenvitor_accounting_accounts WHERE company_id=@company;\nSELECT code Code,name Name FROM zenvitor_accounting_journals WHERE company_id=@company;\nSELECT name FROM zenvitor_accounting_centers WHERE company_id=@company;\nSELECT account_role Role,account_code Code FROM zenvitor_accounting_mappings WHERE company_id=@company;\nSELECT period_month FROM zenvitor_accounting_periods WHERE company_id=@company AND fiscal_year=@year AND closed=1", new { company, year }));
            var accounts = (await catalog.ReadAsync<AccountRow>()).Select(row => new AccountingAccount(row.Code, row.Name, row.Type));
            var journals = await catalog.ReadAsync<AccountingJournal>();
            var centers = await catalog.ReadAsync<string>();
            var mappings = (await catalog.ReadAsync<MappingRow>()).Select(row => new AccountingMapping(row.Role, row.Code));
            var closed = await catalog.ReadAsync<int>();
            var openings = includeOpening ? (await RowsAsync<AccountingOpeningBalance>("SELECT l.account_code Code,e.party Party,SUM(l.debit-l.credit) Amount\nFROM zenvitor_accounting_entries e\nJOIN zenvitor_accounting_lines l ON l.company_id=e.company_id AND l.entry_id=e.id\nWHERE e.company_id=@company AND e.business_date<@start AND e.entry_status='P'\nGROUP BY l.account_code,e.party", new { company, start = new DateTime(year, 1, 1) })).ToArray() : [];
            return AccountingBook.Load(year, currency.Currency, currency.Decimals!.Value, accounts, journals, centers, mappings, closed, entries, openings);
        }
        /// <summary>
        /// Writes what the command changed in the book. Prepare, Manual and Reverse insert the
        /// entry whose id equals localId, and Single throws unless exactly one matches. Only those
        /// and Confirm return an id.
        /// </summary>
        public async Task<int?> PersistAsync(AccountingCommand command, AccountingBook book, int? localId)
        {
            switch (command)
            {
                case AccountingCommand.Prepare or AccountingCommand.Manual or AccountingCommand.Reverse: return await InsertEntryAsync(book.Entries.Single(entry => entry.Id == localId));
                case AccountingCommand.Confirm action: await SetStatusAsync(action.Id, "P"); return action.Id;
                case AccountingCommand.Discard action: await SetStatusAsync(action.Id, "X"); break;
                // The account is read back from the book by its trimmed code, so the stored code,
                // name and type are the book's values.
                case AccountingCommand.AddAccount action: var account = book.Account(action.Code.Trim()); await ExecuteAsync("INSERT INTO zenvitor_accounting_accounts (company_id,code,name,account_type) VALUES (@company,@code,@name,@type)", new { company, account.Code, account.Name, type = (int)account.Type }); break;
                case AccountingCommand.AddJournal action: var journal = book.Journals.Single(item => item.Code.Equals(action.Code.Trim(), StringComparison.OrdinalIgnoreCase)); await ExecuteAsync("INSERT INTO zenvitor_accounting_journals (company_id,code,name) VALUES (@company,@code,@name)", new { company, journal.Code, journal.Name }); break;
                case AccountingCommand.AddCenter action: await ExecuteAsync("INSERT INTO zenvitor_accounting_centers (company_id,name) VALUES (@company,@name)", new { company, name = action.Name.Trim() }); break;
                // Upsert: an existing role mapping is overwritten with the new account code.
                case AccountingCommand.Map action: string code = book.MappedAccount(action.Role); await ExecuteAsync("INSERT INTO zenvitor_accounting_mappings (company_id,account_role,account_code) VALUES (@company,@role,@code)\nON DUPLICATE KEY UPDATE account_code=@code", new { company, role = (int)action.Role, code }); break;
                case AccountingCommand.Close action: await SetPeriodAsync(action.Year, action.Month, true); break;
                case AccountingCommand.Reopen action: await SetPeriodAsync(action.Year, action.Month, false); break;
            }
            return null;
        }
        /// <summary>
        /// Upsert per company, year and month, so closing or reopening a period never inserts a
        /// duplicate.
        /// </summary>
        Task<int> SetPeriodAsync(int year, int month, bool closed) => ExecuteAsync("INSERT INTO zenvitor_accounting_periods (company_id,fiscal_year,period_month,closed)\nVALUES (@company,@year,@month,@closed) ON DUPLICATE KEY UPDATE closed=@closed", new { company, year, month, closed });
        /// <summary>
        /// Changes only draft entries and requires exactly one affected row. Example: an entry
        /// already in P matches no row and the call fails, telling the user to refresh.
        /// </summary>
        async Task SetStatusAsync(int id, string status) => Require(await ExecuteAsync("UPDATE zenvitor_accounting_entries SET entry_status=@status WHERE company_id=@company AND id=@id AND entry_status='D'", new { company, id, status }) == 1, "A proposta mudou. Actualize os lançamentos.");
        /// <summary>
        /// Inserts the entry header and reads its new id in the same batch. Dapper then runs the
        /// line insert once per array element, with positions starting at 1. An empty cost center
        /// is stored as NULL, which EntriesAsync reads back as an empty string.
        /// </summary>
        async Task<int> InsertEntryAsync(AccountingEntry entry)
        {
            int id = await db.ExecuteScalarAsync<int>(Command("INSERT INTO zenvitor_accounting_entries\n    (company_id,business_date,journal_code,reference_text,description,party,cost_center,entry_status,reversal_of)\nVALUES (@company,@date,@journal,@reference,@description,@party,@center,@status,@reversalOf);\nSELECT LAST_INSERT_ID()", new { company, date = SqlDate(entry.Date), entry.Journal, entry.Reference, entry.Description, entry.Party, center = string.IsNullOrEmpty(entry.CostCenter) ? null : entry.CostCenter, status = entry.Confirmed ? "P" : "D", entry.ReversalOf }));
            await ExecuteAsync("INSERT INTO zenvitor_accounting_lines (company_id,entry_id,position_no,account_code,debit,credit)\nVALUES (@company,@id,@position,@account,@debit,@credit)", entry.Lines.Select((line, index) => new { company, id, position = index + 1, line.Account, line.Debit, line.Credit }).ToArray());
            return id;
        }
    }
    /// <summary>
    /// Decimals is nullable so that a missing precision fails validation instead of becoming zero.
    /// </summary>
    sealed class CurrencyRow { public string Currency { get; set; } = ""; public int? Decimals { get; set; } }
    sealed class AccountRow { public string Code { get; set; } = ""; public string Name { get; set; } = ""; public AccountingAccountType Type { get; set; } }
    sealed class MappingRow { public AccountingAccountRole Role { get; set; } public string Code { get; set; } = ""; }
    /// <summary>
    /// One row per ledger line, carrying its entry's columns so EntriesAsync can group them.
    /// </summary>
    sealed class EntryLineRow
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Journal { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Description { get; set; } = "";
        public string Party { get; set; } = "";
        public string CostCenter { get; set; } = "";
        public string Status { get; set; } = "";
        public int? ReversalOf { get; set; }
        public bool Reversed { get; set; }
        public string Account { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }
    /// <summary>
    /// Pages historical ERP documents for one month, 100 per page from page 0. Example: Year 2024,
    /// Month 12, Page 2 covers 2024-12-01 up to 2025-01-01 with offset 200.
    /// </summary>
    public async Task<AccountingHistoryPage> ReadHistoryAsync(AccountingHistoryFilter filter, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        CheckYear(filter.Year);
        Require(filter.Month is >= 1 and <= 12 && filter.Page is >= 0 and <= 1000000 && (filter.Kind is null || Enum.IsDefined(filter.Kind.Value)), "Seleccione um mês, tipo e página válidos.");
        try
        {
            var actor = await ActorAsync(token);
            await using var db = await factory.OpenConnectionAsync(token);
            await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, token);
            Require((await ReadAccessAsync(db, tx, actor, false, token)).Allows(AccountingPermission.View), "O perfil do operador não tem permissão para consultar a Contabilidade.");
            // The result is discarded. The call only requires that one company is identified, and
            // the history query does not filter by it.
            await CompanyAsync(db, tx, token);
            var start = new DateTime(filter.Year, filter.Month, 1);
            int? kind = filter.Kind is null ? null : (int)filter.Kind.Value;
            var args = new { from = start, until = start.AddMonths(1), kind, take = 100, offset = filter.Page * 100 };
            // The count and the page run in the same transaction, so the total describes the same
            // data as the rows.
            long total = await db.ExecuteScalarAsync<long>(new(HistorySource + "SELECT COUNT(*) FROM historical;", args, tx, cancellationToken: token));
            var rows = await db.QueryAsync<HistoryRow>(new(HistorySource + "SELECT * FROM historical ORDER BY Date DESC,Id DESC LIMIT @take OFFSET @offset;", args, tx, cancellationToken: token));
            // Kind is cast directly to the enum, so the numbers in HistorySource must match its
            // values.
            var documents = rows.Select(row => new AccountingSourceDocument(row.Id, row.Date, row.TypeCode, row.Number, row.FiscalCode, (AccountingDocumentKind)row.Kind, row.Party, row.Currency, row.Tax, row.Total, row.IsVoided, row.ExternalReference)).ToArray();
            await VerifySessionAsync(actor, token);
            await tx.CommitAsync(token);
            return new AccountingHistoryPage(documents, total);
        }
        catch (DbException ex) { throw new AccountingException("Não foi possível consultar os documentos do ERP. Confirme os privilégios de leitura da ligação.", ex); }
    }
}
