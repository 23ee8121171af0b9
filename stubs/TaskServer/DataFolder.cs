// Stand-in task server: the data folder (users.xml, jobs/<e-mail>/*.xml, devices, results, files, errors).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

class Fail(int status, string message) : Exception(message)
{
	public readonly int Status = status;
}

record User(string Email, string Password, Guid Guid, string[] Domains);

class Item
{
	public string Path, Kind, Domain, Created, Button;
	public Guid Guid;
	public bool Sticky, Done;
	public DateTime Modified;
	public XElement Root;
}

class DataFolder(string root)
{
	const string Stamp = "yyyyMMdd'T'HHmmss'.'fffffff'Z'";
	readonly object gate = new();

	string P(params string[] parts) => Path.Combine([root, .. parts]);
	static string N(Guid g) => g.ToString("N");
	static Guid Derived(string s) => new(MD5.HashData(Encoding.UTF8.GetBytes(s)));
	static string Host(string d) => (d.LastIndexOf(':') is var i && i > 0 ? d[..i] : d).ToLowerInvariant();
	static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	List<User> Users() => XDocument.Load(P("users.xml")).Root.Elements("user").Select(u => new User(
		(string)u.Attribute("email"), (string)u.Attribute("password"),
		u.Attribute("guid") is { } g ? Guid.Parse(g.Value) : Derived("user:" + ((string)u.Attribute("email")).ToLowerInvariant()),
		u.Elements("domain").Select(d => d.Value.Trim()).ToArray())).ToList();

	public string Login(string email, string password)
	{
		var u = Users().FirstOrDefault(u => Same(u.Email, email));
		return u == null || password == null || u.Password != password ? "" : string.Join("\n", u.Domains.Select(d => N(u.Guid) + ";" + d));
	}

	// keyData = base64(0x01 + key XOR 0xBA); stored as hex of the raw public key.
	public static string Key(string keyData)
	{
		if (string.IsNullOrEmpty(keyData))
			return "";
		byte[] b = null;
		try
		{
			b = Convert.FromBase64String(keyData);
		}
		catch (FormatException)
		{
		}
		if (b == null || b.Length < 2 || b[0] != 1)
			throw new Fail(400, "bad keyData");
		return Convert.ToHexStringLower(b[1..].Select(x => (byte)(x ^ 0xBA)).ToArray());
	}

	string DevPath(string guid) => P("devices", guid + ".xml");

	XElement Device(string guid) => Guid.TryParse(guid, out var g) && File.Exists(DevPath(N(g))) ? XElement.Load(DevPath(N(g))) : null;

	XElement Dev(string guid) => Device(guid) ?? throw new Fail(404, "unknown device");

	User UserOf(XElement d) => Users().FirstOrDefault(u => N(u.Guid) == (string)d.Attribute("user"));

	static void Store(XElement x, string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using var w = new StreamWriter(path);
		x.Save(w);
	}

	void Save(XElement d) => Store(d, DevPath((string)d.Attribute("guid")));

	public string Register(string user, string host, string platform, string imei, string name, string keyData)
	{
		lock (gate)
		{
			var u = Guid.TryParse(user, out var ug) ? Users().FirstOrDefault(x => x.Guid == ug) : null;
			if (u == null)
				throw new Fail(404, "unknown user");
			var domain = u.Domains.FirstOrDefault(d => Host(d) == host.ToLowerInvariant()) ?? throw new Fail(403, "user has no domain " + host);
			var g = N(Guid.NewGuid());
			Save(new XElement("device", new XAttribute("guid", g), new XAttribute("user", N(u.Guid)), new XAttribute("email", u.Email),
				new XAttribute("domain", domain), new XAttribute("platform", platform ?? ""), new XAttribute("imei", imei ?? ""),
				new XAttribute("name", name ?? ""), new XAttribute("key", Key(keyData)), new XAttribute("registered", DateTime.UtcNow.ToString("o"))));
			return g;
		}
	}

	public void Update(string guid, Action<XElement> change)
	{
		lock (gate)
		{
			var d = Dev(guid);
			change(d);
			Save(d);
		}
	}

	public void Unregister(string guid)
	{
		lock (gate)
			File.Delete(DevPath((string)Dev(guid).Attribute("guid")));
	}

	// Every readable job and alert file of the user; a file that fails the checks is left out.
	List<Item> Items(User u)
	{
		var list = new List<Item>();
		var dir = Directory.Exists(P("jobs")) ? Directory.GetDirectories(P("jobs")).FirstOrDefault(d => Same(Path.GetFileName(d), u.Email)) : null;
		foreach (var path in dir == null ? [] : Directory.GetFiles(dir, "*.xml").Order().ToArray())
		{
			var it = new Item { Path = path, Modified = File.GetLastWriteTimeUtc(path) };
			try
			{
				Read(it);
				list.Add(it);
			}
			catch (Exception e)
			{
				Console.WriteLine($"skipped {path}: {e.Message}");
			}
		}
		return list;
	}

	void Read(Item it)
	{
		var x = XDocument.Load(it.Path, LoadOptions.PreserveWhitespace).Root;
		x.DescendantNodes().OfType<XComment>().Remove();
		it.Kind = x.Name.LocalName;
		if (it.Kind is not ("job" or "alert"))
			throw new InvalidDataException("the root is not <job> or <alert>");
		it.Guid = x.Attribute("guid") is { } g ? Guid.Parse(g.Value) : Derived(Path.GetRelativePath(P("jobs"), it.Path).ToLowerInvariant());
		it.Domain = (string)x.Attribute("domain");
		it.Sticky = it.Kind == "job" && (string)x.Attribute("sticky") == "1";
		it.Created = (string)x.Attribute("created") ?? it.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
		XmlConvert.ToDateTimeOffset(it.Created);
		var task = x.Elements().FirstOrDefault();
		if (task?.Name != "task")
			throw new InvalidDataException("no <task>");
		if (x.Descendants().Any(e => int.TryParse((string)e.Attribute("precision"), out var p) && p < 0))
			throw new InvalidDataException("negative precision");
		List<string> ids;
		if (it.Kind == "job")
		{
			var form = task.Elements().FirstOrDefault(e => e.Name != "invalid");
			if (form?.Name != "form" || !it.Sticky && form.Attribute("label") == null)
				throw new InvalidDataException("no <form label>");
			foreach (var e in form.DescendantsAndSelf().Where(e => e.IsEmpty && (e.Name == "form" || e.Name == "field")))
				e.Add("");
			ids = form.Elements("field").Select(f => (string)f.Attribute("id")).ToList();
		}
		else
		{
			var a = task.Elements().FirstOrDefault();
			if (a?.Name != "alert" || a.Element("body") == null)
				throw new InvalidDataException("no <alert> with <body>");
			ids = a.Elements("repl").Select(r => (string)r.Attribute("name")).ToList();
		}
		if (ids.Contains(null) || ids.Distinct().Count() != ids.Count)
			throw new InvalidDataException("a field id or repl name is missing or repeated");
		it.Root = x;
		var res = P("results", N(it.Guid));
		var last = Directory.Exists(res) ? new DirectoryInfo(res).GetFiles("*.xml").MaxBy(f => f.LastWriteTimeUtc) : null;
		if (last == null)
			return;
		if (it.Kind == "alert")
		{
			it.Button = (string)XElement.Load(last.FullName).Attribute("button");
			if (last.LastWriteTimeUtc > it.Modified)
				it.Modified = last.LastWriteTimeUtc;
		}
		else
			it.Done = !it.Sticky && last.LastWriteTimeUtc > it.Modified;
	}

	// Sends what changed since the client's timestamp, plus what this device was never sent in its current version.
	public byte[] Jobs(string guid, string timestamp)
	{
		var now = DateTime.UtcNow;
		now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
		var since = DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;
		var url = File.Exists(P("updateURL.txt")) ? File.ReadLines(P("updateURL.txt")).Select(l => l.Trim()).FirstOrDefault(l => l != "") : null;
		List<Item> items = null, send = null;
		lock (gate)
		{
			var d = Device(guid);
			var u = d == null ? null : UserOf(d);
			if (u != null)
			{
				string M(Item i) => i.Modified.ToString("o");
				var domain = Host((string)d.Attribute("domain"));
				items = Items(u).Where(i => !i.Done && (i.Domain == null || Host(i.Domain) == domain)).ToList();
				var had = d.Elements("sent").ToDictionary(e => (string)e.Attribute("guid"), e => (string)e.Attribute("modified"));
				send = items.Where(i => had.GetValueOrDefault(N(i.Guid)) != M(i) || i.Modified > since && i.Modified <= now).ToList();
				if (had.Count != items.Count || items.Any(i => had.GetValueOrDefault(N(i.Guid)) != M(i)))
				{
					d.Elements("sent").Remove();
					d.Add(items.Select(i => new XElement("sent", new XAttribute("guid", N(i.Guid)), new XAttribute("modified", M(i)))));
					Save(d);
				}
			}
		}
		var ms = new MemoryStream();
		using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
		{
			w.WriteStartElement("jobs");
			if (items == null)
				w.WriteAttributeString("guidnotfound", "1");
			else
			{
				w.WriteAttributeString("timestamp", now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
				if (url != null)
					w.WriteAttributeString("updateURL", url);
				foreach (var i in send.Where(i => i.Kind == "job"))
					Write(w, i);
				foreach (var i in items)
				{
					w.WriteWhitespace("\n");
					w.WriteStartElement("goodjob");
					w.WriteAttributeString("guid", N(i.Guid));
					w.WriteEndElement();
				}
				foreach (var i in send.Where(i => i.Kind == "alert"))
					Write(w, i);
				w.WriteWhitespace("\n");
			}
			w.WriteEndElement();
		}
		return ms.ToArray();
	}

	static void Write(XmlWriter w, Item i)
	{
		w.WriteWhitespace("\n");
		w.WriteStartElement(i.Kind);
		w.WriteAttributeString("guid", N(i.Guid));
		w.WriteAttributeString("created", i.Created);
		foreach (var a in i.Root.Attributes().Where(a => a.Name != "guid" && a.Name != "created" && a.Name != "domain" && !(a.Name == "button" && i.Button != null)))
			w.WriteAttributeString(a.Name.LocalName, a.Value);
		if (i.Button != null)
			w.WriteAttributeString("button", i.Button);
		foreach (var n in i.Root.Nodes())
			n.WriteTo(w);
		w.WriteFullEndElement();
	}

	// results/<job guid>/<send time UTC>_<device guid>.xml; a retry of the same submission is kept once.
	public void SaveResult(string dev, string job, string result)
	{
		XDocument doc;
		try
		{
			doc = XDocument.Parse(result ?? "");
		}
		catch (XmlException)
		{
			throw new Fail(400, "result is not XML");
		}
		if (doc.Root.Name != "values")
			throw new Fail(400, "no <values>");
		lock (gate)
		{
			var d = Dev(dev);
			var it = Guid.TryParse(job, out var jg) && UserOf(d) is { } u ? Items(u).FirstOrDefault(i => i.Guid == jg) : null;
			if (it == null)
				throw new Fail(404, "unknown job");
			if (it.Kind == "alert" && doc.Root.Attribute("button") == null)
				throw new Fail(400, "an alert answer needs a button");
			var ts = DateTimeOffset.TryParse((string)doc.Root.Attribute("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.UtcDateTime : DateTime.UtcNow;
			var path = P("results", N(jg), ts.ToString(Stamp, CultureInfo.InvariantCulture) + "_" + (string)d.Attribute("guid") + ".xml");
			if (File.Exists(path))
				return;
			Store(doc.Root, path);
		}
	}

	// files/<guid N>/<file name>
	public async Task<string> SaveFile(string dev, string job, IFormFile file)
	{
		lock (gate)
			Dev(dev);
		if (file == null)
			throw new Fail(400, "no file part");
		var name = string.Join("_", Path.GetFileName(file.FileName ?? "").Split(Path.GetInvalidFileNameChars()));
		var g = N(Guid.NewGuid());
		var dir = Directory.CreateDirectory(P("files", g));
		await using (var s = File.Create(Path.Combine(dir.FullName, name is "" or "." or ".." ? "file" : name)))
			await file.CopyToAsync(s);
		return g;
	}

	public string FilePath(string guid)
	{
		if (!Guid.TryParse(guid, out var g) || !Directory.Exists(P("files")))
			return null;
		var d = Directory.GetDirectories(P("files")).FirstOrDefault(x => Guid.TryParse(Path.GetFileName(x), out var y) && y == g);
		return d == null ? null : Directory.GetFiles(d).Order().FirstOrDefault();
	}

	// errors/<received UTC>_<device guid>.xml: <report device fatal platform> around the client's <error>.
	public void SaveError(string dev, string fatal, string platform, string xml)
	{
		object body;
		try
		{
			body = XElement.Parse(xml ?? "");
		}
		catch (XmlException)
		{
			body = xml;
		}
		var report = new XElement("report", new XAttribute("device", dev ?? ""), new XAttribute("fatal", fatal ?? ""), new XAttribute("platform", platform ?? ""), body);
		lock (gate)
			Store(report, P("errors", DateTime.UtcNow.ToString(Stamp, CultureInfo.InvariantCulture) + "_" + (Guid.TryParse(dev, out var g) ? N(g) : "unknown") + ".xml"));
	}
}
