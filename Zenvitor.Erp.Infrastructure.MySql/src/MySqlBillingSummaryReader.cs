/*
 * Reads billing summaries, catalogue lists and sales indicators from MySQL with Dapper, returning
 * aggregates and document rows rather than changing any data. Every public method opens its own
 * connection. Apart from the client search, each one marks the next transaction read-only, starts
 * a repeatable-read transaction and resolves the document type ids the current operator may see
 * before running its queries, so all reads share one snapshot. Historical documents and, when that
 * table exists, drafts are mapped to one common row shape, joined with UNION ALL and filtered
 * through a shared CTE. Results carry Portuguese notes that explain gaps such as unknown currency
 * or incomplete totals.
 */
using System.Data;
using System.Data.Common;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using static Zenvitor.Erp.Infrastructure.MySql.MySqlOperationsReader;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// The optional operator provider is called once per query method to get the profile that decides
/// which document types are visible.
/// </summary>
public sealed class MySqlBillingSummaryReader(IDbConnectionFactory factory,
    Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider = null) : IBillingSummaryReader
{
 /// <summary>
 /// Maps historical documents to the common row shape with Source 1. A NULL ANULADA counts as not
 /// voided but sets MissingState, and either discount column being NULL makes Discount NULL; the
 /// aggregates below treat both cases as incomplete data. A blank type becomes 'Sem tipo', and a
 /// missing currency becomes the empty string.
 /// </summary>
 private const string Legacy = """
     SELECT 1 Source,CAST(f.ID AS SIGNED) Id,f.DATA DocumentDate,f.TIPO_ID DocumentTypeId,
       COALESCE(NULLIF(TRIM(t.TIPO),''),'Sem tipo') TypeCode,CAST(f.NUMERO AS CHAR) Number,
       f.CLIENTE_ID EntityId,f.FORNECEDOR_ID SupplierId,COALESCE(f.C_Nome,'') EntityName,
       COALESCE(f.C_NIF,'') TaxId,COALESCE(f.DocExterno,'') ExternalReference,
       UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) Currency,
       CAST(f.TOTAL AS DECIMAL(38,12)) Total,CAST(f.TOTAL_PAGO AS DECIMAL(38,12)) Paid,
       CAST(f.total_IVA AS DECIMAL(38,12)) Tax,
       CAST(f.TOTAL_DESCONTOS AS DECIMAL(38,12))+CAST(f.TOTAL_DESCONTOSArtigos AS DECIMAL(38,12)) Discount,
       IF(COALESCE(f.ANULADA,0)<>0,1,0) IsVoided,IF(f.ANULADA IS NULL,1,0) MissingState,
       IF(f.ANULADA IS NULL,'Estado desconhecido',IF(f.ANULADA<>0,'Anulado','Registado')) State,
       COALESCE(t.ModuloVendas,0) IsSales,COALESCE(t.ModuloCompras,0) IsPurchase,
       COALESCE(t.ModuloTesouraria,0) IsTreasury,COALESCE(t.ModuloInventario,0) IsInventory
     FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID>0 AND f.TIPO_ID IN @VisibleTypeIds
     """;

 /// <summary>
 /// Columns must match Legacy in order and meaning, because UNION ALL pairs them by position.
 /// Drafts have no supplier and no payments, so Paid is NULL, and the draft id doubles as Number.
 /// The tax id and external reference come from the header JSON. Only rows in the Draft state are
 /// read, and they are never voided.
 /// </summary>
 private const string Drafts = """
     SELECT 2 Source,CAST(d.id AS SIGNED) Id,d.document_date DocumentDate,d.document_type_id DocumentTypeId,
       COALESCE(NULLIF(TRIM(t.TIPO),''),'Sem tipo') TypeCode,CAST(d.id AS CHAR) Number,
       d.entity_id EntityId,NULL SupplierId,COALESCE(d.entity_name,'') EntityName,
       COALESCE(JSON_UNQUOTE(JSON_EXTRACT(d.header_json,'$.EntityTaxId')),'') TaxId,
       COALESCE(JSON_UNQUOTE(JSON_EXTRACT(d.header_json,'$.ExternalReference')),'') ExternalReference,
       UPPER(TRIM(COALESCE(d.currency_code,''))) Currency,
       CAST(d.total AS DECIMAL(38,12)) Total,CAST(NULL AS DECIMAL(38,12)) Paid,
       CAST(d.tax_amount AS DECIMAL(38,12)) Tax,CAST(d.discount_amount AS DECIMAL(38,12)) Discount,
       0 IsVoided,0 MissingState,'Rascunho' State,
       COALESCE(t.ModuloVendas,0) IsSales,COALESCE(t.ModuloCompras,0) IsPurchase,
       COALESCE(t.ModuloTesouraria,0) IsTreasury,COALESCE(t.ModuloInventario,0) IsInventory
     FROM zenvitor_document_drafts d LEFT JOIN facturas_tipo t ON t.ID=d.document_type_id WHERE d.id>0 AND d.state='Draft' AND d.document_type_id IN @VisibleTypeIds
     """;

    private const string Where = """
     (@From IS NULL OR s.DocumentDate>=@From) AND (@Until IS NULL OR s.DocumentDate<@Until)
     AND (@FiscalYear IS NULL OR YEAR(s.DocumentDate)=@FiscalYear)
     AND (@EntityId IS NULL OR s.EntityId=@EntityId OR s.SupplierId=@EntityId)
     AND (@DocumentTypeId IS NULL OR s.DocumentTypeId=@DocumentTypeId)
     AND (@CurrencyCode IS NULL OR s.Currency=@CurrencyCode)
     AND (@Source=0 OR s.Source=@Source)
     AND (@IncludeVoided=1 OR s.IsVoided=0)
     AND (@OnlyOutstanding=0 OR (s.Source=1 AND s.IsVoided=0 AND s.MissingState=0 AND s.Total-s.Paid<>0))
     AND (@EmptySearch=1 OR s.Number LIKE @Search ESCAPE '!' OR s.EntityName LIKE @Search ESCAPE '!'
          OR s.TaxId LIKE @Search ESCAPE '!' OR s.ExternalReference LIKE @Search ESCAPE '!')
     AND (@Module=0 OR (@Module=1 AND s.IsSales<>0) OR (@Module=2 AND s.IsPurchase<>0)
          OR (@Module=3 AND s.IsTreasury<>0) OR (@Module=4 AND s.IsInventory<>0))
     """;

    private const string Metrics = """
     COUNT(*) Documents,SUM(IsVoided) Voided,
     SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid<>0,1,0)) OutstandingDocuments,
     SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid=0,1,0)) SettledDocuments,
     SUM(IF(IsVoided=0 AND (MissingState<>0 OR Total IS NULL OR Tax IS NULL OR Discount IS NULL OR (Source=1 AND Paid IS NULL)),1,0)) IncompleteDocuments,
     CASE WHEN SUM(IF(IsVoided=0 AND (Total IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total,0)),0) END Total,
     CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Paid,0)),0) END Paid,
     CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Total IS NULL OR Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total-Paid,0)),0) END Outstanding,
     CASE WHEN SUM(IF(IsVoided=0 AND (Tax IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Tax,0)),0) END Tax,
     CASE WHEN SUM(IF(IsVoided=0 AND (Discount IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Discount,0)),0) END Discount
     """;

    /// <summary>
    /// Builds the filter choices (types, currencies and years) from the same sources and visibility
    /// rule that the summary uses.
    /// </summary>
    public async Task<BillingSummaryCatalogs> GetBillingCatalogsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Checked before the transaction so the union below never refers to a missing drafts
        // table.
        var drafts = await HasDrafts(connection, cancellationToken).ConfigureAwait(false);
        // In MySQL, SET TRANSACTION without SESSION or GLOBAL applies only to the next
        // transaction, so it has to run right before BeginTransaction.
        await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;", flags: CommandFlags.Buffered,
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        await using var tx = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken).ConfigureAwait(false);
        var types = await VisibleDocumentTypesAsync(connection, tx, cancellationToken).ConfigureAwait(false);
        var parameters = new { VisibleTypeIds = types };
        var source = Source(drafts);
        // CONCAT_WS skips the NULLs produced by NULLIF, so an empty code or description leaves no
        // dangling separator.
        var typeOptions = (await connection.QueryAsync<EntityCatalogOption>(new CommandDefinition("""
            SELECT ID Id,COALESCE(TIPO,'') Code,CONCAT_WS(' — ',NULLIF(TIPO,''),NULLIF(DESCRICAO,'')) Name FROM facturas_tipo WHERE ID>0 AND ID IN @VisibleTypeIds ORDER BY TIPO,ID;
            """, parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();
        // Currencies come from the unioned rows, so the empty string appears when any visible
        // document lacks a currency.
        var currencies = (await connection.QueryAsync<string>(new CommandDefinition($"SELECT DISTINCT Currency FROM ({source}) s ORDER BY Currency;",
            parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();
        // Years outside 1000 to 9998 are left out, and the list is returned newest first.
        var years = (await connection.QueryAsync<int>(new CommandDefinition($"""
            SELECT DISTINCT YEAR(DocumentDate) FROM ({source}) s WHERE YEAR(DocumentDate) BETWEEN 1000 AND 9998 ORDER BY 1 DESC;
            """, parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new BillingSummaryCatalogs(typeOptions, currencies, years);
    }

    /// <summary>
    /// Looks up clients by name, tax id or code, returning at most 100 ordered by name. This query
    /// runs outside a transaction and does not apply the document type visibility list.
    /// </summary>
    public async Task<IReadOnlyList<EntityCatalogOption>> SearchBillingEntitiesAsync(string search, CancellationToken cancellationToken = default)
    {
        // Null input and input longer than 150 characters are rejected. An empty or whitespace
        // search sets @Empty and lists the first 100 clients.
        if (search is null || search.Length > 150) throw new ArgumentException("A pesquisa admite até 150 caracteres.", nameof(search));
        await using var connection = await factory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return (await connection.QueryAsync<EntityCatalogOption>(new CommandDefinition("""
            SELECT ID Id,COALESCE(CODIGO,'') Code,CONCAT_WS(' — ',NULLIF(NOME,''),NULLIF(NIF,'')) Name
            FROM clientes WHERE ID>0 AND (@Empty=1 OR NOME LIKE @Search ESCAPE '!' OR NIF LIKE @Search ESCAPE '!' OR CODIGO LIKE @Search ESCAPE '!')
            ORDER BY NOME,ID LIMIT 100;
            """, new { Empty = string.IsNullOrWhiteSpace(search) ? 1 : 0, Search = SearchPattern(search) },
            cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();
    }

    /// <summary>
    /// Validates the filter and then, in one read-only snapshot, runs totals, monthly and per-type
    /// aggregates and a capped document list. It enriches those documents with origins, AGT status
    /// and credit-note flags before building the notes.
    /// </summary>
    public async Task<BillingSummaryResult> GetBillingSummaryAsync(
        BillingSummaryFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // A non-null validation message means the filter is rejected before any connection is
        // opened.
        if (BillingSummaryValidation.Validate(filter) is { } message) throw new ArgumentException(message, nameof(filter));
        await using var connection = await factory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var drafts = await HasDrafts(connection, cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;", flags: CommandFlags.Buffered,
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        await using var tx = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken).ConfigureAwait(false);
        var visibleTypeIds = await VisibleDocumentTypesAsync(connection, tx, cancellationToken).ConfigureAwait(false);
        // Only constant SQL is interpolated here; filter values travel as Dapper parameters. The
        // CTE prefix is shared by the four queries below.
        var filtered = $"WITH selected AS (SELECT s.* FROM ({Source(drafts)}) s WHERE {Where}) ";
        // Until is the day after To at midnight, and Where compares it with <, so a To on day D
        // includes every time on D. CurrencyCode is trimmed and upper-cased to match the Currency
        // column. The Source and Module enums are sent as their integer codes, where 0 switches
        // that filter off.
        var parameters = new
        {
            From = filter.From?.Date,
            Until = filter.To?.Date.AddDays(1),
            filter.FiscalYear,
            filter.EntityId,
            filter.DocumentTypeId,
            CurrencyCode = filter.CurrencyCode?.Trim().ToUpperInvariant(),
            Source = (int)filter.Source,
            Module = (int)filter.Module,
            IncludeVoided = filter.IncludeVoided ? 1 : 0,
            OnlyOutstanding = filter.OnlyOutstanding ? 1 : 0,
            EmptySearch = string.IsNullOrWhiteSpace(filter.Search) ? 1 : 0,
            Search = SearchPattern(filter.Search),
            VisibleTypeIds = visibleTypeIds
        };

        // Groups per source and currency, so amounts are never mixed across currencies. Voided
        // rows are counted but left out of the sums. A sum becomes NULL if any non-voided row in
        // the group has a NULL amount or unknown state. Example: non-voided totals 100, 50 and
        // NULL give NULL, but give 150 if the NULL row is voided. Paid and Outstanding are always
        // NULL for the draft group.
        var totals = (await connection.QueryAsync<BillingAggregate>(new CommandDefinition($"""
            {filtered}SELECT Source,Currency,COUNT(*) Documents,SUM(IsVoided) Voided,
            SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid<>0,1,0)) OutstandingDocuments,
            SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid=0,1,0)) SettledDocuments,
            SUM(IF(IsVoided=0 AND (MissingState<>0 OR Total IS NULL OR Tax IS NULL OR Discount IS NULL OR (Source=1 AND Paid IS NULL)),1,0)) IncompleteDocuments,
            CASE WHEN SUM(IF(IsVoided=0 AND (Total IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total,0)),0) END Total,
            CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Paid,0)),0) END Paid,
            CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Total IS NULL OR Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total-Paid,0)),0) END Outstanding,
            CASE WHEN SUM(IF(IsVoided=0 AND (Tax IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Tax,0)),0) END Tax,
            CASE WHEN SUM(IF(IsVoided=0 AND (Discount IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Discount,0)),0) END Discount FROM selected GROUP BY Source,Currency ORDER BY Source,Currency;
            """, parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();

        // Same aggregate rules as the totals query, split further by calendar year and month of
        // the document date.
        var months = (await connection.QueryAsync<BillingAggregate>(new CommandDefinition($"""
            {filtered}SELECT Source,Currency,YEAR(DocumentDate) Year,MONTH(DocumentDate) Month,COUNT(*) Documents,SUM(IsVoided) Voided,
            SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid<>0,1,0)) OutstandingDocuments,
            SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid=0,1,0)) SettledDocuments,
            SUM(IF(IsVoided=0 AND (MissingState<>0 OR Total IS NULL OR Tax IS NULL OR Discount IS NULL OR (Source=1 AND Paid IS NULL)),1,0)) IncompleteDocuments,
            CASE WHEN SUM(IF(IsVoided=0 AND (Total IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total,0)),0) END Total,
            CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Paid,0)),0) END Paid,
            CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Total IS NULL OR Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total-Paid,0)),0) END Outstanding,
            CASE WHEN SUM(IF(IsVoided=0 AND (Tax IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Tax,0)),0) END Tax,
            CASE WHEN SUM(IF(IsVoided=0 AND (Discount IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Discount,0)),0) END Discount FROM selected GROUP BY Source,Currency,YEAR(DocumentDate),MONTH(DocumentDate) ORDER BY Source,Currency,Year,Month;
            """, parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();

        // Same aggregate rules, split by document type; the type code is grouped as well so the
        // label can be returned.
        var types = (await connection.QueryAsync<BillingAggregate>(new CommandDefinition($"""
            {filtered}SELECT Source,Currency,DocumentTypeId,TypeCode,COUNT(*) Documents,SUM(IsVoided) Voided,
            SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid<>0,1,0)) OutstandingDocuments,
            SUM(IF(Source=1 AND IsVoided=0 AND MissingState=0 AND Total-Paid=0,1,0)) SettledDocuments,
            SUM(IF(IsVoided=0 AND (MissingState<>0 OR Total IS NULL OR Tax IS NULL OR Discount IS NULL OR (Source=1 AND Paid IS NULL)),1,0)) IncompleteDocuments,
            CASE WHEN SUM(IF(IsVoided=0 AND (Total IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total,0)),0) END Total,
            CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Paid,0)),0) END Paid,
            CASE WHEN Source=2 OR SUM(IF(IsVoided=0 AND (Total IS NULL OR Paid IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Total-Paid,0)),0) END Outstanding,
            CASE WHEN SUM(IF(IsVoided=0 AND (Tax IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Tax,0)),0) END Tax,
            CASE WHEN SUM(IF(IsVoided=0 AND (Discount IS NULL OR MissingState<>0),1,0))>0 THEN NULL ELSE COALESCE(SUM(IF(IsVoided=0,Discount,0)),0) END Discount FROM selected GROUP BY Source,Currency,DocumentTypeId,TypeCode ORDER BY Source,Currency,TypeCode,DocumentTypeId;
            """, parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();

        // Returns only the 200 newest rows, with ties broken by Id and then Source. Outstanding is
        // given only for historical rows with a known state and stays NULL for drafts.
        var documents = (await connection.QueryAsync<BillingDocumentRow>(new CommandDefinition($"""
            {filtered}SELECT Source,Id,DocumentDate Date,TypeCode,Number,EntityName,TaxId,Currency,Total,Paid,
              IF(Source=1 AND MissingState=0,Total-Paid,NULL) Outstanding,IsVoided,State
            FROM selected ORDER BY DocumentDate DESC,Id DESC,Source LIMIT 200;
            """, parameters, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();

        // AGT status and credit notes are looked up only for historical ids, while origins are
        // read for every listed key.
        var keys = documents.Select(row => row.Key).ToArray();
        var legacyIds = keys.Where(key => key.Storage == DocumentStorageKind.Legacy).Select(static key => key.Id).ToArray();
        // All enrichment reads use the same transaction, so they see the snapshot the rows came
        // from.
        var origins = await MySqlDocumentOperationsService.ReadOriginsAsync(connection, tx, keys, cancellationToken, visibleTypeIds)
            .ConfigureAwait(false);
        var synchronization = await MySqlDocumentOperationsService.ReadAgtStatusesAsync(connection, tx, legacyIds, cancellationToken)
            .ConfigureAwait(false);
        var creditNoted = await MySqlDocumentOperationsService.ReadCreditNotedDocumentsAsync(connection, tx, legacyIds, cancellationToken)
            .ConfigureAwait(false);

        var detailed = documents.Select(row =>
        {
            // Drafts get the default tuple, meaning no AGT state, no message and not electronic.
            var (agtState, agtMessage, electronic) = row.Source == BillingSource.Historical
                ? synchronization.GetValueOrDefault(row.Id) : default;
            // Copies each row with the enrichment fields set; Origins is copied into a new
            // collection.
            return row with
            {
                Origins = [.. origins[row.Key]],
                AgtState = agtState,
                AgtMessage = agtMessage,
                IsElectronicInvoice = electronic,
                IsCancelledByCreditNote = row.Source == BillingSource.Historical && creditNoted.Contains(row.Id)
            };
        }).ToArray();

        // Commits only after every query result has been materialised into lists or arrays.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        var messages = new List<string>
        {
            "Moedas e origens permanecem separadas. Anulados não entram nos totais monetários; a consulta preserva os valores originais.",
            "Rascunhos são previsões; não representam emissão, recebimento ou saldo exigível."
        };
        // Raised when any totals group counted an incomplete document, which matches the NULL sums
        // above.
        if (totals.Any(row => row.IncompleteDocuments > 0))
            messages.Add("Existem documentos com valores ou estado incompletos. Os totais afectados são apresentados sem valor.");
        // The empty-string currency group exists only when some selected document had no currency
        // code.
        if (totals.Any(row => row.Currency.Length == 0))
            messages.Add("Documentos sem moeda identificada aparecem no grupo Sem moeda, sem conversão.");
        // OnlyOutstanding removes all drafts in SQL, so this note explains why draft rows vanish
        // under that filter.
        if (filter.OnlyOutstanding && filter.Source != BillingSource.Historical)
            messages.Add("O filtro de saldo por liquidar aplica-se aos valores registados dos históricos; rascunhos não têm liquidações.");
        // Drafts are reported unavailable only when their table is absent and the filter did not
        // already ask for historical documents alone.
        var unavailable = drafts || filter.Source == BillingSource.Historical ? Array.Empty<BillingSource>() : [BillingSource.Drafts];
        if (unavailable.Length > 0)
            messages.Add("Os rascunhos não estão disponíveis nesta base ou nesta ligação. Não foi presumido um total nulo.");
        return new BillingSummaryResult(totals, months, types, detailed, DateTimeOffset.UtcNow, messages) { UnavailableSources = unavailable };
    }

    /// <summary>
    /// Appends the drafts branch only when the table exists. UNION ALL keeps every row without
    /// removing duplicates.
    /// </summary>
    private static string Source(bool drafts) => drafts
        ? Legacy + " UNION ALL " + Drafts
        : Legacy;

    /// <summary>
    /// When there is no provider, a null operator is passed to the access policy; otherwise the
    /// profile is fetched with the same token.
    /// </summary>
    private async Task<int[]> VisibleDocumentTypesAsync(DbConnection connection, DbTransaction transaction, CancellationToken token)
        => await LegacyDocumentAccessPolicy.VisibleTypeIdsAsync(connection, transaction, operatorProvider is null ? null : await operatorProvider(token).ConfigureAwait(false), token)
            .ConfigureAwait(false);

    /// <summary>
    /// Detects the drafts table in the current schema through information_schema; exactly one match
    /// counts as present.
    /// </summary>
    private static async Task<bool> HasDrafts(DbConnection connection, CancellationToken token)
        => await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='zenvitor_document_drafts';",
            flags: CommandFlags.Buffered, cancellationToken: token)).ConfigureAwait(false) == 1;

 /// <summary>
 /// Computes sales totals per currency for a period from historical documents only, and lists the
 /// years available for the period selector.
 /// </summary>
 public async Task<ManagementIndicatorsResult> GetManagementIndicatorsAsync(
     IndicatorPeriod period,
     CancellationToken cancellationToken = default)
 {
  ArgumentNullException.ThrowIfNull(period);
  // A non-null message from Validate rejects the period before any connection is opened.
  if (period.Validate() is { } message) throw new ArgumentException(message, nameof(period));
  await using var connection = await factory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
  await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;", flags: CommandFlags.Buffered,
      cancellationToken: cancellationToken)).ConfigureAwait(false);
  await using var tx = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken).ConfigureAwait(false);
  var visibleTypeIds = await VisibleDocumentTypesAsync(connection, tx, cancellationToken).ConfigureAwait(false);

  // One round trip returns two result sets. Rows with a positive number and a visible type are
  // kept, except RC and RG fiscal types. A row is included when its source is SALESINVOICES or FE,
  // when its type row is missing, or when it belongs to the sales module and its source is none of
  // the listed non-invoice kinds. Credit notes are subtracted with -ABS: FT 100 and NC 30 give 70.
  // The currency total becomes NULL if any non-voided row has an unknown state, is not an invoice,
  // has an unlisted fiscal type or has a NULL total. The year list repeats the same rules without
  // the period limit.
  using var grid = await connection.QueryMultipleAsync(new CommandDefinition("""
      WITH selected AS(SELECT * FROM(SELECT f.DATA DocumentDate,UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) Currency,
        CAST(f.TOTAL AS DECIMAL(38,12)) Total,f.ANULADA Voided,
        UPPER(TRIM(COALESCE(t.SAFTInvoiceType,''))) FiscalType,
        IF(UPPER(TRIM(COALESCE(t.SAFTSourceDocuments,''))) IN ('SALESINVOICES','FE'),1,0) IsInvoice
      FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID
      WHERE f.ID>0 AND f.NUMERO>0 AND f.TIPO_ID IN @VisibleTypeIds
        AND UPPER(TRIM(COALESCE(t.SAFTInvoiceType,''))) NOT IN ('RC','RG')
        AND(UPPER(TRIM(COALESCE(t.SAFTSourceDocuments,''))) IN ('SALESINVOICES','FE') OR t.ID IS NULL
          OR(COALESCE(t.ModuloVendas,0)<>0 AND UPPER(TRIM(COALESCE(t.SAFTSourceDocuments,''))) NOT IN
            ('MOVEMENTOFGOODS','WORKINGDOCUMENTS','PAYMENTS','PURCHASEINVOICES','INTERNALDOCUMENTS','RH')))) originals WHERE DocumentDate>=@From AND DocumentDate<@Until)
      SELECT Currency,
        CASE WHEN SUM(IF(COALESCE(Voided,0)=0 AND(Voided IS NULL OR IsInvoice=0 OR FiscalType NOT IN('FT','FR','NC','ND') OR Total IS NULL),1,0))>0 THEN NULL
          ELSE COALESCE(SUM(IF(Voided=0 AND IsInvoice=1 AND FiscalType IN('FT','FR','NC','ND'),IF(FiscalType='NC',-ABS(Total),Total),0)),0) END Total,
        SUM(IF(Voided=0 AND IsInvoice=1 AND FiscalType IN('FT','FR','NC','ND'),1,0)) Documents,
        SUM(IF(Voided=0 AND IsInvoice=1 AND FiscalType='NC',1,0)) CreditNotes,
        SUM(IF(Voided<>0,1,0)) VoidedDocuments,
        SUM(IF(COALESCE(Voided,0)=0 AND(Voided IS NULL OR IsInvoice=0 OR FiscalType NOT IN('FT','FR','NC','ND') OR Total IS NULL),1,0)) IncompleteDocuments
      FROM selected GROUP BY Currency ORDER BY Currency;
      SELECT DISTINCT YEAR(DocumentDate) FROM(SELECT f.DATA DocumentDate,UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) Currency,
        CAST(f.TOTAL AS DECIMAL(38,12)) Total,f.ANULADA Voided,
        UPPER(TRIM(COALESCE(t.SAFTInvoiceType,''))) FiscalType,
        IF(UPPER(TRIM(COALESCE(t.SAFTSourceDocuments,''))) IN ('SALESINVOICES','FE'),1,0) IsInvoice
      FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID
      WHERE f.ID>0 AND f.NUMERO>0 AND f.TIPO_ID IN @VisibleTypeIds
        AND UPPER(TRIM(COALESCE(t.SAFTInvoiceType,''))) NOT IN ('RC','RG')
        AND(UPPER(TRIM(COALESCE(t.SAFTSourceDocuments,''))) IN ('SALESINVOICES','FE') OR t.ID IS NULL
          OR(COALESCE(t.ModuloVendas,0)<>0 AND UPPER(TRIM(COALESCE(t.SAFTSourceDocuments,''))) NOT IN
            ('MOVEMENTOFGOODS','WORKINGDOCUMENTS','PAYMENTS','PURCHASEINVOICES','INTERNALDOCUMENTS','RH')))) originals WHERE YEAR(DocumentDate) BETWEEN 1000 AND 9998 ORDER BY 1 DESC;
      """, new { From = period.From, Until = period.To.AddDays(1), VisibleTypeIds = visibleTypeIds }, tx,
      cancellationToken: cancellationToken)).ConfigureAwait(false);
  // Result sets must be read in order: currency rows first, then years.
  var rows = (await grid.ReadAsync<IndicatorRow>().ConfigureAwait(false)).ToArray();
  var values = rows.Select(row => new IndicatorCurrencySales(row.Currency, row.Total, row.Documents,
      row.CreditNotes, row.VoidedDocuments, row.IncompleteDocuments)).ToArray();
  var years = (await grid.ReadAsync<int>().ConfigureAwait(false)).AsList();
  // Commits after both result sets have been read from the grid.
  await tx.CommitAsync(cancellationToken).ConfigureAwait(false);

  var messages = new List<string> {
   "Totais históricos dos documentos de venda SalesInvoices e FE (FT, FR, ND e NC). As NC são deduzidas. Inclui os impostos e encargos guardados.",
   "Anulados, rascunhos, recibos e documentos de trabalho não entram nas vendas. As moedas permanecem separadas; este valor não é um resultado contabilístico."
  };
  // Mirrors the SQL rule: any incomplete document means that currency's total is NULL, not a
  // partial subtotal.
  if (values.Any(v => v.IncompleteDocuments > 0))
      messages.Add("Há documentos com classificação, estado ou total desconhecidos. O total da moeda afectada fica indisponível; não foi apresentado um subtotal incompleto como total final.");
  // Blank currencies are reported separately rather than treated as a default currency.
  if (values.Any(v => string.IsNullOrWhiteSpace(v.Currency)))
      messages.Add("Há documentos sem moeda identificada; não são apresentados como valores em Kz ou noutra moeda.");
  return new ManagementIndicatorsResult(period, values, years, DateTimeOffset.UtcNow, messages);
 }
 /// <summary>
 /// Dapper maps the first result set onto this by column name. Total is nullable so a NULL currency
 /// total reaches the result unchanged.
 /// </summary>
 private sealed class IndicatorRow
 {
  public string Currency { get; init; } = "";
  public decimal? Total { get; init; }
  public long Documents { get; init; }
  public long CreditNotes { get; init; }
  public long VoidedDocuments { get; init; }
  public long IncompleteDocuments { get; init; }
 }
}
