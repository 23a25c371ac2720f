using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Zenvitor.Erp.Desktop;

/// <summary>
/// Campo imutável usado nas fichas completas apresentadas no painel lateral de detalhe.
/// </summary>
[SuppressMessage(
    "StyleCop.CSharp.ReadabilityRules",
    "SA1649:File should match first type name",
    Justification = "Estes modelos imutáveis pertencem ao mesmo detalhe partilhado pela consola e agrupam conceitos de visualização intimamente relacionados.")]
public sealed record MasterRecordField(string Label, string Value, bool IsNumeric);

/// <summary>
/// Secção semântica da ficha, preservando grupos contabilísticos, legais, fiscais e operacionais.
/// </summary>
public sealed record MasterRecordSection(string Title, string Icon, IReadOnlyList<MasterRecordField> Fields);
