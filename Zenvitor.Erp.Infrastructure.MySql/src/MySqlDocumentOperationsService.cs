/*
 * Checks document permissions and reads document data for a MySQL store through Dapper, always
 * inside a caller-supplied connection and transaction. ReadAccess asks the optional operator
 * provider for the current operator and turns that into an access snapshot through
 * LegacyDocumentAccessPolicy. A write is checked in two steps within one transaction:
 * RequireWriteAccess builds a WriteAccess proof from an unlocked read, then VerifyWriteAccess
 * rereads with locking and rejects the write if the operator, the access stamp or the series stamp
 * changed in between. Other helpers read sync status for stored invoices and fill, clear or
 * validate the commercial-entity fields on a document header.
 */
using System.Data;
using System.Data.Common;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Async supplier of the current operator. When it is absent, ReadAccess passes a null actor,
    /// and the constructor forces CanEditDrafts to false.
    /// </summary>
    private readonly Func<CancellationToken, Task<OperatorProfile>>? _operatorProvider;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Local calendar date with the time removed, taken from the injected TimeProvider so series
    /// validity can be tested against a fixed clock.
    /// </summary>
    private DateTime AccessToday => _timeProvider.GetLocalNow().Date;
    public bool CanEditDrafts { get; }
    /// <summary>
    /// CanEditDrafts is true only when the flag is set and an operator provider is given, so draft
    /// editing is never offered without a way to identify the operator.
    /// </summary>
    public MySqlDocumentOperationsService(IDbConnectionFactory factory, bool canEditDrafts = false, Func<CancellationToken, Task<OperatorProfile>>? operatorProvider = null, TimeProvider? timeProvider = null)
    { _factory=factory; CanEditDrafts=canEditDrafts && operatorProvider is not null; _operatorProvider=operatorProvider; _timeProvider=timeProvider ?? TimeProvider.System; }
    public Task<IReadOnlyList<DocumentTypeOption>> GetCreationTypesAsync(CancellationToken cancellationToken=default)
        => GetCreationTypesAsync(null, cancellationToken);

    public async Task<IReadOnlyList<DocumentTypeOption>> GetCreationTypesAsync(
        int? warehouseId,
        CancellationToken cancellationToken=default)
    {
        // The pattern `is <= 0` matches only a non-null value, so a null warehouse is passed on to
        // the policy while 0 or a negative value returns an empty list without opening a
        // connection.
        if (!CanEditDrafts || warehouseId is <= 0)
            return [];

        await using var cn = await _factory.OpenConnectionAsync(cancellationToken);
        // RepeatableRead lets the access snapshot, the catalogs and the type list come from one
        // consistent view. The commit only ends a read-only transaction.
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
        var access = await ReadAccess(cn, tx, false, cancellationToken);
        var c = await Catalogs(cn, tx, cancellationToken);
        var types = await LegacyDocumentAccessPolicy.CreationTypesAsync(
            cn,
            tx,
            access,
            c,
            AccessToday,
            warehouseId,
            cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return types;
    }

    private async Task<LegacyDocumentAccessPolicy.Snapshot> ReadAccess(
        DbConnection cn,
        DbTransaction tx,
        bool locked,
        CancellationToken ct)
    {
        // The provider is called on every read, so each check sees the operator of the current
        // session rather than a cached one.
        var actor = _operatorProvider is null
            ? null
            : await _operatorProvider(ct);
        return await LegacyDocumentAccessPolicy.ReadAsync(
            cn, tx, actor, locked, ct);
    }

    /// <summary>
    /// Builds the failure without throwing it, so callers write `throw Denied(...)`. The default
    /// message covers a generic permission refusal.
    /// </summary>
    private static DocumentFailure Denied(
        string message = "O perfil actual não autoriza esta operação documental.")
        => new(DocumentSaveStatus.NotAuthorized, message);

    private static async Task<int?> ReadDocumentType(
        DbConnection cn,
        DbTransaction tx,
        DocumentKey key,
        CancellationToken ct)
    {
        // Legacy keys read the invoice table and require ID>0, so a non-positive id returns null.
        // Draft keys read the drafts table. If no row matches, the result is null.
        var sql = key.Storage == DocumentStorageKind.Legacy
            ? "SELECT TIPO_ID FROM facturas WHERE ID=@id AND ID>0;"
            : "SELECT document_type_id FROM zenvitor_document_drafts WHERE id=@id;";
        return await cn.ExecuteScalarAsync<int?>(new CommandDefinition(sql, new { id = key.Id }, tx, cancellationToken: ct, flags: CommandFlags.Buffered));
    }

    private static async Task RequireView(
        DbConnection cn,
        DbTransaction tx,
        DocumentKey key,
        LegacyDocumentAccessPolicy.Snapshot access,
        CancellationToken ct)
    {
        var type = await ReadDocumentType(cn, tx, key, ct);
        // A missing document is refused in the same way as a forbidden one, so the caller cannot
        // tell whether the source document exists.
        if (type is null || !access.CanView(type.Value))
            throw Denied("O perfil actual não permite visualizar um documento de origem.");
    }

    private async Task<WriteAccess> RequireWriteAccess(
        DbConnection cn,
        DbTransaction tx,
        DocumentHeader header,
        CommercialDocument? original,
        CancellationToken ct)
    {
        var access = await ReadAccess(cn, tx, false, ct);
        return await RequireWriteAccess(
            cn, tx, header, original, access, AccessToday, false, ct);
    }

    private static async Task<WriteAccess> RequireWriteAccess(
        DbConnection cn,
        DbTransaction tx,
        DocumentHeader header,
        CommercialDocument? original,
        LegacyDocumentAccessPolicy.Snapshot access,
        DateTime today,
        bool locked,
        CancellationToken ct)
    {
        if (access.Actor is null)
            throw Denied("A sessão do operador deixou de estar disponível. Entre novamente.");
        // For an existing document, edit permission is checked on the type it already has, before
        // the new header is looked at.
        if (original is not null && !access.CanEdit(original.Header.DocumentTypeId))
            throw Denied("O perfil actual não permite alterar este tipo de documento.");

        // Changing the type, the warehouse or the calendar day counts as a new creation. For
        // example, the same type and warehouse with the time moved from 10:00 to 15:00 on the same
        // day is not a creation, so no Add check is made and the stamp stays empty.
        var creation = original is null
            || header.DocumentTypeId != original.Header.DocumentTypeId
            || header.Date.Date != original.Header.Date.Date
            || header.WarehouseId != original.Header.WarehouseId;
        var stamp = "";
        if (creation)
        {
            if (!access.CanAdd(header.DocumentTypeId))
                throw Denied("O perfil actual não tem permissão de Novo para este tipo de documento.");
            var series = await LegacyDocumentAccessPolicy.SeriesAsync(
                cn, tx, header.DocumentTypeId, header.WarehouseId,
                header.Date, today, locked, ct);
            // When a series is not allowed, its message is expected to be set, and it is raised as
            // a validation failure rather than a permission denial.
            if (!series.Allowed) throw Invalid(series.Message!);
            stamp = series.Stamp;
        }
        // The proof keeps the snapshot, the header, the creation flag and the series stamp so that
        // VerifyWriteAccess can compare them later in the same transaction.
        return new(access, header, creation, stamp);
    }

    private async Task VerifyWriteAccess(
        DbConnection cn,
        DbTransaction tx,
        WriteAccess proof,
        CancellationToken ct)
    {
        // This reread passes locked=true, unlike the read that built the proof. A different
        // operator id or access stamp means permissions changed while the save was running. Two
        // null actor ids compare equal.
        var current = await ReadAccess(cn, tx, true, ct);
        if (current.Actor?.Id != proof.Access.Actor?.Id
            || current.Stamp != proof.Access.Stamp)
            throw Denied("As permissões do operador mudaram durante a gravação. Não foi confirmada a operação.");
        // The series is checked again only for creations. AccessToday is read again here, so a
        // save that crosses midnight can get a different series stamp and be refused.
        if (proof.RequiresCreation)
        {
            var s = await LegacyDocumentAccessPolicy.SeriesAsync(
                cn,
                tx,
                proof.Header.DocumentTypeId,
                proof.Header.WarehouseId,
                proof.Header.Date,
                AccessToday,
                true,
                ct);
            if (!s.Allowed || s.Stamp != proof.SeriesStamp)
                throw Denied("A série ou a sua vigência mudou durante a gravação. Releia antes de guardar.");
        }
    }

    private static async Task RequireReplayOwner(
        DbConnection cn,
        DbTransaction tx,
        Guid operation,
        int? actor,
        CancellationToken ct)
    {
        // A null actor is refused without a query. Otherwise the operation GUID is formatted with
        // hyphens ("D") and at least one audit row must link it to this operator.
        if (actor is null || await cn.ExecuteScalarAsync<int>(new CommandDefinition(@"SELECT COUNT(*) FROM zenvitor_document_audit WHERE operation_id=@operation AND actor_operator_id=@actor;",
            new { operation = operation.ToString("D"), actor }, tx, cancellationToken: ct, flags: CommandFlags.Buffered)) == 0)
            throw Denied("Esta operação não pertence ao operador actual.");
    }

    private static async Task RequireOriginAccess(
        DbConnection cn,
        DbTransaction tx,
        DocumentHeader header,
        DocumentHeader? original,
        LegacyDocumentAccessPolicy.Snapshot access,
        CancellationToken ct)
    {
        // Only origin ids that are new compared with the original header are checked. Null lists
        // count as empty, and Except also drops repeated ids.
        foreach (var id in (header.ManualOriginIds ?? [])
                             .Except(original?.ManualOriginIds ?? []))
            await RequireView(
                cn,
                tx,
                DocumentKey.Legacy(id),
                access,
                ct);
    }

    internal static async Task<
        Dictionary<
            long,
            (DocumentAgtState? State,
             string Message,
             bool ElectronicInvoice)>>
        ReadAgtStatusesAsync(
            DbConnection connection,
            DbTransaction transaction,
            long[] ids,
            CancellationToken cancellationToken)
    {
        // An empty list returns at once, without sending an IN query that has no values.
        if (ids.Length == 0)
            return [];

        try
        {
            // Dapper expands @ids into the IN list. Ids with no invoice row are left out of the
            // returned dictionary.
            var rows = await connection.QueryAsync<AgtStatusRow>(
                new CommandDefinition(commandText:
                    "SELECT f.ID AS Id,f.IDOriginal AS SyncState,f.CLIENTE_ALIAS AS Response,t.SAFTSourceDocuments AS SourceDocuments\n" +
                    "FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID IN @ids;",
                    parameters: new { ids },
                    transaction: transaction,
                    flags: CommandFlags.Buffered,
                    cancellationToken: cancellationToken));
            return rows.ToDictionary(
                row => row.Id,
                row =>
                {
                    // A document counts as electronic only when its type's source-documents value,
                    // trimmed and compared without regard to case, is "FE". A null value,
                    // including a type row missing from the LEFT JOIN, gives false.
                    var electronic =
                        row.SourceDocuments?.Trim().Equals(
                            "FE",
                            StringComparison.OrdinalIgnoreCase)
                        == true;
                    var (state, message) =
                        InterpretAgtStatus(row, electronic);
                    return (state, message, electronic);
                });
        }
        catch (MySqlException exception)
            when (exception.Number is 1054 or 1142 or 1143)
        {
            // For the three listed server error numbers, every requested id gets Unavailable with
            // electronic false instead of the exception.
            return ids.ToDictionary(
                id => id,
                _ => ((DocumentAgtState?)
                        DocumentAgtState.Unavailable,
                        "A ligação não disponibiliza os campos de sincronização do documento.",
                    false));
        }
    }

    private static (DocumentAgtState? state, string message)
        InterpretAgtStatus(
            AgtStatusRow row,
            bool electronic)
    {
        // The numeric sync states are checked in this order before any response text is read, so
        // -99, null, 0 and 2 never look at the response.
        if (row.SyncState == -99)
            return (DocumentAgtState.UpdatePending,
                "Documento modificado. Aguarda nova sincronização.");
        if (row.SyncState is null or 0)
            return (DocumentAgtState.NotSynchronized,
                "Documento não sincronizado.");
        if (row.SyncState == 2)
            return (DocumentAgtState.Queued,
                "Documento na fila de sincronização.");

        // The response text is used only for electronic documents. For the others it is empty, so
        // they always take the no-colon branch below.
        var response = electronic
            ? row.Response ?? ""
            : "";
        // Splits at the first colon. For example " I : NIF inválido " gives decision "I" and text
        // "NIF inválido". Only exact "V" or "I" are recognised; anything else gives Pending with a
        // null message.
        var colon = response.IndexOf(':');
        // Without a colon, only state 1 maps to Synchronized. Any other value, such as 3, returns
        // the default tuple with a null state and a null message.
        if (colon < 0)
            return row.SyncState == 1
                ? (DocumentAgtState.Synchronized,
                    "Documento sincronizado.")
                : default;

        var decision = response[..colon].Trim();
        var text = response[(colon + 1)..].Trim();
        return decision switch
        {
            "V" => (DocumentAgtState.Validated,
                string.IsNullOrEmpty(text)
                    ? "Documento válido."
                    : text),
            "I" => (DocumentAgtState.Invalid,
                string.IsNullOrEmpty(text)
                    ? "Documento inválido."
                    : text),
            _ => (DocumentAgtState.Pending, null),
        };
    }

    /// <summary>
    /// Copies every address and contact field of the entity onto the header and records the given
    /// source tag, replacing any earlier snapshot.
    /// </summary>
    private static DocumentHeader WithCommercial(
        DocumentHeader header,
        DocumentEntityOption entity,
        string source) => header with
    {
        CommercialEntityId = entity.Id,
        CommercialEntityName = entity.Name,
        CommercialEntityTaxId = entity.TaxId,
        CommercialAddress = entity.Address,
        CommercialAddressDistrict = entity.AddressDistrict,
        CommercialPostalCode = entity.PostalCode,
        CommercialLocalityId = entity.LocalityId,
        CommercialProvinceId = entity.ProvinceId,
        CommercialCountryId = entity.CountryId,
        CommercialLocalityName = entity.LocalityName,
        CommercialProvinceName = entity.ProvinceName,
        CommercialCountryName = entity.CountryName,
        CommercialPhone = entity.Phone,
        CommercialEmail = entity.Email,
        CommercialSnapshotSource = source,
    };

    /// <summary>
    /// Resets the commercial snapshot: ids become null and text fields become empty strings, not
    /// null.
    /// </summary>
    private static DocumentHeader ClearCommercial(DocumentHeader header) => header with
    {
        CommercialEntityId = null,
        CommercialEntityName = "",
        CommercialEntityTaxId = "",
        CommercialAddress = "",
        CommercialAddressDistrict = "",
        CommercialPostalCode = "",
        CommercialLocalityId = null,
        CommercialProvinceId = null,
        CommercialCountryId = null,
        CommercialLocalityName = "",
        CommercialProvinceName = "",
        CommercialCountryName = "",
        CommercialPhone = "",
        CommercialEmail = "",
        CommercialSnapshotSource = "",
    };

    /// <summary>
    /// Null or 0 leaves the header unchanged. A negative id keeps the id with an "unavailable" tag
    /// and runs no query. A positive id loads the entity's current record, or falls back to the
    /// tagged reference when no row is found.
    /// </summary>
    private static async Task<DocumentHeader> ReadLegacyCommercial(
        DbConnection cn,
        DbTransaction tx,
        DocumentHeader header,
        int? entityId,
        CancellationToken ct)
    {
        if (entityId is null or 0) return header;
        var reference = header with
        {
            CommercialEntityId = entityId,
            CommercialSnapshotSource = "legacy-reference-unavailable",
        };
        if (entityId < 0) return reference;
        var row = await cn.QuerySingleOrDefaultAsync<DefaultEntityRow>(
            new CommandDefinition(DefaultEntitySelect + " WHERE c.ID=@id;",
                new { id = entityId }, tx, cancellationToken: ct,
                flags: CommandFlags.Buffered));
        // The snapshot is built from the entity's present data, so a later change to the entity
        // shows up when the document is read again.
        return row is null ? reference
            : WithCommercial(header, EntityOption(row), "legacy-current-entity");
    }

    /// <summary>
    /// A null entity id clears the whole snapshot. Otherwise each text field is checked against its
    /// length limit, and location ids may be null but not zero or negative.
    /// </summary>
    private static DocumentHeader NormalizeCommercial(DocumentHeader header)
    {
        if (header.CommercialEntityId is null) return ClearCommercial(header);
        if (header.CommercialEntityId <= 0)
            throw Invalid("Seleccione uma entidade comercial com identificador válido.");
        Text(header.CommercialEntityName, 150, "nome da entidade comercial");
        Text(header.CommercialEntityTaxId, 25, "NIF comercial");
        Text(header.CommercialAddress, 1000, "morada comercial");
        Text(header.CommercialAddressDistrict, 255, "bairro comercial");
        Text(header.CommercialPostalCode, 255, "código postal comercial");
        Text(header.CommercialLocalityName, 255, "localidade comercial");
        Text(header.CommercialProvinceName, 255, "província comercial");
        Text(header.CommercialCountryName, 255, "país comercial");
        Text(header.CommercialPhone, 255, "telefone comercial");
        Text(header.CommercialEmail, 255, "email comercial");
        if (header.CommercialLocalityId is <= 0 ||
            header.CommercialProvinceId is <= 0 ||
            header.CommercialCountryId is <= 0)
            throw Invalid("A localização da entidade comercial contém um identificador inválido.");
        // The source tag is always set to "draft-snapshot", whatever tag the incoming header had.
        return header with { CommercialSnapshotSource = "draft-snapshot" };
    }

    /// <summary>
    /// Anonymous types compare by value, so two headers with the same fourteen commercial fields
    /// are equal here even when their snapshot source tags differ.
    /// </summary>
    private static object CommercialGrouping(DocumentHeader header) => new
    {
        header.CommercialEntityId, header.CommercialEntityName,
        header.CommercialEntityTaxId, header.CommercialAddress,
        header.CommercialAddressDistrict, header.CommercialPostalCode,
        header.CommercialLocalityId, header.CommercialProvinceId,
        header.CommercialCountryId, header.CommercialLocalityName,
        header.CommercialProvinceName, header.CommercialCountryName,
        header.CommercialPhone, header.CommercialEmail,
    };
    /// <summary>
    /// Callers append their own WHERE clause. Missing text becomes an empty string and zero
    /// location ids become NULL. Payment terms and method are cast only when they are purely
    /// numeric with up to 2 or 5 digits, so "30" gives 30 and "30d" gives NULL.
    /// </summary>
    const string DefaultEntitySelect = """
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
        LEFT JOIN provincias p ON p.ID=c.M_Provincia_ID LEFT JOIN paises country ON country.ID=c.M_Pais_ID
        """;
    /// <summary>
    /// Always returns a closed gate (first argument false) with a fixed explanation and the tag
    /// "none-validated", whatever the operator or store.
    /// </summary>
    public DocumentIssueGate GetIssueGate() => new(
        false,
        "Emissão fiscal indisponível: é necessário um pacote fiscal validado e aprovado. Pode guardar e transformar rascunhos sem movimentos de stock ou financeiros.",
        "none-validated");
}
