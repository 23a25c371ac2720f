/*
 * Builds the starting header for a new document of one type, together with a list of Portuguese
 * messages for every default that could not be filled. All reads run in one read-only,
 * repeatable-read transaction. The steps run in order: check that the type may be created, read
 * its configuration, require exactly one company with warehouses, then pick the warehouse,
 * currency, origin address, price list and default entity. A configuration gap at an early step
 * commits and returns the header built so far. Gaps at later steps only add a message and let
 * filling continue.
 */
using Zenvitor.Erp.Application.Operations;
using Dapper;
using System.Data;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlDocumentOperationsService
{
    public async Task<DocumentNewDefaults> GetNewDocumentDefaultsAsync(
        int documentTypeId,
        CancellationToken cancellationToken = default)
    {
        // The header starts with only the type id and AccessToday as its date. Each later step
        // replaces it with a `with` copy, so an early return still carries whatever was filled
        // before it.
        var header = new DocumentHeader
        {
            DocumentTypeId = documentTypeId,
            Date = AccessToday
        };
        var issues = new List<string>();
        await using var connection = await _factory.OpenConnectionAsync(cancellationToken);
        // Without SESSION or GLOBAL, MySQL applies SET TRANSACTION only to the next transaction,
        // so this must run before BeginTransactionAsync to make that transaction read-only.
        await connection.ExecuteAsync(new CommandDefinition(
            "SET TRANSACTION READ ONLY;", cancellationToken: cancellationToken));
        // Repeatable read makes every query below see the same snapshot, so the type, company,
        // warehouses and entity stay consistent with each other.
        await using var transaction = await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead,
            cancellationToken);

        var policy = await ReadAccess(connection, transaction, false, cancellationToken);
        var catalogs = await Catalogs(connection, transaction, cancellationToken);
        // When CanEditDrafts is false, types stays null, eligible becomes null and the request is
        // refused below.
        var types = !CanEditDrafts
            ? null
            : await LegacyDocumentAccessPolicy.CreationTypesAsync(
                connection, transaction, policy, catalogs, AccessToday, null, cancellationToken);
        // SingleOrDefault throws if the creation list holds the same id twice.
        var eligible = types?.SingleOrDefault(x => x.Id == documentTypeId);
        if (eligible is null)
        {
            issues.Add("O perfil actual ou a vigência da série não permite criar este tipo de documento.");
            // Nothing was written, so committing only ends the read-only transaction before the
            // early return.
            await transaction.CommitAsync(cancellationToken);
            return new DocumentNewDefaults(header, issues);
        }

        var type = await connection.QuerySingleOrDefaultAsync<DefaultTypeRow>(new CommandDefinition(
            """
            SELECT ID Id,COALESCE(TIPO,'') Code,COALESCE(DESCRICAO,'') Name,
                   EntidadeFacturacao EntityId,ArmazemOrigem WarehouseId
            FROM facturas_tipo WHERE ID=@id;
            """,
            new { id = documentTypeId },
            transaction,
            cancellationToken: cancellationToken));
        // A missing row, a non-positive id or a blank code (nulls become '' in the query) all
        // count as an unconfigured type.
        if (type is null || type.Id <= 0 || string.IsNullOrWhiteSpace(type.Code))
        {
            issues.Add("Seleccione um tipo de documento configurado para carregar os valores padrão.");
            await transaction.CommitAsync(cancellationToken);
            return new DocumentNewDefaults(header, issues);
        }

        header = header with { TypeCode = type.Code, TypeName = type.Name };
        // Lists each company that owns at least one warehouse with a positive id. Only the count
        // matters next: [3] continues with company 3, while [] or [3, 7] stop with a message.
        var unitIds = (await connection.QueryAsync<int>(new CommandDefinition(
            """
            SELECT DISTINCT s.UNIDADE_ID FROM sub_unidades s JOIN unidades u ON u.ID=s.UNIDADE_ID WHERE s.ID>0 AND u.ID>0 ORDER BY s.UNIDADE_ID;
            """, transaction: transaction, cancellationToken: cancellationToken))).ToArray();
        if (unitIds.Length != 1)
        {
            issues.Add(unitIds.Length == 0
                ? "A empresa e o armazém devem ser configurados no Administrador antes de preencher valores padrão."
                : "Esta base contém várias empresas com armazéns. Defina a empresa operacional antes de carregar valores padrão.");
            await transaction.CommitAsync(cancellationToken);
            return new DocumentNewDefaults(header, issues);
        }

        // The address falls back from the trimmed M_Morada to MORADA, and the postal code from
        // M_CP to CP. Every text column is converted to utf8mb4 so that values from different
        // columns compare and map the same way.
        const string addressSql = """
            SELECT u.ID Id,CONVERT(u.MOEDA_CODIGO USING utf8mb4) CurrencyCode,
                   COALESCE(NULLIF(TRIM(CONVERT(u.M_Morada USING utf8mb4)),''),CONVERT(u.MORADA USING utf8mb4),'') Address,
                   COALESCE(CONVERT(u.M_Bairro USING utf8mb4),'') District,
                   COALESCE(NULLIF(CONVERT(u.M_CP USING utf8mb4),''),CONVERT(u.CP USING utf8mb4),'') PostalCode,
                   COALESCE(CONVERT(l.LOCALIDADE USING utf8mb4),'') LocalityName,
                   COALESCE(CONVERT(p.PROVINCIA USING utf8mb4),'') ProvinceName,
                   COALESCE(CONVERT(country.PAIS USING utf8mb4),'') CountryName
            FROM unidades u LEFT JOIN localidades l ON l.ID=u.M_Localidade_ID
            LEFT JOIN provincias p ON p.ID=u.M_Provincia_ID LEFT JOIN paises country ON country.ID=u.M_Pais_ID WHERE u.ID=@scope;
            """;
        // QuerySingle throws when there is no row. The id comes from the join with unidades above,
        // so a row is expected.
        var organization = await connection.QuerySingleAsync<DefaultAddressRow>(
            new CommandDefinition(addressSql, new { scope = unitIds[0] }, transaction, cancellationToken: cancellationToken));
        // Loads all warehouses of that company in id order. Its currency is not coalesced and may
        // be null.
        var warehouse = (await connection.QueryAsync<DefaultAddressRow>(new CommandDefinition(
            """
            SELECT s.ID Id,CONVERT(s.MOEDA_CODIGO USING utf8mb4) CurrencyCode,
                   COALESCE(CONVERT(s.M_Morada USING utf8mb4),'') Address,
                   COALESCE(CONVERT(s.M_Bairro USING utf8mb4),'') District,COALESCE(CONVERT(s.M_CP USING utf8mb4),'') PostalCode,
                   COALESCE(CONVERT(l.LOCALIDADE USING utf8mb4),'') LocalityName,
                   COALESCE(CONVERT(p.PROVINCIA USING utf8mb4),'') ProvinceName,
                   COALESCE(CONVERT(country.PAIS USING utf8mb4),'') CountryName
            FROM sub_unidades s LEFT JOIN localidades l ON l.ID=s.M_Localidade_ID
            LEFT JOIN provincias p ON p.ID=s.M_Provincia_ID LEFT JOIN paises country ON country.ID=s.M_Pais_ID
            WHERE s.ID>0 AND s.UNIDADE_ID=@scope ORDER BY s.ID;
            """,
            new { scope = unitIds[0] }, transaction, cancellationToken: cancellationToken))).ToArray();
        DefaultAddressRow? defaultWarehouse = null;
        // A warehouse configured on the type must belong to the company. For example, WarehouseId
        // 5 with company warehouses 2 and 4 leaves no warehouse and adds a message.
        if (type.WarehouseId is > 0)
        {
            defaultWarehouse = warehouse.SingleOrDefault(x => x.Id == type.WarehouseId.Value);
            if (defaultWarehouse is null)
            {
                issues.Add("O armazém padrão do tipo de documento não pertence à empresa operacional. Seleccione um armazém desta empresa.");
            }
        }
        else
        {
            // With no configured warehouse, one is chosen only when exactly one exists. Zero or
            // several leave it unset and add a message.
            var matches = warehouse.Where(x => x.Id > 0).ToArray();
            if (matches.Length == 1)
            {
                defaultWarehouse = matches[0];
            }
            else
            {
                issues.Add("A empresa tem vários armazéns e não está definido um armazém padrão para este tipo de documento.");
            }
        }

        var currencies = (await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT CODIGO FROM moedas WHERE TRIM(COALESCE(CODIGO,''))<>'';",
            transaction: transaction, cancellationToken: cancellationToken))).ToArray();
        // Returns the value unchanged only if it is non-blank and present in the catalog, compared
        // case-insensitively; otherwise returns null.
        static string? Valid(string? value, IReadOnlyCollection<string> values)
            => !string.IsNullOrWhiteSpace(value) && values.Contains(value, StringComparer.OrdinalIgnoreCase)
                ? value : null;
        // The company currency wins, and the warehouse currency is used only when the company's is
        // not valid. For example, company "AOA" missing from the catalog and warehouse "USD"
        // present gives USD plus the notice below.
        string? currency = Valid(organization.CurrencyCode, currencies)
                           ?? Valid(defaultWarehouse?.CurrencyCode, currencies);
        // The whole row is taken from one source, so district, postal code and locality always
        // match the chosen street address.
        var address = !string.IsNullOrWhiteSpace(defaultWarehouse?.Address)
            ? defaultWarehouse
            : organization;
        if (currency is null)
        {
            issues.Add("A moeda da empresa não está configurada no catálogo. Seleccione a moeda antes de guardar.");
        }
        else if (!string.Equals(currency, organization.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add("A moeda da empresa não está disponível no catálogo; foi utilizada a moeda configurada do armazém seleccionado.");
        }

        // The price context is resolved for the chosen warehouse id, which may be null. A
        // non-empty warning is passed on as a message.
        var price = await ResolvePriceContext(connection, transaction, defaultWarehouse?.Id, cancellationToken);
        if (price.Warning.Length > 0)
        {
            issues.Add(price.Warning);
        }

        // With no valid currency, CurrencyCode becomes an empty string, not null.
        header = header with
        {
            WarehouseId = defaultWarehouse?.Id,
            PriceListId = price.PriceListId,
            CurrencyCode = currency ?? "",
            OriginAddress = ComposeAddress(address)
        };
        // When the warehouse address was blank, this checks the company's address instead.
        if (string.IsNullOrWhiteSpace(address.Address))
        {
            issues.Add("A morada de origem não está configurada na empresa nem no armazém seleccionado.");
        }

        // A negative id only adds a message. A null id skips the entity step entirely, and zero is
        // still queried.
        if (type.EntityId is < 0)
        {
            issues.Add("A entidade padrão tem um identificador inválido. Seleccione a entidade do documento.");
        }
        else if (type.EntityId is { } entityScope)
        {
            // Clients marked as cancelled are excluded. CondPag becomes a number only when it is
            // 1–2 digits and ModoPag only when it is 1–5 digits ("30" gives 30, "30d" gives NULL).
            // A missing discount reads as 0, and location ids of 0 become NULL.
            const string entitySql = """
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
            LEFT JOIN provincias p ON p.ID=c.M_Provincia_ID LEFT JOIN paises country ON country.ID=c.M_Pais_ID WHERE c.ID=@id AND COALESCE(c.ClienteAnulado,0)=0;
            """;
            var entity = await connection.QuerySingleOrDefaultAsync<DefaultEntityRow>(
                new CommandDefinition(entitySql, new { id = entityScope }, transaction, cancellationToken: cancellationToken));
            if (entity is null)
            {
                issues.Add("A entidade padrão do tipo de documento não está disponível. Seleccione a entidade do documento.");
            }
            else
            {
                // The entity fields are copied from EntityOption's result. An id of zero or below
                // is stored as no entity.
                var option = EntityOption(entity);
                header = header with
                {
                    EntityId = option.Id <= 0 ? null : option.Id,
                    EntityName = option.Name,
                    EntityTaxId = option.TaxId,
                    Address = option.Address,
                    AddressDistrict = option.AddressDistrict,
                    PostalCode = option.PostalCode,
                    LocalityId = option.LocalityId,
                    ProvinceId = option.ProvinceId,
                    CountryId = option.CountryId,
                    LocalityName = option.LocalityName,
                    ProvinceName = option.ProvinceName,
                    CountryName = option.CountryName,
                    Phone = option.Phone,
                    Email = option.Email,
                    PaymentTermsId = option.PaymentTermsId,
                    PaymentMethodId = option.PaymentMethodId,
                    GlobalDiscountPercent = option.DiscountPercent
                };
                // The header is still filled even when the entity has no name; the message only
                // asks the user to confirm it.
                if (string.IsNullOrWhiteSpace(option.Name))
                {
                    issues.Add("A entidade padrão não tem nome preenchido. Confirme a identificação antes de guardar.");
                }
            }
        }

        // Reaching the end does not mean success: the returned issues may still list gaps from the
        // warehouse, currency, price or entity steps.
        await transaction.CommitAsync(cancellationToken);
        return new DocumentNewDefaults(header, issues);
    }
}
