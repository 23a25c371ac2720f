/*
 * Describes print templates (paper format, margins, font size, which fields print, an optional
 * design) and the per-workstation settings that hold custom templates and the chosen defaults.
 * Five standard templates are built in and are always listed before the custom ones. The general
 * default and each per-document-type default name a template id from that combined list. Both
 * records validate themselves; DocumentPrintStore calls Validate on settings after reading and
 * before writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Id and Name are redeclared as init properties so a with expression can change them.
/// </summary>
internal sealed record DocumentPrintTemplate(string Id, string Name)
{
    /// <summary>
    /// Only the A4 and A5 entries get a design from DocumentPrintDesign.CreateDefault. The roll
    /// entries have none, matching SupportsDesign.
    /// </summary>
    public static IReadOnlyList<DocumentPrintTemplate> Standard { get; } =
    [
        WithDefaultDesign(new DocumentPrintTemplate("a4", "Documento A4")),
        WithDefaultDesign(new DocumentPrintTemplate("a5", "Documento A5") { Paper = DocumentPaper.A5, MarginMm = 9 }),
        new DocumentPrintTemplate("roll58", "Talão 58 mm") { Paper = DocumentPaper.Roll58, LengthMm = 200, MarginMm = 2, FontPoints = 8, Monochrome = true },
        new DocumentPrintTemplate("roll72", "Talão 72 mm") { Paper = DocumentPaper.Roll72, LengthMm = 200, MarginMm = 3, FontPoints = 8, Monochrome = true },
        new DocumentPrintTemplate("roll80", "Talão 80 mm") { Paper = DocumentPaper.Roll80, LengthMm = 200, MarginMm = 3, FontPoints = 8, Monochrome = true }
    ];

    public string Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public DocumentPaper Paper { get; init; }
    public bool Landscape { get; init; }

    /// <summary>
    /// Named paper sizes override these in PaperWidthMm and PaperLengthMm. WidthMm is read only in
    /// the width fallback, while LengthMm supplies the length of every roll.
    /// </summary>
    public double WidthMm { get; init; } = 210;
    public double LengthMm { get; init; } = 297;
    public double MarginMm { get; init; } = 12;
    public double FontPoints { get; init; } = 9;
    public string Heading { get; init; } = "";
    public string Footer { get; init; } = "";

    public bool ShowCode { get; init; } = true;
    public bool ShowReference { get; init; } = true;
    public bool ShowNotes { get; init; } = true;
    public bool Monochrome { get; init; }
    /// <summary>
    /// A null Design is left out of the JSON, so templates without a design serialize without the
    /// field.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentPrintDesign? Design { get; init; }

    [property: JsonIgnore]
    public bool SupportsDesign => Paper is DocumentPaper.A4 or DocumentPaper.A5;
    [property: JsonIgnore]
    public bool IsRoll => Paper is DocumentPaper.Roll58 or DocumentPaper.Roll72 or DocumentPaper.Roll80;
    [property: JsonIgnore]
    public double PaperWidthMm => Paper switch
    {
        DocumentPaper.A4 => 210,
        DocumentPaper.A5 => 148,
        DocumentPaper.Roll58 => 58,
        DocumentPaper.Roll72 => 72,
        DocumentPaper.Roll80 => 80,
        _ => WidthMm
    };

    [property: JsonIgnore]
    public double PaperLengthMm => Paper switch
    {
        DocumentPaper.A4 => 297,
        DocumentPaper.A5 => 210,
        _ => LengthMm
    };

    [property: JsonIgnore]
    public string SizeLabel => $"{(Landscape ? PaperLengthMm : PaperWidthMm):0.##} × {(Landscape ? PaperWidthMm : PaperLengthMm):0.##} mm";

    private static DocumentPrintTemplate WithDefaultDesign(DocumentPrintTemplate model) =>
        model with { Design = DocumentPrintDesign.CreateDefault(model) };

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 80)
            throw new InvalidOperationException("Indique um nome para o modelo com até 80 caracteres.");
        if (Heading is null || Heading.Length > 120 || Footer is null || Footer.Length > 400)
            throw new InvalidOperationException("O cabeçalho admite 120 caracteres e o rodapé admite 400.");
        // Because && binds tighter than ||, any roll in landscape is rejected. WidthMm and
        // LengthMm must be in range even when a named paper ignores them.
        if (!Enum.IsDefined(Paper) || !InRange(WidthMm, 45, 450) || !InRange(LengthMm, 75, 1000) || IsRoll && Landscape)
            throw new InvalidOperationException("Indique um formato válido, com largura de 45 a 450 mm e comprimento de 75 a 1.000 mm.");
        if (!InRange(FontPoints, 7, 14))
            throw new InvalidOperationException("O texto deve ter entre 7 e 14 pontos.");
        // The shorter paper side minus both margins must leave 40 mm. For Roll58 with a 2 mm
        // margin, 58 − 4 = 54 passes; with 10 mm, 58 − 20 = 38 fails.
        if (!InRange(MarginMm, 0, 40) || Math.Min(PaperWidthMm, PaperLengthMm) - MarginMm * 2 < 40)
            throw new InvalidOperationException("A margem deve ter entre 0 e 40 mm e deixar pelo menos 40 mm livres no papel.");
        Design?.Validate();
    }

    /// <summary>
    /// Rejects NaN and infinities as well as out-of-range values.
    /// </summary>
    private static bool InRange(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;

}

/// <summary>Todos os modelos da estação operacional e as associações atualmente ativas.</summary>
internal sealed record DocumentPrintSettings
{
    /// <summary>
    /// Validate accepts only version 1.
    /// </summary>
    public int Version { get; init; } = 1;
    /// <summary>
    /// DocumentPrintStore compares this against the stored file to detect a concurrent save.
    /// </summary>
    public Guid Revision { get; init; }
    public DocumentPrintTemplate[] CustomTemplates { get; init; } = [];
    public string GeneralDefault { get; init; } = "a4";
    /// <summary>
    /// Keys are document type ids, which Validate requires to be positive; values are template ids.
    /// </summary>
    public Dictionary<int, string> TypeDefaults { get; init; } = [];

    [JsonIgnore]
    public IEnumerable<DocumentPrintTemplate> Templates => DocumentPrintTemplate.Standard.Concat(CustomTemplates);

    /// <summary>
    /// A type with no entry falls back to GeneralDefault. First throws if the id matches no
    /// template, which Validate rules out for stored settings.
    /// </summary>
    public DocumentPrintTemplate Resolve(int typeId)
    {
        string identifier = TypeDefaults.GetValueOrDefault(typeId, GeneralDefault);
        return Templates.First(template => template.Id == identifier);
    }

    /// <summary>
    /// Returns a copy without the custom template. A general default that pointed at it falls back
    /// to "a4", and type entries that pointed at it are dropped so those types also use the general
    /// default.
    /// </summary>
    public DocumentPrintSettings Remove(string id) => this with
    {
        CustomTemplates = [.. CustomTemplates.Where(template => template.Id != id)],
        GeneralDefault = GeneralDefault == id ? "a4" : GeneralDefault,
        TypeDefaults = TypeDefaults.Where(pair => pair.Value != id).ToDictionary()
    };

    public void Validate()
    {
        if (Version != 1 || CustomTemplates is null || TypeDefaults is null)
            throw new InvalidOperationException("A lista de modelos está incompleta.");

        // Seeding with the standard ids stops a custom template from reusing one. Custom ids must
        // be 32-hex-digit GUIDs in "N" format and unique.
        HashSet<string> ids = DocumentPrintTemplate.Standard.Select(template => template.Id).ToHashSet(StringComparer.Ordinal);
        // Names are compared case-insensitively, with custom names trimmed first, so "documento a4
        // " clashes with a standard name.
        HashSet<string> names = DocumentPrintTemplate.Standard.Select(template => template.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (DocumentPrintTemplate template in CustomTemplates)
        {
            if (template is null || !Guid.TryParseExact(template.Id, "N", out _) || !ids.Add(template.Id))
                throw new InvalidOperationException("Existe um identificador de modelo inválido ou repetido.");
            template.Validate();
            if (!names.Add(template.Name.Trim()))
                throw new InvalidOperationException("Já existe um modelo com esse nome.");
        }

        // Checked after the loop so ids holds every standard and custom id.
        if (!ids.Contains(GeneralDefault) || TypeDefaults.Any(pair => pair.Key <= 0 || !ids.Contains(pair.Value)))
            throw new InvalidOperationException("Existe um tipo de documento associado a um modelo indisponível.");
    }
}
