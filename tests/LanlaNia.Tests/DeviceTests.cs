using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace LanlaNia.Tests
{
	// End to end: the device program fed commands on standard input, with the task server on a copy of the example data.
	public class DeviceTests
	{
		static readonly string Root = FindRoot(System.AppContext.BaseDirectory);
		static readonly string Config = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(System.AppContext.BaseDirectory)));

		static string FindRoot(string dir) { return File.Exists(Path.Combine(dir, "LanlaNia.slnx")) ? dir : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))); }
		static Process Start(string project, params string[] args)
		{
			var p = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
			p.ArgumentList.Add(Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll"));
			foreach (var a in args) p.ArgumentList.Add(a);
			return Process.Start(p);
		}
		static void Stop(Process p)
		{
			try { if (!p.HasExited) p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
			p.Dispose();
		}

		static async Task<string> Device(params string[] commands)
		{
			var storage = Directory.CreateTempSubdirectory("lanlania-device-").FullName;
			var p = Start("Device", storage);
			try
			{
				_ = p.StandardError.ReadToEndAsync();
				var output = p.StandardOutput.ReadToEndAsync();
				p.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
				p.StandardInput.Close();
				var screen = await output.WaitAsync(TimeSpan.FromSeconds(45));
				Assert.DoesNotContain("\n! ", screen);
				return screen;
			}
			finally { Stop(p); Directory.Delete(storage, true); }
		}

		[Fact]
		public async Task NewDeviceShowsThePairingWizard()
		{
			var screen = await Device("screen");
			Assert.Contains("activity PairActivity", screen);
			Assert.Contains("instructionsText TextView \"Open ", screen);
			Assert.Contains("scanQrButton Button \"Scan QR code\"", screen);
			Assert.Contains("loginButton TextView \"Log in\" link", screen);
		}

		[Fact]
		public async Task DevicePairsByScannedCodeAndListsTheExampleTask()
		{
			var data = Directory.CreateTempSubdirectory("lanlania-server-").FullName;
			foreach (var f in Directory.GetFiles(Path.Combine(Root, "stubs/TaskServer/example"), "*", SearchOption.AllDirectories))
			{
				var to = Path.Combine(data, Path.GetRelativePath(Path.Combine(Root, "stubs/TaskServer/example"), f));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
			}
			var server = Start("TaskServer", data, "--cert", Path.Combine(Root, "stubs/TaskServer/example/.tls"));
			try
			{
				var started = await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
				Assert.True(started?.Contains("listening") == true, "the task server did not start (is port 443 free?)");
				var screen = await Device("tap scanQrButton", "scan {\"v\":1,\"u\":\"5f0c3a1e9b7d4c2a8e6f1b3d5a7c9e21\",\"d\":\"www.taskserver.example\"}", "wait", "screen");
				Assert.Contains("activity MainActivity", screen);
				Assert.Contains("title \"Inbox\"", screen);
				Assert.Contains("row 1: Service visit | 12 Main St, Springfield", screen);
			}
			finally { Stop(server); Directory.Delete(data, true); }
		}
	}
}
