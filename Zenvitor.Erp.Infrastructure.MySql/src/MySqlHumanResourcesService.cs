/*
 * Stores and serves HR data in MySQL, with every call running inside one transaction. Reads go
 * through ReadAsync, which resolves the operator, opens a repeatable-read transaction, computes
 * the operator's HrAccess from navigator permission keys and then runs the supplied work. Writes
 * hand the same kind of work, plus the operator, to Change. Typed records are kept as JSON in
 * zenvitor_hr_records under a kind derived from the type name, and Get and Load decode them with
 * the row's id and version. Calendar moves and deletes check a version first, and bank payments
 * post numbered movements into contas_movimentos.
 */
using System.Data; using System.Data.Common; using System.Text.Json; using Dapper;
using Zenvitor.Erp.Application.Abstractions; using Zenvitor.Erp.Application.Operations;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    private IDbConnectionFactory connections;
    private bool editingEnabled;
    private Func<CancellationToken, Task<OperatorProfile>> currentOperator;
    /// <summary>
    /// A SQL expression evaluated by MySQL, not C#: the prefix is joined to the first 48 hex
    /// characters of the SHA-256 of the current database name, so each schema gets its own name.
    /// </summary>
    internal const string LockKey = "CONCAT('zenvitor_hr_',LEFT(SHA2(DATABASE(),256),48))";
    const int EmploymentAbsenceRecordKind = 12;
    /// <summary>
    /// SQL predicate for contas-style entity rows: positive ID, not annulled, and a nonzero value
    /// in either type column; NULLs count as zero.
    /// </summary>
    const string SellerFilter = "ID>0 AND COALESCE(ClienteAnulado,0)=0 AND (COALESCE(TIPO_FUNCIONARIO,0)<>0 OR COALESCE(TIPO_TERCEIRO,0)<>0)";
    /// <summary>
    /// The casts make status and run_kind come back as integers, and the aliases match the property
    /// names Dapper maps into.
    /// </summary>
    const string PeriodSql = "SELECT id AS Id,period_month AS Month,CAST(status AS SIGNED) AS Status,data AS Data,actor AS Operator,reason AS Reason,\n    CAST(run_kind AS SIGNED) AS Kind,run_date AS RunDate\nFROM zenvitor_hr_periods";
    const string RunFilter = " WHERE period_month=@month AND run_kind=@kind AND COALESCE(run_slot,period_month)=@slot";

    public Task<HrYearCalendar> GetYearCalendarAsync(int year, HrCalendarKind kind, CancellationToken token = default)
        => ReadAsync((db, tx, access) => LoadYearCalendarAsync(year, kind, db, tx, access, token), token);

    public Task MoveCalendarEventAsync(HrCalendarKind kind, long id, int expectedVersion, DateOnly target,
        CancellationToken token = default) => WriteAsync(async (db, tx, actor, access) =>
        {
            // Permission, id, date and kind are checked in one Require, so any failure gives the
            // same message before anything is read.
            Require(access.EditTime && id > 0 && ValidDate(target) && Enum.IsDefined(kind), "Sem permissão ou data válida para mover este registo.");
            if (kind == HrCalendarKind.Vacation)
            {
                var vacation = await Get<HrVacation>(db, tx, id, token);
                Require(vacation.Version == expectedVersion && vacation.Status != HrVacationStatus.Cancelled, "O registo mudou ou já foi eliminado. Actualize o calendário.");
                // The span is kept, not the end date: Start day 100 and End day 104 give days=4,
                // so a target of day 200 yields End day 204.
                var days = vacation.End.DayNumber - vacation.Start.DayNumber;
                // Guards AddDays below, which would throw if target plus the span passed
                // DateOnly.MaxValue.
                Require(target.DayNumber <= DateOnly.MaxValue.DayNumber - days, "O destino excede as datas suportadas.");
                await Save(db, tx, actor, access, vacation with { Start = target, End = target.AddDays(days) }, token);
            }
            else
            {
                var adjustment = await Get<HrAdjustment>(db, tx, id, token);
                Require(adjustment.Version == expectedVersion && !adjustment.Cancelled, "O registo mudou ou já foi eliminado. Actualize o calendário.");
                await Save(db, tx, actor, access, adjustment with { Date = target }, token);
            }
            // The value is discarded; WriteAsync only needs some result type.
            return 0;
        }, token);
    public Task DeleteCalendarEventAsync(HrCalendarKind kind, long id, int expectedVersion, CancellationToken token = default)
        => WriteAsync(async (db, tx, actor, access) =>
        {
            Require(access.EditTime && id > 0 && Enum.IsDefined(kind), "Sem permissão para eliminar este registo.");
            if (kind == HrCalendarKind.Vacation)
            {
                var vacation = await Get<HrVacation>(db, tx, id, token);
                Require(vacation.Version == expectedVersion && vacation.Status != HrVacationStatus.Cancelled, "O registo mudou ou já foi eliminado. Actualize o calendário.");
                // Deletion is a soft cancel saved through Save, so the row stays and later deletes
                // fail the Cancelled check.
                await Save(db, tx, actor, access, vacation with { Status = HrVacationStatus.Cancelled }, token);
            }
            else
            {
                var adjustment = await Get<HrAdjustment>(db, tx, id, token);
                Require(adjustment.Version == expectedVersion && !adjustment.Cancelled, "O registo mudou ou já foi eliminado. Actualize o calendário.");
                await Save(db, tx, actor, access, adjustment with { Cancelled = true }, token);
            }
            return 0;
        }, token);
    /// <summary>
    /// A request for AOA also matches accounts stored as AKZ; other codes must match exactly after
    /// trimming and upper-casing. Only accounts flagged for bank or cash movements are listed.
    /// </summary>
    public Task<IReadOnlyList<HrBankAccount>> GetBankAccountsAsync(string currency, CancellationToken token = default)
        => ReadAsync(async (db, tx, access) => { Require(access.Payments, "Sem permissão para consultar as contas de pagamento."); return await Rows<HrBankAccount>(db, tx,
            "SELECT ID AS Id,COALESCE(DESCRICAO,'') AS Name,COALESCE(MOEDA,'') AS Currency,COALESCE(CONTA,'') AS Account\n" +
            "FROM contas WHERE ID>0 AND (MovBanco<>0 OR MovCaixa<>0)\n  AND (UPPER(TRIM(MOEDA))=@currency OR (@currency='AOA' AND UPPER(TRIM(MOEDA))='AKZ'))\n" +
            "ORDER BY DESCRICAO,ID", new { currency = NormalizeCurrency(currency) }, token); }, token);
    /// <summary>
    /// SetPayment takes reverse before accountId, the reverse of this method's order; the final
    /// true marks a bank payment.
    /// </summary>
    public Task SetBankPaymentAsync(long periodId, long employeeId, DateOnly date, string reference, int? accountId, bool reverse, CancellationToken token = default)
        => SetPayment(periodId, employeeId, date, reference, reverse, accountId, true, token);
    static async Task<int> PostBankMovement(DbConnection db, DbTransaction tx, OperatorProfile actor, HrPayslip slip, int accountId, DateOnly date, string reference, int? reversalOf, long periodId, CancellationToken token)
    {
        // FOR UPDATE locks the account row, so concurrent postings to the same account wait for
        // this transaction.
        var account = (await Rows<HrBankAccount>(db,tx,"SELECT ID AS Id,COALESCE(DESCRICAO,'') AS Name,COALESCE(MOEDA,'') AS Currency,COALESCE(CONTA,'') AS Account\nFROM contas WHERE ID=@accountId AND (MovBanco<>0 OR MovCaixa<>0) FOR UPDATE",new{accountId},token)).SingleOrDefault();
        // Net must be positive even for a reversal; the sign comes from the direction chosen
        // below.
        Require(account is not null && NormalizeCurrency(account.Currency)==NormalizeCurrency(slip.Currency) && slip.Net>0,"Seleccione uma conta de tesouraria na moeda do recibo e um pagamento com valor positivo.");
        // If the table is empty, Scalar<int> yields 0, so the first movement gets ID 1.
        var maxId=await Scalar<int>(db,tx,"SELECT ID FROM contas_movimentos ORDER BY ID DESC LIMIT 1 FOR SHARE",null,token);
        // The upper bound keeps maxId+1 from overflowing int.
        Require(maxId>=0 && maxId<int.MaxValue,"A sequência de movimentos bancários está indisponível.");
        var id=maxId+1; var reversal=reversalOf is not null; var description=$"RH {periodId}/{slip.EmployeeCode} · {reference}";
        // A normal payment is a debit "D" of -Net with movement type 13, so Net 50000 is stored as
        // -50000. A reversal is a credit "C" of +Net with type 13 replaced by 12, and TipoMovID
        // holds the reversed id. HORA receives the same midnight date value, and the entity falls
        // back to 0.
        await Execute(db,tx,"INSERT INTO contas_movimentos\n(ID,CONTA_ID,DATA,HORA,DESCRICAO,CREDEB,VALOR,VALOR_MDA1,MOEDA,TAXA_CONVERSAO,CAMBIO,ENTIDADE_ID,\n UTILIZADOR_ID,FACTURA_ID,RECIBO_ID,TIPO_MOVIMENTO,TipoMovID,idCaixaMov)\nVALUES (@id,@accountId,@date,@date,@description,@direction,@amount,@amount,@currency,1,1,@entity,\n    @actorId,NULL,NULL,@movementType,@reversalOf,NULL)",
            new{id,accountId,date=SqlDate(date),description,direction=reversal?"C":"D",amount=reversal?slip.Net:-slip.Net,currency=account!.Currency,entity=slip.LegacyEntityId??0,actorId=actor.Id,movementType=reversal?12:13,reversalOf},token);
        // GREATEST keeps UltimoMovimento from moving backwards when a higher id was already
        // recorded.
        await Execute(db,tx,"UPDATE contas SET UltimoMovimento=GREATEST(COALESCE(UltimoMovimento,0),@id) WHERE ID=@accountId",
            new{id,accountId},token);
        return id;
    }
    /// <summary>
    /// Trims and upper-cases, then folds AKZ and KZ into AOA, so " kz " becomes "AOA" and " usd"
    /// becomes "USD".
    /// </summary>
    static string NormalizeCurrency(string currency)=>currency.Trim().ToUpperInvariant() is "AKZ" or "KZ" ? "AOA" : currency.Trim().ToUpperInvariant();

    /// <summary>
    /// When editingEnabled is false, every edit flag in HrAccess is false whatever keys the
    /// operator holds.
    /// </summary>
    public MySqlHumanResourcesService(IDbConnectionFactory factory, bool editingEnabled, Func<CancellationToken, Task<OperatorProfile>> operatorProvider)
    { connections = factory; this.editingEnabled = editingEnabled; currentOperator = operatorProvider; }

    /// <summary>
    /// A transaction is opened only to compute the access flags, the same way every read does.
    /// </summary>
    public Task<HrAccess> GetAccessAsync(CancellationToken token = default)
        => ReadAsync((_, _, access) => Task.FromResult(access), token);

    public Task<IReadOnlyList<T>> ListAsync<T>(long? employeeId = null, DateOnly? from = null, DateOnly? through = null,
        CancellationToken token = default) where T : HrRecord
        => ReadAsync((db, tx, access) => LoadWithAccessAsync<T>(db, tx, access, employeeId, from, through, token), token);

    public Task<long> SaveAsync<T>(T record, CancellationToken token = default) where T : HrRecord
        => WriteAsync((db, tx, actor, access) => Save(db, tx, actor, access, record, token), token);

    /// <summary>
    /// Besides the listed rules, the stored contract must be fixed-term (End set), not terminated
    /// and unchanged since previous was read; renewal must be new (Id 0).
    /// </summary>
    public Task RenewAsync(HrContract previous, HrContract renewal, CancellationToken token = default)
        => WriteAsync(async (db, tx, actor, access) =>
        {
            Require(access.EditEmployees, "Sem permissão para renovar contratos.");
            var current = await Get<HrContract>(db, tx, previous.Id, token);
            Require(current.Version == previous.Version && current.TerminationDate == null
                && current.End is { } end && renewal.Start == end.AddDays(1)
                && current.EmployeeId == renewal.EmployeeId && renewal.Id == 0,
                "A renovação deve começar no dia seguinte ao fim do contrato a termo e pertencer ao mesmo funcionário.");
            // Only the renewal is saved, linked back through PreviousContractId; the previous
            // contract row is not changed here.
            return await Save(db, tx, actor, access, renewal with { PreviousContractId = current.Id }, token);
        }, token);

    public Task ImportAttendanceAsync(IReadOnlyList<HrAttendance> attendance, CancellationToken token = default)
        => WriteAsync(async (db, tx, actor, access) =>
        {
            // Accepts 1 to 2000 items, all new; one non-zero Id rejects the whole batch before
            // anything is saved.
            Require(access.EditTime && attendance.Count is > 0 and <= 2000 && attendance.All(item => item.Id == 0), "Importe entre 1 e 2000 registos de ponto novos com um perfil autorizado.");
            // Each item goes through Save in turn within the same transaction and access.
            foreach (var item in attendance) await Save(db, tx, actor, access, item, token);
            return attendance.Count;
        }, token);

    /// <summary>
    /// The operator is resolved before any connection opens, so an unauthenticated call fails
    /// without touching the database. Access is computed in the same transaction without row locks,
    /// and reads commit too. Only DbException is wrapped; HrException from Require passes through
    /// unchanged.
    /// </summary>
    async Task<T> ReadAsync<T>(Func<DbConnection, DbTransaction, HrAccess, Task<T>> work, CancellationToken token)
    {
        var actor = await Actor(token);
        try
        {
            await using DbConnection db = await connections.OpenConnectionAsync(token);
            await using var tx = await db.BeginTransactionAsync(IsolationLevel.RepeatableRead, token);
            var result = await work(db, tx, await Access(db, tx, actor, false, token));
            await tx.CommitAsync(token);
            return result;
        }
        catch (DbException error)
        { throw new HrException("Não foi possível consultar o RH. Confirme a ligação, a migração 0016 e os acessos MySQL.", error); }
    }

    /// <summary>
    /// Writes go through Change, which serialises HR changes per database and re-checks the session
    /// before commit.
    /// </summary>
    Task<T> WriteAsync<T>(Func<DbConnection, DbTransaction, OperatorProfile, HrAccess, Task<T>> work, CancellationToken token)
        => Change(work, token);

    /// <summary>
    /// A null operator from the provider becomes an HrException.
    /// </summary>
    async Task<OperatorProfile> Actor(CancellationToken token)
        => await currentOperator(token) ?? throw new HrException("Autentique o operador para aceder ao RH.");

    /// <summary>
    /// The key query only returns rows for a user whose id and trimmed login both match, with
    /// LOGIN_TIPO 0, OPTACESSO 0 to 2 and a nonzero primary profile. Keys come from the primary
    /// profile plus any additional profiles. With locked set, the additional-profile read and this
    /// query take FOR SHARE locks.
    /// </summary>
    async Task<HrAccess> Access(DbConnection db, DbTransaction tx, OperatorProfile actor, bool locked, CancellationToken token)
    {
        var additionalProfiles = await LegacyProfileAssignments.ReadAdditionalAsync(db, tx, actor.Id, locked, token);
        var keys = (await Rows<string>(db, tx,
            "SELECT np.CHAVE FROM utilizador u JOIN utilizador_perfil primary_profile ON primary_profile.ID=u.PERFIL\n" +
            "JOIN utilizador_perfil p ON (p.ID=primary_profile.ID OR p.ID IN @additionalProfiles)\n" +
            "JOIN navegador_permissoes np ON np.UTILIZADOR_PERFIL=p.ID\n" +
            "WHERE u.ID=@Id AND TRIM(u.LOGIN_NOME)=@Login AND u.LOGIN_TIPO=0 AND u.OPTACESSO IN (0,1,2) AND primary_profile.ID<>0" + (locked ? " FOR SHARE" : ""),
            new { actor.Id, Login = actor.Login.Trim(), additionalProfiles }, token)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are stored as the Administrator grants them (the navigator keys) and are compared
        // ignoring case.
        bool Has(params string[] where) => where.Any(key => keys.Contains(key));
        // Any one listed key grants read access, including older keys such as "Funcionario"; the
        // edit keys also imply reading.
        bool employees = Has("CSharpRHFuncionarios", "CSharpRHFuncionariosEditar", "Funcionario", "FuncionarioNova"),
            time = Has("CSharpRHPonto", "CSharpRHPontoEditar", "MarcacaodeFaltas"),
            settings = Has("CSharpRHParametros", "CSharpRHParametrosEditar", "RHParametros", "RHRubricas"),
            process = Has("CSharpRHFolha", "CSharpRHFecho", "RHProcessarManual", "RHProcessarTodos"),
            pay = Has("CSharpRHPagamentos", "CSharpRHPagamentosEditar");
        // Each edit flag needs editingEnabled and one specific key, so an operator holding only
        // "Funcionario" can view employees but not edit them.
        return new HrAccess(employees, time, settings, process, pay,
            editingEnabled && Has("CSharpRHFuncionariosEditar"), editingEnabled && Has("CSharpRHPontoEditar"),
            editingEnabled && Has("CSharpRHParametrosEditar"), editingEnabled && Has("CSharpRHFecho"),
            editingEnabled && Has("CSharpRHPagamentosEditar"));
    }

    /// <summary>
    /// Employee and contract map to the employee flag; attendance, vacation and adjustment map to
    /// time; every other kind falls to settings.
    /// </summary>
    static bool CanRead(HrRecordKind kind, HrAccess access) => kind switch 
    { HrRecordKind.Employee or HrRecordKind.Contract => access.Employees,
      HrRecordKind.Attendance or HrRecordKind.Vacation or HrRecordKind.Adjustment => access.Time, _ => access.Settings };
    static bool CanWrite(HrRecordKind kind, HrAccess access) => kind switch 
    { HrRecordKind.Employee or HrRecordKind.Contract => access.EditEmployees,
      HrRecordKind.Attendance or HrRecordKind.Vacation or HrRecordKind.Adjustment => access.EditTime, _ => access.EditSettings };
    /// <summary>
    /// Drops the first two characters of the type name, so HrContract parses as
    /// HrRecordKind.Contract; a name without a matching member throws ArgumentException.
    /// </summary>
    static HrRecordKind Kind(Type type) => Enum.TryParse(type.Name.AsSpan(2), out HrRecordKind kind)
        ? kind : throw new ArgumentException("Tipo de registo de RH desconhecido.", nameof(type));

    /// <summary>
    /// Id and Version come from the row's columns and override any values in the JSON; a JSON null
    /// raises HrException.
    /// </summary>
    static T Decode<T>(RecordRow row) where T : HrRecord
    {
        var record = JsonSerializer.Deserialize<T>(row.Data, Json)
            ?? throw new HrException("O registo de RH está ilegível.");
        // The with-expression clones the record's runtime type, so the cast back to T holds.
        return (T)((HrRecord)record with { Id = row.Id, Version = row.Version });
    }

    /// <summary>
    /// Keeps records that overlap the window: they end on or after from (or are open-ended) and
    /// start on or before through. A null bound disables its test, and results are ordered by
    /// start_date, then id.
    /// </summary>
    static async Task<IReadOnlyList<T>> Load<T>(DbConnection db, DbTransaction tx, long? employeeId = null, DateOnly? from = null,
        DateOnly? through = null, CancellationToken token = default) where T : HrRecord
        => (await Rows<RecordRow>(db, tx,
            "SELECT id AS Id,version AS Version,data AS Data FROM zenvitor_hr_records WHERE kind=@kind\n" +
            "  AND (@employeeId IS NULL OR employee_id=@employeeId)\n" +
            "  AND (@fromDate IS NULL OR end_date IS NULL OR end_date>=@fromDate)\n" +
            "  AND (@throughDate IS NULL OR start_date<=@throughDate)\nORDER BY start_date,id",
            new { kind = (int)Kind(typeof(T)), employeeId, fromDate = SqlDate(from), throughDate = SqlDate(through) }, token))
            .Select(Decode<T>).ToArray();

    /// <summary>
    /// The kind filter means an id belonging to another record type is reported as unavailable,
    /// just like a missing id.
    /// </summary>
    static async Task<T> Get<T>(DbConnection db, DbTransaction tx, long id, CancellationToken token) where T : HrRecord
        => Decode<T>((await Rows<RecordRow>(db, tx, "SELECT id AS Id,version AS Version,data AS Data FROM zenvitor_hr_records WHERE kind=@kind AND id=@id",
            new { kind = (int)Kind(typeof(T)), id }, token)).SingleOrDefault()
            ?? throw new HrException("Registo indisponível. Actualize o RH."));

    static async Task<IReadOnlyList<T>> Rows<T>(DbConnection db, DbTransaction tx, string sql, object args, CancellationToken token)
        => (await db.QueryAsync<T>(new CommandDefinition(sql, args, tx, cancellationToken: token))).AsList();
    static Task<int> Execute(DbConnection db, DbTransaction tx, string sql, object args, CancellationToken token)
        => db.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: token));
    static Task<T> Scalar<T>(DbConnection db, DbTransaction tx, string sql, object? args, CancellationToken token)
        => db.ExecuteScalarAsync<T>(new CommandDefinition(sql, args, tx, cancellationToken: token));
    /// <summary>
    /// Converts to midnight of that day; null stays null so the SQL "IS NULL" tests work.
    /// </summary>
    static DateTime? SqlDate(DateOnly? date) => date?.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// The timestamp comes from the database server in UTC with microsecond precision, not from the
    /// client clock.
    /// </summary>
    static Task Audit(DbConnection db, DbTransaction tx, OperatorProfile actor, string action, long target, string detail, CancellationToken token)
        => Execute(db, tx,
            "INSERT INTO zenvitor_hr_audit(actor_id,actor,occurred_utc,action,target_id,detail)\n" +
            "VALUES (@Id,@Login,UTC_TIMESTAMP(6),@action,@target,@detail)", new { actor.Id, actor.Login, action, target, detail }, token);
    static void Require(bool condition, string message) { if (!condition) throw new HrException(message); }
}
