// STAND-IN, not part of the product: a tiny HTTP server in place of the update server whose
// catalogue the Administrator reads (016 ProductUpdates). It serves a catalogue of two packages
// that it builds itself at start; neither is a real installer:
//   zenvitor-erp-csharp 99.0.0: "MZ" and zero bytes, shaped like an executable;
//   zenvitor-pos-mini 9.9.9: a file named .exe that is not an executable (a ZIP header).
//   Zenvitor.Stubs.UpdateCatalogueStandIn [--port N]
// It listens on 127.0.0.1 (a free port unless --port is given) and prints its base address on the
// first line of stdout, then serves until killed:
//   GET /updates.json         the catalogue (schema 1: slug, version, filename, sha256, size, channel, notes)
//   GET /{slug}/{filename}    the package
// Point the Administrator at it: ZENVITOR_UPDATES_URL=http://127.0.0.1:PORT/
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var packages = new[]
{
    ("zenvitor-erp-csharp", "99.0.0", "ZenvitorErpCSharp-99.0.0.exe", Build("MZ"u8)),
    ("zenvitor-pos-mini", "9.9.9", "ZenvitorPosMini-9.9.9.exe", Build("PK\u0003\u0004"u8))
};
var catalogue = JsonSerializer.Serialize(new
{
    schema = 1,
    packages = packages.Select(p => new { slug = p.Item1, version = p.Item2, filename = p.Item3,
        sha256 = Convert.ToHexString(SHA256.HashData(p.Item4)).ToLowerInvariant(), size = p.Item4.Length, channel = "stable", notes = "Pacote de substituição." })
});
var (listener, _) = StandInHttp.Listen(args);
while (true)
{
    var context = await listener.GetContextAsync();
    var path = StandInHttp.Path(context.Request);
    var body = path is ["updates.json"] ? Encoding.UTF8.GetBytes(catalogue)
        : path is [var slug, var file] ? packages.FirstOrDefault(p => p.Item1 == slug && p.Item3 == file).Item4 : null;
    await StandInHttp.ReplyAsync(context.Response, body is null ? 404 : 200,
        path is ["updates.json"] ? "application/json; charset=utf-8" : "application/octet-stream", body ?? []);
}

static byte[] Build(ReadOnlySpan<byte> header)
{
    var bytes = new byte[4096];
    header.CopyTo(bytes);
    return bytes;
}
