/*
 * Static helpers for physical inventory. They validate preparation and count requests, convert
 * counts entered in several units into stock units, value quantities, fingerprint snapshots with
 * SHA-256, derive snapshot stock per counting unit, and normalize snapshot timestamps. The
 * validators return a message, or null when the input passes; Normalize throws
 * InventoryRuleException instead.
 */
using System.Data;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

internal static class InventoryPolicy
{
    internal const int MaximumLines = 20000;
    /// <summary>
    /// Shared upper bound for individual counts in Validate and for the normalized total in
    /// Normalize.
    /// </summary>
    internal const decimal MaximumQuantity = 9999999999.99999999m;
    internal static string Validate(InventoryPreparation p)
    {
        if (string.IsNullOrWhiteSpace(p.Name) || p.Name.Length>160) return "Indique uma designação até 160 caracteres.";
        if (p.WarehouseId<=0 || p.OperationId==Guid.Empty) return "Seleccione um armazém e uma operação válidos.";
        if (!Enum.IsDefined(p.Valuation) || !Enum.IsDefined(p.CountingUnit) || !Enum.IsDefined(p.StockFilter)) return "Opções de inventário inválidas.";
        // The snapshot may be at most one minute ahead of local time, and years below 1000 are
        // rejected.
        if (p.SnapshotAt.Year<1000 || p.SnapshotAt>DateTime.Now.AddMinutes(1)) return "A data do snapshot não pode estar no futuro.";
        // Article filters must be positive, unique and no more than 5000.
        if (p.Note.Length>2000 || p.ArticleIds.Count>5000 || p.ArticleIds.Any(i=>i<=0) || p.ArticleIds.Distinct().Count()!=p.ArticleIds.Count) return "Filtros ou observações inválidos.";
        if (new int?[]{p.FamilyId,p.SubfamilyId,p.CategoryId,p.ArticleTypeId,p.SourceDocumentId,p.PositiveDocumentTypeId,p.NegativeDocumentTypeId}.Any(i=>i.HasValue && i.Value<=0)) return "Identificador de filtro inválido.";
        return null;
    }
    internal static string Validate(InventoryCountsCommand c)
    {
        // A request must carry between 1 and MaximumLines lines.
        if (c.InventoryId<=0 || c.OriginalVersion<=0 || c.OperationId==Guid.Empty || c.Lines.Count>MaximumLines || c.Lines.Count==0) return "Pedido de contagem inválido.";
        if (c.Lines.Select(l=>l.LineId).Distinct().Count()!=c.Lines.Count) return "Uma linha de contagem está repetida.";
        foreach (var l in c.Lines)
        {
            if (l.LineId<=0 || l.OriginalVersion<=0 || l.Note.Length>500) return "Linha ou observação de contagem inválida.";
            // Null counts are skipped. A value such as 1.123456789 rounds to 1.12345679 at eight
            // decimals, differs from itself, and is rejected.
            foreach (var q in new []{l.StockCount,l.WholesaleCount,l.RetailCount}) if (q.HasValue && (q<0 || q>MaximumQuantity || decimal.Round(q.Value,8)!=q)) return "As contagens admitem valores não negativos e até oito casas decimais.";
        }
        return null;
    }
    internal static decimal Normalize(InventoryCountEdit count, InventoryLine line)
    {
        if (line.WholesaleFactor<=0 || line.RetailFactor<=0) throw new InventoryRuleException("Os factores de unidade do snapshot não são válidos.");
        // With all three base factors positive, counts are summed in base units and divided by the
        // stock base factor: stock 2 plus wholesale 1 at base factors 1 and 12 gives (2+12)/1 =
        // 14. Otherwise the direct unit factors are used, and wholesale factor 12 gives the same
        // 14.
        var result = line.StockBaseFactor>0 && line.WholesaleBaseFactor>0 && line.RetailBaseFactor>0
            ? ((count.StockCount ?? 0)*line.StockBaseFactor!.Value + (count.WholesaleCount ?? 0)*line.WholesaleBaseFactor!.Value + (count.RetailCount ?? 0)*line.RetailBaseFactor!.Value)/line.StockBaseFactor!.Value
            : (count.StockCount ?? 0) + (count.WholesaleCount ?? 0)*line.WholesaleFactor + (count.RetailCount ?? 0)*line.RetailFactor;
        // The limit is checked before rounding to ten decimals.
        if (Math.Abs(result) > MaximumQuantity) throw new InventoryRuleException("A quantidade normalizada excede o limite do inventário.");
        return decimal.Round(result,10,MidpointRounding.AwayFromZero);
    }
    internal static decimal Value(decimal quantity,decimal price)=>decimal.Round(quantity*price,10,MidpointRounding.AwayFromZero);
    /// <summary>
    /// The hash covers the JSON text, so property order and serializer settings affect the hex
    /// result.
    /// </summary>
    internal static string Sha(object value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value))));
    /// <summary>
    /// The policy tag and the chosen line fields are part of the hash, so changing either changes
    /// every fingerprint.
    /// </summary>
    internal static string Snapshot(int warehouse,DateTime at,IReadOnlyList<InventoryLine> lines,object sources=null)=>Sha(new{warehouse,at,policy="inventory-physical-stock-v3",sources,lines=lines.Select(l=>new{l.ArticleId,l.ArticleCode,l.Description,l.Barcode,l.Lot,l.Color,l.StockUnit,l.WholesaleUnit,l.RetailUnit,l.WholesaleFactor,l.RetailFactor,l.StockBaseFactor,l.WholesaleBaseFactor,l.RetailBaseFactor,l.BaseSnapshotQuantity,l.SnapshotQuantity,l.AverageCost,l.LastCost,l.SellingPrice,l.ValuationPrice,l.HasValuationPrice,l.TracksStock})});
    internal static decimal CloudStock(InventoryLine line,InventoryCountingUnit unit)
    {
        // Base quantity 24 with retail base factor 6 gives 4. Without a usable base factor, the
        // snapshot quantity is divided by the unit factor, which is 1 for the stock unit.
        var baseFactor=unit==InventoryCountingUnit.Wholesale?line.WholesaleBaseFactor:unit==InventoryCountingUnit.Retail?line.RetailBaseFactor:line.StockBaseFactor;
        var unitFactor=unit==InventoryCountingUnit.Wholesale?line.WholesaleFactor:unit==InventoryCountingUnit.Retail?line.RetailFactor:1;
        return decimal.Round(line.BaseSnapshotQuantity is not null && baseFactor is > 0 ? line.BaseSnapshotQuantity.Value/baseFactor.Value : line.SnapshotQuantity/unitFactor,10,MidpointRounding.AwayFromZero);
    }
    internal static DateTime SnapshotTime(DateTime value)
    {
        // Midnight today becomes the current time, and midnight on another day becomes ten ticks
        // before the next midnight. Other times are kept.
        var at=value.TimeOfDay==TimeSpan.Zero ? value.Date==DateTime.Today ? DateTime.Now : value.Date.AddDays(1).AddTicks(-10) : value;
        // Truncates to whole microseconds (10 ticks) and drops the DateTimeKind.
        return new(at.Ticks-at.Ticks%10,DateTimeKind.Unspecified);
    }
}
/// <summary>
/// Raised by Normalize for invalid factors or an oversized normalized quantity.
/// </summary>
internal sealed class InventoryRuleException(string message):Exception(message);
