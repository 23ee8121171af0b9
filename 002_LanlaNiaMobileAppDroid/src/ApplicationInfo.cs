/*
 * Gathers application, device and storage facts once, when the class is first touched, and exposes
 * them both as static properties and through the IApplicationInfo interface. The static
 * constructor reads the Android application context and the package manager, and builds every
 * storage path from two roots: the .NET documents folder and the context's cache directory. Nearly
 * every interface member returns a cached static value. Culture and Supports2FA are computed again
 * on each read.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Telephony;
using Android.Views.Autofill;
using Java.Security;
using Java.Security.Cert;
using Java.Util;
using System.Globalization;
using System.IO;

namespace LanlaNia.MobileApp.Droid
{
    public class ApplicationInfo : IApplicationInfo
    {
        /// <summary>
        /// Set by the static constructor, so any first access to the class also fills all the
        /// static properties.
        /// </summary>
        public static readonly ApplicationInfo Instance;
        public static string AppName { get; private set; }
        public static string AppDomain { get; private set; }
        public static string ApplicationVersion { get; private set; }
        public static string DeviceModel { get; private set; }
        /// <summary>
        /// Holds the Android ID taken from the secure settings, not a value read through telephony.
        /// </summary>
        public static string IMEI { get; private set; }
        public static string Platform { get; private set; }
        public static string PlatformVersion { get; private set; }
        public static string DatabasePath { get; private set; }
        public static string FileCachePath { get; private set; }
        public static string DownloadQueuePath { get; private set; }
        public static string UploadQueuePath { get; private set; }

        /// <summary>
        /// An exact match on one device name, so any emulator image with a different Build.Device
        /// reads as a real device.
        /// </summary>
        public static bool Simulator => Build.Device == "generic_x86";

        /// <summary>
        /// Runs once, before first use, and needs Application.Context to be ready by then.
        /// </summary>
        static ApplicationInfo()
        {
            Instance = new ApplicationInfo();
            var context = global::Android.App.Application.Context;

            AppName = context.ApplicationInfo.LoadLabel(context.PackageManager);
            AppDomain = context.GetString(Resource.String.app_domain);
            ApplicationVersion = context.PackageManager
                .GetPackageInfo(context.PackageName, 0)
                .VersionName;

            DeviceModel = $"{Build.Manufacturer} {Build.Model}";
            Platform = "Android";
            PlatformVersion = Build.VERSION.Release;
            IMEI = Android.Provider.Settings.Secure.GetString(
                context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

            // The database and both queue folders live under the documents folder. Downloaded
            // files go under the cache directory, which Android may clear.
            var documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            var cachePath = context.CacheDir.AbsolutePath;
            // Only paths are built here. No directory is created; the download service creates
            // FileCachePath when it moves a finished file.
            DatabasePath = Path.Combine(documentsPath, "cache.sqlite3");
            FileCachePath = Path.Combine(cachePath, "DownloadedFiles");
            DownloadQueuePath = Path.Combine(documentsPath, "FilesToDownload");
            UploadQueuePath = Path.Combine(documentsPath, "FilesToUpload");
        }

        string IApplicationInfo.AppName => AppName;
        string IApplicationInfo.ApplicationVersion => ApplicationVersion;
        string IApplicationInfo.DeviceModel => DeviceModel;
        /// <summary>
        /// This platform reports no device name.
        /// </summary>
        string IApplicationInfo.DeviceName => null;
        string IApplicationInfo.IMEI => IMEI;
        PlatformCode IApplicationInfo.PlatformCode => PlatformCode.Android;
        string IApplicationInfo.Platform => Platform;
        string IApplicationInfo.PlatformVersion => PlatformVersion;
        /// <summary>
        /// Read on every access, so it follows the current culture at call time.
        /// </summary>
        string IApplicationInfo.Culture => CultureInfo.CurrentCulture.Name;
        string IApplicationInfo.DatabasePath => DatabasePath;
        string IApplicationInfo.FileCachePath => FileCachePath;
        string IApplicationInfo.DownloadQueuePath => DownloadQueuePath;
        string IApplicationInfo.UploadQueuePath => UploadQueuePath;
        /// <summary>
        /// True from API level 19 (KitKat) upward.
        /// </summary>
        bool IApplicationInfo.Supports2FA => Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat;
    }
}
