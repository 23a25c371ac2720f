using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Fiscal.Angola;
using Microsoft.Win32;
using QRCoder;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Ciclo dos Recursos Humanos: cadastro, contratos e pagamentos com fluxo aprovado.</summary>
internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    /// <summary>Lê um limite de escalão como número inteiro sem sinal nem espaços.</summary>
    internal static long ParseBracketLimit(string text)
    {
        // NumberStyles.None admits digits only, so a sign, spaces, group separators, decimals, an
        // empty string or anything above long.MaxValue fails and raises HrException: "1500"
        // parses, "-1500" and "1 500" do not.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new HrException("Use números inteiros nos limites dos escalões.", null);
        return value;
    }

    private sealed record Option<T>(T? Value, string Label);

    private sealed record DisplayRow<T>(
        T Value,
        string Employee,
        string Status = "",
        decimal Hours = 0,
        int Days = 0);

    private sealed record PayslipRow(
        HrPayslip Value,
        string State,
        string PaymentDate,
        string PaymentReference);

    /// <summary>
    /// A cancelled absence shows the dash even when it is marked unjustified, so only live absences
    /// carry the label.
    /// </summary>
    private sealed record PointDisplayRow(
        HrAttendance Value,
        string Employee,
        string Status,
        decimal Hours)
    {
        /// <summary>Rótulo descritivo e acessível da ausência injustificada.</summary>
        public string Justification =>
            Value.Status == HrAttendanceKind.UnpaidAbsence && !Value.Cancelled &&
                Value.IsUnjustified
                ? "Injustificada"
                : "—";
    }

    private sealed record FiscalPreviewRow(
        HrFiscalPolicy Policy,
        HrBracket Bracket,
        string State)
    {
        /// <summary>Data de vigência em pt-PT, tal como na tabela recalculada.</summary>
        public string EffectiveFrom => DateText(Policy.EffectiveFrom);
    }
}
