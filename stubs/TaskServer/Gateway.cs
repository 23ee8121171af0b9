// Stand-in task server: the gateway actions the client calls (protocol.md §3), one reply each.
using Microsoft.AspNetCore.StaticFiles;

class Gateway(DataFolder data)
{
	const string Plain = "text/plain; charset=utf-8";
	static readonly FileExtensionContentTypeProvider Types = new();

	public async Task Handle(HttpContext c)
	{
		var q = c.Request.Query;
		string action = q["action"];
		IResult r;
		try
		{
			bool get = action is "SelectDeviceJobs" or "GetDeviceFile";
			if (get ? !HttpMethods.IsGet(c.Request.Method) : !HttpMethods.IsPost(c.Request.Method))
				throw new Fail(405, "method not allowed");
			var f = get || !c.Request.HasFormContentType ? null : await c.Request.ReadFormAsync();
			string F(string k) => f == null ? null : (string)f[k];
			r = action switch
			{
				"RegisterDeviceUser" => Text(data.Login(F("email"), F("password"))),
				"RegisterDevice" => Text(data.Register(F("user"), c.Request.Host.Host, F("platform"), F("imei"), F("name"), F("keyData"))),
				"RegisterDeviceNotificationToken" => Ok(() => data.Update(q["guid"], d => { d.SetAttributeValue("platform", F("platform")); d.SetAttributeValue("token", F("token")); })),
				"RegisterDevicePublicKey" => Ok(() => data.Update(q["guid"], d => d.SetAttributeValue("key", DataFolder.Key(F("keyData"))))),
				"UnregisterDevice" => Ok(() => data.Unregister(q["guid"])),
				"SelectDeviceJobs" => Results.Bytes(data.Jobs(q["guid"], q["timestamp"]), "text/xml; charset=utf-8"),
				"SaveDeviceResult" => Ok(() => data.SaveResult(q["deviceguid"], q["jobguid"], F("result"))),
				"SaveDeviceFile" => Text(await data.SaveFile(q["deviceguid"], q["jobguid"], f?.Files["file"])),
				"LogDeviceError" => Ok(() => data.SaveError(q["deviceguid"], q["fatal"], q["platform"], F("xml"))),
				"GetDeviceFile" => data.FilePath(q["guid"]) is { } p
					? Results.File(p, Types.TryGetContentType(p, out var t) ? t : "application/octet-stream", enableRangeProcessing: true)
					: throw new Fail(404, "no such file"),
				_ => throw new Fail(404, "unknown action"),
			};
		}
		catch (Fail e)
		{
			r = Results.Text(e.Message, Plain, null, e.Status);
		}
		catch (Exception e)
		{
			Console.WriteLine(e);
			r = Results.Text(e.Message, Plain, null, 500);
		}
		await r.ExecuteAsync(c);
		Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {action} {c.Request.QueryString} -> {c.Response.StatusCode}");
	}

	static IResult Text(string s) => Results.Text(s, Plain);

	static IResult Ok(Action a)
	{
		a();
		return Text("OK");
	}
}
