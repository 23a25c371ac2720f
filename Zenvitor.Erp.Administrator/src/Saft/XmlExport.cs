using System.Globalization;
using System.Xml.Linq;

namespace Zenvitor.Erp.Administrator.Saft;

/// <summary>
/// Writes a snapshot as a SAF-T (AO) audit file: header, master files (customers, suppliers,
/// products, taxes) and the source documents, one element per section in Section's order.
/// </summary>
internal static class XmlExport
{
    private static readonly XNamespace Ns = "urn:OECD:StandardAuditFile-Tax:AO_1.01_01";

    /// <summary>Per section: the document element, its number, status prefix, date and type elements.</summary>
    private static readonly Dictionary<Section, string[]> Names = new()
    {
        [Section.SalesInvoices] = ["Invoice", "InvoiceNo", "Invoice", "InvoiceDate", "InvoiceType"],
        [Section.MovementOfGoods] = ["StockMovement", "DocumentNumber", "Movement", "MovementDate", "MovementType"],
        [Section.WorkingDocuments] = ["WorkDocument", "DocumentNumber", "Work", "WorkDate", "WorkType"],
        [Section.Payments] = ["Payment", "PaymentRefNo", "Payment", "TransactionDate", "PaymentType"],
        [Section.PurchaseInvoices] = ["Invoice", "InvoiceNo", "Invoice", "InvoiceDate", "PurchaseType"]
    };

    internal static XDocument Build(Snapshot snapshot)
    {
        var options = snapshot.Options;
        var company = snapshot.Company;
        var lines = snapshot.Documents.SelectMany(document => document.Lines).ToArray();
        IEnumerable<XElement> Parties(bool suppliers, string kind) => snapshot.Documents
            .Where(document => document.Section == Section.PurchaseInvoices == suppliers).Select(document => document.Party).DistinctBy(party => party.Id)
            .Select(party => E(kind, E(kind + "ID", party.Id), E("AccountID", "Desconhecido"), E(kind + "TaxID", party.TaxId), E("CompanyName", party.Name),
                E("BillingAddress", Address(party.Address)), E("SelfBillingIndicator", 0)));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), E("AuditFile",
            E("Header", E("AuditFileVersion", "1.01_01"), E("CompanyID", company.TaxId), E("TaxRegistrationNumber", company.TaxId),
                E("TaxAccountingBasis", options.Mode), E("CompanyName", company.Name), E("CompanyAddress", Address(company.Address)),
                E("FiscalYear", options.Start.Year), E("StartDate", Day(options.Start)), E("EndDate", Day(options.End)), E("CurrencyCode", "AOA"),
                E("DateCreated", Day(DateTime.Today)), E("TaxEntity", snapshot.TaxEntity), E("ProductCompanyTaxID", "Desconhecido"),
                E("SoftwareValidationNumber", 0), E("ProductID", "Zenvitor ERP/Zenvitor"),
                E("ProductVersion", typeof(XmlExport).Assembly.GetName().Version?.ToString() ?? "")),
            E("MasterFiles", Parties(false, "Customer"), Parties(true, "Supplier"),
                lines.DistinctBy(line => line.Code).Select(line => E("Product", E("ProductType", line.ProductType), E("ProductCode", line.Code),
                    E("ProductDescription", line.Description), E("ProductNumberCode", line.Code))),
                lines.Length == 0 ? null : E("TaxTable", lines.Select(line => line.Tax).DistinctBy(tax => (tax.Code, tax.Rate)).Select(tax => E("TaxTableEntry", E("TaxType", "IVA"),
                    E("TaxCountryRegion", "AO"), E("TaxCode", tax.Code), E("Description", tax.Reason.Length > 0 ? tax.Reason : tax.Code), E("TaxPercentage", tax.Rate))))),
            E("SourceDocuments", snapshot.Documents.Where(document => document.Section != Section.Excluded)
                .GroupBy(document => document.Section).OrderBy(group => group.Key).Select(SectionElement))));
    }

    /// <summary>
    /// Totals count documents in force: credit notes (NC) and debit settlements on the debit side,
    /// everything else on the credit side; movements count their lines and quantities, purchases
    /// only their number. A program not validated by the AGT writes "0" as HashControl, and as the
    /// Hash of a document that has none.
    /// </summary>
    private static XElement SectionElement(IGrouping<Section, Document> documents)
    {
        var section = documents.Key;
        var names = Names[section];
        var payments = section == Section.Payments;
        var movements = section == Section.MovementOfGoods;
        var purchases = section == Section.PurchaseInvoices;
        var live = documents.Where(document => !document.Cancelled).ToArray();
        decimal Total(bool debit) => payments
            ? live.Sum(document => document.Payments.Where(reference => reference.Debit == debit).Sum(reference => reference.Amount))
            : live.Where(document => document.Type == "NC" == debit).Sum(document => document.Net);
        XElement Status(Document document) => E("DocumentStatus", E(names[2] + "Status", document.Cancelled ? "A" : "N"), E(names[2] + "StatusDate", Time(document.StatusDate)),
            E("SourceID", document.Operator), E(payments ? "SourcePayment" : "SourceBilling", document.Source));
        return E(section.ToString(),
            E(movements ? "NumberOfMovementLines" : "NumberOfEntries", movements ? live.Sum(document => document.Lines.Count) : documents.Count()),
            movements ? E("TotalQuantityIssued", live.Sum(document => document.Lines.Sum(line => line.Quantity))) : null,
            movements || purchases ? null : new[] { E("TotalDebit", Total(true)), E("TotalCredit", Total(false)) },
            documents.Select(document => E(names[0],
                E(names[1], document.Number),
                payments || purchases ? null : Status(document),
                payments ? null : E("Hash", document.Hash.Length > 0 ? document.Hash : "0"),
                payments || purchases ? null : E("HashControl", 0),
                purchases ? E("SourceID", document.Operator) : null,
                E(names[3], Day(document.Date)), E(names[4], document.Type),
                payments ? Status(document) : null,
                section == Section.SalesInvoices ? E("SpecialRegimes", E("SelfBillingIndicator", 0), E("CashVATSchemeIndicator", 0), E("ThirdPartiesBillingIndicator", 0)) : null,
                payments ? document.Methods.Select(method => E("PaymentMethod", E("PaymentMechanism", method.Code),
                    E("PaymentAmount", method.Amount), E("PaymentDate", Day(method.Date)))) : null,
                movements || purchases ? null : E("SourceID", document.Operator),
                purchases ? null : E("SystemEntryDate", Time(document.EntryDate)),
                E(purchases ? "SupplierID" : "CustomerID", document.Party.Id),
                movements ? new[] { E("SourceID", document.Operator), E("ShipFrom", E("Address", Address(document.ShipFrom))), E("MovementStartTime", Time(document.MovementStart)) } : null,
                purchases ? null : payments
                    ? document.Payments.Select((reference, index) => E("Line", E("LineNumber", index + 1),
                        E("SourceDocumentID", E("OriginatingON", reference.Number), E("InvoiceDate", Day(reference.Date))),
                        E(reference.Debit ? "DebitAmount" : "CreditAmount", reference.Amount)))
                    : document.Lines.Select((line, index) => E("Line", E("LineNumber", index + 1),
                        document.Origin is { } origin ? E("OrderReferences", E("OriginatingON", origin.Number), E("OrderDate", Day(origin.Date))) : null,
                        E("ProductCode", line.Code), E("ProductDescription", line.Description), E("Quantity", line.Quantity),
                        E("UnitOfMeasure", line.Unit), E("UnitPrice", line.UnitPrice), movements ? null : E("TaxPointDate", Day(document.Date)), E("Description", line.Description),
                        line.Serial.Length > 0 ? E("ProductSerialNumber", E("SerialNumber", line.Serial)) : null,
                        E(document.Type == "NC" ? "DebitAmount" : "CreditAmount", line.Amount),
                        E("Tax", E("TaxType", "IVA"), E("TaxCountryRegion", "AO"), E("TaxCode", line.Tax.Code), E("TaxPercentage", line.Tax.Rate)),
                        line.Tax.Rate == 0 ? new[] { E("TaxExemptionReason", line.Tax.Reason), E("TaxExemptionCode", line.Tax.Exemption) } : null,
                        E("SettlementAmount", line.Discount))),
                E("DocumentTotals", E("TaxPayable", Money(document.Vat)), E("NetTotal", Money(document.Net)), E("GrossTotal", Money(document.Gross))),
                document.WithholdingIva > 0 ? E("WithholdingTax", E("WithholdingTaxType", "IVA"), E("WithholdingTaxAmount", document.WithholdingIva)) : null)));
    }

    private static XElement?[] Address(Address address) =>
    [
        E("AddressDetail", address.Detail.Length > 0 ? address.Detail : "Desconhecido"), E("City", address.City.Length > 0 ? address.City : "Desconhecido"),
        address.Postal.Length > 0 ? E("PostalCode", address.Postal) : null, E("Country", address.Country)
    ];

    private static string Day(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Document totals carry exactly two decimals: 114.0000 gives "114.00".</summary>
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    private static string Time(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private static XElement E(string name, params object?[] content) => new(Ns + name, content);
}
