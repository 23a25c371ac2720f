namespace Zenvitor.Erp.Administrator.Saft;

/// <summary>What to export: a company (unidade), optionally one of its warehouses, a period within one year.</summary>
internal sealed class Options
{
    public int UnitId { get; init; }
    public int? WarehouseId { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    /// <summary>TaxAccountingBasis: "F" invoicing, "Q" invoicing with purchases.</summary>
    public string Mode { get; init; } = "F";
    /// <summary>"Todos", "Exportados" or "Não exportados".</summary>
    public string Exported { get; init; } = "Todos";

    internal void Validate()
    {
        if (UnitId <= 0 || WarehouseId <= 0 || Start.Date > End.Date || Start.Year != End.Year || Mode is not ("F" or "Q") ||
            Exported is not ("Todos" or "Exportados" or "Não exportados"))
            throw new InvalidOperationException("Indique a empresa, um período dentro do mesmo ano e o tipo de ficheiro (F ou Q).");
    }
}

internal sealed class Address
{
    public string Detail { get; init; } = "";
    public string City { get; init; } = "";
    public string Postal { get; init; } = "";
    public string Country { get; init; } = "AO";
}

/// <summary>The company, or a document's customer or supplier.</summary>
internal sealed class Party
{
    public string Id { get; init; } = "";
    public string TaxId { get; init; } = "";
    public string Name { get; init; } = "";
    public Address Address { get; init; } = new();
}

internal sealed class Tax
{
    public string Code { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Exemption { get; init; } = "";
    public decimal Rate { get; init; }
}

internal sealed class Line
{
    public string Code { get; init; } = "";
    public string Description { get; init; } = "";
    public string Unit { get; init; } = "";
    public string ProductType { get; init; } = "";
    public string DeductibleType { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Amount { get; init; }
    public decimal TaxAmount { get; init; }
    public decimal Discount { get; init; }
    public string Serial { get; init; } = "";
    public Tax Tax { get; init; } = new();
}

/// <summary>A document referred to: an origin, or one settled by a receipt (Amount, Debit).</summary>
internal sealed class Reference
{
    public string Number { get; init; } = "";
    public DateTime Date { get; init; }
    public decimal Amount { get; set; }
    public bool Debit { get; set; }
}

internal sealed class Method
{
    public string Code { get; init; } = "";
    public decimal Amount { get; init; }
    public DateTime Date { get; init; }
}

internal sealed class Document
{
    public int Id { get; init; }
    public Section Section { get; init; }
    public string Number { get; init; } = "";
    public string ExternalNumber { get; init; } = "";
    public string Type { get; init; } = "";
    public DateTime Date { get; init; }
    public DateTime EntryDate { get; init; }
    public DateTime StatusDate { get; init; }
    public DateTime MovementStart { get; init; }
    public string Hash { get; init; } = "";
    public string Operator { get; init; } = "";
    public string Source { get; init; } = "";
    public bool Cancelled { get; init; }
    public decimal Gross { get; init; }
    public decimal Vat { get; init; }
    public decimal Net { get; set; }
    public string Currency { get; init; } = "AOA";
    public decimal WithholdingIncome { get; init; }
    public decimal WithholdingIva { get; init; }
    public decimal DeductiblePercentage { get; init; }
    public Party Party { get; init; } = new();
    public Address ShipFrom { get; init; } = new();
    public Reference? Origin { get; set; }
    public List<Line> Lines { get; } = [];
    public List<Reference> Payments { get; } = [];
    public List<Method> Methods { get; } = [];
}

internal sealed class Snapshot
{
    public Options Options { get; init; } = new();
    public Party Company { get; init; } = new();
    /// <summary>"Global" for the whole company, else the warehouse's establishment.</summary>
    public string TaxEntity { get; set; } = "Global";
    public List<Document> Documents { get; set; } = [];
    public List<string> Notices { get; } = [];
}
