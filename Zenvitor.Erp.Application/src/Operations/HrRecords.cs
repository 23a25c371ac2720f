/*
 * Declares immutable HR configuration and time-tracking records: allowance types, insurance
 * classes, salary tables, careers, penalty scales, commission schemes, shifts and clock events.
 * Every record derives from HrRecord except the fiscal import entry and HrCommission. Only
 * HrFiscalPolicy carries behaviour. Its Validate checks the country, group, effective date,
 * reference, INSS rates and bracket count in that order, throwing HrException at the first
 * failure. It then hands the brackets to PayrollCalculation.ValidateBrackets.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrAllowanceType(
    long Id,
    string Code,
    string Name,
    HrAllowanceMode Mode,
    long? AccountId,
    bool SubjectToInss,
    bool SubjectToIrt,
    bool SubjectToVacationSubsidy,
    bool SubjectToChristmasSubsidy,
    HrPaymentFrequency PaymentFrequency,
    bool Active = true
) : HrRecord;

public sealed record HrInsuranceClass(
    long Id,
    string Code,
    string Name,
    decimal EmployeePercent,
    decimal EmployerPercent,
    bool Mandatory,
    bool RetainIrt,
    long? EmployeeAccountId,
    long? EmployerAccountId,
    bool Active = true
) : HrRecord;

public sealed record HrSalaryTable(
    long Id,
    string Code,
    string Name,
    string Currency,
    bool Active = true
) : HrRecord;

public sealed record HrSalaryTableLine(
    long Id,
    long SalaryTableId,
    int Category,
    string Level,
    decimal Amount
) : HrRecord;

public sealed record HrCareer(
    long Id,
    string Code,
    string Name,
    bool Active = true
) : HrRecord;

public sealed record HrCareerLevel(
    long Id,
    long CareerId,
    string Code,
    string Name,
    long? NextLevelId,
    int MinimumYearsAtLevel,
    int MinimumPerformanceScore,
    bool Active = true
) : HrRecord;

public sealed record HrCareerLevelRule(
    long Id,
    long CareerLevelId,
    long AllowanceTypeId,
    HrAmountKind AmountKind,
    decimal Value
) : HrRecord;

public sealed record HrPenaltyScale(
    long Id,
    string Code,
    string Name,
    decimal MinimumDays,
    decimal MaximumDays,
    HrPenaltyCalculationBasis Basis,
    decimal RetentionPercent,
    int MaximumMonths,
    bool Active = true
) : HrRecord;

public sealed record HrCommissionScheme(
    long Id,
    string Code,
    string Name,
    string Currency,
    decimal CommissionPercent,
    decimal MonthlyFee,
    bool Active = true
) : HrRecord;

/// <summary>
/// The default weekly overtime limit of 2640 minutes equals 44 hours.
/// </summary>
public sealed record HrShift(
    long Id,
    string Code,
    string Name,
    int GraceMinutes,
    int OvertimeWeeklyLimitMinutes = 2640,
    bool Active = true
) : HrRecord;

public sealed record HrShiftPeriod(
    long Id,
    long ShiftId,
    HrShiftKind Kind,
    TimeOnly StartTime,
    TimeOnly EndTime
) : HrRecord;

public sealed record HrShiftAssignment(
    long Id,
    long EmployeeId,
    long ShiftId,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo
) : HrRecord;

public sealed record HrClockEvent(
    long Id,
    long EmployeeId,
    DateTimeOffset OccurredAt,
    HrClockEventType Type,
    string Source,
    string? ExternalReference,
    string? Notes,
    decimal? Latitude,
    decimal? Longitude
) : HrRecord;

public sealed record HrFiscalPolicy(
    string Country,
    string Group,
    DateOnly EffectiveFrom,
    string Reference,
    decimal EmployeeInssPercent,
    decimal EmployerInssPercent,
    bool DeductEmployeeInssFromIrt,
    IReadOnlyList<HrBracket> Brackets
) : HrRecord
{
    public const string Angola = "AO";

    /// <summary>
    /// Derived from EffectiveFrom, so the year range check in Validate applies to the effective
    /// date's year.
    /// </summary>
    public int Year => EffectiveFrom.Year;

    /// <summary>
    /// This is an init-only property rather than a constructor parameter, so it defaults to false
    /// unless set in an initializer; Validate does not read it.
    /// </summary>
    public bool UseExactIrtThresholds { get; init; }

    public void Validate()
    {
        // Requires exactly two uppercase ASCII letters: "AO" passes, while "ao" and "AGO" are
        // rejected.
        if (Country.Length != 2 || !Country.All(char.IsAsciiLetterUpper))
        {
            throw new HrException("Indique o código do país com duas letras, por exemplo AO.");
        }

        // Because && binds tighter than ||, the Angola clause is one more failing case. Any group
        // must be 1 to 16 uppercase letters, digits or hyphens, and for AO only "A" or "C" pass.
        // For example, AO with "B" fails, while another country with "B" passes.
        if (Group.Length is < 1 or > 16
            || !Group.All(character => char.IsAsciiLetterUpper(character)
                || char.IsAsciiDigit(character)
                || character == '-')
            || Country == Angola
            && Group is not ("A" or "C"))
        {
            throw new HrException("Indique um grupo fiscal válido. Em Angola, utilize A ou C.");
        }

        // The date must be the first of a month in years 1900–2199, so 2025-03-15 is rejected even
        // though its year is in range.
        if (Year is < 1900 or > 2199 || EffectiveFrom.Day != 1)
        {
            throw new HrException("Indique o primeiro dia do mês em que a tabela entra em vigor.");
        }

        // Rates are accepted from 0 to 100 inclusive. An empty bracket list passes this check,
        // since only counts above 100 fail here.
        if (string.IsNullOrWhiteSpace(Reference) || Reference.Length > 255 ||
            EmployeeInssPercent is < 0 or > 100 ||
            EmployerInssPercent is < 0 or > 100 ||
            Brackets.Count > 100)
        {
            throw new HrException("Confira a referência, as taxas de INSS e o número de escalões.");
        }

        // Bracket contents are checked only after all scalar fields have passed.
        PayrollCalculation.ValidateBrackets(Brackets);
    }
}

/// <summary>
/// Pairs a policy with its import status and, unlike the other records, does not derive from
/// HrRecord.
/// </summary>
public sealed record HrFiscalPolicyImportEntry(
    HrFiscalPolicy Policy,
    HrFiscalPolicyImportStatus Status
);

public sealed record HrIrpsDraft(
    DateOnly PlannedFrom,
    string Reference,
    IReadOnlyList<HrBracket> MonthlyBrackets
) : HrRecord
{
    /// <summary>
    /// Country and Category are computed rather than constructor parameters, so every draft reports
    /// "AO" and "A".
    /// </summary>
    public string Country => HrFiscalPolicy.Angola;

    public string Category => "A";

    public int Year => PlannedFrom.Year;

    /// <summary>
    /// Default text that an object initializer can replace.
    /// </summary>
    public string Notes { get; init; } =
        "Proposta de 11 escalões. Aguarda parecer da AGT, inserção dos valores e validação.";
}

public sealed record HrCommission(
    int RuleId,
    string Scope,
    string Currency,
    decimal Percent,
    long SalesCount,
    decimal SalesBase,
    decimal Amount
)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays 0 unless set explicitly.
    /// </summary>
    public long ContractId { get; init; }
}
