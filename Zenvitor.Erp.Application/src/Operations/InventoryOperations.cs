/*
 * Two immutable records carry inventory data. InventoryListEntry summarises one inventory: its
 * warehouse, snapshot time, state, line totals and difference value, plus a display text derived
 * from State. InventoryLine holds one article's snapshot quantity, unit factors, costs and prices,
 * and three optional counts. Both records carry a RowVersion value.
 */
using System;

namespace Zenvitor.Erp.Application.Operations;

public sealed record InventoryListEntry
{
    public long Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public int WarehouseId { get; init; }
    public string Warehouse { get; init; } = "";
    public DateTime SnapshotAt { get; init; }
    public InventoryState State { get; init; }
    public long RowVersion { get; init; }
    public int Lines { get; init; }
    public int CountedLines { get; init; }
    public decimal DifferenceValue { get; init; }
    /// <summary>
    /// Only Counting and ClosedNoDifferences get their own text. Any other State value, including a
    /// member added to the enum later, falls through to the pending-adjustments text.
    /// </summary>
    public string StateText => State switch
    {
        InventoryState.Counting           => "Em contagem",
        InventoryState.ClosedNoDifferences => "Encerrado sem diferenças",
        _                                 => "Encerrado · ajustes pendentes",
    };
}

/// <summary>Uma linha guardada do inventário.</summary>
public sealed record InventoryLine
{
    public long Id { get; init; }
    public int ArticleId { get; init; }
    public string ArticleCode { get; init; } = "";
    public string Description { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string Lot { get; init; } = "";
    public string Color { get; init; } = "";
    /// <summary>A unidade do snapshot; é também o eixo em que as três contagens e as quantidades são comparáveis.</summary>
    public string StockUnit { get; init; } = "";
    public string WholesaleUnit { get; init; } = "";
    public string RetailUnit { get; init; } = "";
    /// <summary>
    /// Both unit factors default to 1 when an initializer does not set them.
    /// </summary>
    public decimal WholesaleFactor { get; init; } = 1m;
    public decimal RetailFactor { get; init; } = 1m;
    /// <summary>
    /// The base factors are nullable, unlike the unit factors above, so a missing value stays
    /// distinct from 1.
    /// </summary>
    public decimal? StockBaseFactor { get; init; }
    public decimal? WholesaleBaseFactor { get; init; }
    public decimal? RetailBaseFactor { get; init; }
    /// <summary>Pode ser <c>null</c>: factor malformado degradado.</summary>
    public decimal? BaseSnapshotQuantity { get; init; }
    public decimal SnapshotQuantity { get; init; }
    public decimal AverageCost { get; init; }
    public decimal LastCost { get; init; }
    public decimal SellingPrice { get; init; }
    public decimal ValuationPrice { get; init; }
    /// <summary>
    /// This defaults to true, so ValuationPrice counts as present unless it is set to false
    /// explicitly.
    /// </summary>
    public bool HasValuationPrice { get; init; } = true;
    /// <summary>
    /// The counts, counted quantity and differences are nullable, so "no value" is kept apart from
    /// zero.
    /// </summary>
    public decimal? StockCount { get; init; }
    public decimal? WholesaleCount { get; init; }
    public decimal? RetailCount { get; init; }
    public decimal? CountedQuantity { get; init; }
    public decimal? Difference { get; init; }
    public decimal? DifferenceValue { get; init; }
    /// <summary>
    /// IsCounted is stored on its own, and nothing in this record ties it to the nullable counts.
    /// </summary>
    public bool IsCounted { get; init; }
    public bool TracksStock { get; init; }
    public long RowVersion { get; init; }
    public string Note { get; init; } = "";
}
