/*
 * Turns a text payload into a frozen WPF vector image of its QR symbol. Each dark module is drawn
 * as a unit square over a white square, and unusable input returns null.
 */
using System.Windows;
using System.Windows.Media;
using QRCoder;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Desenha o símbolo QR diretamente como desenho vectorial, sem passar por um bitmap.
/// </summary>
public static class InventoryQrCode
{
    public static DrawingImage? Create(string payload)
    {
        // Blank payloads and payloads longer than 2048 characters yield null, so callers must
        // handle a missing image.
        if (string.IsNullOrWhiteSpace(payload) || payload.Length > 2048) return null;
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q, false);

        int logicalSize = data.ModuleMatrix.Count;
        DrawingGroup group = new();
        using (DrawingContext drawing = group.Open())
        {
            // One drawing unit per module: a 25-module matrix gives a 25 by 25 image for the
            // consumer to scale, and the white backdrop keeps light modules opaque.
            drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, logicalSize, logicalSize));
            for (int row = 0; row < logicalSize; row++)
            {
                for (int column = 0; column < logicalSize; column++)
                {
                    if (!data.ModuleMatrix[row][column]) continue;
                    drawing.DrawRectangle(Brushes.Black, null, new Rect(column, row, 1, 1));
                }
            }
        }

        // Freezing makes the image immutable, so it can be shared freely.
        group.Freeze();
        DrawingImage image = new(group);
        image.Freeze();
        return image;
    }
}
