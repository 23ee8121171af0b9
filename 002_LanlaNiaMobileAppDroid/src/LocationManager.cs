/*
 * Tracks device location for a set of callbacks through one shared listener instance.
 * StartTracking adds a callback and registers for updates when it is the first. Each accepted fix
 * goes to every callback, and a callback that returns true is removed. Updates stop when the last
 * callback is removed, either through StopTracking or because all of them returned true.
 */
using System;
using System.Collections.Generic;
using Android.Locations;
using Android.OS;

namespace LanlaNia.MobileApp.Droid {
	using Location = Android.Locations.Location;
	public class LocationManager : Java.Lang.Object, ILocationListener {
		public const int DesiredLocationAccuracyInMeters = 30;

		/// <summary>
		/// This is two minutes in milliseconds; fixes further apart than this win or lose on time
		/// alone.
		/// </summary>
		private const int kLocationOutOfDateTimeout = 120000;
		/// <summary>
		/// These are the milliseconds from the start of year 1 to the Unix epoch. They turn
		/// DateTimeOffset ticks into the Unix milliseconds that Location.Time holds.
		/// </summary>
		private const long kUnixTimeBaseMilliseconds = 62135596800000L;

		private static LocationManager Instance = new LocationManager();

		public LocationManager() {
		}

		private HashSet<Func<Location, bool>> Handlers = new HashSet<Func<Location, bool>>();
		private Android.Locations.LocationManager locationService;
		private Location currentBestLocation;

		public static bool StartTracking(Func<Location, bool> handler) {
			bool isFirstHandler = Instance.Handlers.Count == 0;

			lock (Instance.Handlers) {
				Instance.Handlers.Add(handler);
			}
			// If no provider can be used, the callback just added is dropped and the caller gets
			// false.
			if (isFirstHandler && !Instance.StartTracking()) {
				Instance.Handlers.Clear();
				return false;
			}
			return true;
		}

		public static void StopTracking(Func<Location, bool> handler) {
			bool isLastHandler = false;

			lock (Instance.Handlers) {
				if (Instance.Handlers.Count != 0) {
					isLastHandler = Instance.Handlers.Remove(handler) && Instance.Handlers.Count == 0;
				}
			}
			if (isLastHandler) {
				Instance.StopTracking();
			}
		}

		//
		// ILocationListener
		//

		void ILocationListener.OnLocationChanged(Location location) {
			if (HandleLocation(location, currentBestLocation)) {
				currentBestLocation = location;

				bool isLast = false;

				lock (Instance.Handlers) {
					int count = Instance.Handlers.Count;
					// Handlers that return true are finished and removed. When every handler has
					// gone, including when the set was already empty, tracking stops.
					isLast = Instance.Handlers.RemoveWhere(f => f(currentBestLocation)) == count;
				}
				if (isLast) {
					StopTracking();
				}
			}
		}

		void ILocationListener.OnProviderDisabled(string provider) {
		}

		void ILocationListener.OnProviderEnabled(string provider) {
		}

		void ILocationListener.OnStatusChanged(string provider, Availability status, Bundle extras) {
		}

		private bool StartTracking() {
			currentBestLocation = null;

			locationService = (Android.Locations.LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService);

			bool registered = false;

			foreach (string locationProvider in locationService.GetProviders(new Criteria() {
				HorizontalAccuracy = Accuracy.High
			}, true)) {
				// Every enabled high-accuracy provider is asked for updates at most once a second,
				// with no minimum distance.
				locationService.RequestLocationUpdates(locationProvider, 1000, 0, this);
				registered = true;
			}
			if (!registered) {
				string bestProvider = locationService.GetBestProvider(new Criteria() {
					HorizontalAccuracy = Accuracy.Coarse
				}, true);

				// When no provider qualifies, the best enabled coarse provider is tried. On a
				// simulator with none, a fixed mock fix is delivered at once instead.
				if (bestProvider != null) {
					locationService.RequestLocationUpdates(bestProvider, 1000L, 0f, this);
				} else if (ApplicationInfo.Simulator) {
					((ILocationListener)this).OnLocationChanged(new Location("mockup") {
						Latitude = 50,
						Longitude = 30,
						Accuracy = 10,
						Time = DateTimeOffset.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - kUnixTimeBaseMilliseconds
					});
				} else {
					return false;
				}
			}
			return true;
		}

		private void StopTracking() {
			if (locationService != null) {
				locationService.RemoveUpdates(this);
				locationService = null;
			}
		}

		private static bool HandleLocation(Location location, Location currentBestLocation) {
			if (currentBestLocation == null) {
				return true;
			}

			long timeDelta = location.Time - currentBestLocation.Time;
			bool isSignificantlyNewer = timeDelta > kLocationOutOfDateTimeout;
			bool isSignificantlyOlder = timeDelta < -kLocationOutOfDateTimeout;
			bool isNewer = timeDelta > 0;

			if (isSignificantlyNewer) {
				return true;
			}
			if (isSignificantlyOlder) {
				return false;
			}

			// The cast truncates, so accuracy differences under one metre count as equal. For
			// example, with current 20 m and a new fix of 250 m that is 5 s newer, the delta of
			// 230 exceeds 200 and the fix is rejected. A fix that is 30 s older but 10 m more
			// accurate is accepted.
			int accuracyDelta = (int)(location.Accuracy - currentBestLocation.Accuracy);
			bool isLessAccurate = accuracyDelta > 0;
			bool isMoreAccurate = accuracyDelta < 0;
			bool isSignificantlyLessAccurate = accuracyDelta > 200;

			if (isMoreAccurate) {
				return true;
			}
			if (isNewer && !isLessAccurate) {
				return true;
			}
			if (isNewer && !isSignificantlyLessAccurate && location.Provider == currentBestLocation.Provider) {
				return true;
			}
			return false;
		}
	}
}
