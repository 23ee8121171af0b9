// Stand-in task server: start-up (data folder, port, certificate) and HTTPS on 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography.X509Certificates;

string dir = null, certDir = null;
int port = 443;
for (int i = 0; i < args.Length; i++)
{
	if (args[i] == "--port" && i + 1 < args.Length)
		port = int.Parse(args[++i]);
	else if (args[i] == "--cert" && i + 1 < args.Length)
		certDir = args[++i];
	else
		dir ??= args[i];
}
if (dir == null || !File.Exists(Path.Combine(dir, "users.xml")))
{
	Console.Error.WriteLine("usage: TaskServer <data folder holding users.xml> [--port N] [--cert DIR]");
	return 2;
}
dir = Path.GetFullPath(dir);
certDir = Path.GetFullPath(certDir ?? Path.Combine(dir, ".tls"));
string crt = Path.Combine(certDir, "server.crt"), key = Path.Combine(certDir, "server.key");
if (!File.Exists(crt) || !File.Exists(key))
{
	Console.Error.WriteLine($"no server.crt/server.key in {certDir}: run setup-host.sh {dir} first");
	return 2;
}
var cert = X509Certificate2.CreateFromPemFile(crt, key);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();
var gateway = new Gateway(new DataFolder(dir));
app.Map("/secure/gateway.aspx", gateway.Handle);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"TaskServer listening on https://127.0.0.1:{port}, data folder {dir}"));
app.Run();
return 0;
