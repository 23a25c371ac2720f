namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Um contrato de trabalho de um colaborador a partir de <c>Start</c> até <c>End</c>.
/// </summary>
public sealed record HrContract(long EmployeeId, long TypeId, DateOnly Start, DateOnly? End,
    string Role, decimal MonthlySalary, string Currency)
    : HrRecord
{
    /// <summary>O local de trabalho do contrato.</summary>
    public string Workplace { get; init; } = "";

    /// <summary>A categoria do colaborador (ou vazio quando não se aplica).</summary>
    public string Category { get; init; } = "";

    /// <summary>Horas por dia de semana (Segunda a Sexta) e ao fim de semana.</summary>
    public decimal WeekdayHours { get; init; } = 8m;
    /// <summary>
    /// Saturday and Sunday default to 0 while WeekdayHours defaults to 8, so unless they are set,
    /// HoursOn gives 8 for Monday to Friday and 0 at the weekend.
    /// </summary>
    public decimal SaturdayHours { get; init; }
    /// <summary>
    /// Set separately from Saturday, so a contract can schedule Saturday hours and still give 0 on
    /// Sunday.
    /// </summary>
    public decimal SundayHours { get; init; }

    /// <summary>O método de cálculo da taxa horária.</summary>
    public HrHourlyMethod HourlyMethod { get; init; }

    /// <summary>Taxa horária fixa, quando o método de cálculo assim o determina.</summary>
    public decimal FixedHourlyRate { get; init; }

    /// <summary>O coeficiente da sobretaxa de horas extra.</summary>
    public decimal OvertimeFactor { get; init; } = 1m;

    public bool RequiresAttendance { get; init; }

    /// <summary>Se sobre este contrato se calcula o IRT.</summary>
    public bool WithholdIrt { get; init; } = true;

    /// <summary>Se sobre este contrato se calcula o INSS.</summary>
    public bool WithholdInss { get; init; } = true;

    /// <summary>O quadro fiscal destes colaboradores — «A» por defeito.</summary>
    public string FiscalGroup { get; init; } = "A";

    /// <summary>O auxílio familiar mensal deste colaborador (0 quando não o recebe).</summary>
    public decimal FamilyAllowance { get; init; }

    /// <summary>A idade-limite dos dependentes que dão direito ao auxílio.</summary>
    public int DependentAgeLimit { get; init; } = 18;

    /// <summary>As rubricas fixas do contrato (auxílio familiar, comissão, horas extra).</summary>
    public long? FamilyRubricId { get; init; }
    /// <summary>
    /// Null when the contract has no such fixed item, as with FamilyRubricId.
    /// </summary>
    public long? CommissionRubricId { get; init; }
    public long? OvertimeRubricId { get; init; }

    /// <summary>As rubricas do contrato que entram na folha todos os meses.</summary>
    public IReadOnlyList<HrRecurringRubric> Recurring { get; init; } = Array.Empty<HrRecurringRubric>();

    /// <summary>Os dias de férias do colaborador por ano.</summary>
    public int VacationDays { get; init; } = 22;

    /// <summary>Como se pagam os vencimentos e a conta bancária do colaborador.</summary>
    public string PaymentMethod { get; init; } = "";
    public string BankAccount { get; init; } = "";

    /// <summary>As datas do pré-aviso e da saída, e o motivo da rescisão.</summary>
    public DateOnly? NoticeDate { get; init; }
    /// <summary>
    /// When set, this date replaces End in EffectiveEnd even if it falls after End, so a contract
    /// with no End still gets a closing date. NoticeDate never affects EffectiveEnd.
    /// </summary>
    public DateOnly? TerminationDate { get; init; }
    /// <summary>
    /// Defaults to empty, like the other text fields here, so it is never null even when
    /// TerminationDate is set.
    /// </summary>
    public string TerminationReason { get; init; } = "";

    /// <summary>O contrato que este sucede.</summary>
    public long? PreviousContractId { get; init; }

    /// <summary>O identificador do contrato no sistema antigo, quando veio da migração.</summary>
    public int? LegacyId { get; init; }

    /// <summary>O identificador da conta bancária de origem no sistema antigo.</summary>
    public int? OriginBankAccountId { get; init; }

    /// <summary>O tipo de contrato no sistema antigo.</summary>
    public int? LegacyTypeId { get; init; }

    /// <summary>O aviso da revisão da conversão do contrato, quando se detetou.</summary>
    public string MigrationReview { get; init; } = "";

    /// <summary>Os dias processados na folha deste contrato pelo sistema antigo.</summary>
    public int? LegacyProcessDays { get; init; }

    /// <summary>As percentagens de INSS do colaborador e da entidade empregadora.</summary>
    public decimal? EmployeeInssPercent { get; init; }
    /// <summary>
    /// Nullable, unlike the other amounts here, so null (no percentage given) stays distinct from
    /// an explicit 0.
    /// </summary>
    public decimal? EmployerInssPercent { get; init; }

    /// <summary>Se o contrato usa a modalidade semanal.</summary>
    public bool WeeklyAdvance { get; init; }

    /// <summary>Os abonos do contrato.</summary>
    public IReadOnlyList<HrBenefit> Benefits { get; init; } = Array.Empty<HrBenefit>();

    /// <summary>Os valores calculados pelo sistema antigo, por código, para conferir o cálculo.</summary>
    public IReadOnlyDictionary<int, decimal> LegacyValues { get; init; } = new Dictionary<int, decimal>();

    /// <summary>O fim efetivo: a rescisão, ou o fim contratado (ou nada, em aberto).</summary>
    public DateOnly? EffectiveEnd => TerminationDate ?? End;

    /// <summary>As horas programadas para um dia da semana (0 nos dias em que não há que cumprir).</summary>
    public decimal HoursOn(DayOfWeek day) => day switch
    {
        DayOfWeek.Saturday => SaturdayHours,
        DayOfWeek.Sunday => SundayHours,
        _ => WeekdayHours
    };
}
