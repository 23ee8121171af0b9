// Stand-in for Java.Lang, Java.IO, Java.Net, Java.Util, Javax.Net.Ssl, Java.Security (no Android SDK here): only the members the app uses.
using System;
using Android.Runtime;

namespace Java.Lang
{
	public interface ICharSequence : IJavaObject
	{
		char CharAt(int index);
		int Length();
	}

	public class Object : IJavaObject, IDisposable
	{
		public Object() { }
		/// <summary>
		/// Both arguments are ignored and Handle is always IntPtr.Zero, where a Xamarin.Android
		/// peer wraps the JNI reference it is given.
		/// </summary>
		public Object(IntPtr handle, JniHandleOwnership transfer) { }
		public IntPtr Handle { get { return IntPtr.Zero; } }
		public bool IsDisposed { get; private set; }
		public Class Class { get { return Class.FromType(GetType()); } }
		public void Dispose() { if (IsDisposed) return; IsDisposed = true; Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
		/// <summary>
		/// Gives the .NET full type name, where Java's toString gives the class name, an @ sign and
		/// a hex hash code.
		/// </summary>
		public override string ToString() { return GetType().FullName; }
	}

	public sealed class String : Object, ICharSequence
	{
		readonly string s;
		public String(string s) { this.s = s ?? ""; }
		public char CharAt(int index) { return s[index]; }
		public int Length() { return s.Length; }
		public override string ToString() { return s; }
		public override bool Equals(object o) { return o is String j && j.s == s; }
		public override int GetHashCode() { return s.GetHashCode(); }
	}

	public sealed class Class : Object
	{
		public Type Type { get; }
		Class(Type t) { Type = t; }
		public static Class FromType(Type type) { return new Class(type); }
		public string Name
		{
			get
			{
				var ns = Type.Namespace ?? "";
				return (ns.Length > 0 ? ns.ToLowerInvariant() + "." : "") + Type.Name;
			}
		}
	}

	public class Throwable : System.Exception, IJavaObject
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public Throwable(string message, System.Exception cause) : base(message, cause) { }
		public IntPtr Handle { get { return IntPtr.Zero; } }
		public Class Class { get { return Class.FromType(GetType()); } }
		public void Dispose() { }
	}

	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
		public Exception(string message, System.Exception cause) : base(message, cause) { }
	}

	public class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string message) : base(message) { }
		public RuntimeException(string message, System.Exception cause) : base(message, cause) { }
	}
}

namespace Java.Lang
{
	public class SecurityException : RuntimeException
	{
		public SecurityException(string message) : base(message) { }
	}

	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException(string message) : base(message) { }
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public string Path { get; }
		/// <summary>
		/// GetFullPath also folds "." and ".." segments, which Java's getAbsolutePath leaves as
		/// written.
		/// </summary>
		public string AbsolutePath { get { return System.IO.Path.GetFullPath(Path); } }
		public string Name { get { return System.IO.Path.GetFileName(Path); } }
		public bool Exists() { return System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path); }
		public override string ToString() { return Path; }
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
		public IOException(string message, System.Exception cause) : base(message, cause) { }
	}

	public class EOFException : IOException
	{
		public EOFException(string message, System.Exception cause = null) : base(message, cause) { }
	}

	public class InterruptedIOException : IOException
	{
		public InterruptedIOException(string message, System.Exception cause = null) : base(message, cause) { }
	}
}

namespace Java.Net
{
	public class SocketException : Java.IO.IOException
	{
		public SocketException(string message, System.Exception cause = null) : base(message, cause) { }
	}

	public class ConnectException : SocketException
	{
		public ConnectException(string message, System.Exception cause = null) : base(message, cause) { }
	}

	public class UnknownHostException : Java.IO.IOException
	{
		public UnknownHostException(string message, System.Exception cause = null) : base(message, cause) { }
	}

	public class SocketTimeoutException : Java.IO.InterruptedIOException
	{
		public SocketTimeoutException(string message, System.Exception cause = null) : base(message, cause) { }
	}
}

namespace Javax.Net.Ssl
{
	public class SSLException : Java.IO.IOException
	{
		public SSLException(string message, System.Exception cause = null) : base(message, cause) { }
	}

	public class SSLHandshakeException : SSLException
	{
		public SSLHandshakeException(string message, System.Exception cause = null) : base(message, cause) { }
	}
}

namespace Java.Util
{
	public sealed class Locale : Java.Lang.Object
	{
		/// <summary>
		/// Codes are kept exactly as given, where Java lowercases the language and uppercases the
		/// country; Default stays en_US until it is set, rather than following the device.
		/// </summary>
		public Locale(string language, string country) { Language = language ?? ""; Country = country ?? ""; }
		public string Language { get; }
		public string Country { get; }
		public static Locale Default { get; set; } = new Locale("en", "US");
		public override string ToString() { return Country.Length > 0 ? Language + "_" + Country : Language; }
	}
}

// Namespaces the app imports without using a type from them.
namespace Java.Security
{
	public class GeneralSecurityException : Java.Lang.Exception { }
}

namespace Java.Security.Cert
{
	public class CertificateException : Java.Security.GeneralSecurityException { }
}
