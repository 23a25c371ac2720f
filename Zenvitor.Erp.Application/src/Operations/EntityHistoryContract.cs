/*
 * Defines the shapes used for an entity's history: a read-only entry for display, a draft for a
 * new entry, a save result carrying a status, message and optional new id, and a validator for
 * drafts. Entries work out their display type and date text from their stored fields. Each draft
 * defaults to the local current time and a new operation id, which the validator requires to be
 * non-empty.
 */
using System.Globalization;

namespace Zenvitor.Erp.Application.Operations;

public sealed record EntityHistoryEntry
{
    public int Id { get; init; }
    public int EntityId { get; init; }
    public DateTime? OccurredAt { get; init; }
    public string LegacyDateText { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Note { get; init; } = "";
    public int HistoryTypeId { get; init; }
    /// <summary>
    /// Id 0 shows as "Geral", and any other id becomes a label such as "Tipo legado #7".
    /// </summary>
    public string HistoryType => HistoryTypeId == 0 ? "Geral" : $"Tipo legado #{HistoryTypeId}";
    public int? LegacyUserId { get; init; }
    public int? StateId { get; init; }
    public string State { get; init; } = "";
    public string AttachmentReference { get; init; } = "";
    public string Author { get; init; } = "";
    public DateTime? RecordedAtUtc { get; init; }
    /// <summary>
    /// A set OccurredAt is formatted in pt-AO as day/month/year and 24-hour time. Otherwise the
    /// non-blank legacy text is used, and if that is blank too, "Data não definida".
    /// </summary>
    public string DateText => OccurredAt?.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-AO"))
        ?? (string.IsNullOrWhiteSpace(LegacyDateText) ? "Data não definida" : LegacyDateText);
}

public sealed record EntityHistoryDraft
{
    public DateTime OccurredAt { get; init; } = DateTime.Now;
    public string Subject { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>
    /// Every draft instance gets a fresh Guid unless one is set in an initializer.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
}

public sealed record EntityHistorySaveResult(
    EntityHistorySaveStatus Status,
    string Message,
    int? EntryId = null);

public static class EntityHistoryValidation
{
    public const int MaximumSubjectLength = 255;
    public const int MaximumNoteLength = 50_000;

    /// <summary>
    /// Rules run in order and the first failure's message is returned, so an unknown entity is
    /// reported before any draft field.
    /// </summary>
    public static string? Validate(int entityId, EntityHistoryDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (entityId <= 0)
            return "Seleccione uma entidade existente para registar uma ocorrência.";
        if (draft.OperationId == Guid.Empty)
            return "A operação não tem uma identificação válida. Reabra o novo registo.";
        // This catches default or placeholder dates such as DateTime.MinValue (year 1).
        if (draft.OccurredAt.Year < 1000)
            return "Indique uma data válida para a ocorrência.";
        if (string.IsNullOrWhiteSpace(draft.Subject))
            return "Indique o assunto da ocorrência.";
        // Length counts UTF-16 code units, so some characters outside the basic range count as
        // two.
        if (draft.Subject.Length > MaximumSubjectLength)
            return $"O assunto admite até {MaximumSubjectLength} caracteres.";
        if (string.IsNullOrWhiteSpace(draft.Note))
            return "Escreva a nota ou descrição da ocorrência.";
        if (draft.Note.Length > MaximumNoteLength)
            return $"A nota admite até {MaximumNoteLength:N0} caracteres.";
        return null;
    }
}
