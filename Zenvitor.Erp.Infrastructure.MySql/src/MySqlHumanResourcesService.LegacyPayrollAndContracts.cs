/*
 * Reads an employee's historical payroll runs and contracts from the VB6 tables, totals a seller's
 * commissions per objective rule over a date range, and turns a VB6 contract row plus its
 * contract-type definition into an operational HrContract. The two public reads run inside
 * ReadAsync, check the caller's access before querying, and map rows into result records through
 * Rows. Commissions is a static helper that takes an open connection and transaction from its
 * caller. BuildOperationalContract works only on rows its caller has already loaded, and resolves
 * rubric codes through the supplied delegate. Pattern trims a search term and caps its length
 * before it becomes a search pattern.
 */
using System.Data.Common;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>MySQL implementation of the VB6-compatible HR data model.</summary>
public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    public Task<IReadOnlyList<HrLegacyPayroll>> GetLegacyPayrollAsync(int employeeId, CancellationToken token = default) => ReadAsync(async (db, tx, access) =>
    {
        // The payroll access check comes before the query, so it runs before any row is read.
        Require(access.Payroll, "Sem permissão para consultar a folha histórica.");
        // Rows are read into LegacyPayrollRow first because Annulled comes back as a signed
        // integer, and any nonzero value becomes true. ABS reports IRT and INSS as positive
        // deductions whatever sign they were stored with. Null amounts become zero. Results are
        // ordered newest period first, with id breaking ties.
        return (IReadOnlyList<HrLegacyPayroll>)(await Rows<LegacyPayrollRow>(db, tx, """
SELECT id AS Id,Data AS Period,DataPagamento AS PaidOn,
    CAST(COALESCE(SalarioIliquido,0) AS DECIMAL(20,2)) AS Gross,
    CAST(ABS(COALESCE(IRT,0)) AS DECIMAL(20,2)) AS Irt,
    CAST(ABS(COALESCE(INSS,0)) AS DECIMAL(20,2)) AS Inss,
    CAST(COALESCE(TotalPagamentos,0) AS DECIMAL(20,2)) AS Net,
    CAST(Anulado AS SIGNED) AS Annulled
FROM rhprocessamentos WHERE idFuncionario=@employeeId ORDER BY Data DESC,id DESC
""", new { employeeId }, token)).Select(item => new HrLegacyPayroll(
            item.Id, item.Period, item.PaidOn, item.Gross, item.Irt, item.Inss, item.Net, item.Annulled != 0)).ToArray();
    }, token);

    public Task<IReadOnlyList<HrLegacyContract>> GetLegacyContractsAsync(int employeeId, CancellationToken token = default) => ReadAsync(async (db, tx, access) =>
    {
        // Contracts are gated by employee access rather than payroll access.
        Require(access.Employees, "Sem permissão para consultar contratos VB6.");
        // LEFT JOINs keep a contract even when its type, function, category or workplace row is
        // missing, and those texts then fall back to empty strings. Type prefers Descricao over
        // Tipo, and Category prefers Profissao over Grupo. The hourly rate keeps six decimals,
        // while the money columns keep two.
        return await Rows<HrLegacyContract>(db, tx, """
SELECT c.id AS Id,COALESCE(t.Descricao,t.Tipo,'') AS Type,c.DataInicio AS Start,c.DataFim AS ContractEnd,
    c.DataDemissao AS TerminationDate,COALESCE(f.Funcao,'') AS FunctionName,COALESCE(g.Profissao,g.Grupo,'') AS Category,
    COALESCE(l.Local,'') AS Workplace,UPPER(TRIM(COALESCE(t.Moeda,''))) AS Currency,
    CAST(COALESCE(c.SalarioBase,0) AS DECIMAL(20,2)) AS Salary,
    CAST(COALESCE(c.SalarioHora,0) AS DECIMAL(20,6)) AS HourlyRate,
    CAST(COALESCE(c.SubsAlimentacao,0) AS DECIMAL(20,2)) AS Food,
    CAST(COALESCE(c.SubsTransporte,0) AS DECIMAL(20,2)) AS Transport,
    CAST(COALESCE(c.Premio,0) AS DECIMAL(20,2)) AS Bonus,
    CAST(COALESCE(c.Avenca,0) AS DECIMAL(20,2)) AS Allowance
FROM rhcontratosfuncionario c LEFT JOIN rhcontratos t ON t.id=c.idTipoContrato
    LEFT JOIN rhfuncoes f ON f.id=c.idFuncao
    LEFT JOIN rhcategoriasgrupos g ON g.id=c.idCategoriaGrupo
    LEFT JOIN rhlocaistrabalho l ON l.id=c.idLocalTrabalho
WHERE c.idFuncionario=@employeeId ORDER BY c.DataInicio DESC,c.id DESC
""", new { employeeId }, token);
    }, token);

    /// <summary>
    /// Each active rule with a nonzero percentage is matched against the seller's numbered,
    /// non-annulled sales invoice lines. A rule matches by article code if one is set, otherwise by
    /// subfamily, otherwise by family; a rule with none of these matches nothing. Credit notes (NC)
    /// are forced negative so they reduce the base. The invoice window is half-open, from inclusive
    /// and until exclusive, while a rule's DataFinal covers its whole day. Amounts are summed per
    /// rule and currency. For example, FT lines of 1000 and 500 and an NC of 200 at 2.5% give a
    /// base of 1300 and a commission of 32.50.
    /// </summary>
    private static Task<IReadOnlyList<HrCommission>> Commissions(DbConnection db, DbTransaction tx, int sellerId, DateOnly from, DateOnly until, CancellationToken token) => Rows<HrCommission>(db, tx, """
WITH matched AS (
    SELECT o.ID AS RuleId,
        CASE WHEN TRIM(COALESCE(o.Artigo,''))<>'' THEN CONCAT('Artigo ',CONVERT(o.Artigo USING utf8mb4) COLLATE utf8mb4_0900_ai_ci)
             WHEN COALESCE(o.SubFamilia,0)>0 THEN CONCAT('Subfamília ',o.SubFamilia)
             ELSE CONCAT('Família ',o.Familia) END AS Scope,
        UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) AS Currency,
        CAST(o.ComissaoVendas AS DECIMAL(12,6)) AS Percent,
        CAST(CASE WHEN UPPER(TRIM(t.SAFTInvoiceType))='NC' THEN -ABS(COALESCE(i.TOTAL_ITEM,0))
                  ELSE COALESCE(i.TOTAL_ITEM,0) END AS DECIMAL(22,6)) AS Amount
    FROM clientesobjectivos o
    JOIN facturas_itens i ON i.Vendedor_ID=o.EntID
    JOIN facturas f ON f.ID=i.FACTURA_ID
    JOIN facturas_tipo t ON t.ID=f.TIPO_ID
    LEFT JOIN produtos p ON p.CODIGO=i.P_CODIGO
    WHERE o.EntID=@sellerId AND o.Activo<>0 AND COALESCE(o.ComissaoVendas,0)<>0
      AND i.DocAnulado=0 AND i.linhaRemovida=0 AND ABS(i.FINANCEIRO_TIPO_ID)=1
      AND COALESCE(f.ANULADA,0)=0 AND f.NUMERO>0 AND TRIM(t.SAFTSourceDocuments)='SalesInvoices'
      AND UPPER(TRIM(t.SAFTInvoiceType)) IN ('FT','FR','ND','NC')
      AND f.DATA>=@start AND f.DATA<@end
      AND (o.DataInicial IS NULL OR f.DATA>=DATE(o.DataInicial))
      AND (o.DataFinal IS NULL OR f.DATA<DATE_ADD(DATE(o.DataFinal),INTERVAL 1 DAY))
      AND CASE WHEN TRIM(COALESCE(o.Artigo,''))<>'' THEN i.P_CODIGO=CONVERT(o.Artigo USING utf8mb3) COLLATE utf8mb3_bin
               WHEN COALESCE(o.SubFamilia,0)>0 THEN p.SUB_GRUPO_ID=o.SubFamilia
               WHEN COALESCE(o.Familia,0)>0 THEN p.GRUPO_ID=o.Familia
               ELSE FALSE END
)
SELECT RuleId,Scope,Currency,Percent,CAST(COUNT(*) AS SIGNED) AS SalesCount,
    CAST(ROUND(SUM(Amount),2) AS DECIMAL(22,2)) AS SalesBase,
    CAST(ROUND(SUM(Amount)*Percent/100,2) AS DECIMAL(22,2)) AS Amount
FROM matched GROUP BY RuleId,Scope,Currency,Percent ORDER BY RuleId,Currency
""", new { sellerId, start = SqlDate(from), end = SqlDate(until) }, token);

    /// <summary>
    /// Input is trimmed and then cut to at most 120 characters, so a 130-character term keeps only
    /// its first 120.
    /// </summary>
    private static string Pattern(string search)
    {
        var value = search.Trim();
        return MySqlOperationsReader.SearchPattern(value[..Math.Min(value.Length, 120)]);
    }

    private static HrContract BuildOperationalContract(
        LegacyRow source,
        HrEmployee employee,
        HrContractType type,
        LegacyRow definition,
        Func<string, long?> rubric)
    {
        // source is the employee's VB6 contract row and definition is its contract-type row. The
        // rubric delegate maps a rubric code to an id, or to null when the code cannot be
        // resolved.
        var legacyId = source.Int("id");
        // The start date falls back to DataContratacao, and a contract with neither date is
        // rejected.
        var start = source.Day("DataInicio") ?? source.Day("DataContratacao") ?? throw new HrException(
            "O contrato não tem uma data de início válida.");
        var end = source.Day("DataFim");
        var termination = source.Day("DataDemissao");
        // A termination must fall on or after the start and, when an end date exists, on or before
        // it. For example, start 2020-01-01, end 2020-12-31 and termination 2021-01-15 is
        // rejected.
        Require(termination is null || termination >= start && (end is null || termination <= end),
            "As datas de cessação do contrato são contraditórias.");
        // A fixed-term contract with no end date is still built, but it carries a note asking for
        // the term to be checked.
        var review = type.FixedTerm && end is null
            ? "Confirme o termo do contrato VB6 antes de processar."
            : "";
        // The negative keys are VB6 operand numbers shared with the loop below. -23 is kept in
        // LegacyValues but has no recurring rubric.
        var values = new Dictionary<int, decimal>
        {
            [-23] = source.Value("SalarioLiquido"),
            [-40] = source.Value("SubsAlimentacao"),
            [-41] = source.Value("SubsTransporte"),
            [-42] = source.Value("SubsFuncao"),
            [-43] = source.Value("SubsFalha"),
            [-44] = source.Value("Premio"),
            [-45] = source.Value("Avenca")
        };
        var recurring = new List<HrRecurringRubric>();
        // Descricao holds the IRT exemption entries separated by ';', and each allowance reads the
        // entry at its own exemptionIndex.
        var exemptions = definition.Str("Descricao").Split(';');
        foreach (var (column, operand, suffix, exemptionIndex) in new[]
        {
            ("RubAlimentacao", -40, "Alimentacao", 0), ("RubTransporte", -41, "Transporte", 1),
            ("RubSubsFuncao", -42, "SubsFuncao", 5), ("RubSubsFalhas", -43, "SubsFalha", 4),
            ("RubPremio", -44, "Premio", 2), ("RubAvenca", -45, "Avenca", 3)
        })
        {
            // Allowances of zero or less are skipped, so a missing rubric setup only blocks
            // allowances that actually pay something.
            if (values[operand] <= 0)
            {
                continue;
            }
            var code = definition.Str(column);
            Require(code.Length > 0, $"Falta configurar no VB6 a rubrica para {column}; não foi criado um imposto ou abono presumido.");
            var id = rubric(code) ?? throw new HrException($"Rubrica do contrato indisponível: {code}.");
            // Only food (-40) and transport (-41) are pro-rated by attendance. The IRT and INSS
            // flags come from definition columns named with the allowance's suffix.
            recurring.Add(new(id, 1m, values[operand]) { ContractAllowance = true, ProRateByAttendance = operand is -41 or -40, LegacyOperand = operand,
                AppliesIrt = definition.Flag($"ProcessaIRT{suffix}"), AppliesInss = definition.Flag($"ProcessaINSS{suffix}"),
                IrtExemption = ReadAllowanceExemption(exemptions, exemptionIndex) });
        }
        var benefits = new List<HrBenefit>();
        // A single Christmas rubric yields both the thirteenth and the fourteenth benefit with the
        // same percentages. An unresolved rubric silently adds neither.
        if (rubric(definition.Str("RubSubsNatal")) is { } christmas)
        {
            benefits.Add(new(HrRunKind.Thirteenth, christmas,
                definition.Value("PercentSubsNatal"), definition.Value("PercentSubsNatalLiquido"), 0));
            benefits.Add(new(HrRunKind.Fourteenth, christmas,
                definition.Value("PercentSubsNatal"), definition.Value("PercentSubsNatalLiquido"), 0));
        }
        if (rubric(definition.Str("RubSubsFerias")) is { } vacation)
        {
            benefits.Add(new(HrRunKind.VacationPay, vacation,
                definition.Value("PercentSubsFerias"), definition.Value("PercentSubsFeriasLiquido"), 0));
        }
        var familyCode = definition.Str("RubAbonoFamilia");
        var familyId = rubric(familyCode);
        var currency = NormalizeCurrency(definition.Str("Moeda"));
        // The currency must be three characters after normalization; no default is assumed.
        Require(currency.Length == 3, "A moeda do contrato VB6 não está configurada; não foi presumida uma moeda.");
        var fiscalGroup = definition.Str("GrupoIRT").ToUpperInvariant();
        // A fiscal group is required only when IRT or social security withholding is on.
        Require(!definition.Flag("ProcessaIRT") && !definition.Flag("ProcessaSSocial") || fiscalGroup.Length > 0,
            "O grupo fiscal do contrato VB6 não está configurado.");
        // Each INSS percentage may be absent, but when present it must lie between 0 and 100.
        Require(
            definition.OptionalValue("INSSf") is null or >= 0 and <= 100 &&
            definition.OptionalValue("INSSe") is null or >= 0 and <= 100,
            "As percentagens de INSS do contrato VB6 são inválidas. Os valores não foram alterados nem presumidos.");
        // With social security on and either rate absent, the contract is still built, and this
        // note is passed through First together with any earlier review note.
        if (definition.Flag("ProcessaSSocial") && (definition.OptionalValue("INSSf") is null || definition.OptionalValue("INSSe") is null))
        {
            review = First(review, "Confirme as taxas de INSS registadas no contrato VB6 antes de processar.");
        }
        // The family allowance amount is zero whenever its rubric does not resolve. The bank
        // account prefers the NIB over the account number. A termination reason is set only when a
        // termination date exists.
        return new(employee.Id, type.Id, start, end, First(source.Str("Funcao"), type.Name), source.Value("SalarioBase"), currency)
        {
            LegacyId = legacyId,
            LegacyTypeId = source.Int("idTipoContrato"),
            LegacyValues = values,
            OriginBankAccountId = Positive(source.Int("idPagamentoContaOrigem")),
            MigrationReview = review,
            Workplace = source.Str("LocalTrabalho"),
            Category = source.Str("Categoria"),
            WeekdayHours = definition.Value("HorasDia"),
            SaturdayHours = definition.Value("HorasSabado"),
            SundayHours = definition.Value("HorasDomingo"),
            LegacyProcessDays = Positive(definition.Int("DiasProcessamento")),
            WithholdIrt = definition.Flag("ProcessaIRT"),
            WithholdInss = definition.Flag("ProcessaSSocial"),
            FiscalGroup = fiscalGroup,
            EmployeeInssPercent = definition.OptionalValue("INSSf"),
            EmployerInssPercent = definition.OptionalValue("INSSe"),
            WeeklyAdvance = definition.Int("TipoDocAdSemanal") > 0,
            FamilyRubricId = familyId,
            FamilyAllowance = familyId is null ? 0 : definition.Value("ValorAbonoFamilia"),
            DependentAgeLimit = definition.Int("IdadeLimiteAbonoFamilia"),
            OvertimeRubricId = rubric(definition.Str("RubHorasExtra")),
            Recurring = recurring,
            Benefits = benefits,
            PaymentMethod = source.Str("Modo"),
            BankAccount = First(source.Str("PagamentoNIBDestino"), source.Str("PagamentoContaDestino")),
            NoticeDate = source.Day("DataAvisoPrevio"),
            TerminationDate = termination,
            TerminationReason = termination is null ? "" : First(source.Str("MotivoFim"), "Cessação registada no VB6")
        };
    }
}
