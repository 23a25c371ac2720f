/*
 * Catalogue writes for the hotel service: rooms, cleaning marks, room types, room states, tariffs,
 * per-type prices and transfers. Each public method passes a callback to WriteAsync, which
 * supplies the connection, transaction, acting operator and permission set. A null original means
 * create; otherwise it is an edit. Edits re-read the stored row under lock and reject the save
 * unless it still equals the caller's original. Every write ends with an audit entry in the same
 * transaction.
 */
using System.Data.Common;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
	/// <summary>
	/// Keeps the connection factory, the writable flag and the callback that resolves the operator.
	/// </summary>
	public MySqlHotelService(IDbConnectionFactory factory,
		bool editingEnabled,Func<CancellationToken,Task<OperatorProfile>> operatorProvider)
	{
		this.factory=factory;
		persistenceIsWritable=editingEnabled;
		actorProvider=operatorProvider;
	}

	public Task SaveRoomAsync(HotelRoom room,HotelRoom? original,CancellationToken token=default)
	{
		return WriteAsync(async(connection,tx,actor,access)=>{
			Require(original==null?access.AddRoom:access.EditRoom,"Sem permissão para guardar quartos.");
			// Id must be 0 for a new room or equal the original's Id. Zero beds is accepted only
			// if the stored room already had zero: for a new room with Beds=0, original?.Beds is
			// null, null==0 is false, and the save is rejected.
			Require(room.Id==(original?.Id??0)&&room.Number.Trim().Length>0&&room.Number.Trim().Length<=20&&
				room.GroupName.Length<=50&&room.Phone.Length<=25&&room.Rubric.Length<=20&&room.Notes.Length<=4000&&
				room.Beds>=0&&room.Beds<=99&&(room.Beds>0||original?.Beds==0)&&room.Adults>=0&&room.Adults<=99&&
				room.Children>=0&&room.Children<=99&&PriceValid(room.Price1)&&PriceValid(room.Price2)&&PriceValid(room.Price3),
				"Verifique o número, a capacidade e os preços do quarto.");
			// Runs before any lookup or write, so a stale edit fails before anything changes.
			if(original!=null)await ConfirmRoom(connection,tx,original,token);
			// The type is checked only when it is new or changed, so an edit that keeps its
			// current type skips this check.
			if(original==null||original.TypeId!=room.TypeId)await RequireLookup(connection,tx,"htquartostipo",room.TypeId,token);
			// StateId 0 means no state; it is stored as NULL below and never looked up.
			if(room.StateId!=0&&room.StateId!=original?.StateId)await RequireLookup(connection,tx,"htquartosestado",room.StateId,token);
			// One parameter object serves both statements; the trimmed Number is reused as the
			// audit label.
			var values=new{room.Id,Number=room.Number.Trim(),GroupName=room.GroupName.Trim(),room.TypeId,
				StateId=room.StateId==0?(int?)null:room.StateId,room.Beds,room.Adults,room.Children,
				room.Phone,room.Rubric,room.Notes,room.Price1,room.Price2,room.Price3,actor.Login};
			var id=room.Id;
			if(original==null){
				// Timestamps are computed by the database as UTC plus one hour, as in the update
				// and the cleaning mark.
				await Execute(connection,tx,"""
				INSERT INTO htquartos(Numero,Nome,TipoID,EstadoID,NumCamas,NumAdultos,NumCriancas,TelefoneNum,Rubrica,Obs,PVP1,PVP2,PVP3,CreatedBy,CreatedOn)
				VALUES (@Number,@GroupName,@TypeId,@StateId,@Beds,@Adults,@Children,@Phone,@Rubric,@Notes,@Price1,@Price2,@Price3,@Login,DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR))
				""",values,token);
				// Until this runs, id is still 0; LAST_INSERT_ID reads the generated key on this
				// connection, so the audit refers to the new row.
				id=await Scalar<int>(connection,tx,"SELECT LAST_INSERT_ID()",null,token);
			}else{
				await Execute(connection,tx,"""
				UPDATE htquartos SET Numero=@Number,Nome=@GroupName,TipoID=@TypeId,EstadoID=@StateId,NumCamas=@Beds,
				  NumAdultos=@Adults,NumCriancas=@Children,TelefoneNum=@Phone,Rubrica=@Rubric,Obs=@Notes,PVP1=@Price1,PVP2=@Price2,PVP3=@Price3,
				  EditedBy=@Login,EditedOn=DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR) WHERE ID=@Id
				""",values,token);
			}
			await Audit(connection,tx,actor,original==null?"Quarto criado":"Quarto alterado",id,null,values.Number,token);
		},token);
	}
	public Task SetCleaningAsync(HotelRoom room,bool cleaned,CancellationToken token=default)
	{
		// A limpeza identifica o operador autenticado no servidor, nunca um valor do cliente.
		return WriteAsync(async(connection,tx,actor,access)=>{
			// The room must still match its stored row, so marking from a stale screen is
			// rejected.
			Require(access.EditRoom,"Sem permissão para actualizar a limpeza.");
			await ConfirmRoom(connection,tx,room,token);
			// Only a cleaned mark writes columns. A pending mark only adds the audit entry, which
			// ConfirmRoom's NeedsCleaning subquery reads as the latest cleaning action.
			if(cleaned)await Execute(connection,tx,"UPDATE htquartos SET UltimaLimpezaData=DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR),UltimaLimpezaFuncionarioID=@actorId\nWHERE ID=@id",new{room.Id,actorId=actor.Id},token);
			await Audit(connection,tx,actor,cleaned?"Limpeza registada":"Limpeza pendente",room.Id,null,room.Number,token);
		},token);
	}
	public Task SaveRoomTypeAsync(HotelRoomType value,HotelRoomType? original,CancellationToken token=default)
	{
		return WriteAsync(async(connection,tx,actor,access)=>{
			Require(access.EditCatalogs,"Sem permissão para gerir tipologias.");
			// 16777215 is 0xFFFFFF, the largest 24-bit colour. Abbreviation length is checked
			// before trimming.
			Require(value.Id==(original?.Id??0)&&value.Name.Trim().Length is > 0 and <=50&&value.Abbreviation.Length<=20&&
				value.Color is >=0 and <=16777215&&value.Beds is >=0 and <=99&&value.Adults is >=0 and <=99&&value.Children is >=0 and <=99,
				"Verifique a designação, a cor e a capacidade da tipologia.");
			value=value with{Name=value.Name.Trim(),Abbreviation=value.Abbreviation.Trim()};
			// The row is read FOR UPDATE and compared with the original as a whole record. A
			// deleted row yields null, which never equals the original, so the save is rejected.
			if(original!=null)Require(Enumerable.SingleOrDefault(await Rows<HotelRoomType>(connection,tx,"""
SELECT ID AS Id,COALESCE(Descricao,'') AS Name,COALESCE(Abreviatura,'') AS Abbreviation,
  COALESCE(CodigoCor,0) AS Color,COALESCE(NumAdultos,0) AS Adults,COALESCE(NumCriancas,0) AS Children,
  COALESCE(NumCamas,0) AS Beds FROM htquartostipo WHERE ID=@Id FOR UPDATE
""",value,token))==original,"A tipologia foi alterada. Actualize os dados.");
			await Execute(connection,tx,original==null?"""
			INSERT INTO htquartostipo(Descricao,Abreviatura,CodigoCor,NumAdultos,NumCriancas,NumCamas)
			VALUES (@Name,@Abbreviation,@Color,@Adults,@Children,@Beds)
			""":"""
			UPDATE htquartostipo SET Descricao=@Name,Abreviatura=@Abbreviation,CodigoCor=@Color,
			  NumAdultos=@Adults,NumCriancas=@Children,NumCamas=@Beds WHERE ID=@Id
			""",value,token);
			// The audit entry carries no room id, only the trimmed name.
			await Audit(connection,tx,actor,"Tipologia guardada",null,null,value.Name,token);
		},token);
	}
	public Task SaveRoomStateAsync(HotelRoomState value,HotelRoomState? original,CancellationToken token=default)
	{
		return WriteAsync(async(connection,tx,actor,access)=>{
			Require(access.EditCatalogs,"Sem permissão para gerir estados de quarto.");
			Require(value.Id==(original?.Id??0)&&value.Name.Trim().Length is > 0 and <=50,"Indique a designação do estado.");
			var name=value.Name.Trim();
			// An edit compares the locked row with the original. A new state must not reuse an
			// existing designation; edits skip that uniqueness count.
			if(original!=null)Require(Enumerable.SingleOrDefault(await Rows<HotelRoomState>(connection,tx,"""
SELECT ID AS Id,COALESCE(Descricao,'') AS Name,COALESCE(PermiteReserva,0)<>0 AS CanReserve,
  COALESCE(PermiteAlojar,0)<>0 AS CanHost,COALESCE(PermiteFacturar,0)<>0 AS CanInvoice FROM htquartosestado WHERE ID=@Id FOR UPDATE
""",value,token))==original,"O estado foi alterado. Actualize os dados.");
			else Require(await Scalar<int>(connection,tx,"SELECT COUNT(*) FROM htquartosestado WHERE Descricao=@name",new{name},token)==0,"Já existe um estado com essa designação.");
			// State ids are assigned here as highest ID plus one, locking the top row; for
			// example, highest 7 gives 8, and an empty table gives 1.
			var id=original?.Id??await Scalar<int>(connection,tx,"SELECT COALESCE((SELECT ID FROM htquartosestado ORDER BY ID DESC LIMIT 1 FOR UPDATE),0)+1",null,token);
			await Execute(connection,tx,original==null?"""
			INSERT INTO htquartosestado(ID,Descricao,PermiteReserva,PermiteAlojar,PermiteFacturar)
			VALUES (@id,@name,@CanReserve,@CanHost,@CanInvoice)
			""":"""
			UPDATE htquartosestado SET Descricao=@name,PermiteReserva=@CanReserve,PermiteAlojar=@CanHost,PermiteFacturar=@CanInvoice WHERE ID=@id
			""",new{id,name,value.CanReserve,value.CanHost,value.CanInvoice},token);
			await Audit(connection,tx,actor,"Estado de quarto guardado",null,null,name,token);
		},token);
	}
	public Task SaveTariffAsync(HotelTariff value,HotelTariff? original,CancellationToken token=default)
	{
		return WriteAsync(async(connection,tx,actor,access)=>{
			Require(access.EditCatalogs,"Sem permissão para gerir tarifas.");
			// Description length is checked before trimming; the name is trimmed for the check and
			// then stored trimmed.
			Require(value.Id==(original?.Id??0)&&value.Name.Trim().Length is > 0 and <=20&&value.Description.Length<=50,"Verifique os campos da tarifa.");
			value=value with{Name=value.Name.Trim(),Description=value.Description.Trim()};
			if(original!=null)Require(Enumerable.SingleOrDefault(await Rows<HotelTariff>(connection,tx,"SELECT ID AS Id,COALESCE(Nome,'') AS Name,COALESCE(Descricao,'') AS Description FROM htepocas WHERE ID=@Id FOR UPDATE",value,token))==original,"A tarifa foi alterada. Actualize os dados.");
			await Execute(connection,tx,original==null?"INSERT INTO htepocas(Nome,Descricao) VALUES (@Name,@Description)":"UPDATE htepocas SET Nome=@Name,Descricao=@Description WHERE ID=@Id",value,token);
			await Audit(connection,tx,actor,"Tarifa guardada",null,null,value.Name,token);
		},token);
	}
	public Task SavePriceAsync(HotelPrice value,HotelPrice? original,CancellationToken token=default)
	{
		return WriteAsync(async(connection,tx,actor,access)=>{
			Require(access.EditCatalogs,"Sem permissão para gerir preços.");
			// Type and tariff form the row's key and cannot change on edit.
			Require(PriceValid(value.Price1)&&PriceValid(value.Price2)&&PriceValid(value.Price3)&&
				(original==null||(value.TypeId==original.TypeId&&value.TariffId==original.TariffId)),"Verifique a tipologia, a tarifa e os preços.");
			// TypeId 0 stands for all types, as the SELECT below labels it, so it has no row to
			// look up.
			if(value.TypeId!=0)await RequireLookup(connection,tx,"htquartostipo",value.TypeId,token);
			await RequireLookup(connection,tx,"htepocas",value.TariffId,token);
			if(original!=null){
				// The ids are discarded. This read only locks the matching rows, because the
				// comparison query below reads without a lock.
				await Rows<int>(connection,tx,"SELECT ID FROM htquartostiposprecos WHERE QuartoTipoID=@TypeId AND EpocaID=@TariffId FOR UPDATE",value,token);
				// Prices are cast to DECIMAL(18,6) and names resolved through LEFT JOINs, so the
				// result can be compared field by field with the original.
				Require(Enumerable.SingleOrDefault(await Rows<HotelPrice>(connection,tx,"""
SELECT p.QuartoTipoID AS TypeId,p.EpocaID AS TariffId,CASE WHEN p.QuartoTipoID=0 THEN 'Todas as tipologias' ELSE COALESCE(t.Descricao,'') END AS TypeName,
  COALESCE(e.Nome,'') AS TariffName,CAST(COALESCE(p.PVP1,0) AS DECIMAL(18,6)) AS Price1,
  CAST(COALESCE(p.PVP2,0) AS DECIMAL(18,6)) AS Price2,CAST(COALESCE(p.PVP3,0) AS DECIMAL(18,6)) AS Price3
FROM htquartostiposprecos p LEFT JOIN htquartostipo t ON t.ID=p.QuartoTipoID LEFT JOIN htepocas e ON e.ID=p.EpocaID WHERE p.QuartoTipoID=@TypeId AND p.EpocaID=@TariffId
""",value,token))==original,"Os preços foram alterados. Actualize os dados.");
			}
			await Execute(connection,tx,original==null?"INSERT INTO htquartostiposprecos(QuartoTipoID,EpocaID,PVP1,PVP2,PVP3) VALUES (@TypeId,@TariffId,@Price1,@Price2,@Price3)":"UPDATE htquartostiposprecos SET PVP1=@Price1,PVP2=@Price2,PVP3=@Price3 WHERE QuartoTipoID=@TypeId AND EpocaID=@TariffId",value,token);
			// Prices have no name of their own, so the audit label is built from the two ids.
			await Audit(connection,tx,actor,"Preços guardados",null,null,$"Tipologia #{value.TypeId} · tarifa #{value.TariffId}",token);
		},token);
	}
	public Task SaveTransferAsync(HotelTransfer value,HotelTransfer? original,CancellationToken token=default)
	{
		// Delegates to a private overload that takes the same values in a different argument
		// order.
		return WriteAsync((connection,tx,actor,access)=>SaveTransferAsync(connection,tx,access,actor,original,value,token),token);
	}

	/// <summary>
	/// Locks the room through LockRooms, then rebuilds the full room as listed, including derived
	/// fields. The save is refused on any difference, even in NeedsCleaning or a joined name. A
	/// deleted room returns no row and also fails. Capacity falls back to the type's value, then to
	/// 1 bed, 1 adult and 0 children; a room without a state may both reserve and host.
	/// NeedsCleaning is true when the room was never cleaned, when the latest cleaning audit since
	/// then is a pending mark, or when a live reservation line in status 3 or 4 checked out after
	/// the last cleaning day and no later than today.
	/// </summary>
	private static async Task ConfirmRoom(DbConnection connection,DbTransaction tx,HotelRoom original,CancellationToken token)
	{
		await LockRooms(connection,tx,token,original.Id);
		Require(Enumerable.SingleOrDefault(await Rows<HotelRoom>(connection,tx,"""
SELECT q.ID AS Id,COALESCE(q.Numero,'') AS Number,COALESCE(q.Nome,'') AS GroupName,
  COALESCE(q.TipoID,0) AS TypeId,COALESCE(t.Descricao,'') AS TypeName,
  COALESCE(q.EstadoID,0) AS StateId,COALESCE(s.Descricao,'') AS StateName,
  (s.ID IS NULL OR COALESCE(s.PermiteReserva,0)<>0) AS CanReserve,
  (s.ID IS NULL OR COALESCE(s.PermiteAlojar,0)<>0) AS CanHost,
  COALESCE(q.NumCamas,t.NumCamas,1) AS Beds,COALESCE(q.NumAdultos,t.NumAdultos,1) AS Adults,
  COALESCE(q.NumCriancas,t.NumCriancas,0) AS Children,COALESCE(q.TelefoneNum,'') AS Phone,
  COALESCE(q.Rubrica,'') AS Rubric,COALESCE(q.Obs,'') AS Notes,
  CAST(COALESCE(q.PVP1,0) AS DECIMAL(18,6)) AS Price1,CAST(COALESCE(q.PVP2,0) AS DECIMAL(18,6)) AS Price2,
  CAST(COALESCE(q.PVP3,0) AS DECIMAL(18,6)) AS Price3,q.UltimaLimpezaData AS LastCleaned,
  (q.UltimaLimpezaData IS NULL OR
    COALESCE((SELECT a.action='Limpeza pendente' FROM zenvitor_hotel_audit a
        WHERE a.room_id=q.ID AND a.action IN ('Limpeza registada','Limpeza pendente')
          AND a.occurred_at>=q.UltimaLimpezaData ORDER BY a.id DESC LIMIT 1),0)
    OR EXISTS(SELECT 1 FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID
        WHERE f.QuartoID=q.ID AND r.Deleted=0 AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID) IN (3,4)
          AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))>DATE(q.UltimaLimpezaData)
          AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))<=@today)) AS NeedsCleaning
FROM htquartos q LEFT JOIN htquartostipo t ON t.ID=q.TipoID LEFT JOIN htquartosestado s ON s.ID=q.EstadoID
WHERE q.Deleted=0 AND q.ID=@Id
""",new{original.Id,today=HotelCalendar.Today},token))==original,"O quarto foi alterado noutro posto. Actualize os dados.");
	}
	/// <summary>
	/// A negative id fails without a query, because &amp;&amp; short-circuits. A missing row
	/// returns null, which is not equal to id. FOR SHARE keeps the row from being changed or
	/// deleted until the transaction ends. The table name is interpolated into the SQL; every
	/// caller here passes a literal.
	/// </summary>
	private static async Task RequireLookup(DbConnection connection,DbTransaction tx,string table,int id,CancellationToken token)
		=>Require(id>=0&&await Scalar<int?>(connection,tx,$"SELECT ID FROM {table} WHERE ID=@id FOR SHARE",new{id},token)==id,"A opção seleccionada já não está disponível no cadastro.");
}
