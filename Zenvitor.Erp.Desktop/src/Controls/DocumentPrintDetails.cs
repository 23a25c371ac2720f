/*
 * Carries the issuer details used for printing plus a purchase flag, and offers one shared Example
 * instance built from fixed literal values.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Fiscal.Angola;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed record DocumentPrintDetails(DocumentPrintIssuer Issuer, bool IsPurchase = false)
{
    public static DocumentPrintDetails Example { get; } = new(new DocumentPrintIssuer(
        "Rua de demonstração · Luanda", "0000000000", "000 000 000", "empresa@exemplo.invalid"));
}
