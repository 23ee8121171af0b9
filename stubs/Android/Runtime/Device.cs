// Stand-in for Android.Locations and Android.Media (no Android SDK here): fixes come from DeviceHost.SetLocation, sounds are recorded; only the members the app uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Stubs;

namespace Android.Locations
{
	public enum Accuracy { NoRequirement = 0, Fine = 1, Coarse = 2, High = 3 }
	public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
		public Accuracy HorizontalAccuracy { get; set; }
	}

	public interface ILocationListener : IJavaObject
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, Availability status, Bundle extras);
	}

	public class Location : Java.Lang.Object, IParcelable
	{
		public Location(string provider) { Provider = provider; }
		public string Provider { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public float Accuracy { get; set; }
		/// <summary>
		/// Derived from a nonzero Accuracy here, so an accuracy of 0 reads as none; on Android,
		/// setting any accuracy marks the fix as having one.
		/// </summary>
		public bool HasAccuracy { get { return Accuracy > 0; } }
		public long Time { get; set; }
		public override string ToString() { return "Location[" + Provider + " " + Latitude + "," + Longitude + " acc=" + Accuracy + "]"; }
	}

	// Providers "gps" (fine) and "network" (coarse); a fix set by the device reaches every registered listener on the UI loop.
	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps", NetworkProvider = "network", PassiveProvider = "passive";
		static readonly List<(string Provider, ILocationListener Listener)> listeners = new List<(string, ILocationListener)>();
		// Providers switched on (the device may switch them off).
		public static HashSet<string> HostEnabledProviders { get; } = new HashSet<string> { GpsProvider, NetworkProvider };
		internal LocationManager() { }

		public IList<string> AllProviders { get { return new List<string> { PassiveProvider, GpsProvider, NetworkProvider }; } }
		public bool IsProviderEnabled(string provider) { return HostEnabledProviders.Contains(provider); }
		public IList<string> GetProviders(Criteria criteria, bool enabledOnly)
		{
			// As on Android, horizontal accuracy counts in levels (1 low, 2 medium, 3 high): only high, or an overall fine accuracy, takes the GPS alone.
			var gpsOnly = criteria != null && (criteria.HorizontalAccuracy == Accuracy.High || criteria.Accuracy == Accuracy.Fine);
			var list = gpsOnly ? new List<string> { GpsProvider } : new List<string> { GpsProvider, NetworkProvider };
			return enabledOnly ? list.Where(IsProviderEnabled).ToList() : list;
		}
		public string GetBestProvider(Criteria criteria, bool enabledOnly) { return GetProviders(criteria, enabledOnly).FirstOrDefault(); }
		/// <summary>
		/// minTime and minDistance are ignored, so every fix reaches the listener; Android uses
		/// them to limit how often updates arrive.
		/// </summary>
		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
		{
			// Only the fine permission is checked, so a grant of coarse location alone throws;
			// Android also accepts ACCESS_COARSE_LOCATION.
			if (Android.App.Application.Context.CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
				throw new Java.Lang.SecurityException("\"" + provider + "\" location provider requires ACCESS_COARSE_LOCATION or ACCESS_FINE_LOCATION permission.");
			if (!AllProviders.Contains(provider)) throw new ArgumentException("provider doesn't exist: " + provider);
			lock (listeners) if (!listeners.Contains((provider, listener))) listeners.Add((provider, listener));
		}
		public void RemoveUpdates(ILocationListener listener) { lock (listeners) listeners.RemoveAll(l => l.Listener == listener); }

		internal static void Deliver(double lat, double lon, float accuracy)
		{
			var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			foreach (var provider in new[] { GpsProvider, NetworkProvider }.Where(p => HostEnabledProviders.Contains(p)))
			{
				var fix = new Location(provider) { Latitude = lat, Longitude = lon, Accuracy = provider == GpsProvider ? accuracy : Math.Max(accuracy, 20f), Time = time };
				DeviceHost.Post(() =>
				{
					List<ILocationListener> targets;
					lock (listeners) targets = listeners.Where(l => l.Provider == provider).Select(l => l.Listener).ToList();
					foreach (var l in targets)
					{
						bool still;
						lock (listeners) still = listeners.Contains((provider, l));
						if (still) l.OnLocationChanged(fix);
					}
				});
			}
		}
	}
}

namespace Android.Media
{
	// Plays nothing: records the sound by resource name and completes on the next turn of the UI loop.
	public class MediaPlayer : Java.Lang.Object
	{
		public static List<string> HostPlayed { get; } = new List<string>();
		public string HostSound { get; private set; }
		public event EventHandler Completion;
		public event EventHandler<ErrorEventArgs> Error;
		public bool IsPlaying { get; private set; }
		public static MediaPlayer Create(Context context, int resid)
		{
			var name = DeviceHost.NameOf("Raw", resid);
			return name == null ? null : new MediaPlayer { HostSound = name };
		}
		public void Start()
		{
			if (IsDisposed) throw new InvalidOperationException("MediaPlayer released");
			IsPlaying = true;
			lock (HostPlayed) HostPlayed.Add(HostSound);
			DeviceHost.Post(() => { if (!IsPlaying) return; IsPlaying = false; Completion?.Invoke(this, EventArgs.Empty); });
		}

		public class ErrorEventArgs : EventArgs
		{
			public bool Handled { get; set; }
			public MediaPlayer Mp { get; set; }
		}
	}
}
