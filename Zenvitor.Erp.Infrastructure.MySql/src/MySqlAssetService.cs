/*
 * Stores assets, their absolute meter readings (hours and kilometres) and their maintenance
 * entries in MySQL, and writes an audit row for every change. Read methods open a connection per
 * call, map rows with Dapper and rethrow database errors as InvalidOperationException with a
 * user-facing message. Write methods first check the edit flag set at construction and the
 * validation rules. They then lock the asset row inside a ReadCommitted transaction, apply their
 * checks, write the change and its audit row together, and commit. Database failures are turned
 * into AssetSaveResult statuses rather than thrown. Reading and maintenance additions carry an
 * operation id and a SHA-256 of the request in the audit table, so a repeated submission returns
 * the earlier record instead of a duplicate.
 */
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>Regista propriedade, contadores absolutos e manutenções.</summary>
public sealed class MySqlAssetService : IAssetOperationsService
{
    /// <summary>
    /// Source of connections; every public method opens and disposes its own connection from it.
    /// </summary>
    private IDbConnectionFactory factory;
    /// <summary>
    /// Fixed at construction; each of the three write methods returns NotAuthorized before touching
    /// the database when it is false.
    /// </summary>
    private bool canEdit;
    public const int MaximumAssets = 200;
    /// <summary>
    /// Row cap for the reading and maintenance history lists.
    /// </summary>
    public const int MaximumHistory = 500;
    /// <summary>
    /// Shared SELECT for the asset list and the single asset. When the owner row is missing or its
    /// name is empty, NULLIF makes the name NULL, so a label with the owner id is used instead;
    /// with no owner id at all, CONCAT yields NULL and the result is ''. Current counters come from
    /// the latest reading of meter_kind 0 (CurrentHours) and 1 (CurrentKilometres), with ties on
    /// occurred_at broken by the higher id. The three next-due columns are all taken from the same
    /// latest maintenance row, even where that row holds NULL.
    /// </summary>
    private const string Projection = """
SELECT a.id AS Id,a.code AS Code,a.name AS Name,a.asset_kind AS Kind,a.registration AS Registration,
       a.manufacturer AS Manufacturer,a.model AS Model,a.serial_number AS SerialNumber,
       a.owner_entity_id AS OwnerEntityId,
       COALESCE(NULLIF(o.NOME,''),CONCAT('Entidade legada #',a.owner_entity_id),'') AS OwnerName,
       a.location AS Location,a.is_active AS IsActive,a.row_version AS RowVersion,a.legacy_vehicle_id AS LegacyVehicleId,
       (SELECT r.reading_value FROM zenvitor_asset_meter_readings r WHERE r.asset_id=a.id AND r.meter_kind=0 ORDER BY r.occurred_at DESC,r.id DESC LIMIT 1) AS CurrentHours,
       (SELECT r.reading_value FROM zenvitor_asset_meter_readings r WHERE r.asset_id=a.id AND r.meter_kind=1 ORDER BY r.occurred_at DESC,r.id DESC LIMIT 1) AS CurrentKilometres,
       (SELECT m.next_due_date FROM zenvitor_asset_maintenance m WHERE m.asset_id=a.id ORDER BY m.occurred_at DESC,m.id DESC LIMIT 1) AS NextDueDate,
       (SELECT m.next_due_hours FROM zenvitor_asset_maintenance m WHERE m.asset_id=a.id ORDER BY m.occurred_at DESC,m.id DESC LIMIT 1) AS NextDueHours,
       (SELECT m.next_due_kilometres FROM zenvitor_asset_maintenance m WHERE m.asset_id=a.id ORDER BY m.occurred_at DESC,m.id DESC LIMIT 1) AS NextDueKilometres
FROM zenvitor_assets a LEFT JOIN clientes o ON o.ID=a.owner_entity_id
""";

    /// <summary>
    /// Editing is off unless the caller enables it.
    /// </summary>
    public MySqlAssetService(IDbConnectionFactory factory, bool editingEnabled = false)
    { this.factory = factory; canEdit = editingEnabled; }

    public bool CanEditAssets => canEdit;

    public async Task<IReadOnlyList<AssetRecord>> GetAssetsAsync(string search,CancellationToken cancellationToken=default)
    {
        // Throws for a null or over-long search before any connection is opened.
        CheckSearch(search);
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Only errors raised inside the query are rewrapped; the connection is opened before the
        // try.
        try{return (await connection.QueryAsync<AssetRecord>(new CommandDefinition(Projection+
            " WHERE @empty=1 OR a.code LIKE @search ESCAPE '!' OR a.name LIKE @search ESCAPE '!'\n"+
            "    OR COALESCE(a.registration,'') LIKE @search ESCAPE '!' OR a.serial_number LIKE @search ESCAPE '!'\n"+
            " ORDER BY a.code,a.id LIMIT @maximum;",new{empty=string.IsNullOrWhiteSpace(search)?1:0,
            search=MySqlOperationsReader.SearchPattern(search),maximum=MaximumAssets},null,null,null,CommandFlags.Buffered,cancellationToken))).AsList();}
        catch (DbException) { throw new InvalidOperationException("Não foi possível consultar os activos. Confirme os acessos e a actualização da base no Administrador."); }
    }

    /// <summary>
    /// Non-positive ids return null without a round trip. A missing asset also yields null.
    /// </summary>
    public async Task<AssetRecord?> GetAssetAsync(int assetId, CancellationToken cancellationToken = default)
    {
        if (assetId <= 0) return null;
        await using var connection = await factory.OpenConnectionAsync(cancellationToken);
        try{return await connection.QuerySingleOrDefaultAsync<AssetRecord>(new CommandDefinition(Projection+" WHERE a.id=@assetId;",
            new {assetId},null,null,null,CommandFlags.Buffered,cancellationToken));}
        catch(DbException){throw new InvalidOperationException("Não foi possível consultar a ficha do activo. Confirme a ligação e a actualização da base.");}
    }

    /// <summary>
    /// Lists owner candidates from clientes, skipping ids of 0 or below, annulled entries and blank
    /// names. Matches name, code or NIF with the same empty and escape scheme as the asset search,
    /// with a fixed limit of 100. ParentId is always NULL here.
    /// </summary>
    public async Task<IReadOnlyList<EntityCatalogOption>> GetOwnersAsync(string search,CancellationToken cancellationToken=default)
    {
        CheckSearch(search);
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        try{return (await connection.QueryAsync<EntityCatalogOption>(new CommandDefinition("""
SELECT ID AS Id,COALESCE(CODIGO,'') AS Code,TRIM(NOME) AS Name,NULL AS ParentId FROM clientes
WHERE ID>0 AND ClienteAnulado=0 AND TRIM(COALESCE(NOME,''))<>''
  AND (@empty=1 OR NOME LIKE @search ESCAPE '!' OR COALESCE(CODIGO,'') LIKE @search ESCAPE '!' OR COALESCE(NIF,'') LIKE @search ESCAPE '!')
ORDER BY NOME,ID LIMIT 100;
""",new{empty=string.IsNullOrWhiteSpace(search)?1:0,search=MySqlOperationsReader.SearchPattern(search)},null,null,null,
            CommandFlags.Buffered,cancellationToken))).AsList();}
        catch(DbException){throw new InvalidOperationException("Não foi possível consultar as entidades proprietárias. Confirme os acessos no Administrador.");}
    }

    /// <summary>
    /// Inserts when draft.Id is 0 or less and updates otherwise, using optimistic concurrency on
    /// row_version. The asset-only audit row carries no operation id.
    /// </summary>
    public async Task<AssetSaveResult> SaveAssetAsync(AssetDraft draft, long? originalVersion,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(draft);cancellationToken.ThrowIfCancellationRequested();
        if(!CanEditAssets) return NotAuthorized();
        // Validation returns an error message, or null when the draft passes.
        var rule=AssetValidation.Validate(draft,originalVersion); if(rule!=null) return Invalid(rule);
        // The normalized values are used for the no-change comparison, the write and the audit
        // JSON alike.
        var values=Normalize(draft);
        // Inside this try, error 1062 (duplicate key) is reported as a code clash, access-denied
        // errors become NotAuthorized and any other DbException becomes Unavailable. Each early
        // return disposes the transaction without committing, so nothing is written.
        try
        {
            await using var connection=await factory.OpenConnectionAsync(cancellationToken);
            await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,cancellationToken);
            // FOR UPDATE holds the row until commit, so two saves of the same asset run one after
            // the other.
            var current=values.Id>0?await ReadLockedAsync(connection,transaction,values.Id,cancellationToken):null;
            // Example: the caller opened version 3 and someone else saved version 4; since 4≠3
            // this returns Conflict. A deleted row also gives Conflict.
            if(values.Id>0 && (current is null || current.RowVersion!=originalVersion))
                return new AssetSaveResult(AssetSaveStatus.Conflict,"A ficha foi alterada ou já não está disponível. Reabra-a antes de guardar.",null,null);
            // The owner is checked only when one is set and it differs from the stored owner, or
            // when the asset is new.
            if(values.OwnerEntityId is not null && (current is null || current.OwnerEntityId != values.OwnerEntityId))
            {
                // Returns null when there is no such row and 0 when the entry is annulled or
                // unnamed; both fail the check below. FOR SHARE stops the owner row from changing
                // before commit.
                var exists=await connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
                    "SELECT CASE WHEN ClienteAnulado=0 AND TRIM(COALESCE(NOME,''))<>'' THEN 1 ELSE 0 END FROM clientes WHERE ID=@ownerId FOR SHARE;",
                    new{ownerId=values.OwnerEntityId},transaction,null,null,CommandFlags.Buffered,cancellationToken));
                if(exists!=1) return Invalid("Seleccione uma entidade proprietária existente e activa.");
            }
            // A vehicle cannot become another kind once kilometre readings or kilometre due values
            // point at it.
            if(current is not null && current.Kind==AssetKind.Vehicle && values.Kind!=AssetKind.Vehicle)
            {
                var mileageLinked=await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT EXISTS(SELECT 1 FROM zenvitor_asset_meter_readings WHERE asset_id=@id AND meter_kind=1)\n    OR EXISTS(SELECT 1 FROM zenvitor_asset_maintenance WHERE asset_id=@id AND next_due_kilometres IS NOT NULL);",
                    new{id=values.Id},transaction,null,null,CommandFlags.Buffered,cancellationToken));
                if(mileageLinked!=0) return Invalid("Este veículo já tem histórico em quilómetros. O tipo não pode ser alterado para equipamento ou gerador.");
            }
            // Record equality of the stored values with the normalized draft means nothing
            // changed. In that case it returns Saved with the current version, and writes neither
            // the row nor an audit entry.
            if(current is not null && current.ToDraft()==values)
                return new AssetSaveResult(AssetSaveStatus.Saved,"A ficha já contém estes dados.",current.Id,current.RowVersion);
            // Guards the increment below from overflowing.
            if(current?.RowVersion == long.MaxValue) return Invalid("A versão deste activo atingiu o limite. Contacte o Administrador.");
            // Predicts the stored version: the INSERT writes the literal 1 and the UPDATE writes
            // row_version+1, so the returned version matches what the database holds.
            var version=current is null ? 1 : current.RowVersion+1;
            int id;
            if(current is null)
            {
                await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO zenvitor_assets (code,name,asset_kind,registration,manufacturer,model,serial_number,owner_entity_id,location,is_active,row_version,created_at_utc,updated_at_utc)
VALUES (@Code,@Name,@Kind,@Registration,@Manufacturer,@Model,@SerialNumber,@OwnerEntityId,@Location,@IsActive,1,UTC_TIMESTAMP(6),UTC_TIMESTAMP(6));
""",values,transaction,null,null,CommandFlags.Buffered,cancellationToken));
                // LAST_INSERT_ID is scoped to this connection, so it returns the id generated by
                // the INSERT just above.
                id=await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT LAST_INSERT_ID();",null,transaction,null,null,
                    CommandFlags.Buffered,cancellationToken));
            }
            else
            {
                await connection.ExecuteAsync(new CommandDefinition("""
UPDATE zenvitor_assets SET code=@Code,name=@Name,asset_kind=@Kind,registration=@Registration,manufacturer=@Manufacturer,model=@Model,
    serial_number=@SerialNumber,owner_entity_id=@OwnerEntityId,location=@Location,is_active=@IsActive,row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6)
WHERE id=@Id;
""",values,transaction,null,null,CommandFlags.Buffered,cancellationToken));
                // An update keeps the caller's id.
                id=values.Id;
            }
            // The audit record id is the asset id itself. Before-JSON is null on creation, and
            // after-JSON carries the assigned id and new version.
            await WriteAuditAsync(connection,transaction,id,current is null ? "Asset.Created" : "Asset.Updated",id,null,null,
                current is null ? null : JsonSerializer.Serialize(new{Values=current.ToDraft(),RowVersion=current.RowVersion}),
                JsonSerializer.Serialize(new { Values=values with{Id=id},RowVersion=version }),cancellationToken);
            // Only reached after every check has passed; the save result is returned only after a
            // successful commit.
            await transaction.CommitAsync(cancellationToken);
            return new AssetSaveResult(AssetSaveStatus.Saved,"Ficha do activo guardada.",id,version);
        }
        catch(MySqlException exception)when(exception.Number==1062)
        { return new AssetSaveResult(AssetSaveStatus.Conflict,"O código indicado já pertence a outro activo. Pesquise o código ou escolha outro.",null,null); }
        catch(MySqlException exception)when(IsDenied(exception)) { return NotAuthorized(); }
        catch(DbException) { return Unavailable(); }
    }

    /// <summary>
    /// Newest first, capped at MaximumHistory; a non-positive id returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AssetMeterReading>> GetMeterReadingsAsync(int assetId, CancellationToken cancellationToken = default)
    {
        if (assetId <= 0) return [];
        await using var connection = await factory.OpenConnectionAsync(cancellationToken);
        // RecordedAtUtc comes from UTC_TIMESTAMP, so its kind is set to Utc after mapping.
        try { return (await connection.QueryAsync<AssetMeterReading>(new CommandDefinition("""
SELECT id AS Id,asset_id AS AssetId,meter_kind AS Kind,occurred_at AS OccurredAt,reading_value AS Value,
       actor_windows AS Author,recorded_at_utc AS RecordedAtUtc
FROM zenvitor_asset_meter_readings WHERE asset_id=@assetId ORDER BY occurred_at DESC,id DESC LIMIT @maximum;
""",new{assetId,maximum=MaximumHistory},null,null,null,CommandFlags.Buffered,cancellationToken))).Select(row=>row with{RecordedAtUtc=DateTime.SpecifyKind(row.RecordedAtUtc,DateTimeKind.Utc)}).ToArray();}
        catch(DbException){throw new InvalidOperationException("Não foi possível consultar as leituras deste activo.");}
    }

    /// <summary>
    /// Adds one absolute counter value. A repeated OperationId is answered from the audit table
    /// instead of inserting again.
    /// </summary>
    public async Task<AssetSaveResult> AddMeterReadingAsync(int assetId, AssetMeterDraft draft,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(draft);cancellationToken.ThrowIfCancellationRequested();
        if(!CanEditAssets) return NotAuthorized();
        var rule=AssetValidation.Validate(assetId,draft); if(rule!=null) return Invalid(rule);
        // The truncated timestamp is used in the hash, in the checks and in the INSERT, so a retry
        // with the same input hashes the same way.
        var occurredAt=LocalDate(draft.OccurredAt);
        // The canonical request content; its hash identifies the request together with the
        // operation id.
        var operation=JsonSerializer.Serialize(new { AssetId=assetId,Kind=draft.Kind,OccurredAt=occurredAt.ToString("O",System.Globalization.CultureInfo.InvariantCulture),
            Value=draft.Value });
        var requestHash=Hash(operation);
        try
        {
            await using var connection=await factory.OpenConnectionAsync(cancellationToken);
            await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,cancellationToken);
            // Locking the asset first makes concurrent additions for the same asset wait here, so
            // the ordering checks below still hold at commit.
            var current=await ReadLockedAsync(connection,transaction,assetId,cancellationToken);
            // The repeat check comes before the active check, so a retry still gets its earlier
            // result after the asset is deactivated.
            var repeated=await FindOperationAsync(connection,transaction,draft.OperationId,cancellationToken);
            if(repeated!=null) return ExistingResult(repeated,assetId,"Meter.Added",requestHash);
            // Covers both a missing asset (null) and an inactive one.
            if(current?.IsActive!=true) return Invalid("O activo não está disponível ou está inactivo para novas leituras.");
            if(draft.Kind==AssetMeterKind.Kilometres && current.Kind!=AssetKind.Vehicle) return Invalid("A leitura em quilómetros só está disponível para veículos.");
            // Two readings of the same counter at the exact same instant are refused.
            var sameName=await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM zenvitor_asset_meter_readings WHERE asset_id=@assetId AND meter_kind=@kind AND occurred_at=@occurredAt;",
                new{assetId,kind=draft.Kind,occurredAt},transaction,null,null,CommandFlags.Buffered,cancellationToken));
            if(sameName!=0) return new AssetSaveResult(AssetSaveStatus.Conflict,"Já existe uma leitura deste contador nesta data e hora. Confirme o registo existente.",null,null);
            // Latest reading strictly before the new instant.
            var before=await CounterAtAsync(connection,transaction,assetId,draft.Kind,occurredAt,false,cancellationToken);
            // Earliest reading strictly after the new instant.
            var after=await connection.QuerySingleOrDefaultAsync<decimal?>(new CommandDefinition("""
SELECT reading_value FROM zenvitor_asset_meter_readings WHERE asset_id=@assetId AND meter_kind=@kind AND occurred_at>@occurredAt
ORDER BY occurred_at,id LIMIT 1;
""",new{assetId,kind=draft.Kind,occurredAt},transaction,null,null,CommandFlags.Buffered,cancellationToken));
            // Readings must stay non-decreasing in time. Example: with 1200 before and 1350 after,
            // 1250 is accepted, while 1100 or 1400 is refused. Equal values are allowed.
            if((before is not null && draft.Value<before)||(after is not null && draft.Value>after))
                return Invalid("A leitura absoluta não pode recuar face à anterior nem ultrapassar uma leitura posterior já registada.");
            var author=ActorName();
            await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO zenvitor_asset_meter_readings (asset_id,meter_kind,occurred_at,reading_value,actor_windows,recorded_at_utc)
VALUES (@assetId,@kind,@occurredAt,@value,@actor,UTC_TIMESTAMP(6));
""",new{assetId,kind=draft.Kind,occurredAt,value=draft.Value,actor=author},transaction,null,null,CommandFlags.Buffered,cancellationToken));
            var readingId=await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT LAST_INSERT_ID();",null,transaction,null,null,CommandFlags.Buffered,cancellationToken));
            // Storing the operation id and hash here is what lets a later repeat be recognised by
            // FindOperationAsync.
            await WriteAuditAsync(connection,transaction,assetId,"Meter.Added",readingId,draft.OperationId,requestHash,null,operation,cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new AssetSaveResult(AssetSaveStatus.Saved,"Leitura absoluta registada.",readingId,null);
        }
        catch(MySqlException exception)when(exception.Number==1062)
        {
            // A duplicate key can come from a concurrent insert with the same operation id or the
            // same timestamp. The transaction is gone at this point, so the lookup runs on a fresh
            // connection.
            return await ResolveRetryAsync(draft.OperationId,assetId,"Meter.Added",requestHash,cancellationToken);
        }
        catch(MySqlException exception)when(IsDenied(exception)) { return NotAuthorized(); }
        catch(DbException) { return Unavailable(); }
    }

    /// <summary>
    /// Same ordering, cap and UTC tagging as the reading history.
    /// </summary>
    public async Task<IReadOnlyList<AssetMaintenanceRecord>> GetMaintenanceAsync(int assetId, CancellationToken cancellationToken = default)
    {
        if (assetId <= 0) return [];
        await using var connection = await factory.OpenConnectionAsync(cancellationToken);
        try { return (await connection.QueryAsync<AssetMaintenanceRecord>(new CommandDefinition("""
SELECT id AS Id,asset_id AS AssetId,occurred_at AS OccurredAt,subject AS Subject,note AS Note,
       next_due_date AS NextDueDate,next_due_hours AS NextDueHours,next_due_kilometres AS NextDueKilometres,
       actor_windows AS Author,recorded_at_utc AS RecordedAtUtc
FROM zenvitor_asset_maintenance WHERE asset_id=@assetId ORDER BY occurred_at DESC,id DESC LIMIT @maximum;
""",new{assetId,maximum=MaximumHistory},null,null,null,CommandFlags.Buffered,cancellationToken))).Select(row=>row with{RecordedAtUtc=DateTime.SpecifyKind(row.RecordedAtUtc,DateTimeKind.Utc)}).ToArray();}
        catch(DbException){throw new InvalidOperationException("Não foi possível consultar as manutenções deste activo.");}
    }

    /// <summary>
    /// Adds a maintenance entry with optional next-due date, hours and kilometres, using the same
    /// repeat handling as readings.
    /// </summary>
    public async Task<AssetSaveResult> AddMaintenanceAsync(int assetId, AssetMaintenanceDraft draft,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(draft);cancellationToken.ThrowIfCancellationRequested();
        if(!CanEditAssets) return NotAuthorized();
        var rule=AssetValidation.Validate(assetId,draft); if(rule!=null) return Invalid(rule);
        var occurredAt=LocalDate(draft.OccurredAt);
        // Keeps only the calendar date of the due date.
        DateTime? dueDate=draft.NextDueDate is null ? null : DateTime.SpecifyKind(draft.NextDueDate.Value.Date,DateTimeKind.Unspecified);
        // The subject is trimmed before hashing and storing; the note is kept as given.
        var subject=draft.Subject.Trim();
        // The due date is serialized as yyyy-MM-dd, so the hash does not depend on its time part
        // or kind.
        var operation=JsonSerializer.Serialize(new { AssetId=assetId,OccurredAt=occurredAt.ToString("O",System.Globalization.CultureInfo.InvariantCulture),
            Subject=subject,Note=draft.Note,NextDueDate=dueDate?.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),
            NextDueHours=draft.NextDueHours,NextDueKilometres=draft.NextDueKilometres });
        var requestHash=Hash(operation);
        try
        {
            await using var connection=await factory.OpenConnectionAsync(cancellationToken);
            await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,cancellationToken);
            var current=await ReadLockedAsync(connection,transaction,assetId,cancellationToken);
            var repeated=await FindOperationAsync(connection,transaction,draft.OperationId,cancellationToken);
            if(repeated!=null) return ExistingResult(repeated,assetId,"Maintenance.Added",requestHash);
            if(current?.IsActive!=true) return Invalid("O activo não está disponível ou está inactivo para novas manutenções.");
            if(draft.NextDueKilometres is not null && current.Kind!=AssetKind.Vehicle)
                return Invalid("A próxima revisão em quilómetros só está disponível para veículos.");
            // Inclusive, so a reading taken at the maintenance instant counts as already reached.
            var hours=await CounterAtAsync(connection,transaction,assetId,AssetMeterKind.Hours,occurredAt,true,cancellationToken);
            var kilometres=await CounterAtAsync(connection,transaction,assetId,AssetMeterKind.Kilometres,occurredAt,true,cancellationToken);
            // The comparisons are lifted over nullables and are false when either side is null, so
            // the check is skipped when no due value or no reading exists. Example: 1500 hours
            // recorded and NextDueHours 1400 is refused.
            if(draft.NextDueHours < hours || draft.NextDueKilometres < kilometres)
                return Invalid("O contador da próxima revisão não pode ser inferior à leitura já registada à data desta manutenção.");
            var author=ActorName();
            await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO zenvitor_asset_maintenance (asset_id,occurred_at,subject,note,next_due_date,next_due_hours,next_due_kilometres,actor_windows,recorded_at_utc)
VALUES (@assetId,@occurredAt,@subject,@note,@dueDate,@hours,@kilometres,@actor,UTC_TIMESTAMP(6));
""",new{assetId,occurredAt,subject,note=draft.Note,dueDate,hours=draft.NextDueHours,kilometres=draft.NextDueKilometres,actor=author},transaction,null,null,CommandFlags.Buffered,cancellationToken));
            var maintenanceId=await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT LAST_INSERT_ID();",null,transaction,null,null,CommandFlags.Buffered,cancellationToken));
            // Same audit shape as readings: no before-JSON, and the request JSON as after-JSON.
            await WriteAuditAsync(connection,transaction,assetId,"Maintenance.Added",maintenanceId,draft.OperationId,requestHash,null,operation,cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new AssetSaveResult(AssetSaveStatus.Saved,"Manutenção registada.",maintenanceId,null);
        }
        catch(MySqlException exception)when(exception.Number==1062)
        {
            return await ResolveRetryAsync(draft.OperationId,assetId,"Maintenance.Added",requestHash,cancellationToken);
        }
        catch(MySqlException exception)when(IsDenied(exception)) { return NotAuthorized(); }
        catch(DbException) { return Unavailable(); }
    }

    /// <summary>
    /// Returns the plain asset columns without owner name or counters, locked FOR UPDATE within the
    /// given transaction; null when the id is absent.
    /// </summary>
    private static Task<AssetRecord?> ReadLockedAsync(DbConnection connection,DbTransaction transaction,int assetId,CancellationToken cancellationToken)
        =>connection.QuerySingleOrDefaultAsync<AssetRecord>(new CommandDefinition("""
SELECT id AS Id,code AS Code,name AS Name,asset_kind AS Kind,registration AS Registration,manufacturer AS Manufacturer,model AS Model,
       serial_number AS SerialNumber,owner_entity_id AS OwnerEntityId,location AS Location,is_active AS IsActive,row_version AS RowVersion,legacy_vehicle_id AS LegacyVehicleId
FROM zenvitor_assets WHERE id=@assetId FOR UPDATE;
""",new{assetId},transaction,null,null,CommandFlags.Buffered,cancellationToken));

    /// <summary>
    /// Latest reading of one counter up to the given instant; inclusive selects &lt;= rather than
    /// &lt;. Ties on the timestamp go to the higher id, and null means no earlier reading.
    /// </summary>
    private static Task<decimal?> CounterAtAsync(DbConnection connection,DbTransaction transaction,int assetId,AssetMeterKind kind,DateTime occurredAt,bool inclusive,CancellationToken cancellationToken)
        =>connection.QuerySingleOrDefaultAsync<decimal?>(new CommandDefinition("SELECT reading_value FROM zenvitor_asset_meter_readings WHERE asset_id=@assetId AND meter_kind=@kind AND occurred_at"+
        (inclusive?"<=@occurredAt":"<@occurredAt")+" ORDER BY occurred_at DESC,id DESC LIMIT 1;",new{assetId,kind,occurredAt},transaction,null,null,CommandFlags.Buffered,cancellationToken));

    /// <summary>
    /// Also records the database name, the current database user, the machine name cut to 128
    /// characters and the OS user. Before and after strings are cast to JSON, and a null becomes
    /// SQL NULL.
    /// </summary>
    private static async Task WriteAuditAsync(DbConnection connection,DbTransaction transaction,int assetId,string eventKind,int recordId,
        Guid? operationId,string? requestHash,string? before,string? after,CancellationToken cancellationToken)
    {
        await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO zenvitor_asset_audit (asset_id,event_kind,record_id,operation_id,request_sha256,database_name,actor_windows,terminal,database_principal,recorded_at_utc,before_json,after_json)
VALUES (@assetId,@eventKind,@recordId,@operationId,@requestHash,DATABASE(),@actor,@terminal,CURRENT_USER(),UTC_TIMESTAMP(6),CAST(@before AS JSON),CAST(@after AS JSON));
""",new{assetId,eventKind,recordId,operationId=operationId?.ToString("D"),requestHash,actor=ActorName(),
            terminal=Limit(Environment.MachineName,128),before,after},transaction,null,null,CommandFlags.Buffered,cancellationToken));
    }

    /// <summary>
    /// The transaction is optional so ResolveRetryAsync can use it without one.
    /// </summary>
    private static Task<ExistingOperation?> FindOperationAsync(DbConnection connection,DbTransaction? transaction,Guid operationId,CancellationToken cancellationToken)
        =>connection.QuerySingleOrDefaultAsync<ExistingOperation>(new CommandDefinition("SELECT asset_id AS AssetId,event_kind AS EventKind,record_id AS RecordId,request_sha256 AS RequestHash FROM zenvitor_asset_audit WHERE operation_id=@operationId;",
            new{operationId=operationId.ToString("D")},transaction,null,null,CommandFlags.Buffered,cancellationToken));

    /// <summary>
    /// Opens a new connection because the failed one was disposed when the try block ended. Lookup
    /// errors are swallowed and fall through to the generic Conflict result.
    /// </summary>
    private async Task<AssetSaveResult> ResolveRetryAsync(Guid operationId,int assetId,string eventKind,string hash,CancellationToken cancellationToken)
    {
        try
        {
            await using var connection=await factory.OpenConnectionAsync(cancellationToken);
            if(await FindOperationAsync(connection,null,operationId,cancellationToken) is {} entry) return ExistingResult(entry,assetId,eventKind,hash);
        }
        catch(DbException) { }
        return new AssetSaveResult(AssetSaveStatus.Conflict,"Já existe um registo para esta operação ou data e hora. Actualize o histórico antes de repetir.",null,null);
    }

    /// <summary>
    /// An operation id counts as the same request only if the asset, event kind and request hash
    /// all match. A match returns Saved with the earlier record id.
    /// </summary>
    private static AssetSaveResult ExistingResult(ExistingOperation entry,int assetId,string eventKind,string hash)
    {
        if(entry.AssetId!=assetId||entry.EventKind!=eventKind||entry.RequestHash!=hash) return Invalid("A identificação desta operação já foi utilizada com outros dados. Inicie um novo registo.");
        return new AssetSaveResult(AssetSaveStatus.Saved,"Este registo já tinha sido guardado; não foi criado um duplicado.",entry.RecordId,null);
    }

    /// <summary>
    /// A blank registration becomes null. Manufacturer, model, serial number and location are
    /// trimmed, with null turned into "".
    /// </summary>
    private static AssetDraft Normalize(AssetDraft draft) => draft with {
        Code=draft.Code.Trim(),Name=draft.Name.Trim(),Registration=string.IsNullOrWhiteSpace(draft.Registration)?null:draft.Registration.Trim(),
        Manufacturer=draft.Manufacturer?.Trim()??"",Model=draft.Model?.Trim()??"",
        SerialNumber=draft.SerialNumber?.Trim()??"",Location=draft.Location?.Trim()??"" };
    /// <summary>
    /// Truncates to whole microseconds by dropping the last tick digit, so 12:00:00.1234567 becomes
    /// 12:00:00.1234560. Marks the value Unspecified so it is treated as wall-clock time.
    /// </summary>
    private static DateTime LocalDate(DateTime value)=>DateTime.SpecifyKind(new DateTime(value.Ticks-value.Ticks%10),DateTimeKind.Unspecified);
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string payload)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    private static string ActorName()=>Limit((OperatingSystem.IsWindows()?"Windows:":"OS:")+Environment.UserDomainName+"\\"+Environment.UserName,256);
    /// <summary>
    /// Cuts by UTF-16 code units, not by characters.
    /// </summary>
    private static string Limit(string value,int maximum)=>value.Length<=maximum?value:value[..maximum];
    /// <summary>
    /// MySQL access-denied errors for database, login, table and column privileges.
    /// </summary>
    private static bool IsDenied(MySqlException exception)=>exception.Number is 1044 or 1045 or 1142 or 1143;
    private static AssetSaveResult Invalid(string message)=>new(AssetSaveStatus.ValidationFailed,message,null,null);
    private static AssetSaveResult NotAuthorized()=>new(AssetSaveStatus.NotAuthorized,"A operação não está autorizada neste posto. Contacte o Administrador.",null,null);
    private static AssetSaveResult Unavailable()=>new(AssetSaveStatus.Unavailable,"Não foi possível confirmar a gravação. Confirme a ligação e a actualização da base no Administrador.",null,null);
    /// <summary>
    /// Null throws ArgumentNullException; more than 150 characters throws ArgumentException.
    /// </summary>
    private static void CheckSearch(string search){ArgumentNullException.ThrowIfNull(search); if(search.Length>150)throw new ArgumentException("A pesquisa admite até 150 caracteres.",nameof(search));}
    /// <summary>
    /// Audit row fields compared by ExistingResult.
    /// </summary>
    private sealed record ExistingOperation
    {
        public int AssetId { get; init; }
        public string EventKind { get; init; } = "";
        public int RecordId { get; init; }
        public string RequestHash { get; init; } = "";
    }
}
