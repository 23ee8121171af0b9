using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace LanlaNia.Tests
{
	// End to end: the device program fed commands on standard input, with the task server on a copy of the example data.
	internal sealed class Phone
	{
		internal static readonly string Root = FindRoot(System.AppContext.BaseDirectory);
		static readonly string Config = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(System.AppContext.BaseDirectory)));

		static string FindRoot(string dir) { return File.Exists(Path.Combine(dir, "LanlaNia.slnx")) ? dir : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))); }
		internal static Process Start(string project, params string[] args)
		{
			var p = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
			p.ArgumentList.Add(Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll"));
			foreach (var a in args) p.ArgumentList.Add(a);
			return Process.Start(p);
		}
		internal static void Stop(Process p)
		{
			try { if (!p.HasExited) p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
			p.Dispose();
		}

		// The phone's storage survives between runs of the same Phone, as it does across restarts.
		readonly string storage = Directory.CreateTempSubdirectory("lanlania-device-").FullName;
		internal string Storage => storage;

		internal async Task<string> Run(params string[] commands)
		{
			var p = Start("Device", storage);
			try
			{
				_ = p.StandardError.ReadToEndAsync();
				var output = p.StandardOutput.ReadToEndAsync();
				p.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
				p.StandardInput.Close();
				var screen = await output.WaitAsync(TimeSpan.FromSeconds(60));
				Assert.DoesNotContain("\n! ", screen);
				return screen;
			}
			finally { Stop(p); }
		}

		internal static Task<string> Fresh(params string[] commands) => new Phone().Run(commands);
	}

	// The task server on a copy of the example data, on a free port; pairing codes name that port.
	internal sealed class Server : IDisposable
	{
		internal const string UserGuid = "5f0c3a1e9b7d4c2a8e6f1b3d5a7c9e21";
		internal readonly string Data = Directory.CreateTempSubdirectory("lanlania-server-").FullName;
		internal readonly int Port;
		readonly Process process;

		Server(int port)
		{
			var example = Path.Combine(Phone.Root, "stubs/TaskServer/example");
			foreach (var f in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
			{
				var to = Path.Combine(Data, Path.GetRelativePath(example, f));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
			}
			if (port == 0)
			{
				var l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();
				port = ((IPEndPoint)l.LocalEndpoint).Port;
				l.Stop();
			}
			Port = port;
			process = Phone.Start("TaskServer", Data, "--port", port.ToString(), "--cert", Path.Combine(example, ".tls"));
		}

		// Port 443 only for the login, whose host the client fixes without a port.
		internal static async Task<Server> Start(int port = 0)
		{
			var server = new Server(port);
			var started = await server.process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
			Assert.True(started?.Contains("listening") == true, "the task server did not start on port " + server.Port);
			return server;
		}

		internal string Domain => "www.taskserver.example:" + Port;

		// A job or alert file of the example user, picked up by the next sync.
		internal void Put(string name, string xml) => File.WriteAllText(Path.Combine(Data, "jobs/ann@taskserver.example", name), xml);

		// The one result stored for a job or alert.
		internal string Result(string job) => File.ReadAllText(Directory.GetFiles(Path.Combine(Data, "results", job)).Single());

		// The commands that pair a new phone by its scanned code and wait for the first sync.
		internal string[] Pair => new[] { "tap scanQrButton", "scan {\"v\":1,\"u\":\"" + UserGuid + "\",\"d\":\"" + Domain + "\"}", "wait" };

		public void Dispose()
		{
			Phone.Stop(process);
			Directory.Delete(Data, true);
		}
	}

	public class DeviceTests
	{
		[Fact]
		public async Task NewDeviceShowsThePairingWizard()
		{
			var screen = await Phone.Fresh("screen");
			Assert.Contains("activity PairActivity", screen);
			Assert.Contains("instructionsText TextView \"Open ", screen);
			Assert.Contains("scanQrButton Button \"Scan QR code\"", screen);
			Assert.Contains("loginButton TextView \"Log in\" link", screen);
		}

		[Fact]
		public async Task DevicePairsByScannedCodeAndListsTheExampleTask()
		{
			using var server = await Server.Start();
			var screen = await Phone.Fresh([.. server.Pair, "screen"]);
			Assert.Contains("activity MainActivity", screen);
			Assert.Contains("title \"Inbox\"", screen);
			Assert.Contains("row 1: Service visit | 12 Main St, Springfield", screen);
		}
	}
}
