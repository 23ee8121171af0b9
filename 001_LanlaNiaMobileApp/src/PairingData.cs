/*
 * Names a user and the server host to pair with. TryParse accepts either the compact JSON form,
 * with the required keys v, u and d, or a bare Guid, which implies the default host.
 */
using System;

using Newtonsoft.Json;

namespace LanlaNia.MobileApp
{
	public class PairingData
	{
		[JsonProperty("v", Required = Required.Always)]
		public int Version;

		[JsonProperty("u", Required = Required.Always)]
		public Guid UserGuid;

		[JsonProperty("d", Required = Required.Always)]
		public string Domain;

		public PairingData(Guid guid, string domain)
		{
			Version = 1;
			UserGuid = guid;
			Domain = domain;
		}

		public static readonly PairingData MockupData = new PairingData(new Guid("00000000000000000000000000000001"), "www.service-host.example");

		public static bool TryParse(string text, out PairingData result)
		{
			// Text that starts with { is read as JSON. Malformed JSON or a missing required key
			// returns false instead of throwing.
			if (text.Length > 0 && text[0] == '{')
			{
				try
				{
					result = JsonConvert.DeserializeObject<PairingData>(text);
					return true;
				}
				catch (Exception)
				{
					// do nothing
				}
			}
			else if (Guid.TryParse(text, out var guid) && guid != Guid.Empty)
			{
				result = new PairingData(guid, "www.service-host.example");
				return true;
			}

			// Also reached for empty text, a failed JSON parse, or Guid.Empty, which is rejected.
			result = null;
			return false;
		}
	}
}
