/*
 * Process-wide registry that maps a type to one registered instance. Add throws when the same type
 * is registered a second time. Get throws when no instance exists, while TryGet returns null.
 */
using System;
using System.Collections.Generic;

namespace LanlaNia.MobileApp
{
	public static class Services
	{
		private static Dictionary<Type, object> services = new Dictionary<Type, object>();

		public static T TryGet<T>() where T : class
		{
			return services.TryGetValue(typeof(T), out object service) ? (T)service : null;
		}

		public static T Get<T>() where T : class
		{
			return (T)services[typeof(T)];
		}

		/// <summary>
		/// The instance is stored as object, so one that is not a T fails only later, when Get or
		/// TryGet casts it.
		/// </summary>
		public static void Add<T>(object service) where T : class
		{
			services.Add(typeof(T), service);
		}
	}
}
