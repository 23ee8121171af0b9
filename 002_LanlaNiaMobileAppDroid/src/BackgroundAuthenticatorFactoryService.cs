/*
 * Hosts a stub account authenticator that Android binds to through the account-authenticator
 * action, with the account described by the @xml/authenticator resource. The system creates the
 * service, OnCreate builds the authenticator once, and OnBind hands out its binder. Every
 * authenticator operation returns null, so the service exists only so the app can own an account
 * for syncing.
 */
using Android.App;
using Android.Accounts;
using Android.Content;
using Android.OS;

namespace LanlaNia.MobileApp.Droid {
	[Service]
	[IntentFilter(new[] { AuthenticatorIntent })]
	[MetaData(AuthenticatorIntent, Resource = "@xml/authenticator")]
	public class BackgroundAuthenticatorFactoryService : Service {
		// Must match the system's action string exactly, because both the intent filter and the
		// metadata key are built from it.
		private const string AuthenticatorIntent = "android.accounts.AccountAuthenticator";
		private BackgroundAuthenticator authenticator;

		public override void OnCreate() {
			authenticator = new BackgroundAuthenticator(this);
		}

		public override IBinder OnBind(Intent intent) {
			// Relies on OnCreate having run first, which Android does before any OnBind.
			return authenticator.IBinder;
		}

		private class BackgroundAuthenticator : AbstractAccountAuthenticator {
			public BackgroundAuthenticator(Context context) : base(context) {
			}

			public override Bundle AddAccount(AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options) {
				return null;
			}

			public override Bundle ConfirmCredentials(AccountAuthenticatorResponse response, Account account, Bundle options) {
				return null;
			}

			public override Bundle EditProperties(AccountAuthenticatorResponse response, string accountType) {
				return null;
			}

			public override Bundle GetAuthToken(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options) {
				return null;
			}

			public override string GetAuthTokenLabel(string authTokenType) {
				return null;
			}

			public override Bundle HasFeatures(AccountAuthenticatorResponse response, Account account, string[] features) {
				return null;
			}

			public override Bundle UpdateCredentials(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options) {
				return null;
			}
		}
	}
}
