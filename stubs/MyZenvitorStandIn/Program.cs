// STAND-IN, not part of the product: a tiny HTTP server in place of the MyZenvitor portal, the
// licence server the Administrator pairs with (016 MyZenvitorPairing). It starts pairings and
// ALWAYS refuses to approve them: it holds and issues no licence.
//   Zenvitor.Stubs.MyZenvitorStandIn [--port N]
// It listens on 127.0.0.1 (a free port unless --port is given) and prints its base address on the
// first line of stdout, then serves until killed:
//   POST /pairing                  200 {"verification","code","expiresIn","interval"}
//   GET  /pairing/{code}           200 {"status":"refused","message"} for a code it issued, else 404
//   POST /pairing/{code}/complete  409: nothing was approved
//   GET  /ativar?codigo=…          a text page saying that approval is refused
// Point the Administrator at it: ZENVITOR_MYZENVITOR_URL=http://127.0.0.1:PORT/
using System.Text;
using System.Text.Json;

var (listener, address) = StandInHttp.Listen(args);
var issued = new HashSet<string>();
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = StandInHttp.Path(request);
    (int Status, object? Body, string? Text) reply = (request.HttpMethod, path) switch
    {
        ("POST", ["pairing"]) => (200, Start(), null),
        ("GET", ["pairing", var code]) when issued.Contains(code) =>
            (200, new { status = "refused", message = "O MyZenvitor recusou a autorização deste pedido." }, null),
        ("POST", ["pairing", var code, "complete"]) when issued.Contains(code) => (409, new { message = "Nenhuma licença foi aprovada." }, null),
        ("GET", ["ativar"]) => (200, null, "Portal de substituição: os pedidos de autorização são sempre recusados."),
        _ => (404, new { message = "Não encontrado." }, null)
    };
    await StandInHttp.ReplyAsync(context.Response, reply.Status, reply.Text is null ? "application/json; charset=utf-8" : "text/plain; charset=utf-8",
        Encoding.UTF8.GetBytes(reply.Text ?? JsonSerializer.Serialize(reply.Body)));
}

object Start()
{
    var code = $"{Random.Shared.Next(1000, 10000)}-{Random.Shared.Next(1000, 10000)}";
    issued.Add(code);
    return new { verification = $"{address}ativar?codigo={code}", code, expiresIn = 600, interval = 5 };
}
