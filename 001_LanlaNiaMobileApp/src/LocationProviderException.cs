/*
 * Exception for location lookups that carries only a message and no inner exception.
 */
using System;

namespace LanlaNia.MobileApp
{
	public class LocationProviderException : Exception
	{
		public LocationProviderException(string message)
			: base(message)
		{
		}
	}
}
