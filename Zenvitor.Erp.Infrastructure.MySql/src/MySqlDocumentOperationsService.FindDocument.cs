/*
 * Loads one commercial document by key, either from the draft tables or from the legacy facturas
 * tables, and maps it into a CommercialDocument. Every query passes the caller's connection,
 * transaction and cancellation token. The legacy path reads a header row and its item rows, and
 * keeps raw text copies of the stored totals. It then enriches the header through
 * ReadLegacyCommercial. Both paths finish by storing a hash of the document's JSON serialization
 * in SnapshotSha256, so repeated reads of unchanged data give the same value.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using Zenvitor.Erp.Application.Operations;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService {
    /// <summary>
    /// Returns null when the draft or legacy header row is missing, or when the storage kind is
    /// neither Draft nor Legacy. The locked flag only changes the draft header query; the legacy
    /// queries have no FOR UPDATE.
    /// </summary>
    private static async Task<CommercialDocument?> FindAsync(DocumentKey key, DbConnection cn, DbTransaction? tx = null, bool locked = false, CancellationToken ct = default) {
        if (key.Storage==DocumentStorageKind.Draft) {
            // With locked set, FOR UPDATE holds the draft row until the transaction passed in tx
            // ends.
            var draft = await cn.QuerySingleOrDefaultAsync<DraftRow>(new CommandDefinition("SELECT id AS Id,row_version AS RowVersion,header_json AS HeaderJson,preview_json AS PreviewJson,state AS State FROM zenvitor_document_drafts WHERE id=@id"+(locked?" FOR UPDATE":""),new{id=key.Id},tx,cancellationToken:ct));
            if (draft==null) return null;
            // Lines come back in position_no order. Each line's JSON is deserialized, then
            // UnitPrice and Quantity are replaced by the column values, so the columns win over
            // whatever the JSON holds.
            var lines=(await cn.QueryAsync<StoredDraftLine>(new CommandDefinition("SELECT line_json AS Json,unit_price AS UnitPrice,quantity AS Quantity FROM zenvitor_document_draft_lines WHERE draft_id=@id ORDER BY position_no",new{id=key.Id},tx,cancellationToken:ct))).Select(row=>JsonSerializer.Deserialize<DocumentLine>(row.Json,Json)! with{UnitPrice=row.UnitPrice,Quantity=row.Quantity}).ToArray();
            // The stored header JSON carries no usable number, so one is built from the id with
            // invariant culture: id 42 gives "RASC-42" with no group separators.
            var header=JsonSerializer.Deserialize<DocumentHeader>(draft.HeaderJson,Json)! with{Number="RASC-"+key.Id.ToString(CultureInfo.InvariantCulture)};
            var document=new CommercialDocument{Key=key,Header=header,Lines=lines,Preview=JsonSerializer.Deserialize<DocumentPreview>(draft.PreviewJson,Json),RowVersion=draft.RowVersion,State=draft.State};
            // The hash is taken over the document serialized before SnapshotSha256 is set, so the
            // hash value never feeds into itself.
            return document with{SnapshotSha256=HashText(JsonSerializer.Serialize(document,Json))};
        }
        // Any storage kind other than Draft or Legacy is not found.
        if (key.Storage!=DocumentStorageKind.Legacy) return null;
        // The LEFT JOIN keeps documents whose type row is missing, with empty TypeCode and
        // TypeName. Amounts are read twice: as DECIMAL(28,8) for the model and as CHAR for the raw
        // text map.
        var headerRow=await cn.QuerySingleOrDefaultAsync<LegacyHeaderRow>(new CommandDefinition(
            "SELECT f.ID AS Id,f.TIPO_ID AS TypeId,COALESCE(t.TIPO,'') AS TypeCode,COALESCE(t.DESCRICAO,'') AS TypeName,CAST(f.NUMERO AS CHAR) AS Number,\n       f.DATA AS Date,f.LIMITE_DATA AS DueDate,COALESCE(f.NrParcelas,0) AS Installments,f.CLIENTE_ID AS EntityId,COALESCE(f.C_Nome,'') AS EntityName,COALESCE(f.C_NIF,'') AS TaxId,f.FORNECEDOR_ID AS CommercialEntityId,\n       COALESCE(f.M_Morada,'') AS Address,COALESCE(f.M_Bairro,'') AS District,COALESCE(f.M_CP,'') AS PostalCode,\n       f.M_Localidade_ID AS LocalityId,f.M_Provincia_ID AS ProvinceId,f.M_Pais_ID AS CountryId,\n       COALESCE(f.M_Telefone,'') AS Phone,COALESCE(f.M_Email,'') AS Email,f.SUB_UNIDADE_ID AS WarehouseId,\n       COALESCE(f.MOEDA_CODIGO,'') AS CurrencyCode,CAST(f.CAMBIO AS DECIMAL(28,8)) AS ExchangeRate,f.DIAS_PAGAMENTO AS LegacyPaymentDays,\n       f.ReciboModoID AS PaymentMethodId,f.idProjecto AS ProjectId,f.DocVendedorID AS SalespersonId,f.idVeiculo AS LegacyVehicleId,\n       COALESCE(f.DocExterno,'') AS ExternalReference,COALESCE(f.OBS,'') AS Notes,CAST(f.DESCONTO AS DECIMAL(12,6)) AS Discount,\n       CAST(f.EncargosTotal AS DECIMAL(28,8)) AS Charges,f.ANULADA AS IsVoided,f.DocDestino AS DestinationId,f.IVA_cat_modoID AS FiscalModeId,\n       CAST(f.TOTAL AS DECIMAL(28,8)) AS Total,CAST(f.total_IVA AS DECIMAL(28,8)) AS Tax,\n       CAST(f.TOTAL_DESCONTOS AS DECIMAL(28,8)) AS TotalDiscount,CAST(f.TOTAL_PAGO AS DECIMAL(28,8)) AS Paid,\n       CAST(f.TOTAL AS CHAR) AS RawTotal,CAST(f.total_IVA AS CHAR) AS RawTax,CAST(f.TOTAL_DESCONTOS AS CHAR) AS RawDiscount,\n       CAST(f.TOTAL_PAGO AS CHAR) AS RawPaid,CAST(f.EncargosTotal AS CHAR) AS RawCharges\nFROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID=@id;",new{id=key.Id},tx,cancellationToken:ct));
        // Without a header there is no document, so the line query is skipped.
        if (headerRow==null) return null;
        // ArticleId is set only when exactly one produtos row has the line's code; no match or
        // duplicates give null through HAVING COUNT(*)=1. A UnidadeMovimentoID of 0 becomes null.
        // Ordering by LinhaNr then ID keeps lines that share a number in a stable order.
        var lineRows=await cn.QueryAsync<LegacyLineRow>(new CommandDefinition(
            "SELECT i.ID AS Id,i.LinhaNr AS Position,i.P_CODIGO AS Code,COALESCE(i.DESCRICAO,'') AS Description,COALESCE(i.UN,'') AS Unit,\n       (SELECT MIN(p.ID) FROM produtos p WHERE p.CODIGO=i.P_CODIGO HAVING COUNT(*)=1) AS ArticleId,\n       CAST(i.QUANT AS DECIMAL(28,8)) AS Quantity,CAST(i.PUN AS DECIMAL(28,8)) AS UnitPrice,CAST(i.DESCONTO AS DECIMAL(12,6)) AS Discount,\n       CAST(i.IVA AS DECIMAL(12,6)) AS TaxRate,i.IVA_ID AS TaxId,CAST(i.ServicosRetencaoPercent AS DECIMAL(12,6)) AS Withholding,\n       i.ArmazemID AS WarehouseId,i.Vendedor_ID AS SalespersonId,i.DataEntrega AS DeliveryDate,COALESCE(i.OBS,'') AS Notes,\n       COALESCE(i.NrLote,'') AS Lot,COALESCE(i.COR,'') AS Color,COALESCE(i.ArtigoSN,'') AS SerialNumber,i.linhaRemovida AS IsRemoved,\n       CAST(i.TOTAL_ITEM AS DECIMAL(28,8)) AS StoredTotal,CAST(i.IVA_Valor AS DECIMAL(28,8)) AS StoredTax,\n       CAST(i.TOTAL_ITEM_DESCONTO AS DECIMAL(28,8)) AS StoredDiscount,CAST(i.QuantidadeEntrega AS DECIMAL(28,8)) AS DeliveredQuantity,\n       CAST(i.PUN AS CHAR) AS RawUnitPrice,CAST(i.QUANT AS CHAR) AS RawQuantity,CAST(i.TOTAL_ITEM AS CHAR) AS RawTotal\n       ,NULLIF(i.UnidadeMovimentoID,0) AS UnitId,CAST(i.QuantCaixa AS DECIMAL(28,8)) AS UnitFactor\nFROM facturas_itens i WHERE i.FACTURA_ID=@id ORDER BY i.LinhaNr,i.ID;",new{id=key.Id},tx,cancellationToken:ct));
        // Keys are the legacy column names, and each value is the column's exact text, kept beside
        // the decimal totals.
        var raw=new Dictionary<string,string?>{{"TOTAL",headerRow.RawTotal},{"total_IVA",headerRow.RawTax},{"TOTAL_DESCONTOS",headerRow.RawDiscount},{"TOTAL_PAGO",headerRow.RawPaid},{"EncargosTotal",headerRow.RawCharges}};
        // State is "Anulado" when ANULADA is nonzero, otherwise "Registado". Null header values
        // fall back to defaults: Date to DateTime.MinValue, ExchangeRate, discount and charges to
        // 0, and Number to "".
        var stored=new CommercialDocument{Key=key,State=headerRow.IsVoided!=0?"Anulado":"Registado",Header=new DocumentHeader{DocumentTypeId=headerRow.TypeId??0,TypeCode=headerRow.TypeCode,TypeName=headerRow.TypeName,Number=headerRow.Number??"",Date=headerRow.Date??DateTime.MinValue,DueDate=headerRow.DueDate,Installments=headerRow.Installments,EntityId=Positive(headerRow.EntityId),EntityName=headerRow.EntityName,EntityTaxId=headerRow.TaxId,Address=headerRow.Address,AddressDistrict=headerRow.District,PostalCode=headerRow.PostalCode,LocalityId=Positive(headerRow.LocalityId),ProvinceId=Positive(headerRow.ProvinceId),CountryId=Positive(headerRow.CountryId),Phone=headerRow.Phone,Email=headerRow.Email,WarehouseId=Positive(headerRow.WarehouseId),CurrencyCode=headerRow.CurrencyCode,ExchangeRate=headerRow.ExchangeRate??0,LegacyPaymentDays=headerRow.LegacyPaymentDays,PaymentMethodId=headerRow.PaymentMethodId,ProjectId=Positive(headerRow.ProjectId),SalespersonId=Positive(headerRow.SalespersonId),LegacyVehicleId=Positive(headerRow.LegacyVehicleId),ExternalReference=headerRow.ExternalReference,Notes=headerRow.Notes,GlobalDiscountPercent=headerRow.Discount??0,OtherCharges=headerRow.Charges??0,IsVoided=headerRow.IsVoided!=0,LegacyDestinationId=Positive(headerRow.DestinationId),LegacyFiscalModeId=headerRow.FiscalModeId},
            Lines=lineRows.Select(row=>PreviewLine(key.Id,row)).ToArray(),StoredTotals=new(headerRow.Total,headerRow.Tax,headerRow.TotalDiscount,headerRow.Paid,headerRow.Charges),LegacyStoredNumbers=raw};
        // ReadLegacyCommercial receives the already built header plus FORNECEDOR_ID and returns
        // the header used from here on. The FORNECEDOR_ID text is then written into raw, before
        // the hash is taken on the next line.
        var legacy=stored with{Header=await ReadLegacyCommercial(cn,tx,stored.Header,headerRow.CommercialEntityId,ct)};raw["FORNECEDOR_ID"]=headerRow.CommercialEntityId?.ToString(CultureInfo.InvariantCulture);
        // The hash covers the enriched header, so the same legacy row read twice yields the same
        // SnapshotSha256.
        return legacy with{SnapshotSha256=HashText(JsonSerializer.Serialize(legacy,Json))};
    }
    /// <summary>
    /// A legacy line as the editor shows it. The key comes from the document and line ids, so the
    /// snapshot hash is the same on every read. IVA_ID names a facturas_iva_isencao row, listed in
    /// the catalogue as an "iva:" tax.
    /// </summary>
    private static DocumentLine PreviewLine(long documentId, LegacyLineRow row) => new()
    {
        Key = LegacyLineKey(documentId, row.Id), LegacyLineId = row.Id, ArticleId = row.ArticleId, Code = row.Code ?? "", Description = row.Description, Unit = row.Unit,
        UnitId = row.UnitId, UnitFactor = row.UnitFactor, Quantity = row.Quantity ?? 0m, UnitPrice = row.UnitPrice ?? 0m, DiscountPercent = row.Discount ?? 0m,
        TaxDefinitionId = row.TaxId > 0 ? "iva:" + row.TaxId.Value.ToString(CultureInfo.InvariantCulture) : null, PreviewTaxRate = row.TaxRate, WithholdingPercent = row.Withholding ?? 0m,
        WarehouseId = Positive(row.WarehouseId), SalespersonId = Positive(row.SalespersonId), DeliveryDate = row.DeliveryDate, Notes = row.Notes, Lot = row.Lot, Color = row.Color,
        SerialNumber = row.SerialNumber, IsRemoved = row.IsRemoved != 0, StoredLineTotal = row.StoredTotal, StoredTaxAmount = row.StoredTax, StoredDiscountAmount = row.StoredDiscount,
        DeliveredQuantity = row.DeliveredQuantity
    };
}
