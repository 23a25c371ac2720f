/*
 * FlowName labels Inflow as "Entradas" and any other flow as "Saídas"; Choice pairs a value with
 * the text a combo box displays.
 */
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView
{
    private static string FlowName(TreasuryFlow flow) => flow == TreasuryFlow.Inflow ? "Entradas" : "Saídas";

    private sealed record Choice<T>(T Value, string Name);
}
