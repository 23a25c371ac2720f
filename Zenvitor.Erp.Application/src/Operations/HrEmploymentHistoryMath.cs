/*
 * Works out an employee's counted employment periods up to a cut-off date and how many days
 * unjustified absences deduct from them. Calculate first keeps one version among rows sharing a
 * start date. It then marks each period as included or excluded with a reason, trims included ones
 * to their end, termination and the cut-off, and merges overlapping or adjacent intervals.
 * CalculateAbsences checks each absence against those merged intervals and included periods, turns
 * hours into days through the period's daily schedule, and caps deductions at one day per date.
 * Warnings build up in one shared list that is de-duplicated at the end.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// The init properties after the positional ones are set on the copies that CalculateAbsences
/// returns. HasInvalidDate is the exception: it is read as an input flag and compared across
/// versions.
/// </summary>
public sealed record HrEmploymentAbsence(long SourceId, DateOnly? Date, decimal Quantity, string Unit, bool IsUnjustified, string Source)
{
    public bool HasInvalidDate { get; init; }
    public bool IsIncluded { get; init; }
    public decimal DeductedDays { get; init; }
    public string Message { get; init; } = "";
}

public static class HrEmploymentHistoryMath
{
    public static HrEmploymentHistoryResult Calculate(long employeeId, int legacyEmployeeId, DateOnly asOf, IReadOnlyList<HrEmploymentHistoryPeriod> source, IReadOnlyList<string>? warnings = null, IReadOnlyList<HrEmploymentAbsence>? absences = null)
    {
        var actualWarnings = new List<string>(warnings ?? []);
        var periods = new List<HrEmploymentHistoryPeriod>();
        var intervals = new List<HrEmploymentInterval>();
        var replaced = new HashSet<HrEmploymentHistoryPeriod>(ReferenceEqualityComparer.Instance);

        // Only dated rows that share a start date compete. The current row wins first, then a
        // Source of "C#" ignoring case, then the latest ChangedAt, then the highest contract ids.
        // Losers are tracked by reference, so records with equal values stay distinct.
        foreach (var group in source.Where(row => row.Start is not null).GroupBy(row => row.Start!.Value).Where(group => group.Count() > 1))
        {
            var selected = group.OrderByDescending(row => row.IsCurrent)
                .ThenByDescending(row => row.Source.Equals("C#", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(row => row.ChangedAt)
                .ThenByDescending(row => row.LegacyContractId)
                .ThenByDescending(row => row.CSharpContractId)
                .First();
            foreach (var row in group.Where(row => row != selected)) replaced.Add(row);
            actualWarnings.Add($"Existem versões com início em {group.Key:dd/MM/yyyy}; foi considerada a versão actual ou a revisão mais recente, sem duplicar dias.");
        }

        foreach (var row in source)
        {
            // The first matching reason wins, so a replaced or voided row never gets a date
            // message. An empty reason means the row is counted.
            var reason = replaced.Contains(row) ? "Versão substituída; dias não duplicados."
                : row.IsVoided ? "Vínculo anulado; não contado."
                : row.HasInvalidDates ? "Datas de origem inválidas; período por rever."
                : row.Start is null ? "Data de início em falta; período por rever."
                : row.End is { } rowEnd && rowEnd < row.Start ? "Fim ou cessação anterior ao início; período por rever."
                : row.TerminationDate is { } termination && termination < row.Start ? "Fim ou cessação anterior ao início; período por rever."
                : row.Start > asOf ? "Período futuro; não contado."
                : row.End is null && row.TerminationDate is null && !row.IsCurrent ? "Vínculo histórico sem data de fim; período por rever."
                : "";

            if (reason.Length > 0)
            {
                periods.Add(row with { IsIncluded = false, Message = reason });
                // Replaced, voided and future rows are excluded without a warning. A row with no
                // start also warns here, because the lifted comparison with a null start is false.
                if (!replaced.Contains(row) && !row.IsVoided && !(row.Start > asOf)) actualWarnings.Add($"Contrato VB6 #{row.LegacyContractId}: {reason}");
                continue;
            }

            // Open-ended rows run to asOf, an earlier termination shortens the end, and no end
            // passes asOf. The earlier checks keep Start at or before effectiveEnd. Example: start
            // 1 Mar, end 30 Jun, termination 15 May and asOf 1 Jun give 1 Mar to 15 May.
            var effectiveEnd = row.End ?? asOf;
            if (row.TerminationDate is { } contractTermination && contractTermination < effectiveEnd) effectiveEnd = contractTermination;
            if (effectiveEnd > asOf) effectiveEnd = asOf;
            intervals.Add(new(row.Start!.Value, effectiveEnd));
            periods.Add(row with { IsIncluded = true, Message = "Incluído nos dias de vínculo acumulados." });
        }

        // Merge only overlap or the immediately following day. Continue from
        // max(End) so a short interval cannot erase a longer one that follows it.
        var merged = new List<HrEmploymentInterval>();
        foreach (var current in intervals.OrderBy(row => row.Start).ThenBy(row => row.End))
        {
            // Example: 1 to 10 Jan then 11 to 20 Jan join as 1 to 20 Jan. A following 5 to 8 Jan
            // leaves the end at 20 Jan, and 22 Jan starts a new interval.
            if (merged.Count == 0 || current.Start.DayNumber > merged[^1].End.DayNumber + 1) merged.Add(current);
            else if (current.End > merged[^1].End) merged[^1] = merged[^1] with { End = current.End };
        }

        var calculatedAbsences = CalculateAbsences(absences ?? [], asOf, periods, merged, actualWarnings);
        return new(employeeId, legacyEmployeeId, asOf, periods, merged, [.. actualWarnings.Distinct(StringComparer.Ordinal)])
        {
            Absences = calculatedAbsences
        };
    }

    private static IReadOnlyList<HrEmploymentAbsence> CalculateAbsences(IReadOnlyList<HrEmploymentAbsence> source, DateOnly asOf, IReadOnlyList<HrEmploymentHistoryPeriod> periods, IReadOnlyList<HrEmploymentInterval> intervals, List<string> warnings)
    {
        var outcomes = new List<HrEmploymentAbsence>();
        var deductedByDate = new Dictionary<DateOnly, decimal>();
        var comparable = new List<HrEmploymentAbsence>();
        // A version key is the trimmed, upper-cased source plus SourceId. If any compared field
        // differs inside a group, the group yields one excluded outcome with zero days and a
        // warning. Otherwise only its first element goes on.
        foreach (var ids in source.GroupBy(item => (Source: item.Source.Trim().ToUpperInvariant(), item.SourceId)))
        {
            var first = ids.First();
            if (ids.Any(item => item.Date != first.Date || item.Quantity != first.Quantity || NormalizeUnit(item.Unit) != NormalizeUnit(first.Unit) || item.IsUnjustified != first.IsUnjustified || item.HasInvalidDate != first.HasInvalidDate))
            {
                var conflictMessage = "Existem versões divergentes da mesma ausência; o desconto fica por rever.";
                warnings.Add($"{first.Source} #{first.SourceId}: {conflictMessage}");
                outcomes.Add(first with { IsIncluded = false, DeductedDays = 0, Message = conflictMessage });
            }
            else comparable.Add(first);
        }

        // Null dates sort first. The first failing check sets the status, so a justified record is
        // reported as such even if its id or date is also bad.
        foreach (var absence in comparable.OrderBy(item => item.Date).ThenBy(item => item.Source, StringComparer.Ordinal).ThenBy(item => item.SourceId))
        {
            string? status = null;
            decimal days = 0;
            if (!absence.IsUnjustified) status = "Registo justificado ou fora do âmbito de faltas injustificadas; não descontado.";
            else if (absence.SourceId <= 0) status = "Identificador da origem inválido; desconto por rever.";
            else if (absence.HasInvalidDate || absence.Date is null) status = "Data da ausência inválida ou em falta; desconto por rever.";
            else if (absence.Date > asOf) status = "Ausência futura; não descontada.";
            else if (!intervals.Any(period => period.Start <= absence.Date && period.End >= absence.Date)) status = "Data fora dos períodos de vínculo apurados; não descontada.";
            else if (absence.Quantity <= 0) status = "Quantidade de ausência inválida; desconto por rever.";
            else
            {
                switch (NormalizeUnit(absence.Unit))
                {
                    // A quantity above one is kept here; the per-date cap below reduces what is
                    // actually deducted to one day.
                    case "D":
                        days = absence.Quantity;
                        if (days > 1) warnings.Add($"{absence.Source} #{absence.SourceId}: a quantidade em dias excede um dia para a data indicada. Foi limitada a um dia, sem inventar datas seguintes.");
                        break;
                    case "H":
                        var absenceDate = absence.Date.Value;
                        // Collects the hours for that weekday from every included period covering
                        // the date. Example: 4 hours on a weekday with 8 weekday hours gives 0.5
                        // day.
                        var workHours = periods.Where(period => period.IsIncluded && period.Start <= absenceDate && (period.End is null || period.End >= absenceDate) && (period.TerminationDate is null || period.TerminationDate >= absenceDate))
                            .Select(period => absenceDate.DayOfWeek switch { DayOfWeek.Sunday => period.SundayHours, DayOfWeek.Saturday => period.SaturdayHours, _ => period.WeekdayHours })
                            .Distinct().ToArray();
                        // not binds before or, so this rejects zero or several distinct schedules,
                        // a null or non-positive value, and anything above 24.
                        if (workHours.Length != 1 || workHours[0] is not > 0 or > 24)
                        {
                            status = "Não existe uma jornada histórica unívoca e válida para converter estas horas; desconto por rever.";
                            break;
                        }
                        days = absence.Quantity / workHours[0]!.Value;
                        break;
                    default: status = "Unidade de ausência desconhecida; desconto por rever."; break;
                }
            }

            if (status is not null)
            {
                outcomes.Add(absence with { IsIncluded = false, DeductedDays = 0, Message = status });
                // Inconclusive records must never be silent in a salary calculation.
                if (absence.IsUnjustified && !(absence.Date > asOf) && (!absence.Date.HasValue || intervals.Any(period => period.Start <= absence.Date && period.End >= absence.Date))) warnings.Add($"{absence.Source} #{absence.SourceId}: {status}");
                continue;
            }

            var date = absence.Date!.Value;
            // deductedByDate keeps a running total per date so the sum never exceeds one. Example:
            // three 0.75-day absences on one date deduct 0.75, then 0.25 with repeated set, then 0
            // with IsIncluded false.
            var availableDeduction = Math.Max(0m, 1m - deductedByDate.GetValueOrDefault(date));
            var deductibleDays = Math.Min(days, availableDeduction);
            deductedByDate[date] = deductedByDate.GetValueOrDefault(date) + deductibleDays;
            var repeated = days > availableDeduction;
            if (repeated) warnings.Add($"As faltas de {date:dd/MM/yyyy} foram somadas e limitadas a um dia de vínculo, sem duplicar a mesma data.");
            outcomes.Add(absence with { IsIncluded = deductibleDays > 0, DeductedDays = deductibleDays, Message = repeated ? "Desconto limitado ao saldo de um dia na mesma data." : "Falta injustificada descontada nos dias de vínculo." });
        }

        // Conflicted and evaluated outcomes come back together, sorted by the same keys used for
        // processing.
        return outcomes.OrderBy(item => item.Date).ThenBy(item => item.Source, StringComparer.Ordinal).ThenBy(item => item.SourceId).ToArray();
    }

    /// <summary>
    /// Any unit spelling not mapped to D or H comes back trimmed and upper-cased, and
    /// CalculateAbsences then treats it as unknown.
    /// </summary>
    private static string NormalizeUnit(string value) => value.Trim().ToUpperInvariant() switch { "D" or "DIA" or "DIAS" => "D", "H" or "HORA" or "HORAS" => "H", var other => other };
}
