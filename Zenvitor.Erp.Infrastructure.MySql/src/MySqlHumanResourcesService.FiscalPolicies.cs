/*
 * Handles four jobs for the HR service: importing and copying IRT fiscal policy tables, rebuilding
 * archived VB6 labour contracts as snapshots, reading legacy MySQL rows, and looking up sellers
 * and their commissions. Every public entry point either previews through ReadAsync or commits
 * through WriteAsync. Import and copy share one pattern. A plan classifies each policy as New,
 * Existing or Conflict, and ApplyFiscalPolicyPlan stops on the first conflict before any save.
 * Copy also replans inside the write and requires the result to match the caller's confirmed
 * preview. LegacyRows turns query results into case-insensitive LegacyRow dictionaries and keeps
 * invalid legacy dates as text.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Zenvitor.Erp.Application;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService
{
    /// <summary>
    /// Returns a snapshot or null. The warning at the end covers the legacy path when identity
    /// checks fail and any parse error of the four caught exception types; a sealed snapshot that
    /// is rejected returns null before reaching it.
    /// </summary>
    private static LaborContractSnapshot? ReadContractSnapshot(
        LaborArchiveRow row,
        List<string> warnings)
    {
        try
        {
            using var document = JsonDocument.Parse(row.Data);
            var element = document.RootElement;

            // O snapshot selado pelo MySQL e a matrícula histórica VB6 têm schemas
            // distintos: um é uma imutável autossuficiente, outro um registo legado.
            if (element.TryGetProperty("schemaVersion", out _))
            {
                // A sealed snapshot is accepted only with SchemaVersion 1 and with SourceId,
                // LegacyEmployeeId and Period.LegacyContractId all matching the archive row.
                return JsonSerializer.Deserialize<LaborContractSnapshot>(
                    row.Data,
                    Json) is { SchemaVersion: 1 } selected
                    && selected.SourceId == row.SourceId
                    && selected.LegacyEmployeeId == row.LegacyEmployeeId
                    && selected.Period?.LegacyContractId == row.SourceId
                    ? selected
                    : null;
            }

            // Um contrato VB6 pode não preencher `idFuncionario`; só se aceita quando a
            // linha da folha identifica o titular e os ids do arquivo, se existirem, coincidem.
            var raw = element.EnumerateObject().ToDictionary(
                property => property.Name,
                property => property.Value.ValueKind switch
                {
                    JsonValueKind.String => (object?)property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetDecimal(),
                    JsonValueKind.True => 1,
                    JsonValueKind.False => 0,
                    _ => null
                },
                StringComparer.OrdinalIgnoreCase);
            // Values are normalised before wrapping: strings stay strings, numbers become decimal,
            // booleans become 1 or 0, and anything else becomes null.
            var archivedContract = new LegacyRow(raw);
            // The `is var` patterns always match and only capture values. A 0 from Int is treated
            // as not contradicting the sheet. For example, with sheet employee 42, idFuncionario 0
            // or 42 passes and 17 fails; id likewise must be 0 or equal SourceId.
            if (row.LegacyEmployeeId is { } sheetEmployeeId and > 0
                && archivedContract.Int("idFuncionario") is var contractEmployeeId
                && (contractEmployeeId == 0 || contractEmployeeId == sheetEmployeeId)
                && archivedContract.Int("id") is var legacyContractId
                && (legacyContractId == 0 || legacyContractId == row.SourceId))
            {
                // HasInvalidDates counts an invalid DataContratacao only when DataInicio is empty,
                // because && binds tighter than ||. An invalid end or termination date always
                // counts.
                var period = new HrEmploymentHistoryPeriod(
                    row.SourceId,
                    LaborStart(archivedContract),
                    archivedContract.Day("DataFim"),
                    archivedContract.Day("DataDemissao"),
                    false,
                    "VB6")
                {
                    RawStart = archivedContract.Raw("DataInicio"),
                    RawHiring = archivedContract.Raw("DataContratacao"),
                    RawEnd = archivedContract.Raw("DataFim"),
                    RawTermination = archivedContract.Raw("DataDemissao"),
                    HasInvalidDates = archivedContract.HasInvalidDate("DataInicio")
                        || archivedContract.Raw("DataInicio").Length == 0 && archivedContract.HasInvalidDate("DataContratacao")
                        || archivedContract.HasInvalidDate("DataFim")
                        || archivedContract.HasInvalidDate("DataDemissao"),
                    ChangedAt = LaborChangedAt(archivedContract.Raw("DataAlteracao")),
                    WeekdayHours = archivedContract.OptionalValue("HorasDia"),
                    SaturdayHours = archivedContract.OptionalValue("HorasSabado"),
                    SundayHours = archivedContract.OptionalValue("HorasDomingo")
                };

                // Positive maps a contract type id of 0 or below to null.
                return new LaborContractSnapshot(
                    row.SourceId,
                    sheetEmployeeId,
                    Positive(archivedContract.Int("idTipoContrato")),
                    period);
            }
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
        }

        warnings.Add($"Contrato VB6 #{row.SourceId}: o arquivo existente não permite identificar inequivocamente as datas e a pessoa; foi preservado para revisão.");
        return null;
    }

    /// <summary>
    /// With apply false, only the plan runs, in a read-only context. With apply true, the same plan
    /// is computed and applied inside one write transaction, and the plan is returned as the
    /// result.
    /// </summary>
    public Task<IReadOnlyList<HrFiscalPolicyImportEntry>> ImportFiscalPoliciesAsync(
        IReadOnlyList<HrFiscalPolicy> policies, bool apply, CancellationToken token = default) => apply
        ? WriteAsync<IReadOnlyList<HrFiscalPolicyImportEntry>>(async (db, tx, actor, access) =>
        {
            var plan = await PlanFiscalPolicyImport(db, tx, access, policies, token);
            await ApplyFiscalPolicyPlan(db, tx, actor, access, plan, token);
            return plan;
        }, token)
        : ReadAsync(
            (db, tx, access) => PlanFiscalPolicyImport(db, tx, access, policies, token), token);

    /// <summary>
    /// A null confirmed list means preview. Otherwise the copy is replanned within the write, and
    /// it proceeds only if that plan still equals the confirmed list.
    /// </summary>
    public Task<IReadOnlyList<HrFiscalPolicyImportEntry>> CopyFiscalPoliciesAsync(
        int year,
        IReadOnlyList<HrFiscalPolicyImportEntry>? confirmed = null,
        CancellationToken token = default) => confirmed is null
        ? ReadAsync((db, tx, access) => PlanFiscalPolicyCopy(db, tx, access, year, token), token)
        : WriteAsync(async (db, tx, actor, access) =>
        {
            var plan = await PlanFiscalPolicyCopy(db, tx, access, year, token);
            // The comparison is pairwise and in order. For example, the same three policies in a
            // different order fail the Zip check even though the sets are equal. Any count, key or
            // content difference raises the error.
            Require(plan.Count == confirmed.Count && plan.Zip(confirmed).All(pair =>
                    FiscalPolicyKey(pair.First.Policy) == FiscalPolicyKey(pair.Second.Policy)
                    && SameFiscalPolicy(pair.First.Policy, pair.Second.Policy)),
                "As tabelas de IRT mudaram. Volte a pré-visualizar a cópia.");
            await ApplyFiscalPolicyPlan(db, tx, actor, access, plan, token);
            return plan;
        }, token);

    /// <summary>
    /// Does nothing itself to read or plan. It trusts the statuses computed for the same
    /// transaction and writes only New entries, one Save each.
    /// </summary>
    private async Task ApplyFiscalPolicyPlan(
        DbConnection db,
        DbTransaction tx,
        OperatorProfile actor,
        HrAccess access,
        IReadOnlyList<HrFiscalPolicyImportEntry> plan,
        CancellationToken token)
    {
        // Falha antes de qualquer gravação.

        var conflict = plan.FirstOrDefault(item => item.Status == HrFiscalPolicyImportStatus.Conflict);
        if (conflict is not null)
            throw new HrException(
                $"Já existe uma tabela diferente para {FiscalPolicyLabel(conflict.Policy)}. Reveja essa vigência antes de importar.");
        // Existing entries are skipped, so repeating an import only saves what is still
        // missing.
        foreach (var item in plan.Where(item => item.Status == HrFiscalPolicyImportStatus.New))
            await Save(db, tx, actor, access, item.Policy, token);
    }

    /// <summary>
    /// Rejects the whole file on the first invalid, repeated or unauthorised input rather than
    /// skipping entries. The output keeps input order with one status per policy.
    /// </summary>
    private static async Task<IReadOnlyList<HrFiscalPolicyImportEntry>> PlanFiscalPolicyImport(
        DbConnection db,
        DbTransaction tx,
        HrAccess access,
        IReadOnlyList<HrFiscalPolicy> policies,
        CancellationToken token)
    {
        Require(access.EditSettings, "Sem permissão para importar tabelas de IRT.");
        Require(policies.Count is > 0 and <= 100, "Importe entre 1 e 100 tabelas de IRT por ficheiro.");
        // Stored policies are keyed by country, group and effective date. ToDictionary throws if
        // storage already holds two policies with the same key.
        var existing = (await Load<HrFiscalPolicy>(db, tx, token: token))
            .ToDictionary(FiscalPolicyKey);
        var seen = new HashSet<(string Country, string Group, DateOnly EffectiveFrom)>();
        var entries = new List<HrFiscalPolicyImportEntry>(policies.Count);
        foreach (var policy in policies)
        {
            // An Id or Version other than 0 means the entry looks like an existing record, so it
            // cannot be imported as new.
            Require(policy.Id == 0 && policy.Version == 0 && policy.Brackets.Count > 0,
                "Cada tabela do ficheiro deve conter escalões de IRT e identificar uma vigência.");
            policy.Validate();
            var key = FiscalPolicyKey(policy);
            // HashSet.Add returns false on a repeated key, so a second table for the same country,
            // group and date stops the import.
            Require(seen.Add(key), $"O ficheiro contém tabelas repetidas para {FiscalPolicyLabel(policy)}.");
            var status = HrFiscalPolicyImportStatus.New;
            // A matching key with identical content becomes Existing and is skipped on apply. A
            // matching key with different content becomes Conflict and blocks the apply.
            if (existing.TryGetValue(key, out var stored))
                status = SameFiscalPolicy(stored, policy)
                    ? HrFiscalPolicyImportStatus.Existing
                    : HrFiscalPolicyImportStatus.Conflict;
            entries.Add(new(policy, status));
        }
        return entries;
    }

    /// <summary>
    /// Tuple equality compares the strings ordinally and case-sensitively, so "AO" and "ao" are
    /// different keys.
    /// </summary>
    private static (string Country, string Group, DateOnly EffectiveFrom) FiscalPolicyKey(
        HrFiscalPolicy policy) => (policy.Country, policy.Group, policy.EffectiveFrom);

    private static string FiscalPolicyLabel(HrFiscalPolicy policy) =>
        $"{policy.Country}, grupo {policy.Group}, vigência {policy.EffectiveFrom:dd/MM/yyyy}";

    /// <summary>
    /// Compares content only, not Id, Version or the key fields. Brackets must match element by
    /// element in the same order.
    /// </summary>
    private static bool SameFiscalPolicy(HrFiscalPolicy stored, HrFiscalPolicy input) =>
        stored.Reference == input.Reference
        && stored.EmployeeInssPercent == input.EmployeeInssPercent
        && stored.EmployerInssPercent == input.EmployerInssPercent
        && stored.DeductEmployeeInssFromIrt == input.DeductEmployeeInssFromIrt
        && stored.UseExactIrtThresholds == input.UseExactIrtThresholds
        && stored.Brackets.SequenceEqual(input.Brackets);

    /// <summary>
    /// Preview passes a null actor into the same migration routine, which runs under a read
    /// context.
    /// </summary>
    public Task<HrLegacyMigrationResult> MigrateLegacyAsync(bool apply, CancellationToken token = default) =>
        apply
            ? WriteAsync((db, tx, actor, access) =>
                MigrateOperationalLegacy(db, tx, access, actor, token), token)
            : ReadAsync((db, tx, access) =>
                MigrateOperationalLegacy(db, tx, access, null, token), token);

    /// <summary>
    /// The output follows the fixed order of this list, not the column order. For example,
    /// ProcessaVencimento and Processa13 set gives [Monthly, Thirteenth].
    /// </summary>
    private static HrRunKind[] RunKinds(LegacyRow row) =>
    [
        .. new[]
            {
                ("ProcessaVencimento", HrRunKind.Monthly),
                ("ProcessaSubs", HrRunKind.Supplements),
                ("ProcessaFerias", HrRunKind.VacationPay),
                ("Processa13", HrRunKind.Thirteenth),
                ("Processa14", HrRunKind.Fourteenth),
                ("ProcessaFimContrato", HrRunKind.Termination),
                ("ProcessaSemanal", HrRunKind.Weekly)
            }
            .Where(item => row.Flag(item.Item1))
            .Select(item => item.Item2)
    ];

    /// <summary>
    /// Returns the first non-empty string, or "" when all are empty; for example, First("", "B",
    /// "C") gives "B".
    /// </summary>
    private static string First(params string[] values) => values.FirstOrDefault(value => value.Length > 0) ?? "";

    /// <summary>
    /// An index past the end yields 0, as does text that parses in neither culture. Only a decimal
    /// point is allowed, so signs and group separators make parsing fail. "1,5" parses as 1.5 under
    /// pt-AO. "1.5" fails there and then parses as 1.5 under the invariant culture.
    /// </summary>
    private static decimal ReadAllowanceExemption(IReadOnlyList<string> values, int index)
    {
        if (index >= values.Count)
            return 0;
        return decimal.TryParse(values[index], NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("pt-AO"), out var value)
            || decimal.TryParse(values[index], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                ? value
                : 0;
    }

    /// <summary>
    /// Truncates to at most size characters; shorter strings are returned whole.
    /// </summary>
    private static string Limit(string value, int size) => value[..Math.Min(value.Length, size)];

    private static int? Positive(int value) => value > 0 ? value : null;

    /// <summary>
    /// The results are buffered, so the reader and connection are released before callers handle
    /// the rows.
    /// </summary>
    private static async Task<IReadOnlyList<LegacyRow>> LegacyRows(
        DbConnection db,
        DbTransaction? tx,
        string sql,
        CancellationToken token,
        object? args = null,
        IReadOnlySet<string>? ignoredColumns = null)
    {
        using var reader = await db.ExecuteReaderAsync(new CommandDefinition(
            sql,
            args,
            tx,
            flags: CommandFlags.Buffered,
            cancellationToken: token));
        // O Dapper pode encapsular o reader; o MySqlDataReader subjacente permite ler
        // as datas inválidas do legado como texto em vez de falhar na conversão.
        IDataReader? dataReader = reader;
        while (dataReader is IWrappedDataReader wrapped) dataReader = wrapped.Reader;
        // Duplicate column names keep the last index. For example, columns ID, Nome, id give
        // indexes 1 and 2, stored under "Nome" and "id". Ignored names are removed, and the rest
        // are visited in ascending index order.
        var columns = Enumerable.Range(0, reader.FieldCount)
            .GroupBy(reader.GetName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Where(index => ignoredColumns?.Contains(reader.GetName(index)) != true)
            .Order().ToArray();
        var rows = new List<LegacyRow>();
        while (reader.Read())
        {
            // Cancellation is checked per row as well as by the command token.
            token.ThrowIfCancellationRequested();
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Date-typed columns are read through MySqlDateTime. A valid value becomes DateTime,
            // while an invalid one, such as a zero date, is kept as its text. Database NULL
            // becomes null.
            foreach (var index in columns)
                values[reader.GetName(index)] = reader.IsDBNull(index) ? null
                    : dataReader is MySqlDataReader mysqlReader
                      && reader.GetDataTypeName(index).ToUpperInvariant() is "DATE" or "DATETIME" or "TIMESTAMP"
                        ? mysqlReader.GetMySqlDateTime(index) is var datetime && datetime.IsValidDateTime
                            ? (object)datetime.GetDateTime() : datetime.ToString()
                        : reader.GetValue(index);
            rows.Add(new LegacyRow(values));
        }
        return rows;
    }

    /// <summary>
    /// Requires Employees or Payroll access. It lists non-cancelled client records flagged as
    /// employee or third party whose code or name matches the escaped LIKE pattern. Results are
    /// ordered by name then ID, capped at 100, with ParentId always NULL.
    /// </summary>
    public Task<IReadOnlyList<EntityCatalogOption>> FindSellersAsync(
        string? search, CancellationToken token = default) =>
        ReadAsync(async (db, tx, access) =>
        {
            Require(access.Employees || access.Payroll,
                "Sem permissão para consultar as fichas de vendedor.");
            return await Rows<EntityCatalogOption>(db, tx, """
                SELECT ID AS Id,COALESCE(CODIGO,'') AS Code,COALESCE(NOME,'') AS Name,NULL AS ParentId
                FROM clientes WHERE ID>0 AND COALESCE(ClienteAnulado,0)=0
                AND (COALESCE(TIPO_FUNCIONARIO,0)<>0 OR COALESCE(TIPO_TERCEIRO,0)<>0)
                AND (CODIGO LIKE @pattern ESCAPE '!' OR NOME LIKE @pattern ESCAPE '!')
                ORDER BY NOME,ID LIMIT 100
                """, new { pattern = Pattern(search) }, token);
        }, token);

    /// <summary>
    /// The month is validated first. Commissions are then loaded for the half-open range from month
    /// up to but not including the same day one month later.
    /// </summary>
    public Task<IReadOnlyList<HrCommission>> GetSellerCommissionsAsync(
        int sellerId, DateOnly month, CancellationToken token = default) =>
        ReadAsync<IReadOnlyList<HrCommission>>(async (db, tx, access) =>
        {
            Require(access.Payroll, "Sem permissão para consultar comissões de vendas.");
            ValidateMonth(month);
            return await Commissions(db, tx, sellerId, month, month.AddMonths(1), token);
        }, token);
}
