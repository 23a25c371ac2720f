// STAND-IN, not part of the product: a test double for the inventory cloud, an outside server that
// 015 LegacyInventoryCloudTransport reaches in two steps. (1) An HTTPS discovery endpoint: GET
// /api/inventory/discovery?companyID=…[&version=…] with the API key in a header; it answers 200 with
// {"DB_HOST","DB_DATABASE","DB_USERNAME","DB_PASSWORD"} for the right company and key, 401 otherwise.
// (2) The cloud's MySQL server, on a host that is not loopback: a port on --address, the address of
// a test host (the tests run it in a network namespace of their own, see tools/test.sh), that passes
// each connection on to a real MySQL server through its Unix socket (--mysql, e.g. the tests'
// server; a socket reaches it from inside the namespace) holding the cloud database (inventarios,
// inventario_linhas).
// The port speaks MySQL with TLS only: it forwards the greeting and the client's TLS request, then
// ends the client's TLS with its own certificate and opens TLS to the MySQL server behind it.
// Both endpoints present a certificate for that address, issued by a CA made at start and written
// to --ca (PEM); the transport's settings name the address (ExpectedApiHost, AllowedDatabaseHosts)
// and that file (SslCa). On start it prints one JSON line: {"DiscoveryEndpoint","DatabaseHost",
// "DatabasePort","SslCa"}; it runs until stdin closes or the process is stopped.
//   --address IP --mysql SOCKET --database DB --user U --password P --company ID --api-key KEY
//   --ca FILE [--header X-Api-Key]
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var options = args.Chunk(2).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].TrimStart('-'), pair => pair[1]);
string Option(string name) => options.TryGetValue(name, out var value) ? value : throw new ArgumentException("--" + name + " em falta.");
var address = IPAddress.Parse(Option("address"));
var mysql = new UnixDomainSocketEndPoint(Option("mysql"));

// The CA and the certificate of the address, both made now.
var now = DateTimeOffset.UtcNow;
using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=Zenvitor inventory cloud stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
File.WriteAllText(Option("ca"), ca.ExportCertificatePem());
using var hostKey = RSA.Create(2048);
var hostRequest = new CertificateRequest("CN=" + address, hostKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(address);
hostRequest.CertificateExtensions.Add(names.Build());
hostRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var issued = hostRequest.Create(ca, now.AddDays(-1), now.AddDays(30), RandomNumberGenerator.GetBytes(16));
// A PKCS#12 round trip gives a certificate whose key TLS can use on every platform.
var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(hostKey).Export(X509ContentType.Pkcs12), null);

var database = new TcpListener(address, 0);
database.Start();
_ = Task.Run(async () => { while (true) _ = Relay(await database.AcceptTcpClientAsync()); });

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var header = options.GetValueOrDefault("header", "X-Api-Key");
app.MapGet("/api/inventory/discovery", (HttpRequest request) =>
    request.Query["companyID"] == Option("company") && request.Headers[header] == Option("api-key")
        ? Results.Json(new Dictionary<string, string> { ["DB_HOST"] = address.ToString(), ["DB_DATABASE"] = Option("database"), ["DB_USERNAME"] = Option("user"), ["DB_PASSWORD"] = Option("password") })
        : Results.StatusCode(401));
await app.StartAsync();
var https = new Uri(app.Urls.First());
Console.WriteLine(JsonSerializer.Serialize(new { DiscoveryEndpoint = $"https://{address}:{https.Port}/api/inventory/discovery", DatabaseHost = address.ToString(), DatabasePort = ((IPEndPoint)database.LocalEndpoint).Port, SslCa = Path.GetFullPath(Option("ca")) }));
await Console.In.ReadToEndAsync();
await app.StopAsync();

async Task Relay(TcpClient client)
{
    using var _ = client;
    using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    try
    {
        await socket.ConnectAsync(mysql);
        var server = new NetworkStream(socket);
        await Packet(server, client.GetStream());
        await Packet(client.GetStream(), server);
        await using var toServer = new SslStream(server, false, (_, _, _, _) => true);
        await toServer.AuthenticateAsClientAsync("localhost");
        await using var toClient = new SslStream(client.GetStream());
        await toClient.AuthenticateAsServerAsync(certificate);
        await Task.WhenAny(toClient.CopyToAsync(toServer), toServer.CopyToAsync(toClient));
    }
    catch (Exception exception) when (exception is IOException or SocketException or AuthenticationException) { }
}

// One MySQL packet: a 3-byte little-endian length, a sequence byte, then the payload.
static async Task Packet(Stream from, Stream to)
{
    var header = new byte[4];
    await from.ReadExactlyAsync(header);
    var payload = new byte[header[0] | header[1] << 8 | header[2] << 16];
    await from.ReadExactlyAsync(payload);
    await to.WriteAsync(header);
    await to.WriteAsync(payload);
}
