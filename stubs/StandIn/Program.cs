// Stand-in de los servidores externos a los que llaman los servicios (datos de mercado, Supabase, API remota,
// modelos de IA, Resend). Un proxy CONNECT en 127.0.0.1 lleva cada túnel a un Kestrel HTTPS local que presenta
// un certificado del host pedido firmado por una CA propia; cada host es un grupo de rutas con RequireHost.
// Un host sin stand-in recibe 502: nada sale de la máquina.
// Uso: dotnet StandIn.dll --ca-file <ca.pem> --port-file <fichero>   (lo arranca stubs/with-standins.sh)
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Routing;
using StandIn;
using StandIn.Hosts;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var caFile = Arg("--ca-file", Path.Combine(Path.GetTempPath(), "standin-ca.pem"));
var portFile = Arg("--port-file", Path.Combine(Path.GetTempPath(), "standin-port"));
var ca = new CertificateAuthority();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Los nombres de las propiedades JSON salen tal cual se escriben (cada API tiene su propio estilo).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, listen =>
    listen.UseHttps(https => https.ServerCertificateSelector =
        (_, name) => ca.For(string.IsNullOrEmpty(name) ? "localhost" : name))));

var app = builder.Build();

YahooHost.Map(app);
AlphaVantageHost.Map(app);
EodHdHost.Map(app);
FinnhubHost.Map(app);
TwelveDataHost.Map(app);
FredHost.Map(app);
OpenFigiHost.Map(app);
CoinGeckoHost.Map(app);
NasdaqTraderHost.Map(app);
ResendHost.Map(app);
SupabaseHost.Map(app);
RemoteApiHost.Map(app);
AiHosts.Map(app);
FmpHost.Map(app);

// Host con stand-in pero ruta desconocida: 404 como el servidor real. Host sin stand-in: 502 (también rutas con extensión).
HashSet<string>? knownHosts = null;
app.MapFallback("{*path}", (HttpContext ctx) =>
{
    knownHosts ??= ((IEndpointRouteBuilder)app).DataSources.SelectMany(d => d.Endpoints)
        .SelectMany(e => e.Metadata.GetOrderedMetadata<IHostMetadata>()).SelectMany(m => m.Hosts)
        .Select(h => h.Split(':')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var host = ctx.Request.Host.Host;
    return knownHosts.Contains(host)
        ? Results.Text($"StandIn: {host} no atiende {ctx.Request.Method} {ctx.Request.Path}.", statusCode: 404)
        : Results.Text($"StandIn: no hay stand-in para {host}; nada sale de esta máquina.", statusCode: 502);
});

await app.StartAsync();
var httpsPort = new Uri(app.Services.GetRequiredService<IServer>().Features
    .Get<IServerAddressesFeature>()!.Addresses.First()).Port;
var proxy = new ConnectProxy(httpsPort);
proxy.Start();

// La CA primero y el puerto después: el fichero de puerto indica que todo está listo.
File.WriteAllText(caFile, ca.CaPem);
File.WriteAllText(portFile + ".tmp", proxy.Port.ToString());
File.Move(portFile + ".tmp", portFile, true);
Console.WriteLine($"StandIn: proxy http://127.0.0.1:{proxy.Port} → HTTPS 127.0.0.1:{httpsPort}; CA en {caFile}");

await app.WaitForShutdownAsync();
