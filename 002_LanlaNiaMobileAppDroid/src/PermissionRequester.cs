/*
 * Runs a callback once a runtime permission is known to be granted or refused. Below Android M the
 * callback gets true at once. Otherwise a requester instance checks the first permission and
 * either shows a rationale dialog that leads to the app's settings page, or requests the
 * permissions and waits in a static table keyed by the first permission name. The owning fragment
 * or activity must forward OnRequestPermissionsResult to the static method, which removes the
 * entry and passes the callback whether the first permission was granted.
 */
using System;
using System.Collections.Generic;

using AndroidX.AppCompat.App;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;

using AndroidX.Core.Content;

using Fragment = AndroidX.Fragment.App.Fragment;

namespace LanlaNia.MobileApp.Droid
{
	internal class PermissionRequester
    {
		/// <summary>
		/// One waiting request per first permission name; a second request for the same permission
		/// replaces the first, so only the latest callback runs.
		/// </summary>
		private static Dictionary<string, PermissionRequester> pendingRequests = new Dictionary<string, PermissionRequester>();
		private IComponentCallbacks Context;
		private string[] Permission;
		private string Title;
		private string Message;
		private Action<bool> ContinueWith;

		public static void CheckPermission(string permission, IComponentCallbacks context, string title, string message, Action<bool> continueWith) {
			CheckPermissions(new string[] { permission }, context, title, message, continueWith);
		}

		public static void CheckPermissions(string[] permission, IComponentCallbacks context, string title, string message, Action<bool> continueWith) {
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M) {
				new PermissionRequester {
					Permission = permission,
					Context = context,
					Title = title,
					Message = message,
					ContinueWith = continueWith
				}.Check();
			} else {
				continueWith(true);
			}
		}

		public static void ShowPermissionRationale(Activity parent, string title, string message) {
			
			new AndroidX.AppCompat.App.AlertDialog.Builder(parent).SetTitle(title).SetMessage(message).SetPositiveButton(Properties.Res.ActionSettings, (s,  _) => {
                var intent = new Intent();
                intent.SetAction("android.settings.APPLICATION_DETAILS_SETTINGS");
                var uri = Android.Net.Uri.FromParts("package", parent.Application.PackageName, null);
                intent.SetData(uri);
                parent.StartActivity(intent);
            }).Create().Show();
		}

        /// <summary>
        /// The caller may be a fragment, whose activity is used, or the activity itself.
        /// </summary>
        AndroidX.AppCompat.App.AppCompatActivity GetActivity() {
            var fragment = Context as Fragment;
            if (fragment == null)
                return (AndroidX.AppCompat.App.AppCompatActivity)Context;
            return (AndroidX.AppCompat.App.AppCompatActivity)fragment.Activity;
        }

		private void Check() {
			// Only the first permission decides the path taken; any others are just included in
			// the request.
			if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(GetActivity(), Permission[0]) != Android.Content.PM.Permission.Granted) {
				if (AndroidX.Core.App.ActivityCompat.ShouldShowRequestPermissionRationale(GetActivity(), Permission[0])) {
                    // On this path no request is made and ContinueWith is not called.
                    ShowPermissionRationale(GetActivity(), Title, Message);
				} else {
					pendingRequests[Permission[0]] = this;
					if (Context is Fragment fragment) {
						// Fixed request code 1; results are matched by permission name, not by
						// code.
						fragment.RequestPermissions(Permission, 1);
					} else {
						AndroidX.Core.App.ActivityCompat.RequestPermissions(GetActivity(), Permission, 1);
					}
				}
			} else {
				ContinueWith?.Invoke(true);
			}
		}

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) {
			if (permissions.Length > 0 && pendingRequests.TryGetValue(permissions[0], out var request)) {
				pendingRequests.Remove(permissions[0]);
				// An empty grant array, as when the prompt is dismissed, counts as refused.
				request.ContinueWith?.Invoke(grantResults.Length != 0 && grantResults[0] == Android.Content.PM.Permission.Granted);
			}
		}
	}
}
