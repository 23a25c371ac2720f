/*
 * Validates a document draft against preloaded catalogues and live database rows, and returns a
 * normalized copy ready to save. NormalizeDraftAsync resolves the document type, hands off to
 * ValidateOriginsAsync, checks the header ids and then each line, filling entity details from the
 * clientes table when the draft leaves them blank. WithCommercialSnapshotAsync is one step of that
 * flow but is also public on its own. Every query runs on the caller's connection and optional
 * transaction. The first failed check throws, through Invalid or Conflict, and nothing is
 * returned.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlDocumentOperationsService
{
    /// <summary>
    /// Returns the header unchanged when it has no commercial entity id. Otherwise the id must
    /// match an active client row (ID above zero, not annulled) or the call throws. If the draft
    /// already carries a commercial name, only the source is set to "draft-snapshot" and the
    /// draft's own values are kept; if not, the fields come from the database row through
    /// EntityOption and WithCommercial.
    /// </summary>
    public static async Task<DocumentHeader> WithCommercialSnapshotAsync(
        DbConnection cn, DbTransaction? tx, DocumentHeader header, CancellationToken ct)
    {
        if (header.CommercialEntityId is not int entityId)
            return header;
        // CondPag is cast only when it is one or two digits, and ModoPag only when it is one to
        // five digits. So '30' becomes 30, while 'A30', or '123' for CondPag, becomes null. Zero
        // location ids become null, and a missing lookup row gives an empty name.
        var entity = await cn.QuerySingleOrDefaultAsync<DefaultEntityRow>(new CommandDefinition("""
SELECT c.ID Id,COALESCE(c.CODIGO,'') Code,COALESCE(c.NOME,'') Name,COALESCE(c.NIF,'') TaxId,
       COALESCE(CONVERT(c.M_Morada USING utf8mb4),'') Address,
       COALESCE(c.M_Telefone,'') Phone,COALESCE(c.M_Email,'') Email,COALESCE(c.Moeda,'') CurrencyCode,
       CASE WHEN c.CondPag REGEXP '^[0-9]{1,2}$' THEN CAST(c.CondPag AS SIGNED) ELSE NULL END PaymentTermsId,
       CASE WHEN c.ModoPag REGEXP '^[0-9]{1,5}$' THEN CAST(c.ModoPag AS SIGNED) ELSE NULL END PaymentMethodId,
       CAST(COALESCE(c.DESCONTO,0) AS DECIMAL(12,6)) DiscountPercent,
       COALESCE(c.M_Bairro,'') AddressDistrict,COALESCE(c.M_CP,'') PostalCode,
       NULLIF(c.M_Localidade_ID,0) LocalityId,NULLIF(c.M_Provincia_ID,0) ProvinceId,NULLIF(c.M_Pais_ID,0) CountryId,
       COALESCE(l.LOCALIDADE,'') LocalityName,COALESCE(p.PROVINCIA,'') ProvinceName,COALESCE(country.PAIS,'') CountryName
FROM clientes c LEFT JOIN localidades l ON l.ID=c.M_Localidade_ID
LEFT JOIN provincias p ON p.ID=c.M_Provincia_ID LEFT JOIN paises country ON country.ID=c.M_Pais_ID WHERE c.ID=@id AND c.ID>0 AND COALESCE(c.ClienteAnulado,0)=0;
""", new { id = entityId }, tx, cancellationToken: ct))
            ?? throw Invalid("Seleccione uma entidade comercial activa existente.");
        return !string.IsNullOrWhiteSpace(header.CommercialEntityName)
            ? header with { CommercialSnapshotSource = "draft-snapshot" }
            : WithCommercial(header, EntityOption(entity), "draft-snapshot");
    }
    public static async Task<DocumentDraft> NormalizeDraftAsync(
        DbConnection cn, DbTransaction? tx, DocumentDraft draft, DocumentCatalogs catalogs,
        bool hasAutomaticOrigin, CancellationToken ct)
    {
        var header = draft.Header;
        // The type is the one the draft names by id; two types may share a code. SingleOrDefault
        // throws if the catalogue holds two tax definitions with the same id.
        var type = catalogs.Types.SingleOrDefault(t => t.Id == header.DocumentTypeId)
            ?? throw Invalid("Seleccione um tipo de documento configurado.");
        // The header returned here replaces draft.Header, so every later check sees the header
        // that origin validation produced.
        header = await ValidateOriginsAsync(cn, tx, draft, type, hasAutomaticOrigin, ct);
        // Currency is the only required header value, and it is matched without regard to case, so
        // "eur" matches "EUR". The ids below are optional: a null id skips its check.
        if (!catalogs.Currencies.Any(o => string.Equals(o.Code, header.CurrencyCode, StringComparison.OrdinalIgnoreCase)))
            throw Invalid("Seleccione uma moeda existente.");
        if (header.WarehouseId is int warehouse && !catalogs.Warehouses.Any(o => o.Id == warehouse))
            throw Invalid("Seleccione um armazém existente.");
        if (header.PriceListId is int priceList && !catalogs.PriceLists.Any(o => o.Id == priceList))
            throw Invalid("Seleccione uma lista de preços existente; esta selecção é independente do armazém de stock.");
        if (header.PaymentTermsId is int term && !catalogs.PaymentTerms.Any(o => o.Id == term))
            throw Invalid("Seleccione uma condição de pagamento existente.");
        if (header.PaymentMethodId is int method && !catalogs.PaymentMethods.Any(o => o.Id == method))
            throw Invalid("Seleccione um modo de pagamento existente.");
        if (header.ProjectId is int project && !catalogs.Projects.Any(o => o.Id == project))
            throw Invalid("Seleccione um projecto existente.");
        if (header.SalespersonId is int salesperson && !catalogs.Salespeople.Any(o => o.Id == salesperson))
            throw Invalid("Seleccione um vendedor existente.");
        if (header.AssetId is int asset && !catalogs.Assets.Any(o => o.Id == asset))
            throw Invalid("Seleccione um veículo/equipamento activo existente.");
        // The entity must be active even when the draft already names it. Its stored details are
        // copied only when EntityName is blank, so text the user typed is not overwritten.
        if (header.EntityId is int entity)
        {
            var snapshot = await cn.QuerySingleOrDefaultAsync<EntitySnapshot>(new CommandDefinition("SELECT COALESCE(NOME,'') AS Name,COALESCE(NIF,'') AS TaxId,COALESCE(M_Morada,'') AS Address,COALESCE(M_Telefone,'') AS Phone,COALESCE(M_Email,'') AS Email FROM clientes WHERE ID=@entity AND ID>0 AND COALESCE(ClienteAnulado,0)=0", new { entity }, tx, cancellationToken: ct)) ?? throw Invalid("Seleccione uma entidade activa existente.");
            if (string.IsNullOrWhiteSpace(header.EntityName))
                header = header with
                {
                    EntityName = snapshot.Name,
                    EntityTaxId = snapshot.TaxId,
                    Address = snapshot.Address,
                    Phone = snapshot.Phone,
                    Email = snapshot.Email
                };
        }
        // Runs after the plain entity snapshot and may fill the commercial fields from the same
        // clientes table.
        header = await WithCommercialSnapshotAsync(cn, tx, header, ct);
        // This check comes after the header queries, so a draft with no lines still has to pass
        // all the header checks before it fails here.
        if (draft.Lines.Count == 0) throw Invalid("O rascunho deve conter pelo menos uma linha.");
        var normalized = new List<DocumentLine>();
        foreach (var line in draft.Lines)
        {
            // Only strictly negative quantities are restricted; zero passes for every type.
            if (line.Quantity < 0 && !type.AllowsNegativeQuantity)
                throw Invalid("O tipo seleccionado não permite quantidades negativas.");
            if (line.WarehouseId is int wh && !catalogs.Warehouses.Any(option => option.Id == wh))
                throw Invalid("Uma linha tem um armazém desconhecido.");
            if (line.ProjectId is int lineProject && !catalogs.Projects.Any(option => option.Id == lineProject))
                throw Invalid("Uma linha tem um projecto desconhecido.");
            if (line.SalespersonId is int lineSalesperson && !catalogs.Salespeople.Any(option => option.Id == lineSalesperson))
                throw Invalid("Uma linha tem um vendedor desconhecido.");
            if (line.ArticleId is int articleId)
            {
                var persistedCode = await cn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT CODIGO FROM produtos WHERE ID=@article AND COALESCE(DESCONTINUADO,0)=0",
                    new { article = articleId }, tx, cancellationToken: ct));
                // A missing or discontinued article gives null. A code that differs even in case
                // also fails, because the comparison is ordinal.
                if (persistedCode is null || !persistedCode.Equals(line.Code, StringComparison.Ordinal))
                    throw Invalid("Um artigo mudou ou deixou de estar activo. Releia a selecção.");
            }
            if (line.TaxDefinitionId is null)
            {
                // Without a tax definition, a preview rate may only be null or 0, and either way
                // it is stored as 0.
                if (line.PreviewTaxRate is decimal invalidRate && invalidRate != 0)
                    throw Invalid("Uma taxa de prévia deve referenciar uma definição configurada.");
                normalized.Add(line with { PreviewTaxRate = 0 });
                continue;
            }
            // SingleOrDefault throws if the catalogue lists the same tax id twice.
            var tax = catalogs.Taxes.SingleOrDefault(option => option.Id == line.TaxDefinitionId)
                ?? throw Invalid("Seleccione uma definição fiscal existente para cada linha.");
            // A stale rate is a Conflict rather than Invalid. A null preview rate passes and takes
            // the catalogue rate, e.g. 23 when the definition holds 23.
            if (line.PreviewTaxRate is decimal rate && rate != tax.Rate)
                throw Conflict("A taxa configurada mudou. Actualize a prévia antes de guardar.");
            normalized.Add(line with { PreviewTaxRate = tax.Rate });
        }
        // The type code and name are always rewritten from the catalogue type, so whatever the
        // draft sent is ignored.
        return draft with { Header = header with { TypeCode = type.Code, TypeName = type.Name }, Lines = normalized };
    }
}
