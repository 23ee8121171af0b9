/*
 * Declares a do-nothing content provider under the content authority, so the sync framework has a
 * syncable authority to run the adapter for. It is not exported. OnCreate reports success, and
 * every query, insert, update or delete returns null or zero.
 */
using Android.Content;
using Android.Database;
using Android.Net;

namespace LanlaNia.MobileApp.Droid {
    [ContentProvider(new[] { "@string/contentAuthority" }, Syncable = true, Exported = false)]
    public class BackgroundSyncContentProvider : ContentProvider {
        public override bool OnCreate() {
            return true;
        }

        public override string GetType(Uri uri) {
            return null;
        }

        public override ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) {
            return null;
        }

        public override Uri Insert(Uri uri, ContentValues values) {
            return null;
        }

        public override int Update(Uri uri, ContentValues values, string selection, string[] selectionArgs) {
            return 0;
        }

        public override int Delete(Uri uri, string selection, string[] selectionArgs) {
            return 0;
        }
    }
}
