// STAND-IN, not part of the product: a tiny HTTP server in place of the outside registers that the
// NIF lookup (015 TaxIdentityLookupService) consults, answering from its own data file instead:
//   Zenvitor.Stubs.TaxRegistryStandIn --data registers.json [--port N]
// It listens on 127.0.0.1 (a free port unless --port is given) and prints its base address on the
// first line of stdout, then serves until killed:
//   GET /ao/{nif}               Angola's taxpayer register: 200 with the entry, 404 when absent
//   GET /vies/ms/{cc}/vat/{nr}  EU VAT register: 200 {"isValid":true|false,"name","address"}
// Data file: {"Angola":[{"Nif":"5417000000","Name":"…","Address":"…","Locality":"…","Province":"…",
//   "Country":"…","Phone":"…","Email":"…"}], "EuVat":[{"CountryCode":"PT","Number":"…","Name":"…","Address":"…"}]}
// Point the workstation's tax-identity-lookup.json at it:
//   {"AngolaRegisterAddress":"http://127.0.0.1:PORT/ao/","EuVatRegisterAddress":"http://127.0.0.1:PORT/vies/"}
using System.Text;
using System.Text.Json;

var dataPath = Option("--data") ?? throw new ArgumentException("Usar --data ficheiro.json [--port N].");
var data = JsonSerializer.Deserialize<Registers>(File.ReadAllText(dataPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Registers();
var (listener, _) = StandInHttp.Listen(args);
while (true)
{
    var context = await listener.GetContextAsync();
    var path = StandInHttp.Path(context.Request);
    object? reply = null;
    if (path is ["ao", var nif])
        reply = data.Angola.FirstOrDefault(entry => entry.Nif == nif);
    else if (path is ["vies", "ms", var country, "vat", var number])
        reply = data.EuVat.FirstOrDefault(entry => entry.CountryCode == country && entry.Number == number) is { } vat
            ? new { isValid = true, name = vat.Name, address = vat.Address }
            : new { isValid = false, name = "---", address = "---" };
    await StandInHttp.ReplyAsync(context.Response, reply is null ? 404 : 200, "application/json; charset=utf-8",
        Encoding.UTF8.GetBytes(reply is null ? "{}" : JsonSerializer.Serialize(reply)));
}

string? Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();

sealed record Registers
{
    public List<AngolaEntry> Angola { get; init; } = [];
    public List<VatEntry> EuVat { get; init; } = [];
}
sealed record AngolaEntry(string Nif, string Name, string Address, string Locality, string Province, string Country, string Phone, string Email);
sealed record VatEntry(string CountryCode, string Number, string Name, string Address);
