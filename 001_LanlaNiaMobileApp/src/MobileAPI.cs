/*
 * Client for the server's HTTP gateway. Each call builds a gateway URL from a host, an action name
 * and optional query options, then sends a form POST, a multipart POST or a GET and reads a
 * plain-text reply. Every request gets a fresh HttpClient whose handler and user agent come from
 * the Services registry, so both must be registered first. A reply is the literal OK, a Guid in N
 * format (32 hex digits, no hyphens) or line-based records. Any status of 300 or above raises
 * ApiResponseException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace LanlaNia.MobileApp
{
	public static class MobileAPI
	{
		/// <summary>
		/// Posts the credentials to the default host and expects one pairing per line, written as
		/// guid;domain. A null or empty reply returns null, not an empty array.
		/// </summary>
		public static async Task<PairingData[]> RegisterDeviceUser(string email, string password, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL("www.service-host.example", "RegisterDeviceUser");

			String response;
			using (var formContent = new FormUrlEncodedContent(new[] {
				new KeyValuePair<string, string>("email", email),
				new KeyValuePair<string, string>("password", password)
			}))
				response = await PostAndGetStringAsync(uri, formContent, token);

			if (!String.IsNullOrEmpty(response))
			{
				const char lineSeparator = '\n', fieldSeparator = ';';

				// Any line that lacks the separator or a valid guid, including an empty line,
				// stops the whole parse with FormatException.
				var entries = response.Split(lineSeparator);
				var result = new PairingData[entries.Length];

				for (int i = 0; i < result.Length; i++)
				{
					var str = entries[i];
					var index = str.IndexOf(fieldSeparator);
					if (index < 0 || !Guid.TryParseExact(str.Substring(0, index), "N", out var guid))
						throw new FormatException("Invalid server response");
					// Everything after the first semicolon is the domain. One specific domain
					// value is replaced by the default host.
					var domain = str.Substring(index + 1);
					if (domain == "www.legacy-host.example") domain = "www.service-host.example";
					result[i] = new PairingData(guid, domain);
				}

				return result;
			}

			return null;
		}

		/// <summary>
		/// Packs a public key for upload: a version byte of 1, then each key byte XORed with 0xBA,
		/// all encoded as Base64. A 32-byte key becomes 33 bytes and a 44-character string. A null
		/// key gives null.
		/// </summary>
		private static string EncryptPublicKey(byte[] keyData)
		{
			if (keyData != null)
			{
				var encrypted = new byte[keyData.Length + 1];

				encrypted[0] = 1; // key version
				Array.Copy(keyData, 0, encrypted, 1, keyData.Length);

				// The loop starts at 1 so the version byte stays as it is.
				for (int i = 1; i < encrypted.Length; i++)
					encrypted[i] ^= 0xBA;

				return Convert.ToBase64String(encrypted);
			}

			return null;
		}

		/// <summary>
		/// The reply body must be the new device guid in N format; otherwise ParseExact throws
		/// FormatException.
		/// </summary>
		public static async Task<Guid> RegisterDevice(string domain, Guid userGuid, PlatformCode platformCode, string imei, string deviceName, byte[] publicKey, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "RegisterDevice");

			using (var formContent = new FormUrlEncodedContent(new[] {
				new KeyValuePair<string, string>("user", userGuid.ToString("N")),
				new KeyValuePair<string, string>("platform", platformCode.ToString()),
				new KeyValuePair<string, string>("imei", imei),
				new KeyValuePair<string, string>("name", deviceName),
				new KeyValuePair<string, string>("keyData", EncryptPublicKey(publicKey))
			}))
				return Guid.ParseExact(await PostAndGetStringAsync(uri, formContent, token), "N");
		}

		/// <summary>
		/// Returns true only when the reply is exactly OK; any other text returns false.
		/// </summary>
		public static async Task<bool> RegisterDeviceNotificationToken(string domain, Guid deviceGuid, PlatformCode platformCode, string deviceToken, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "RegisterDeviceNotificationToken", Option("guid", deviceGuid.ToString("N")));

			using (var formContent = new FormUrlEncodedContent(new[] {
				new KeyValuePair<string, string>("platform", platformCode.ToString()),
				new KeyValuePair<string, string>("token", deviceToken)
			}))
				return await PostAndGetStringAsync(uri, formContent, token) == "OK";
		}

		public static async Task<bool> RegisterDevicePublicKey(string domain, Guid deviceGuid, byte[] publicKey, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "RegisterDevicePublicKey", Option("guid", deviceGuid.ToString("N")));

			using (var formContent = new FormUrlEncodedContent(new[] {
				new KeyValuePair<string, string>("keyData", EncryptPublicKey(publicKey))
			}))
				return await PostAndGetStringAsync(uri, formContent, token) == "OK";
		}

		public static async Task<bool> UnregisterDevice(string domain, Guid deviceGuid, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "UnregisterDevice", Option("guid", deviceGuid.ToString("N")));

			using (var formContent = new FormUrlEncodedContent(Enumerable.Empty<KeyValuePair<string, string>>()))
				return await PostAndGetStringAsync(uri, formContent, token) == "OK";
		}

		/// <summary>
		/// Requests the jobs changed since lastUpdate, sending the time to milliseconds with no
		/// zone suffix. TaskList.ReadFromApi parses the reply before the reader is disposed.
		/// </summary>
		public static async Task<TaskList> GetDeviceTasks(string domain, Guid deviceGuid, DateTime lastUpdate, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "SelectDeviceJobs", Option("guid", deviceGuid.ToString("N")), Option("timestamp", XmlConvert.ToString(lastUpdate, "yyyy-MM-dd'T'HH:mm:ss.fff")));

			using (var reader = await GetTextReaderAsync(uri, token))
				return TaskList.ReadFromApi(reader);
		}

		/// <summary>
		/// Unlike the calls that return bool, a reply other than OK throws ApiResponseException
		/// here.
		/// </summary>
		public static async System.Threading.Tasks.Task SaveDeviceTasks(string domain, Guid deviceGuid, Guid taskGuid, string valueXml, CancellationToken token)
		{
			string uri = BuildURL(domain, "SaveDeviceResult", Option("deviceguid", deviceGuid.ToString("N")), Option("jobguid", taskGuid.ToString("N")));

			using (var formContent = new FormUrlEncodedContent(Enumerable.Repeat(new KeyValuePair<string, string>("result", valueXml), 1)))
			{
				var response = await PostAndGetStringAsync(uri, formContent, token);
				if (response != "OK")
					throw new ApiResponseException("SaveDeviceTasks: unexpected response");
			}
		}

		/// <summary>
		/// Alerts use the same SaveDeviceResult action, with the alert guid sent as jobguid.
		/// </summary>
		public static System.Threading.Tasks.Task SaveDeviceAlerts(string domain, Guid deviceGuid, Guid taskGuid, string valueXml, CancellationToken token) =>
			SaveDeviceTasks(domain, deviceGuid, taskGuid, valueXml, token);

		/// <summary>
		/// Sends the stream as a multipart part named file, with the given MIME type, and returns
		/// the stored file's guid from the reply.
		/// </summary>
		public static async Task<Guid> UploadFile(string domain, Guid deviceGuid, Guid taskGuid, string fileName, string mimeType, Stream content, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "SaveDeviceFile", Option("deviceguid", deviceGuid.ToString("N")), Option("jobguid", taskGuid.ToString("N")));

			using (var streamContent = new StreamContent(content))
			{
				streamContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);

				using (var multiPartContent = new MultipartFormDataContent { { streamContent, "file", fileName } })
				{
					var result = await PostAndGetStringAsync(uri, multiPartContent, token);

					// A trailing newline is removed before parsing. If parsing still fails, the
					// reply text goes into the exception message.
					result = result.TrimEnd('\n');

					if (!Guid.TryParseExact(result, "N", out var guid))
						throw new ApiResponseException("Failed to upload file \"" + fileName + "\":" + result);

					return guid;
				}
			}
		}

		/// <summary>
		/// fatal is sent as 1 or 0. A null platform drops that option, because BuildURL skips null
		/// values.
		/// </summary>
		public static async Task<bool> LogError(string domain, Guid deviceGuid, string platform, bool fatal, string errorXml, CancellationToken token = default(CancellationToken))
		{
			string uri = BuildURL(domain, "LogDeviceError", Option("deviceguid", deviceGuid.ToString("N")), Option("fatal", fatal ? "1" : "0"), Option("platform", platform));
			using (var formDataContent = new FormUrlEncodedContent(Enumerable.Repeat(new KeyValuePair<string, string>("xml", errorXml), 1)))
				return await PostAndGetStringAsync(uri, formDataContent, token) == "OK";
		}

		private static KeyValuePair<string, object> Option(string key, object value) => new KeyValuePair<string, object>(key, value);

		/// <summary>
		/// The domain is inserted as given, while the action and every option key and value are
		/// escaped. Options whose value is null are left out, and other values are turned into text
		/// with ToString.
		/// </summary>
		private static string BuildURL(string domain, string action, params KeyValuePair<string, object>[] parms)
		{
			var sb = new StringBuilder(256);
			sb.AppendFormat(@"https://{0}/secure/gateway.aspx?action={1}", domain, Uri.EscapeDataString(action));
			foreach (var pair in parms)
				if (pair.Value != null)
				{
					var valueString = pair.Value.ToString();
					sb.Append('&').Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(valueString));
				}

			return sb.ToString();
		}

		public static HttpClient CreateClient()
		{
			// Passing true means the handler is disposed along with the client. Get throws
			// KeyNotFoundException when no handler factory has been registered.
			var client = new HttpClient(Services.Get<IHttpMessageHandlerFactory>().Create(), true);
			client.DefaultRequestHeaders.UserAgent.TryParseAdd(Utilities.GetUserAgent(Services.Get<IApplicationInfo>()));
			return client;
		}

		private static async Task<TextReader> GetTextReaderAsync(string uri, CancellationToken token)
		{
			using (var client = CreateClient())
			{
				var response = (await client.GetAsync(uri, token)).EnsureSuccess();
				// The response charset chooses the decoder, and a missing or unknown charset falls
				// back to UTF-8. A byte order mark in the body takes precedence over both.
				var charSet = response.Content.Headers.ContentType.CharSet;
				Encoding encoding = Encoding.UTF8;
				if (charSet != null)
				{
					try
					{
						encoding = Encoding.GetEncoding(charSet);
					}
					catch (Exception)
					{
						encoding = Encoding.UTF8;
					}
				}
				return new StreamReader(await response.Content.ReadAsStreamAsync(), encoding, true);
			}
		}

		private static async Task<string> PostAndGetStringAsync(string uri, HttpContent content, CancellationToken token)
		{
			// A new client is made for each request and disposed after the whole body has been
			// read as a string.
			using (var client = CreateClient())
			{
				var response = await client.PostAsync(uri, content, token);
				response.EnsureSuccess();
				return await response.Content.ReadAsStringAsync();
			}
		}

		/// <summary>
		/// Called on every response. Codes below 300 pass, so a 204 returns its empty body, while a
		/// 301 or 404 throws with the status name.
		/// </summary>
		private static HttpResponseMessage EnsureSuccess(this HttpResponseMessage response)
		{
			// HttpClient defines only the success status codes until 300. We override that check here
			// since the OK status code, for example, is 200.
			if ((int)response.StatusCode >= 300)
				throw new ApiResponseException(string.Format("Server responded with {0}", response.StatusCode));

			return response;
		}

		/// <summary>
		/// Builds the file's download URL without sending a request. The Guid object goes through
		/// ToString in BuildURL, so it appears hyphenated rather than in N format.
		/// </summary>
		public static string BuildGetDeviceFileUrl(string domain, Guid fileStorageGuid)
		{
			return BuildURL(domain, "GetDeviceFile", Option("guid", fileStorageGuid));
		}

		/// <summary>
		/// Raised for error statuses and unexpected replies; the inner exception is optional.
		/// </summary>
		public class ApiResponseException : Exception
		{
			public ApiResponseException(string message, Exception innerException = null) : base(message, innerException)
			{
			}
		}
	}
}
