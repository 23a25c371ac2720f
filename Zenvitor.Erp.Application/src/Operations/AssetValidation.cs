/*
 * Checks asset cards, meter readings and maintenance entries before they are saved, returning the
 * first Portuguese error message found, or null when the draft passes. The checks run in a fixed
 * order, so a draft with several faults reports only the earliest. The reading and
 * maintenance-entry checks share one counter rule.
 */
namespace Zenvitor.Erp.Application.Operations;

public static class AssetValidation
{
    public const decimal MaximumMeterValue = 9_999_999_999_999_999.9999m;

    public static string? Validate(AssetDraft draft, long? originalVersion)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // A new asset (Id 0) must come without a version and an existing one with a positive
        // version: for example, Id 5 with a null version, or Id 0 with version 3, is rejected.
        if (draft.Id < 0 || (draft.Id == 0 && originalVersion is not null) || (draft.Id > 0 && originalVersion is not > 0))
            return "A versão desta ficha não é válida. Reabra o activo antes de guardar.";
        if (!Enum.IsDefined(draft.Kind)) return "Seleccione um tipo de activo válido.";
        if (string.IsNullOrWhiteSpace(draft.Code)) return "Indique o código do activo.";
        if (string.IsNullOrWhiteSpace(draft.Name)) return "Indique a designação do activo.";
        foreach (var (label, value, max) in new[]
        {
            ("código", draft.Code, 32), ("designação", draft.Name, 160), ("matrícula", draft.Registration, 32),
            ("fabricante", draft.Manufacturer, 80), ("modelo", draft.Model, 80),
            ("número de série", draft.SerialNumber, 100), ("localização", draft.Location, 160)
        })
        {
            // A null optional field skips this check, because a null length compared with max is
            // false.
            if (value?.Length > max) return $"O campo {label} admite até {max} caracteres.";
        }
        if (draft.Kind == AssetKind.Vehicle && string.IsNullOrWhiteSpace(draft.Registration))
            return "Indique a matrícula do veículo.";
        // A null owner passes, since the pattern does not match null; only a present value of zero
        // or less is rejected.
        return draft.OwnerEntityId is <= 0 ? "Seleccione uma entidade existente ou deixe o proprietário por preencher para um activo da empresa." : null;
    }

    public static string? Validate(int assetId, AssetMeterDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (assetId <= 0) return "Guarde primeiro a ficha do activo.";
        if (!Enum.IsDefined(draft.Kind)) return "Seleccione horas ou quilómetros.";
        // A year below 1000 catches an unset default DateTime.
        if (draft.OccurredAt.Year < 1000 || draft.OperationId == Guid.Empty)
            return "Indique uma data e uma operação válidas para a leitura.";
        return MeterError(draft.Value);
    }

    public static string? Validate(int assetId, AssetMaintenanceDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (assetId <= 0) return "Guarde primeiro a ficha do activo.";
        if (draft.OccurredAt.Year < 1000 || draft.OperationId == Guid.Empty)
            return "Indique uma data e uma operação válidas para a manutenção.";
        if (string.IsNullOrWhiteSpace(draft.Subject) || draft.Subject.Length > 255)
            return "Indique um assunto com até 255 caracteres.";
        if (string.IsNullOrWhiteSpace(draft.Note) || draft.Note.Length > 50_000)
            return "Indique uma descrição da manutenção com até 50.000 caracteres.";
        // Only calendar dates are compared, so a due date on the same day as the maintenance is
        // accepted whatever the times.
        if (draft.NextDueDate is { } dueDate && (dueDate.Year < 1000 || dueDate.Date < draft.OccurredAt.Date))
            return "A próxima revisão não pode ter uma data anterior à manutenção registada.";
        if (draft.NextDueHours is { } dueHours && MeterError(dueHours) is { } hoursError) return hoursError;
        return draft.NextDueKilometres is { } dueKm ? MeterError(dueKm) : null;
    }

    /// <summary>
    /// The rounding test rejects more than four decimals: 1.23456 rounds to 1.2346 and fails, while
    /// 1.5 passes unchanged; negative values and values above the maximum also fail.
    /// </summary>
    private static string? MeterError(decimal value) =>
        value >= 0m && value <= MaximumMeterValue && decimal.Round(value, 4) == value
            ? null
            : "Indique um contador não negativo, dentro do limite permitido e com até quatro casas decimais.";
}
