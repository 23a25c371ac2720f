using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>
/// The test database with the legacy rows the hotel reads and no product path writes: the Hotel
/// navigator keys granted to the administrator's profile, clients, VAT categories, articles,
/// expense types and the reception Factura/Recibo type.
/// </summary>
public sealed class HotelDatabase : IAsyncLifetime
{
    public TestDatabase Db { get; } = new();

    public static readonly string[] Keys = ["Hotel", "HotelMapaLista", "ReservasVisualizar", "ReservasNovo", "ReservasAlterar",
        "ReservasAlterarEstado", "HotelMapaAjustes", "ReservasQuartosTrocar", "HotelMapaBloquear", "QuartosVisualizar", "QuartosNovo",
        "QuartosAlterar", "HotelMapaFerramentasAdmin", "ContasFecharContas", "ReservasDebitos", "ReservasCreditos", "ReservasImprimir"];

    public async Task InitializeAsync()
    {
        await Db.InitializeAsync();
        await using var cn = await Db.OpenRootAsync();
        await cn.ExecuteAsync("INSERT INTO navegador(CHAVE,NOME,MODULO) VALUES (@key,@key,'Hotel')", Keys.Select(key => new { key }));
        await cn.ExecuteAsync("INSERT INTO navegador_permissoes(UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (1,@key,'Hotel',-1)", Keys.Select(key => new { key }));
        await cn.ExecuteAsync("""
            INSERT INTO clientes(ID,CODIGO,NOME,NIF,ClienteAnulado) VALUES (10,'C10','Ana Hóspede','500100',0),(11,'C11','Empresa Lda','500200',0),(12,'C12','Agência Sol','500300',0);
            INSERT INTO facturas_iva_isencao(ID,Codigo,Taxa,TaxType) VALUES (1,'NOR',14,'IVA'),(2,'ISE',0,'IVA');
            INSERT INTO produtos_tipo(ID,TIPO,IVA_ID) VALUES (1,'Serviços',1),(2,'Isentos',2);
            INSERT INTO produtos(ID,CODIGO,NOME,TIPO_ID,DESCONTINUADO) VALUES (1,'APA','Alojamento',1,0),(2,'TUR','Contribuição turística',2,0),(3,'BAR','Bar',1,0);
            INSERT INTO htdespesastipo(id,descricao,rubrica,pvp_un,cd,origem,stk_controlar) VALUES (1,'Bar','BAR',5,'D',0,0),(2,'Contribuição turística','TUR',0,'D',0,0);
            INSERT INTO facturas_tipo(ID,TIPO,DESCRICAO,SAFTInvoiceType,LiquidacaoObrigatoria,IVA,ModuloVendas,ModuloCompras,TIPO_CLIENTE,TIPO_FORNECEDOR)
              VALUES (50,'FR','Factura/Recibo de Recepção','FR',1,1,1,0,1,0);
            """);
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

    async Task<MySqlHotelService> ServiceAsync(string login = TestDatabase.AdminLogin, string pin = TestDatabase.AdminPin)
    {
        var identity = await fixture.Db.SignInAsync(login, pin);
        return new MySqlHotelService(fixture.Db.Connections, true, identity.GetProfileAsync);
    }

    static Task<HotelBoard> BoardAsync(MySqlHotelService hotel) => hotel.GetBoardAsync(Today.AddDays(-10), Today.AddDays(30));

    /// <summary>A room of its own for each test, with a room type and a nightly price of 100.</summary>
    static async Task<HotelRoom> RoomAsync(MySqlHotelService hotel, string number)
    {
        var type = (await BoardAsync(hotel)).RoomTypes.FirstOrDefault();
        if (type is null)
        {
            await hotel.SaveRoomTypeAsync(new HotelRoomType(0, "Duplo", "DBL", 0xFF0000, 2, 1, 2), null!);
            type = (await BoardAsync(hotel)).RoomTypes.Single();
        }
        await hotel.SaveRoomAsync(new HotelRoom { Number = number, TypeId = type.Id, Beds = 2, Adults = 2, Price1 = 100m, Rubric = "APA" }, null!);
        return (await BoardAsync(hotel)).Rooms.Single(room => room.Number == number);
    }

    static async Task<HotelStay> StayAsync(MySqlHotelService hotel, HotelRoom room, int from, int to, HotelStayStatus status = HotelStayStatus.Reserved)
    {
        await hotel.SaveStayAsync(new HotelStay
        {
            RoomId = room.Id, CheckIn = Today.AddDays(from), CheckOut = Today.AddDays(to), Status = status, GuestId = 10, Guest = "Ana Hóspede",
            NightlyRate = 100m, Notes = status == HotelStayStatus.Blocked ? "Obras" : ""
        }, null!);
        return await StayOfAsync(hotel, room);
    }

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
        Assert.True((await BoardAsync(hotel)).Rooms.Single(r => r.Id == room.Id).NeedsCleaning);
        await hotel.SetCleaningAsync((await BoardAsync(hotel)).Rooms.Single(r => r.Id == room.Id), true);

        board = await BoardAsync(hotel);
        var saved = board.Rooms.Single(r => r.Id == room.Id);
        Assert.Equal(("Vista mar", "Em obras", false, false), (saved.Notes, saved.StateName, saved.CanReserve, saved.NeedsCleaning));
        Assert.Equal((120m, "Duplo", "Época alta"), (board.Prices.Single().Price1, board.Prices.Single().TypeName, board.Prices.Single().TariffName));
        Assert.Equal("Natal", board.Tariffs.Single().Description);
        // The stale original is refused, and the room state now refuses reservations.
        await Assert.ThrowsAsync<HotelOperationException>(() => hotel.SaveRoomAsync(room with { Notes = "x" }, room));
        await Assert.ThrowsAsync<HotelOperationException>(() => StayAsync(hotel, saved, 1, 2));
    }
}
