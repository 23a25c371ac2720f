// Not part of the product: the HTTP plumbing shared by the stand-ins in stubs/ that serve plain HTTP
// (MyZenvitorStandIn, TaxRegistryStandIn, UpdateCatalogueStandIn); each project compiles this file in.
using System.Net;
using System.Net.Sockets;

static class StandInHttp
{
    /// <summary>Listens on 127.0.0.1 (the port after --port, else a free one) and prints the base address on the first line of stdout.</summary>
    internal static (HttpListener Listener, string Address) Listen(string[] args)
    {
        var port = args.SkipWhile(arg => arg != "--port").Skip(1).FirstOrDefault() is { } given ? int.Parse(given) : FreePort();
        var address = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Console.WriteLine(address);
        Console.Out.Flush();
        return (listener, address);
    }

    /// <summary>The segments of the request's path, unescaped.</summary>
    internal static string[] Path(HttpListenerRequest request) =>
        (request.Url?.AbsolutePath ?? "").Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

    internal static async Task ReplyAsync(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
