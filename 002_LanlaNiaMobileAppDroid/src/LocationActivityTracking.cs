using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid
{
	public partial class LocationActivity
	{
		/// <summary>
		/// Called first with false, which asks for the fine location permission; a grant starts
		/// tracking, while a refusal or no location provider finishes with no result.
		/// </summary>
		void StartLocationTracking(bool granted)
		{
			if (!granted)
			{
				PermissionRequester.CheckPermission(Android.Manifest.Permission.AccessFineLocation, this, Res.NeedLocationPermissionTitle, Res.NeedLocationPermissionMessage,
					ok => { if (ok) StartLocationTracking(true); else Finish(); });
			}
			else if (!LocationManager.StartTracking(OnLocationChanged))
			{
				Finish();
			}
		}
	}
}
