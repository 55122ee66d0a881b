// Stand-in for frpc, the frp client that relay hosting (TunnelService) runs; it is not frp. It also
// does the relay's (frps') part itself, on this machine: `frpc -c frpc.toml` reads the toml's
// serverAddr and each [[proxies]] entry's localIP, localPort and remotePort (every other key is
// ignored), listens on serverAddr:remotePort, forwards each connection to localIP:localPort both
// ways, prints "start proxy success" for each proxy once it listens, and runs until it is killed.
//
//   dotnet build stubs/frpc
// then copy frpc (frpc.exe on Windows), frpc.dll, frpc.runtimeconfig.json and frpc.deps.json from
// stubs/frpc/bin/Debug/net10.0/ into the data folder beside the program. The tests do that themselves.
using System.Net;
using System.Net.Sockets;

var file = args.SkipWhile(a => a != "-c").Skip(1).FirstOrDefault() ?? "frpc.toml";
var serverAddr = "127.0.0.1";
var proxies = new List<Dictionary<string, string>>();
foreach (var raw in File.ReadAllLines(file))
{
    var line = raw.Trim();
    if (line == "[[proxies]]") proxies.Add(new());
    var eq = line.IndexOf('=');
    if (line.StartsWith('#') || eq < 0) continue;
    var (key, value) = (line[..eq].Trim(), line[(eq + 1)..].Trim().Trim('"'));
    if (proxies.Count > 0) proxies[^1][key] = value;
    else if (key == "serverAddr") serverAddr = value;
}

var ip = (await Dns.GetHostAddressesAsync(serverAddr))[0];
var listeners = proxies.Select(p => (p, l: new TcpListener(ip, int.Parse(p["remotePort"])))).ToList();
foreach (var (_, l) in listeners) l.Start();
foreach (var (p, _) in listeners)
    Console.WriteLine($"[{serverAddr}:{p["remotePort"]} -> {p["localIP"]}:{p["localPort"]}] start proxy success");
await Task.WhenAll(listeners.Select(async x =>
{
    while (true)
        _ = Forward(await x.l.AcceptTcpClientAsync(), x.p["localIP"], int.Parse(x.p["localPort"]));
}));

static async Task Forward(TcpClient inbound, string host, int port)
{
    using var _ = inbound;
    using var local = new TcpClient();
    try
    {
        await local.ConnectAsync(host, port);
        var (a, b) = (inbound.GetStream(), local.GetStream());
        await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
    }
    catch (Exception ex) { Console.WriteLine($"connect to {host}:{port} error: {ex.Message}"); }
}
