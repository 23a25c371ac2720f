/*
 * Supports the document operations service with idempotent operation bookkeeping, audit rows, text
 * length checks, failure exceptions and the private row shapes that Dapper queries map into.
 * Replay and RecordOperation work as a pair inside the caller's transaction: Replay looks up an
 * operation id and returns nothing, returns the stored result when the request hash matches, or
 * throws a conflict, while RecordOperation stores the hash and serialized result for later
 * replays. Audit writes before, after and source snapshots together with the process's Windows
 * identity, the machine name and the database account. Validation and conflict errors travel as
 * DocumentFailure exceptions that carry a DocumentSaveStatus.
 */
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    /// <summary>
    /// Shared by every serialize and deserialize call here, so results and snapshots are read back
    /// with the same settings they were written with; case-insensitive names let stored JSON bind
    /// even if property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns null when the operation id has never been recorded, so the caller runs the
    /// operation; returns the earlier result when the same id arrives with the same request hash;
    /// throws a conflict when the id was used with different data or the stored result cannot be
    /// read.
    /// </summary>
    private static async Task<OperationResult?> Replay(DbConnection cn, DbTransaction tx, Guid operation, string hash, CancellationToken ct)
    {
        // The id is formatted with "D", as in RecordOperation and Audit, so lookups match the
        // stored text; HEX() turns the stored binary hash back into uppercase hexadecimal for
        // comparison.
        OperationRow? row = await cn.QuerySingleOrDefaultAsync<OperationRow>(new CommandDefinition("SELECT HEX(request_sha256) AS Hash,result_json AS Result FROM zenvitor_document_operations WHERE operation_id=@operation", new { operation = operation.ToString("D") }, tx, cancellationToken: ct));
        // The comparison is ordinal, so the caller's hash must be uppercase hex to match what
        // HEX() returns; for example, a lowercase "ab12…" never equals "AB12…" and would raise a
        // conflict on a genuine retry.
        if (row == null) return null; if (!row.Hash.Equals(hash, StringComparison.Ordinal)) throw Conflict("Esta chave de operação já foi usada com outros dados. Releia antes de repetir.");
        // A stored result that deserializes to null is treated as a conflict rather than returned,
        // so callers never receive a null result for a known operation.
        return JsonSerializer.Deserialize<OperationResult>(row.Result, Json) ?? throw Conflict("Não foi possível reconciliar a operação anterior.");
    }
    /// <summary>
    /// Writes the row that Replay later reads: UNHEX stores the hex hash as binary, the result is
    /// stored as JSON, and UTC_TIMESTAMP(6) keeps microsecond precision; it uses the caller's
    /// transaction, so the record commits or rolls back with the operation itself.
    /// </summary>
    private static Task RecordOperation(DbConnection cn, DbTransaction tx, Guid operation, string kind, string hash, OperationResult result, CancellationToken ct) => cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_document_operations(operation_id,event_kind,request_sha256,result_json,recorded_at_utc) VALUES(@operation,@kind,UNHEX(@hash),@result,UTC_TIMESTAMP(6))", new { operation = operation.ToString("D"), kind, hash, result = JsonSerializer.Serialize(result, Json) }, tx, cancellationToken: ct));
    /// <summary>
    /// Adds one audit row per call inside the caller's transaction. A null before or sources
    /// becomes SQL NULL, while after is always passed through the serializer.
    /// </summary>
    private static Task Audit(DbConnection cn, DbTransaction tx, long id, Guid operation, string kind, int? actor, CommercialDocument? before, CommercialDocument? after, IReadOnlyList<CommercialDocument>? sources, CancellationToken ct)
    {
        // CURRENT_USER() and UTC_TIMESTAMP(6) are evaluated by the server, so the database account
        // and time come from MySQL while the Windows account and terminal come from this process.
        const string sql = @"INSERT INTO zenvitor_document_audit(draft_id,operation_id,event_kind,actor_operator_id,actor_windows,terminal,database_principal,recorded_at_utc,before_json,after_json,source_json)
VALUES(@id,@operation,@kind,@actor,@windows,@terminal,CURRENT_USER(),UTC_TIMESTAMP(6),@before,@after,@sources);";
        // The Windows identity is built as domain and user name joined by a backslash, and the
        // terminal is the local machine name.
        return cn.ExecuteAsync(new CommandDefinition(sql, new { id, operation = operation.ToString("D"), kind, actor, windows = Environment.UserDomainName + "\\" + Environment.UserName, terminal = Environment.MachineName, before = before == null ? null : JsonSerializer.Serialize(before, Json), after = JsonSerializer.Serialize(after, Json), sources = sources == null ? null : JsonSerializer.Serialize(sources, Json) }, tx, cancellationToken: ct));
    }
    /// <summary>
    /// Rejects null and any value longer than maximum; an empty string passes. For example, with
    /// maximum 50 a 51-character value throws a validation failure naming the field.
    /// </summary>
    private static void Text(string? value, int maximum, string field)
    { if (value is null || value.Length > maximum) throw Invalid("O campo " + field + " excede o limite de " + maximum.ToString(CultureInfo.InvariantCulture) + " caracteres."); }
    /// <summary>
    /// Wraps the message as a validation failure so callers can map it to
    /// DocumentSaveStatus.ValidationFailed.
    /// </summary>
    private static DocumentFailure Invalid(string message) => new(DocumentSaveStatus.ValidationFailed, message);
    /// <summary>
    /// Wraps the message as a conflict, used by Replay for reused operation ids and unreadable
    /// stored results.
    /// </summary>
    private static DocumentFailure Conflict(string message) => new(DocumentSaveStatus.Conflict, message);
    /// <summary>
    /// Exception that carries the save status alongside the message, so one catch can report either
    /// a validation failure or a conflict.
    /// </summary>
    private sealed class DocumentFailure(DocumentSaveStatus status, string message) : Exception(message) { public DocumentSaveStatus Status => status; }
    /// <summary>
    /// Ids and Versions are serialized together as the stored result_json and handed back unchanged
    /// on replay.
    /// </summary>
    private sealed record OperationResult(IReadOnlyList<long> Ids, IReadOnlyList<long> Versions);
    /// <summary>
    /// Property names match the Hash and Result aliases in Replay's query, which is how Dapper
    /// fills them.
    /// </summary>
    private sealed class OperationRow { public string Hash { get; init; } = ""; public string Result { get; init; } = ""; }
    private sealed class EntitySnapshot { public string Name { get; init; } = ""; public string TaxId { get; init; } = ""; public string Address { get; init; } = ""; public string Phone { get; init; } = ""; public string Email { get; init; } = ""; }
    /// <summary>
    /// IsPurchase and AllowsNegativeQuantity are read as numbers rather than bool.
    /// </summary>
    private sealed class TypeRow { public int Id { get; init; } public string Code { get; init; } = ""; public string Name { get; init; } = ""; public long IsPurchase { get; init; } public string SourceDocuments { get; init; } = ""; public string FiscalInvoiceType { get; init; } = ""; public long AllowsNegativeQuantity { get; init; } public int? TransformationTargetId { get; init; } public int? TransformationOriginId { get; init; } public int? TransformationWarehouseId { get; init; } }
    private sealed class CurrencyRow { public string Code { get; init; } = ""; public int Decimals { get; init; } }
    private sealed class DocumentEntityRow { public int Id { get; init; } public string Code { get; init; } = ""; public string Name { get; init; } = ""; public string TaxId { get; init; } = ""; public string Address { get; init; } = ""; public string Phone { get; init; } = ""; public string Email { get; init; } = ""; public string CurrencyCode { get; init; } = ""; public int? PaymentTermsId { get; init; } public int? PaymentMethodId { get; init; } public decimal DiscountPercent { get; init; } }
    private sealed class ArticleRow { public int Id { get; init; } public string Code { get; init; } = ""; public string Name { get; init; } = ""; public string Unit { get; init; } = ""; public int? UnitId { get; init; } public decimal? UnitFactor { get; init; } public decimal? Price { get; init; } public decimal? OldPrice { get; init; } public decimal? DiscountPercent { get; init; } public string? TaxDefinitionId { get; init; } public decimal? TaxRate { get; init; } public string? MeasureUnit { get; init; } public decimal RequestedPrice { get; init; } public string PriceState { get; init; } = ""; public string PriceWarning { get; init; } = ""; }
    /// <summary>
    /// The search reads the catalogue's net price of the list (RequestedPrice). A row with no
    /// price in the list ("missing") gets no price, so the editor adds no line for it. With prices
    /// entered with tax, the line price is that net price with the article's tax added.
    /// </summary>
    private static class DocumentArticleMapper
    {
        /// <summary>
        /// The price passed positionally is the entry price: the net price with tax added when
        /// pricesIncludeTax is set, otherwise the net price itself; NetPrice always keeps the
        /// untaxed value.
        /// </summary>
        public static DocumentArticleOption ToArticleOption(ArticleRow row, int? warehouse, int? priceList, int tier, bool pricesIncludeTax)
        {
            decimal? net = row.PriceState == "missing" ? null : row.RequestedPrice;
            // A missing tax rate is passed as 0, and a missing measure unit becomes an empty
            // string; when pricesIncludeTax is false, the positional price and NetPrice are the
            // same value.
            return new(row.Id, row.Code, row.Name, row.MeasureUnit ?? "", net is { } price && pricesIncludeTax ? DocumentCatalogPricing.ToEntryPrice(price, row.TaxRate ?? 0m, true) : net, row.TaxDefinitionId, row.TaxRate, warehouse, 0m)
            { NetPrice = net, PriceListId = priceList, PriceTier = tier, PricesIncludeTax = pricesIncludeTax, PriceWarning = row.PriceWarning };
        }
    }

    /// <summary>
    /// RowVersion is read with the draft's header and preview JSON.
    /// </summary>
    private sealed class DraftRow { public long Id { get; init; } public long RowVersion { get; init; } public string HeaderJson { get; init; } = ""; public string PreviewJson { get; init; } = ""; public string State { get; init; } = ""; }
    /// <summary>
    /// UnitPrice and Quantity are read as columns next to the line's JSON.
    /// </summary>
    private sealed class StoredDraftLine { public decimal UnitPrice { get; init; } public decimal Quantity { get; init; } public string Json { get; init; } = ""; }
    private sealed class DocumentListRow { public int Storage { get; init; } public long Id { get; init; } public string TypeCode { get; init; } = ""; public string TypeName { get; init; } = ""; public DateTime Date { get; init; } public string? Number { get; init; } public string EntityName { get; init; } = ""; public string EntityTaxId { get; init; } = ""; public string CommercialEntityName { get; init; } = ""; public string CurrencyCode { get; init; } = ""; public decimal? Total { get; init; } public string State { get; init; } = ""; }
    /// <summary>
    /// Each of Total, Tax, Discount, Paid and Charges also has a text form (RawTotal, RawTax and so
    /// on) read next to the decimal.
    /// </summary>
    private sealed class LegacyHeaderRow { public int Id { get; init; } public int? TypeId { get; init; } public string TypeCode { get; init; } = ""; public string TypeName { get; init; } = ""; public string? Number { get; init; } public DateTime? Date { get; init; } public DateTime? DueDate { get; init; } public int Installments { get; init; } public int? EntityId { get; init; } public string EntityName { get; init; } = ""; public string TaxId { get; init; } = ""; public string Address { get; init; } = ""; public string District { get; init; } = ""; public string PostalCode { get; init; } = ""; public string Phone { get; init; } = ""; public string Email { get; init; } = ""; public string CurrencyCode { get; init; } = ""; public int? CommercialEntityId { get; init; } public int? LocalityId { get; init; } public int? ProvinceId { get; init; } public int? CountryId { get; init; } public int? WarehouseId { get; init; } public decimal? ExchangeRate { get; init; } public string ExternalReference { get; init; } = ""; public string Notes { get; init; } = ""; public int? LegacyPaymentDays { get; init; } public int? PaymentMethodId { get; init; } public int? ProjectId { get; init; } public int? SalespersonId { get; init; } public int? LegacyVehicleId { get; init; } public decimal? Discount { get; init; } public decimal? Charges { get; init; } public int IsVoided { get; init; } public int? DestinationId { get; init; } public int? FiscalModeId { get; init; } public decimal? Total { get; init; } public decimal? Tax { get; init; } public decimal? TotalDiscount { get; init; } public decimal? Paid { get; init; } public string? RawTotal { get; init; } public string? RawTax { get; init; } public string? RawDiscount { get; init; } public string? RawPaid { get; init; } public string? RawCharges { get; init; } }
    /// <summary>
    /// UnitPrice, Quantity and Total each have a text form read next to the decimal; StoredTotal,
    /// StoredTax and StoredDiscount are the line amounts as read from storage.
    /// </summary>
    private sealed class LegacyLineRow { public int Id { get; init; } public int? ArticleId { get; init; } public int? Position { get; init; } public string? Code { get; init; } public string Description { get; init; } = ""; public string Unit { get; init; } = ""; public string Notes { get; init; } = ""; public string Lot { get; init; } = ""; public string Color { get; init; } = ""; public string SerialNumber { get; init; } = ""; public int? UnitId { get; init; } public decimal? UnitFactor { get; init; } public decimal? Quantity { get; init; } public decimal? UnitPrice { get; init; } public decimal? Discount { get; init; } public decimal? TaxRate { get; init; } public int? TaxId { get; init; } public decimal? Withholding { get; init; } public int? WarehouseId { get; init; } public int? SalespersonId { get; init; } public DateTime? DeliveryDate { get; init; } public int IsRemoved { get; init; } public decimal? StoredTotal { get; init; } public decimal? StoredTax { get; init; } public decimal? StoredDiscount { get; init; } public decimal? DeliveredQuantity { get; init; } public string? RawUnitPrice { get; init; } public string? RawQuantity { get; init; } public string? RawTotal { get; init; } }
    /// <summary>
    /// Groups the access snapshot with the header, whether creation is still needed, and a series
    /// stamp.
    /// </summary>
    private sealed record WriteAccess(LegacyDocumentAccessPolicy.Snapshot Access, DocumentHeader Header, bool RequiresCreation, string SeriesStamp);
    private sealed class AgtStatusRow { public long Id { get; init; } public int? SyncState { get; init; } public string? Response { get; init; } public string? SourceDocuments { get; init; } }
    private sealed class PrintIssuerFields { public string TaxId { get; init; } = ""; public string Telephone { get; init; } = ""; public string Email { get; init; } = ""; }
    private sealed class DefaultEntityRow { public int Id { get; init; } public string Code { get; init; } = ""; public string Name { get; init; } = ""; public string TaxId { get; init; } = ""; public int? LocalityId { get; init; } public int? ProvinceId { get; init; } public int? CountryId { get; init; } public string Address { get; init; } = ""; public string Phone { get; init; } = ""; public string Email { get; init; } = ""; public string CurrencyCode { get; init; } = ""; public int? PaymentTermsId { get; init; } public int? PaymentMethodId { get; init; } public decimal DiscountPercent { get; init; } public string AddressDistrict { get; init; } = ""; public string PostalCode { get; init; } = ""; public string LocalityName { get; init; } = ""; public string ProvinceName { get; init; } = ""; public string CountryName { get; init; } = ""; }
    private sealed class DefaultTypeRow { public int Id { get; init; } public string Code { get; init; } = ""; public string Name { get; init; } = ""; public int? EntityId { get; init; } public int? WarehouseId { get; init; } }
    private sealed class DefaultAddressRow { public int Id { get; init; } public string Address { get; init; } = ""; public string District { get; init; } = ""; public string PostalCode { get; init; } = ""; public string LocalityName { get; init; } = ""; public string ProvinceName { get; init; } = ""; public string CountryName { get; init; } = ""; public string? CurrencyCode { get; init; } }
    /// <summary>
    /// The parameterless constructor lets Dapper build the record from rows; the two-argument
    /// constructor leaves SourceStorage at 0.
    /// </summary>
    private sealed record OriginLink { public OriginLink() { } public OriginLink(long destinationId, long sourceId) { DestinationId = destinationId; SourceId = sourceId; } public long DestinationId { get; init; } public long SourceId { get; init; } public int SourceStorage { get; init; } }
    /// <summary>
    /// OriginIds is read as a single string, not as a list of ids.
    /// </summary>
    private sealed class DraftOriginHeader { public long Id { get; init; } public string? OriginIds { get; init; } }
    private sealed class OriginRow { public long Id { get; init; } public string? TypeCode { get; init; } public string? Number { get; init; } public DateTime? Date { get; init; } public string? EntityName { get; init; } public string? CurrencyCode { get; init; } public decimal? Total { get; init; } }
    private sealed partial record TransformLine(CommercialDocument Source, DocumentLine Original, DocumentLine Copy, DocumentHeader Header, string GroupKey, bool ReapplyRounding); }
