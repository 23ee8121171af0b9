/*
 * Static extension helpers for the Android app. They resolve theme attributes into drawables and
 * colors, tint icons and menus, translate menu titles, map barcode types to ZXing formats, build a
 * CultureInfo from the device locale, show dialogs, play a sound and open the store page. The
 * helpers keep no shared state. LoadOptionsMenu inflates a menu, translates its titles and then
 * tints its icons, and every Error overload ends in Alert.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;

using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Text;
using Android.Text.Style;
using Android.Media;

using AndroidX.Fragment.App;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.AppCompat.Content.Res;
using AndroidX.AppCompat.App;

using Java.Util;

using ZXing;

using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid {
	static class OSUtilities {
		/// <summary>
		/// The compiler fills in the caller's file path and line number, and both are passed on
		/// with the exception.
		/// </summary>
		public static void LogError(this Exception e, [System.Runtime.CompilerServices.CallerFilePath] string fileName = null, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0) {
			AppContext.LogError(e, false, fileName, lineNumber);
		}

		public static bool HasCamera(this Context context) {
			return context.PackageManager.HasSystemFeature(PackageManager.FeatureCamera);
		}

		/// <summary>
		/// Spans cover only the text added by this call. For example, appending "cd" to "ab" styles
		/// range 2 to 4. ExclusiveExclusive stops text inserted later at either edge from taking
		/// the style. Null styles are skipped, and null or empty text leaves the builder unchanged.
		/// </summary>
		public static SpannableStringBuilder Append(this SpannableStringBuilder builder, string text, params CharacterStyle[] styles) {
			if (!string.IsNullOrEmpty(text)) {
				int start = builder.Length();
				builder.Append(text);
				int end = builder.Length();
				foreach (var style in styles) {
					if (style != null) {
						builder.SetSpan(style, start, end, SpanTypes.ExclusiveExclusive);
					}
				}
			}
			return builder;
		}

		/// <summary>
		/// Resolves the attribute with references followed, then loads the drawable by the resource
		/// id it points to.
		/// </summary>
		public static Drawable LoadDrawableFromAttributeId(this Context context, int attrId) {
			var typedValue = new TypedValue();
			context.Theme.ResolveAttribute(attrId, typedValue, true);
			return AppCompatResources.GetDrawable(context, typedValue.ResourceId);
		}

		/// <summary>
		/// Reads TypedValue.Data as a packed color, so the attribute must resolve to a plain color
		/// value.
		/// </summary>
		public static Color GetColorFromResource(this Context context, int colorAttrId) {
			var typedValue = new TypedValue();
			context.Theme.ResolveAttribute(colorAttrId, typedValue, true);
			return new Color(typedValue.Data);
		}

		/// <summary>
		/// A zero argument selects MainIconColorAttr.
		/// </summary>
		public static Drawable LoadTinted(this Context context, int resId, int colorAttrId = 0) {
			if (colorAttrId == 0) {
				colorAttrId = Resource.Attribute.MainIconColorAttr;
			}
			var typedValue = new TypedValue();
			context.Theme.ResolveAttribute(colorAttrId, typedValue, true);
			// An attribute that points to a color selector resource resolves to a string holding
			// the file path, so it is loaded as a ColorStateList instead of read as a raw color.
			if (typedValue.Type == DataType.String) {
				var colorStateList = AppCompatResources.GetColorStateList(context, typedValue.ResourceId);
				return context.LoadTinted(resId, colorStateList);
			}
			else {
				var color = new Color(typedValue.Data);
				return context.LoadTinted(resId, null, color);
			}
		}

		/// <summary>
		/// A non-null tint list takes priority. Otherwise the single color is applied with SrcIn,
		/// which recolors every opaque pixel of the icon.
		/// </summary>
		public static Drawable LoadTinted(this Context context, int resId, Android.Content.Res.ColorStateList tintList = null, Color color = default(Color)) {
			// Mutate gives this drawable its own state, so the tint does not spread to other users
			// of the same resource.
			var result = DrawableCompat.Wrap(AppCompatResources.GetDrawable(context, resId).Mutate());
			if (tintList != null) {
				DrawableCompat.SetTintList(result, tintList);
			}
			else {
				result.SetColorFilter(new PorterDuffColorFilter(color, PorterDuff.Mode.SrcIn));
			}
			return result;
		}

		public static void LoadOptionsMenu(this Fragment context, int menuId, IMenu menu, MenuInflater inflater) {
			inflater.Inflate(menuId, menu);
			menu.TranslateMenu();
			// Requires the fragment's activity to be an AppCompatActivity with a support action
			// bar. The action bar's themed context makes the icon color match the toolbar theme.
			var color = GetColorFromResource(((AppCompatActivity)context.Activity).SupportActionBar.ThemedContext, Resource.Attribute.MenuIconColorAttr);
			menu.TintMenuIcons(color);
		}

		/// <summary>
		/// Walks every item and recurses into submenus, so icons in nested menus are tinted as
		/// well.
		/// </summary>
		public static void TintMenuIcons(this IMenu menu, Color color) {
			for (int i = 0; i < menu.Size(); i++) {
				var menuItem = menu.GetItem(i);
				if (menuItem.Icon != null) {
					var wrapped = DrawableCompat.Wrap(menuItem.Icon).Mutate();
					wrapped.SetColorFilter(new PorterDuffColorFilter(color, PorterDuff.Mode.SrcIn));
					menuItem.SetIcon(wrapped);
				}
				if (menuItem.HasSubMenu) {
					TintMenuIcons(menuItem.SubMenu, color);
				}
			}
		}

		public static void TranslateMenu(this IMenu menu) {
			for (int i = 0; i < menu.Size(); i++) {
				var menuItem = menu.GetItem(i);
				var title = menuItem.TitleFormatted.ToString();
				if (title.StartsWith("@@")) {
					title = Res.ResourceManager.GetString(title.Substring(2));
					menuItem.SetTitle(new Java.Lang.String(title));
				}
				if (menuItem.HasSubMenu) {
					menuItem.SubMenu.TranslateMenu();
				}
			}
		}

		public static ZXing.BarcodeFormat GetBarcodeFormat(BarcodeField field) {
			switch (field.BarcodeType) {
				case BarcodeType.EAN13:
					return BarcodeFormat.EAN_13;
				case BarcodeType.EAN8:
					return BarcodeFormat.EAN_8;
				case BarcodeType.UPCA:
					return BarcodeFormat.UPC_A;
				case BarcodeType.UPCE:
					return BarcodeFormat.UPC_E;
				case BarcodeType.QRCode:
					return BarcodeFormat.QR_CODE;
				case BarcodeType.ITF:
					return BarcodeFormat.ITF;
				case BarcodeType.Code128:
					return BarcodeFormat.CODE_128;
				case BarcodeType.Code39:
					return BarcodeFormat.CODE_39;
				case BarcodeType.Code93:
					return BarcodeFormat.CODE_93;
				// Unknown types fall back to a combined set: all 1D formats plus Aztec, Data
				// Matrix and QR.
				default:
					return BarcodeFormat.All_1D | BarcodeFormat.AZTEC | BarcodeFormat.DATA_MATRIX | BarcodeFormat.QR_CODE;
			}
		}

		/// <summary>
		/// Any exception from the check or the delete is swallowed, so the caller never sees a
		/// failure.
		/// </summary>
		public static void SafeDeleteFile(string path) {
			try {
				if (File.Exists(path)) {
					File.Delete(path);
				}
			}
			catch {
			}
		}

		/// <summary>
		/// A local path takes priority. Otherwise the cache file is named by the GUID in "N" format
		/// (32 hex digits, no hyphens) followed by the extension. Returns null when there is no
		/// descriptor, or when it has neither a local path nor a non-empty GUID.
		/// </summary>
		public static string GetLocalFilePath(FileField.FileDescriptor descriptor) {
			if (descriptor != null) {
				if (descriptor.LocalPath != null) {
					return descriptor.LocalPath;
				}
				if (descriptor.StorageGuid != Guid.Empty) {
					return System.IO.Path.Combine(ApplicationInfo.FileCachePath, descriptor.StorageGuid.ToString("N") + descriptor.Extension);
				}
			}
			return null;
		}

		public static System.Globalization.CultureInfo GetCultureInfo() {
			var locale = Locale.Default;
			var lang = locale.Language.ToLowerInvariant();
			// The language culture supplies the names used below, and falls back to "en" when no
			// neutral culture matches.
			var result = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures).FirstOrDefault(c => c.Name == lang)
				?? System.Globalization.CultureInfo.GetCultureInfo("en");
			var country = "-" + locale.Country.ToUpperInvariant();
			var langLoc = lang + country;
			// Tries an exact specific culture such as "de-CH", built from the lowercase language
			// and the uppercase country.
			var cuLoc = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures).FirstOrDefault(c => c.Name == langLoc);
			if (cuLoc == null) {
				// Otherwise takes the first specific culture for the same country. It is cloned
				// because it is then changed, and only day, month, AM/PM and digit names are
				// copied from the language culture. The result uses the country's formats with the
				// language's names.
				cuLoc = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures).FirstOrDefault(c => c.Name.EndsWith(country));
				if (cuLoc != null) {
					cuLoc = (System.Globalization.CultureInfo) cuLoc.Clone();
					cuLoc.DateTimeFormat.AMDesignator = result.DateTimeFormat.AMDesignator;
					cuLoc.DateTimeFormat.PMDesignator = result.DateTimeFormat.PMDesignator;
					cuLoc.DateTimeFormat.AbbreviatedDayNames = result.DateTimeFormat.AbbreviatedDayNames;
					cuLoc.DateTimeFormat.AbbreviatedMonthGenitiveNames = result.DateTimeFormat.AbbreviatedMonthGenitiveNames;
					cuLoc.DateTimeFormat.AbbreviatedMonthNames = result.DateTimeFormat.AbbreviatedMonthNames;
					cuLoc.DateTimeFormat.DayNames = result.DateTimeFormat.DayNames;
					cuLoc.DateTimeFormat.MonthGenitiveNames = result.DateTimeFormat.MonthGenitiveNames;
					cuLoc.DateTimeFormat.MonthNames = result.DateTimeFormat.MonthNames;
					cuLoc.DateTimeFormat.ShortestDayNames = result.DateTimeFormat.ShortestDayNames;
					cuLoc.NumberFormat.NaNSymbol = result.NumberFormat.NaNSymbol;
					cuLoc.NumberFormat.NativeDigits = result.NumberFormat.NativeDigits;
				}
			}
			// Can be null when no specific culture ends with "-" plus the device country, which
			// includes the case of an empty country.
			return cuLoc;
		}

		public static Color ToUIColor(this RGBColor color) {
			return Color.Rgb((int) color.R, (int) color.G, (int) color.B);
		}

		/// <summary>
		/// The completion runs only when the positive button is pressed.
		/// </summary>
		public static void Alert(Context context, string title, string message, string actionLabel = null, System.Action completion = null) {
			new Android.App.AlertDialog.Builder(context)
				.SetTitle(title)
				.SetMessage(message)
				.SetPositiveButton(actionLabel ?? Res.ActionOK, (sender, _) => completion?.Invoke())
				.Create()
				.Show()
			;
		}

		/// <summary>
		/// Cancel closes the dialog without calling the completion.
		/// </summary>
		public static void Confirm(Context context, string title, string message, string actionLabel = null, System.Action completion = null) {
			new Android.App.AlertDialog.Builder(context)
				.SetTitle(title)
				.SetMessage(message)
				.SetPositiveButton(actionLabel ?? Res.ActionOK, (sender, _) => completion?.Invoke())
				.SetNegativeButton(Res.ActionCancel, (sender, _) => {})
				.Create()
				.Show()
			;
		}

		/// <summary>
		/// A nextAnim of 0 means no animation and returns null. Otherwise a
		/// DisableInteractionAnimationListener bound to the fragment is attached to the loaded
		/// animation.
		/// </summary>
		public static Animation LoadAnimationWithNoInteraction(this Fragment fragment, int nextAnim) {
			Animation result = null;
			if (nextAnim != 0) {
				result = AnimationUtils.LoadAnimation(fragment.Context, nextAnim);
				if (result != null) {
					result.SetAnimationListener(new DisableInteractionAnimationListener(fragment));
				}
			}
			return result;
		}

		/// <summary>
		/// Shows only the exception's message.
		/// </summary>
		public static void Error(Context context, Exception e) {
			Error(context, e.Message);
		}

		public static void Error(Context context, string message, System.Action completion = null) {
			Error(context, message, null, completion);
		}

		public static void Error(Context context, string message, string actionLabel, System.Action completion = null) {
			OSUtilities.Alert(context, Res.TitleError, message, actionLabel, completion);
		}

		/// <summary>
		/// The same handler runs on completion and on error, so the player is always disposed and
		/// the callback always runs once playback ends or fails.
		/// </summary>
		public static void Beep(Context context, int beepId = Resource.Raw.scan, System.Action completion = null) {
			var player = MediaPlayer.Create(context, beepId);
			player.Completion += CommonComplete;
			player.Error += CommonComplete;
			player.Start();
			void CommonComplete(object sender, EventArgs args) {
				((MediaPlayer) sender).Dispose();
				completion?.Invoke();
			}
		}

		public static void OpenStore(Fragment fragment) {
			var url = AppContext.UpdateURL;
			if (url != null) {
				var appWasOpened = false;
				var index = url.IndexOf("?id=");
				if (index > 0) {
					var packageStr = url.Substring(index + 4);
					var storeIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + packageStr));
					var resolves = fragment.Context.PackageManager.QueryIntentActivities(storeIntent, 0);
					foreach (var resolveInfo in resolves) {
						// Only the Play Store package is used as an explicit target. If starting
						// it throws, the loop stops and the plain URL is tried below.
						if (resolveInfo.ActivityInfo.ApplicationInfo.PackageName == "com.android.vending") {
							try {
								var info = resolveInfo.ActivityInfo;
								var component = new ComponentName(info.ApplicationInfo.PackageName, info.Name);
								storeIntent.AddFlags(ActivityFlags.ResetTaskIfNeeded | ActivityFlags.ClearTop | ActivityFlags.NewTask);
								storeIntent.SetComponent(component);
								fragment.StartActivity(storeIntent);
								appWasOpened = true;
								break;
							}
							catch (Exception) {
								break;
							}
						}
					}
				}

				// Reached when the URL has no "?id=", the Play Store does not resolve, or
				// launching it failed. A failure here is shown as an error dialog.
				if (!appWasOpened) {
					try {
						var storeIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
						fragment.StartActivity(storeIntent);
					}
					catch (Exception e) {
						OSUtilities.Error(fragment.Context, e.Message);
					}
				}
			}
		}
	}
}
