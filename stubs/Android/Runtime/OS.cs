// Stand-in for Android.OS, Android.Runtime, Android.Util, Android.Net, Android.Provider, Android.Database and the Android namespace (no Android SDK here): only the members the app uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Stubs;

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable
	{
		IntPtr Handle { get; }
	}

	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

	public static class Extensions
	{
		/// <summary>
		/// A plain C# cast that throws InvalidCastException when the object does not implement T,
		/// where Xamarin.Android checks the type on the Java side and can wrap the same object as
		/// another type.
		/// </summary>
		public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject { return (T)instance; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

namespace Android.OS
{
	public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29 }

	public class Build : Java.Lang.Object
	{
		/// <summary>
		/// These are fixed values that can be set, in place of what a device reports.
		/// </summary>
		public static string Device { get; set; } = "standin";
		public static string Model { get; set; } = "Stand-in Phone";
		public static string Manufacturer { get; set; } = "Generic";

		public class VERSION : Java.Lang.Object
		{
			public static string Release { get; set; } = "10";
			public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Q;
		}
	}

	public interface IParcelable : Android.Runtime.IJavaObject { }

	public interface IBinder : Android.Runtime.IJavaObject { }

	public class Binder : Java.Lang.Object, IBinder
	{
		public Binder() { }
		public Binder(object owner) { Owner = owner; }
		public object Owner { get; }
	}

	public class Parcel : Java.Lang.Object { }

	public class Bundle : Java.Lang.Object, IParcelable
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();
		public Bundle() { }
		public Bundle(Bundle b) { if (b != null) PutAll(b); }
		public static Bundle Empty { get; } = new Bundle();
		public bool ContainsKey(string key) { return key != null && map.ContainsKey(key); }
		public void Remove(string key) { map.Remove(key); }
		public void PutAll(Bundle b) { foreach (var kv in b.map) map[kv.Key] = kv.Value; }
		public object Get(string key) { object v; return key != null && map.TryGetValue(key, out v) ? v : null; }
		void Put(string key, object value)
		{
			if (ReferenceEquals(this, Empty)) throw new InvalidOperationException("Bundle.Empty is read-only");
			map[key] = value;
		}
		T Get<T>(string key, T def) { return Get(key) is T v ? v : def; }
		public void PutBoolean(string key, bool value) { Put(key, value); }
		public void PutInt(string key, int value) { Put(key, value); }
		public void PutDouble(string key, double value) { Put(key, value); }
		public void PutString(string key, string value) { Put(key, value); }
		public void PutStringArray(string key, string[] value) { Put(key, value); }
		public void PutFloatArray(string key, float[] value) { Put(key, value); }
		public void PutParcelable(string key, IParcelable value) { Put(key, value); }
		public void PutParcelableArray(string key, IParcelable[] value) { Put(key, value); }
		public bool GetBoolean(string key) { return Get(key, false); }
		public bool GetBoolean(string key, bool defaultValue) { return Get(key, defaultValue); }
		public int GetInt(string key) { return Get(key, 0); }
		public int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public double GetDouble(string key, double defaultValue = 0) { return Get(key, defaultValue); }
		public string GetString(string key) { return Get<string>(key, null); }
		public string GetString(string key, string defaultValue) { return Get(key) as string ?? defaultValue; }
		public string[] GetStringArray(string key) { return Get<string[]>(key, null); }
		public float[] GetFloatArray(string key) { return Get<float[]>(key, null); }
		public Java.Lang.Object GetParcelable(string key) { return Get(key) as Java.Lang.Object; }
		public IParcelable[] GetParcelableArray(string key) { return Get<IParcelable[]>(key, null); }
		public override string ToString() { return "Bundle[" + string.Join(", ", map.Select(kv => kv.Key + "=" + kv.Value)) + "]"; }
	}

	public sealed class Looper : Java.Lang.Object
	{
		Looper() { }
		public static Looper MainLooper { get; } = new Looper();
	}

	public sealed class Message : Java.Lang.Object
	{
		Bundle data;
		public int What { get; set; }
		public Java.Lang.Object Obj { get; set; }
		public Bundle Data { get { return data ?? (data = new Bundle()); } set { data = value; } }
	}

	public class Handler : Java.Lang.Object
	{
		readonly Action<Message> handler;
		public Handler() { }
		/// <summary>
		/// The looper is ignored and every Handler reports MainLooper, where Android runs a
		/// handler's messages on its own looper's thread; here all work goes to DeviceHost.
		/// </summary>
		public Handler(Looper looper) { }
		public Handler(Action<Message> handler) { this.handler = handler; }
		public Handler(Looper looper, Action<Message> handler) { this.handler = handler; }
		public Looper Looper { get { return Looper.MainLooper; } }
		public virtual void HandleMessage(Message msg) { handler?.Invoke(msg); }
		public bool Post(Action action) { DeviceHost.Post(action); return true; }
		public bool PostDelayed(Action action, long delayMillis) { DeviceHost.PostDelayed(action, delayMillis); return true; }
		public void RemoveCallbacks(Action action) { DeviceHost.RemoveCallbacks(action); }
		public bool SendEmptyMessage(int what) { return SendMessageDelayed(new Message { What = what }, 0); }
		public bool SendMessage(Message msg) { return SendMessageDelayed(msg, 0); }
		public bool SendMessageDelayed(Message msg, long delayMillis)
		{
			DeviceHost.PostDelayed(() => HandleMessage(msg), delayMillis);
			return true;
		}
	}
}

namespace Android.Util
{
	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }
	public enum DataType { Null = 0, Reference = 1, Attribute = 2, String = 3, Float = 4, Dimension = 5, Fraction = 6, IntDec = 16, IntHex = 17, IntBoolean = 18, IntColorArgb8 = 28, IntColorRgb8 = 29 }

	public interface IAttributeSet { }

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density { get; set; } = 1f;
		public float ScaledDensity { get; set; } = 1f;
		public float Xdpi { get; set; } = 160f;
	}

	public class TypedValue : Java.Lang.Object
	{
		public int Data { get; set; }
		public int ResourceId { get; set; }
		public DataType Type { get; set; }
		public string String { get; set; }
		public float Float { get { return BitConverter.Int32BitsToSingle(Data); } }
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
		{
			switch (unit)
			{
				case ComplexUnitType.Dip: return value * metrics.Density;
				case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
				case ComplexUnitType.Pt: return value * metrics.Xdpi / 72f;
				case ComplexUnitType.In: return value * metrics.Xdpi;
				case ComplexUnitType.Mm: return value * metrics.Xdpi / 25.4f;
				default: return value;
			}
		}
	}

	public static class Log
	{
		static readonly object gate = new object();
		/// <summary>
		/// Writes a timestamped line to logcat.txt under DeviceHost.StoragePath, dropping
		/// IOExceptions, instead of writing to the system log; the level is a char, where Android
		/// takes an int priority.
		/// </summary>
		public static int Println(char level, string tag, string msg)
		{
			var line = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " " + level + "/" + tag + ": " + msg + "\n";
			lock (gate)
			{
				try { File.AppendAllText(Path.Combine(DeviceHost.StoragePath, "logcat.txt"), line); } catch (IOException) { }
			}
			return line.Length;
		}
		public static int Error(string tag, string msg) { return Println('E', tag, msg); }
		public static int Info(string tag, string msg) { return Println('I', tag, msg); }
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string text;
		Uri(string s) { text = s ?? ""; }
		public static Uri Parse(string uriString) { return new Uri(uriString); }
		public static Uri FromFile(Java.IO.File file) { return new Uri("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString))); }
		public static Uri FromParts(string scheme, string ssp, string fragment)
		{
			return new Uri(scheme + ":" + System.Uri.EscapeDataString(ssp ?? "") + (fragment != null ? "#" + System.Uri.EscapeDataString(fragment) : ""));
		}
		int SchemeEnd { get { var i = text.IndexOf(':'); return i > 0 && text.IndexOf('/') is int s && (s < 0 || s > i) ? i : -1; } }
		public string Scheme { get { var i = SchemeEnd; return i > 0 ? text.Substring(0, i) : null; } }
		public bool IsHierarchical { get { return SchemeEnd < 0 || text.Substring(SchemeEnd + 1).StartsWith("/"); } }
		string Rest { get { var r = text.Substring(SchemeEnd + 1); var h = r.IndexOf('#'); return h >= 0 ? r.Substring(0, h) : r; } }
		public string Authority
		{
			get
			{
				var r = Rest;
				if (!r.StartsWith("//")) return null;
				var e = r.IndexOfAny(new[] { '/', '?' }, 2);
				return e < 0 ? r.Substring(2) : r.Substring(2, e - 2);
			}
		}
		public string Path
		{
			get
			{
				if (!IsHierarchical) return null;
				var r = Rest;
				if (r.StartsWith("//")) { var e = r.IndexOfAny(new[] { '/', '?' }, 2); r = e < 0 ? "" : r.Substring(e); }
				var q = r.IndexOf('?');
				return System.Uri.UnescapeDataString(q >= 0 ? r.Substring(0, q) : r);
			}
		}
		public override string ToString() { return text; }
		public override bool Equals(object o) { return o is Uri u && u.text == text; }
		public override int GetHashCode() { return text.GetHashCode(); }
	}
}

namespace Android.Provider
{
	public interface IOpenableColumns
	{
		const string DisplayName = "_display_name";
		const string Size = "_size";
	}

	public class MediaStore : Java.Lang.Object
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
	}

	public class Settings : Java.Lang.Object
	{
		public class Secure : Java.Lang.Object
		{
			public const string AndroidId = "android_id";
			public static string GetString(Android.Content.ContentResolver resolver, string name)
			{
				// Only AndroidId is answered, and any other name gives null, where Android looks
				// the setting up; the id is the first 16 hex digits of a new Guid, written to a
				// file on the first call and read back from it afterwards.
				if (name != AndroidId) return null;
				var f = Path.Combine(DeviceHost.StoragePath, "android_id");
				if (!File.Exists(f)) File.WriteAllText(f, Guid.NewGuid().ToString("N").Substring(0, 16));
				return File.ReadAllText(f).Trim();
			}
		}
	}
}

namespace Android.Database
{
	public interface ICursor : Android.Runtime.IJavaObject
	{
		int Count { get; }
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
		long GetLong(int columnIndex);
		bool MoveToFirst();
		void Close();
	}

	public class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] columns;
		readonly List<object[]> rows = new List<object[]>();
		int pos = -1;
		public MatrixCursor(string[] columnNames) { columns = columnNames; }
		/// <summary>
		/// Nothing checks that the row has one value per column, where Android throws
		/// IllegalArgumentException when the lengths differ.
		/// </summary>
		public void AddRow(object[] columnValues) { rows.Add(columnValues); }
		public int Count { get { return rows.Count; } }
		public int GetColumnIndex(string columnName) { return Array.IndexOf(columns, columnName); }
		object Cell(int i)
		{
			// Throws InvalidOperationException carrying the Android message text, where Android
			// throws CursorIndexOutOfBoundsException.
			if (pos < 0 || pos >= rows.Count) throw new InvalidOperationException("CursorIndexOutOfBoundsException: index " + pos + ", size " + rows.Count);
			return rows[pos][i];
		}
		public string GetString(int columnIndex) { return Cell(columnIndex)?.ToString(); }
		public long GetLong(int columnIndex) { return Convert.ToInt64(Cell(columnIndex) ?? 0L); }
		public bool MoveToFirst() { pos = 0; return rows.Count > 0; }
		public void Close() { Dispose(); }
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string Flashlight = "android.permission.FLASHLIGHT";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
		}
	}

	public class Resource
	{
		public static class Attribute
		{
			public const int DisabledAlpha = 16842803, ListDivider = 16843284, StateEnabled = 16842910, StateFocused = 16842908, StatePressed = 16842919, TextColorSecondary = 16842808;
		}
		public static class Drawable
		{
			public const int DividerHorizontalBright = 17301522;
		}
		public static class Id
		{
			public const int Home = 16908332, Text1 = 16908308, Content = 16908290, Button1 = 16908313, Button2 = 16908314, Button3 = 16908315;
		}
		public static class Layout
		{
			public const int SimpleListItem1 = 17367043, SimpleListItemChecked = 17367045;
		}
		public static class Style
		{
			public const int TextAppearanceMedium = 16973892;
		}
	}
}

// Namespaces the app imports without using a type from them.
namespace Android.Animation
{
	public abstract class Animator : Java.Lang.Object { }
}

namespace Android.Hardware.Fingerprints
{
	public sealed class FingerprintManager : Java.Lang.Object { }
}

namespace Android.Telephony
{
	public class TelephonyManager : Java.Lang.Object { }
}

namespace Android.Views.Autofill
{
	public sealed class AutofillManager : Java.Lang.Object { }
}
