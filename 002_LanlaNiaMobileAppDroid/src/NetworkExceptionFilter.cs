/*
 * Sorts exceptions from network calls. It returns null for connection, host lookup, socket,
 * timeout, TLS and end-of-stream failures, and returns the exception itself for anything else. It
 * matches bound .NET types first, then the Java class name of other Java exceptions, then some
 * IOExceptions by their message text.
 */
using System;

namespace LanlaNia.MobileApp.Droid {
	internal class NetworkExceptionFilter : INetworkExceptionFilter {
		public static readonly INetworkExceptionFilter Instance = new NetworkExceptionFilter();

		public Exception Filter(Exception e) {
			if (e is Java.Net.ConnectException || e is Java.Net.UnknownHostException || e is Java.Net.SocketException) {
				return null;
			}
			if (e is System.Net.WebException && e.InnerException is Java.Net.ConnectException) {
				return null;
			}

			Java.Lang.Exception je = e as Java.Lang.Exception;

			if (je != null) {
				// Class.Name is the fully qualified Java class name, and the match is exact, so
				// subclasses are not caught here.
				switch (je.Class?.Name) {
					case "java.net.ConnectException":
					case "java.net.UnknownHostException":
					case "java.net.HttpRetryException":
					case "java.net.SocketTimeoutException":
					case "javax.net.ssl.SSLException":
					case "javax.net.ssl.SSLHandshakeException":
					case "javax.net.ssl.SSLPeerUnverifiedException":
					case "java.io.EOFException":
						return null;
					case "java.io.IOException":
						if (je.Message != null && (je.Message == "Canceled" || je.Message.StartsWith("unexpected end of stream on Connection{") || je.Message.StartsWith("Hostname") && je.Message.Contains("was not verified"))) {
							return null;
						}
						break;
				}
			}
			return e;
		}
	}
}
