/*
 * Runs the hotel service against a MySQL test database seeded once per class with the legacy rows
 * it reads. HotelDatabase initializes its own TestDatabase, inserts the navigator keys and
 * catalogue rows, grants every available key to profile 1 through the administrator, and adds a
 * VENDAS operator. HotelTests signs in for each service it builds, creates its own room per test
 * and drives stays, accounts, transfers and reception drafts, reading results back through the
 * board. Saves take the new value and the copy it was read from, null for a new record, and a
 * stale copy is refused.
 */
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>
/// The test database with the legacy rows the hotel reads and no product path writes: the Hotel
/// navigator keys, clients, VAT categories, articles, expense types and the reception
/// Factura/Recibo type with its warehouse and series.
/// </summary>
public sealed class HotelDatabase : IAsyncLifetime
{
    /// <summary>
    /// The fixture owns this database: it is initialized first in InitializeAsync and disposed with
    /// the fixture.
    /// </summary>
    public TestDatabase Db { get; } = new();
    /// <summary>
    /// Read once and used for the year of the seeded numerator row.
    /// </summary>
    static readonly DateTime Today = HotelCalendar.Today;

    /// <summary>
    /// There are 17 keys; the insert below gives them codes H00 to H16 by position and uses each
    /// key as its own name.
    /// </summary>
    static readonly string[] Keys = ["Hotel", "HotelMapaLista", "ReservasVisualizar", "ReservasNovo", "ReservasAlterar",
        "ReservasAlterarEstado", "HotelMapaAjustes", "ReservasQuartosTrocar", "HotelMapaBloquear", "QuartosVisualizar", "QuartosNovo",
        "QuartosAlterar", "HotelMapaFerramentasAdmin", "ContasFecharContas", "ReservasDebitos", "ReservasCreditos", "ReservasImprimir"];

    public async Task InitializeAsync()
    {
        await Db.InitializeAsync();
        await using var cn = await Db.OpenRootAsync();
        // Dapper runs the statement once per element of the sequence.
        await cn.ExecuteAsync("INSERT INTO navegador(CODIGO,CHAVE,NOME,MODULO) VALUES (@code,@key,@key,'Hotel')", Keys.Select((key, i) => new { code = $"H{i:00}", key }));
        // Client 10 is the guest every stay uses and client 12 the agency the voucher test
        // resolves. Products APA and BAR fall in the 14 % VAT type and TUR in the 0 % one, which
        // the account totals below depend on.
        await cn.ExecuteAsync("""
            INSERT INTO clientes(ID,CODIGO,NOME,NIF,ClienteAnulado) VALUES (10,'C10','Ana Hóspede','500100',0),(11,'C11','Empresa Lda','500200',0),(12,'C12','Agência Sol','500300',0);
            INSERT INTO facturas_iva_isencao(ID,Codigo,Taxa,TaxType) VALUES (1,'NOR',14,'IVA'),(2,'ISE',0,'IVA');
            INSERT INTO produtos_tipo(ID,TIPO,IVA_ID) VALUES (1,'Serviços',1),(2,'Isentos',2);
            INSERT INTO produtos(ID,CODIGO,NOME,TIPO_ID,DESCONTINUADO) VALUES (1,'APA','Alojamento',1,0),(2,'TUR','Contribuição turística',2,0),(3,'BAR','Bar',1,0);
            INSERT INTO htdespesastipo(id,descricao,rubrica,pvp_un,cd,origem,stk_controlar) VALUES (1,'Bar','BAR',5,'D',0,0),(2,'Contribuição turística','TUR',0,'D',0,0);
            INSERT INTO facturas_tipo(ID,TIPO,DESCRICAO,SAFTInvoiceType,SAFTSourceDocuments,LiquidacaoObrigatoria,IVA,ModuloVendas,ModuloCompras,TIPO_CLIENTE,TIPO_FORNECEDOR,NivelAutorizacao,FINANCEIRO_TIPO_ID,ArmazemOrigem)
              VALUES (50,'FR','Factura/Recibo de Recepção','FR','SalesInvoices',1,1,1,0,1,0,1,1,1);
            INSERT INTO facturas_numerador(ID,TIPODOC,ANO,ARMAZEMID,POR_ARMAZEM) VALUES (1,50,@year,0,0);
            """, new { Today.Year });
        // The administrator grants every key of the catalogue (the Hotel keys, the reception type's) to
        // profile 1, and makes VENDAS on a profile without them.
        var admin = await OperatorAdministration.SignInAsync(Db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        // Read after the keys are inserted, so the available list already holds the Hotel keys and
        // profile 1 receives them.
        var permissions = await admin.ReadPermissionsAsync(1);
        await admin.SaveProfileAsync(permissions, permissions.Profile.Name, permissions.Profile.Description,
            permissions.Available.Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
        await TestOperators.CreateAsync(Db, "VENDAS");
    }

    public Task DisposeAsync() => Db.DisposeAsync();
}

/// <summary>
/// The hotel service built as 005 OperatorConnectionFactory builds it, signed in as the administrator.
/// Each test works on its own rooms, so the tests share one database.
/// </summary>
public sealed class HotelTests(HotelDatabase fixture) : IClassFixture<HotelDatabase>
{
    static readonly DateTime Today = HotelCalendar.Today;

    /// <summary>
    /// Each call signs in again and builds a service with editing enabled; the VENDAS credentials
    /// give one that the hotel refuses.
    /// </summary>
    async Task<MySqlHotelService> ServiceAsync(string login = TestDatabase.AdminLogin, string pin = TestDatabase.AdminPin)
    {
        var identity = await fixture.Db.SignInAsync(login, pin);
        return new MySqlHotelService(fixture.Db.Connections, true, identity.GetProfileAsync);
    }

    /// <summary>
    /// The window from ten days back to thirty ahead covers every stay the tests create, from day
    /// -3 to day 6.
    /// </summary>
    static Task<HotelBoard> BoardAsync(MySqlHotelService hotel) => hotel.GetBoardAsync(Today.AddDays(-10), Today.AddDays(30));

    /// <summary>A room of its own for each test, with a room type and a nightly price of 100.</summary>
    static async Task<HotelRoom> RoomAsync(MySqlHotelService hotel, string number)
    {
        // The first test to run creates the single room type; later tests in the shared database
        // reuse it.
        var type = (await BoardAsync(hotel)).RoomTypes.FirstOrDefault();
        if (type is null)
        {
            await hotel.SaveRoomTypeAsync(new HotelRoomType(0, "Duplo", "DBL", 0xFF0000, 2, 1, 2), null!);
            type = (await BoardAsync(hotel)).RoomTypes.Single();
        }
        // The room is re-read by number so the caller gets the Id the database assigned.
        await hotel.SaveRoomAsync(new HotelRoom { Number = number, TypeId = type.Id, Beds = 2, Adults = 2, Price1 = 100m, Rubric = "APA" }, null!);
        return (await BoardAsync(hotel)).Rooms.Single(room => room.Number == number);
    }

    static async Task<HotelStay> StayAsync(MySqlHotelService hotel, HotelRoom room, int from, int to, HotelStayStatus status = HotelStayStatus.Reserved)
    {
        // Every stay uses client 10 at 100 a night. A block carries Obras as its notes, which the
        // board shows as its caption.
        await hotel.SaveStayAsync(new HotelStay
        {
            RoomId = room.Id, CheckIn = Today.AddDays(from), CheckOut = Today.AddDays(to), Status = status, GuestId = 10, Guest = "Ana Hóspede",
            NightlyRate = 100m, Notes = status == HotelStayStatus.Blocked ? "Obras" : ""
        }, null!);
        return await StayOfAsync(hotel, room);
    }

    /// <summary>
    /// Cancelled stays are skipped and the highest Id wins, so after a cancel or a new booking this
    /// returns the room's latest live stay.
    /// </summary>
    static async Task<HotelStay> StayOfAsync(MySqlHotelService hotel, HotelRoom room) =>
        (await BoardAsync(hotel)).Stays.Where(stay => stay.RoomId == room.Id && stay.Status != HotelStayStatus.Cancelled).OrderByDescending(stay => stay.Id).First();

    [Fact]
    public async Task Catalogues_rooms_and_cleaning_are_saved_and_read_on_the_board()
    {
        var hotel = await ServiceAsync();
        var room = await RoomAsync(hotel, "101");
        await hotel.SaveRoomStateAsync(new HotelRoomState(0, "Em obras", CanReserve: false), null!);
        await hotel.SaveTariffAsync(new HotelTariff(0, "Época alta", "Dezembro"), null!);
        var board = await BoardAsync(hotel);
        var state = board.RoomStates.Single(s => s.Name == "Em obras");
        var tariff = board.Tariffs.Single();
        await hotel.SavePriceAsync(new HotelPrice(room.TypeId, tariff.Id, "", "", 120m, 110m, 100m), null!);
        await hotel.SaveTariffAsync(tariff with { Description = "Natal" }, tariff);
        await hotel.SaveRoomAsync(room with { Notes = "Vista mar", StateId = state.Id }, room);
        // Saving the room left it flagged for cleaning. The room is read again before
        // SetCleaningAsync so the call gets the current copy, not the one from before the save.
        Assert.True((await BoardAsync(hotel)).Rooms.Single(r => r.Id == room.Id).NeedsCleaning);
        await hotel.SetCleaningAsync((await BoardAsync(hotel)).Rooms.Single(r => r.Id == room.Id), true);

        board = await BoardAsync(hotel);
        var saved = board.Rooms.Single(r => r.Id == room.Id);
        // SetCleaningAsync with true cleared the flag, and the room now takes CanReserve from its
        // new state.
        Assert.Equal(("Vista mar", "Em obras", false, false), (saved.Notes, saved.StateName, saved.CanReserve, saved.NeedsCleaning));
        Assert.Equal((120m, "Duplo", "Época alta"), (board.Prices.Single().Price1, board.Prices.Single().TypeName, board.Prices.Single().TariffName));
        Assert.Equal("Natal", board.Tariffs.Single().Description);
        // The stale original is refused, and the room state now refuses reservations.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.SaveRoomAsync(room with { Notes = "x" }, room));
        await Assert.ThrowsAsync<HotelOperationException>(() => StayAsync(hotel, saved, 1, 2));
    }

    [Fact]
    public async Task Reservations_are_created_edited_moved_swapped_and_blocked_and_the_board_shows_the_period()
    {
        var hotel = await ServiceAsync();
        // Only client 10 matches Ana among the seeded names.
        Assert.Equal(10, (await hotel.FindEntitiesAsync("Ana")).Single().Id);
        var (a, b, c) = (await RoomAsync(hotel, "201"), await RoomAsync(hotel, "202"), await RoomAsync(hotel, "203"));
        var first = await StayAsync(hotel, a, 2, 5);
        // The edit passes the copy it was read from; first is stale as soon as this save succeeds.
        await hotel.SaveStayAsync(first with { Notes = "Berço", Adults = 2 }, first);
        var edited = await StayOfAsync(hotel, a);
        Assert.Equal(("Berço", 2, "Ana Hóspede", 3, HotelStayStatus.Reserved), (edited.Notes, edited.Adults, edited.Guest, edited.Nights, edited.Status));
        // A save from a stale copy is refused, and so is a move onto an occupied room.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.SaveStayAsync(first with { Notes = "x" }, first));
        var second = await StayAsync(hotel, b, 2, 5);
        // Room b is taken from day 2 to day 5, so putting the edited stay there on the same dates
        // is refused.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.MoveAsync(new HotelPlacement(edited, b.Id, edited.CheckIn, edited.CheckOut)));

        await hotel.MoveAsync(new HotelPlacement(edited, c.Id, Today.AddDays(3), Today.AddDays(6)));
        var moved = await StayOfAsync(hotel, c);
        // A move keeps the stay's Id and takes the new dates.
        Assert.Equal((edited.Id, Today.AddDays(3)), (moved.Id, moved.CheckIn));
        // Both placements go in one call to swap the stays between b and c, since either move
        // alone would land on a room that is still occupied, like the refused move above.
        await hotel.MoveAsync(new HotelPlacement(moved, b.Id, second.CheckIn, second.CheckOut), new HotelPlacement(second, c.Id, moved.CheckIn, moved.CheckOut));
        var block = await StayAsync(hotel, a, 1, 3, HotelStayStatus.Blocked);

        // The period runs from day 2 to day 3. The block on a (days 1 to 3) and the stay now on b
        // (days 2 to 5) are listed. The stay now on c starts on day 3 and is not listed.
        var period = (await hotel.GetBoardAsync(Today.AddDays(2), Today.AddDays(3))).Stays.Where(stay => new[] { a.Id, b.Id, c.Id }.Contains(stay.RoomId));
        Assert.Equal([(block.Id, a.Id, "Obras"), (moved.Id, b.Id, "Ana Hóspede")], period.OrderBy(stay => stay.RoomId).Select(stay => (stay.Id, stay.RoomId, stay.Caption)));
        Assert.Equal(second.Id, (await StayOfAsync(hotel, c)).Id);
        // The block holds the room until it is lifted.
        await Assert.ThrowsAsync<HotelOperationException>(() => StayAsync(hotel, a, 2, 4));
        // Cancelling lifts the block, and the same booking is then accepted.
        await hotel.SetStatusAsync(block, HotelStayStatus.Cancelled);
        Assert.Equal(Today.AddDays(2), (await StayAsync(hotel, a, 2, 4)).CheckIn);
    }

    [Fact]
    public async Task A_stay_is_confirmed_checked_in_and_out_another_cancelled_and_the_history_lists_them()
    {
        var hotel = await ServiceAsync();
        var room = await RoomAsync(hotel, "301");
        // The stay runs from yesterday to day 2.
        await hotel.SetStatusAsync(await StayAsync(hotel, room, -1, 2), HotelStayStatus.Confirmed);
        var stay = await StayOfAsync(hotel, room);
        // Confirmation records the day of confirming.
        Assert.Equal((HotelStayStatus.Confirmed, Today), (stay.Status, stay.Confirmation));
        await hotel.SetStatusAsync(stay, HotelStayStatus.CheckedIn);
        stay = await StayOfAsync(hotel, room);
        // A checked-in stay cannot be cancelled.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.SetStatusAsync(stay, HotelStayStatus.Cancelled));
        await hotel.SetStatusAsync(stay, HotelStayStatus.CheckedOut);
        stay = await StayOfAsync(hotel, room);
        // An early check-out ends the stay today.
        Assert.Equal((HotelStayStatus.CheckedOut, Today, 1), (stay.Status, stay.CheckOut, stay.Nights));
        // Checking out flags the room for cleaning.
        Assert.True((await BoardAsync(hotel)).Rooms.Single(r => r.Id == room.Id).NeedsCleaning);

        var later = await StayAsync(hotel, room, 3, 4);
        await hotel.SetStatusAsync(later, HotelStayStatus.Cancelled);
        // The board keeps the cancelled stay; only StayOfAsync filters cancelled ones out.
        Assert.Equal(HotelStayStatus.Cancelled, (await BoardAsync(hotel)).Stays.Single(s => s.Id == later.Id).Status);
        string[] steps = ["Check-out", "Check-in", "Confirmado", "Reserva criada"];
        // History comes newest first. Other actions are filtered out, so only the order of these
        // four steps is checked.
        Assert.Equal(steps, (await hotel.GetHistoryAsync(stay.Id)).Select(h => h.Action).Where(steps.Contains));
    }

    [Fact]
    public async Task Origin_and_voucher_are_saved_for_the_reservation_and_printed()
    {
        var hotel = await ServiceAsync();
        var stay = await StayAsync(hotel, await RoomAsync(hotel, "401"), 1, 3);
        // An agency booking with its second value empty is refused, while the same details with
        // BK-77 are accepted.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.UpdateReservationDetailsAsync(stay, new(HotelBookingChannel.Agency, "", 12, "", "", 150m)));
        await hotel.UpdateReservationDetailsAsync(stay, new(HotelBookingChannel.Agency, "BK-77", 12, "", "V-1", 150m));
        var voucher = await hotel.GetVoucherAsync(stay.ReservationId);
        // The voucher fills the fourth value with the name of entity 12, Agência Sol, though it
        // was saved empty.
        Assert.Equal(new HotelReservationDetails(HotelBookingChannel.Agency, "BK-77", 12, "Agência Sol", "V-1", 150m), voucher.Details);
        // The folio shows the agency channel under its Portuguese label.
        Assert.Equal("Agência de viagens", voucher.Folios.Single().Origin);
    }

    [Fact]
    public async Task A_guest_transfer_is_added_and_completed()
    {
        var hotel = await ServiceAsync();
        var room = await RoomAsync(hotel, "501");
        var stay = await StayAsync(hotel, room, 0, 2);
        // Only the time of day of the fifth argument is used, combined with tomorrow's date. Room
        // and guest are left empty, and the origin is padded with spaces.
        await hotel.SaveTransferAsync(new HotelTransfer(0, stay.Id, "", "", Today.AddDays(1), new DateTime(2000, 1, 1, 14, 30, 0), " Aeroporto ", "Hotel", 2, 3, 40m, false), null!);
        var transfer = (await BoardAsync(hotel)).Transfers.Single(t => t.StayId == stay.Id);
        // Room and guest are filled from the stay, the time is tomorrow at 14:30, the origin is
        // trimmed, and an open transfer reads as Pendente.
        Assert.Equal(("501", "Ana Hóspede", Today.AddDays(1).AddHours(14.5), "Aeroporto", "Pendente"), (transfer.Room, transfer.Guest, transfer.Time, transfer.Origin, transfer.State));
        await hotel.SaveTransferAsync(transfer with { Completed = true }, transfer);
        Assert.Equal("Concluído", (await BoardAsync(hotel)).Transfers.Single(t => t.Id == transfer.Id).State);
        // Completing the transfer also sets the stay's Transfer flag.
        Assert.True((await StayOfAsync(hotel, room)).Transfer);
    }

    /// <summary>A stay of three nights at 100 that checked in three days ago and checks out today.</summary>
    static async Task<HotelStay> CheckedOutStayAsync(MySqlHotelService hotel, string number)
    {
        var room = await RoomAsync(hotel, number);
        // The stay is booked from day -3 to day 1; checking out today drops the last night,
        // leaving 3.
        await hotel.SetStatusAsync(await StayAsync(hotel, room, -3, 1), HotelStayStatus.CheckedIn);
        await hotel.SetStatusAsync(await StayOfAsync(hotel, room), HotelStayStatus.CheckedOut);
        return await StayOfAsync(hotel, room);
    }

    /// <summary>
    /// Each call creates a new Guid as the entry's key and dates the entry today; eligible is the
    /// base a tourism entry is given.
    /// </summary>
    static HotelAccountEntry Entry(HotelStay stay, HotelAccountEntryKind kind, string description, int type, decimal quantity, decimal price, string article = "", decimal eligible = 0m) =>
        new(Guid.NewGuid(), stay, kind, Today, description, article, type, quantity, price, 0m, "", eligible);

    [Fact]
    public async Task The_guest_account_takes_a_debit_the_tourism_contribution_a_credit_and_a_void()
    {
        var hotel = await ServiceAsync();
        var stay = await CheckedOutStayAsync(hotel, "601");
        await hotel.PostAccountEntryAsync(Entry(stay, HotelAccountEntryKind.Debit, "Bar", 1, 2m, 5m));
        await hotel.PostAccountEntryAsync(Entry(stay, HotelAccountEntryKind.Tourism, "", 0, 1m, 1m, "TUR", 100m));
        await hotel.PostAccountEntryAsync(Entry(stay, HotelAccountEntryKind.Credit, "Pagamento em numerário", 0, 1m, 50m));
        // A second tourism entry for the same stay is refused.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.PostAccountEntryAsync(Entry(stay, HotelAccountEntryKind.Tourism, "", 0, 1m, 1m, "TUR", 100m)));
        var account = await hotel.GetAccountAsync(stay.Id);
        // Lodging 3 x 100 + 14 % VAT; bar 2 x 5 + 14 %; tourism 5 % of 300.
        Assert.Equal((342m, 11.40m, 15m, 50m, 318.40m), (account.Lodging, account.Extras, account.TourismCharges, account.Credits, account.Balance));
        // The tourism line rests on 3 nights at 100, i.e. 300, so 5 % gives 15. The balance is 342
        // + 11.40 + 15 − 50 = 318.40.
        Assert.Equal((3, 300m), (account.Lines.Single(l => l.IsTourism).TourismNights, account.Lines.Single(l => l.IsTourism).TourismBase));

        await hotel.VoidAccountEntryAsync(stay, account.Lines.Single(l => l.Article == "BAR").Id, "Lançado por engano");
        account = await hotel.GetAccountAsync(stay.Id);
        // The void keeps the line, now of kind Anulado, and drops its 11.40: 342 + 15 − 50 = 307.
        Assert.Equal((0m, 307m, "Anulado"), (account.Extras, account.Balance, account.Lines.Single(l => l.Article == "BAR").Kind));
    }

    [Fact]
    public async Task The_reception_preview_is_reviewed_and_prepared_as_a_document_draft()
    {
        var hotel = await ServiceAsync();
        var stay = await CheckedOutStayAsync(hotel, "701");
        var preview = await hotel.GetReceptionPreviewAsync(stay.Id);
        // The blocking issues become the failure message if the preview cannot prepare.
        Assert.True(preview.CanPrepare, string.Join(" ", preview.BlockingIssues));
        // The invoice total is the lodging 342 alone, and the document type is the seeded
        // reception type 50.
        Assert.Equal(("Ana Hóspede", "AOA", 342m, 50), (preview.Entity, preview.Currency, preview.InvoiceTotal, preview.DocumentTypeId));
        // Preparation is checked against the snapshot, and one that is not the preview's is
        // refused.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.PrepareReceptionDraftAsync(stay.Id, new string('0', 64)));
        var draft = await hotel.PrepareReceptionDraftAsync(stay.Id, preview.Snapshot);
        // Preparing twice with the same snapshot returns the same draft id, and the preview then
        // reports it.
        Assert.Equal(draft, await hotel.PrepareReceptionDraftAsync(stay.Id, preview.Snapshot));
        Assert.Equal(draft, (await hotel.GetReceptionPreviewAsync(stay.Id)).DraftId);
        await using var cn = await fixture.Db.OpenRootAsync();
        // The draft row is read directly to check its type, entity and total.
        Assert.Equal((50, 10, 342m), await cn.QuerySingleAsync<(int, int, decimal)>("SELECT document_type_id,entity_id,total FROM zenvitor_document_drafts WHERE id=@draft", new { draft }));
    }

    [Fact]
    public async Task An_operator_without_hotel_permission_or_editing_is_refused()
    {
        var sales = await ServiceAsync("VENDAS", "4321");
        // VENDAS lacks the Hotel keys, so even reading the board is refused with this message.
        Assert.Equal("O perfil do operador não tem acesso à Hotelaria.", (await Assert.ThrowsAsync<HotelOperationException>(() => BoardAsync(sales))).Message);

        // With editing off, the board can still be read, but saves are refused and the access
        // flags deny adding stays.
        var readOnly = new MySqlHotelService(fixture.Db.Connections, false, (await fixture.Db.SignInAsync()).GetProfileAsync);
        await Assert.ThrowsAsync<HotelOperationException>(() => readOnly.SaveTariffAsync(new HotelTariff(0, "Nova", ""), null!));
        Assert.False((await BoardAsync(readOnly)).Access.AddStay);
    }
}
