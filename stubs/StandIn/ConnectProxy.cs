// Stand-in del acceso a Internet: proxy HTTP en 127.0.0.1 que acepta "CONNECT host:443" y une el túnel
// con el puerto HTTPS local del stand-in (nunca conecta con otro sitio). Las peticiones http en claro
// a través del proxy reciben 502: nada sale de la máquina.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn;

public sealed class ConnectProxy
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly int _httpsPort;

    public ConnectProxy(int httpsPort) => _httpsPort = httpsPort;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => HandleAsync(client));
            }
        });
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                var requestLine = head.Split("\r\n")[0];
                if (!requestLine.StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
                {
                    var body = "StandIn: solo se atienden túneles CONNECT; nada sale de esta máquina.\n";
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(
                        "HTTP/1.1 502 Bad Gateway\r\nContent-Type: text/plain; charset=utf-8\r\n" +
                        $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}"));
                    return;
                }

                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, _httpsPort);
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var tunnel = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(tunnel), tunnel.CopyToAsync(stream));
            }
            catch (IOException) { }
            catch (SocketException) { }
        }
    }

    /// <summary>Lee la cabecera de la petición byte a byte hasta la línea vacía (el cliente no envía más hasta el 200).</summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 16384 && await stream.ReadAsync(one) == 1)
        {
            bytes.Add(one[0]);
            var n = bytes.Count;
            if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                break;
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
