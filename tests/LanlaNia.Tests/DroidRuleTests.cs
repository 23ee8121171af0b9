/*
 * Checks three Android-side rules: which exceptions NetworkExceptionFilter swallows as ordinary
 * network failures, how a barcode field's type selects a ZXing scanner format, and how OSUtilities
 * builds a .NET culture from the Java default locale.
 */
using System;
using System.Linq;
using System.Net.Http;
using LanlaNia.MobileApp;
using LanlaNia.MobileApp.Droid;
using Xamarin.Android.Net;
using Xunit;

namespace LanlaNia.Tests
{
	public class DroidRuleTests
	{
		[Fact]
		public async System.Threading.Tasks.Task RefusedConnectionIsAPassingNetworkError()
		{
			var client = new HttpClient(new AndroidClientHandler());
			// A real request through AndroidClientHandler makes the filter see the exception type
			// Android actually raises for a refused connection, and the class-name assertion pins
			// that precondition.
			var e = await Assert.ThrowsAnyAsync<Exception>(() => client.GetAsync("https://localhost:9/secure/gateway.aspx"));
			Assert.Equal("java.net.ConnectException", ((Java.Lang.Throwable)e).Class.Name);
			// Filter returns null for a swallowed exception and hands any other back unchanged.
			// Both IOExceptions here have the same type and differ only in their message, yet
			// "Canceled" is dropped and "Broken pipe" is kept.
			Assert.Null(NetworkExceptionFilter.Instance.Filter(e));
			var other = new InvalidOperationException();
			Assert.Same(other, NetworkExceptionFilter.Instance.Filter(other));
			Assert.Null(NetworkExceptionFilter.Instance.Filter(new Java.IO.IOException("Canceled")));
			Assert.NotNull(NetworkExceptionFilter.Instance.Filter(new Java.IO.IOException("Broken pipe")));
		}

		/// <summary>
		/// The empty barcode attribute expects the union of all 1D formats with Aztec, Data Matrix
		/// and QR, so a field without a type lets the scanner accept any of them.
		/// </summary>
		[Theory]
		[InlineData("ean13", ZXing.BarcodeFormat.EAN_13)]
		[InlineData("EAN8", ZXing.BarcodeFormat.EAN_8)]
		[InlineData("qrcode", ZXing.BarcodeFormat.QR_CODE)]
		[InlineData("code128", ZXing.BarcodeFormat.CODE_128)]
		[InlineData("", ZXing.BarcodeFormat.All_1D | ZXing.BarcodeFormat.AZTEC | ZXing.BarcodeFormat.DATA_MATRIX | ZXing.BarcodeFormat.QR_CODE)]
		public void ScannerFormatFollowsTheBarcodeType(string type, ZXing.BarcodeFormat format)
		{
			var task = JobsDocumentTests.Form("<field type=\"barcode\" id=\"b\" label=\"B\" barcode=\"" + type + "\"></field>");
			Assert.Equal(format, OSUtilities.GetBarcodeFormat((BarcodeField)task.GetField("b")));
		}

		[Fact]
		public void CultureFollowsTheDeviceLocale()
		{
			// Locale.Default is process-wide, so it is saved and restored in finally to keep other
			// tests from seeing the changed locale.
			var saved = Java.Util.Locale.Default;
			try
			{
				Java.Util.Locale.Default = new Java.Util.Locale("de", "AT");
				Assert.Equal("de-AT", OSUtilities.GetCultureInfo().Name);
				// "xx" is no known language, so the test expects a culture that still ends in the
				// region "-FR" but uses English month names and a comma decimal separator.
				Java.Util.Locale.Default = new Java.Util.Locale("xx", "FR");
				var borrowed = OSUtilities.GetCultureInfo();
				Assert.EndsWith("-FR", borrowed.Name);
				Assert.Equal("January", borrowed.DateTimeFormat.MonthNames[0]);
				Assert.Equal(",", borrowed.NumberFormat.NumberDecimalSeparator);
			}
			finally
			{
				Java.Util.Locale.Default = saved;
			}
		}
	}
}
