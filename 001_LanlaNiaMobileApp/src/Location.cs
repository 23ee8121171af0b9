/*
 * JSON-serializable coordinate pair; both fields are written even when they are zero.
 */
using Newtonsoft.Json;

namespace LanlaNia.MobileApp
{
	[JsonObject]
	public class Location
	{
		[JsonProperty]
		public double Latitude;

		[JsonProperty]
		public double Longitude;
	}
}
