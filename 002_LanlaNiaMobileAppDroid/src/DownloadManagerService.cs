/*
 * Performs one queued download per work item, as a JobIntentService. The work item carries the
 * URL, the GUID, the path of the partial temp file and the final cache path. A non-empty temp file
 * is resumed with an HTTP Range request. When the server ignores the range, the file is rewritten
 * from the start. Progress, completion (100) and failure (-1) go back to DownloadManager as local
 * broadcasts. Only after a successful read is the temp file moved into the cache.
 */
using AndroidX.Core.App;
using AndroidX.LocalBroadcastManager.Content;
using Java.Lang;
using Java.Net;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace LanlaNia.MobileApp.Droid
{
    /// <summary>
    /// JobScheduler requires this permission on a JobIntentService.
    /// </summary>
    [global::Android.App.Service(Permission = "android.permission.BIND_JOB_SERVICE")]
    internal class DownloadManagerService : JobIntentService
    {
        /// <summary>
        /// Every work item uses the same job ID, and JobIntentService handles its work items one at
        /// a time.
        /// </summary>
        private const int JOB_ID = 1000;

        public static void Enqueue(global::Android.Content.Context context, global::Android.Content.Intent work)
        {
            EnqueueWork(context, Java.Lang.Class.FromType(typeof(DownloadManagerService)), JOB_ID, work);
        }

        protected override void OnHandleWork(global::Android.Content.Intent intent)
        {
            var srcFileUrl = intent.GetStringExtra("url");
            var guidString = intent.GetStringExtra("guid");
            var tempPath = intent.GetStringExtra("tempPath");

            var localPath = intent.GetStringExtra("localPath");
            var fileLength = 0L;
            var totalSize = 0L;

            try
            {
                var fi = new System.IO.FileInfo(tempPath);
                // A missing temp file means the queue entry is gone. Reporting -1 frees the GUID
                // in DownloadManager.
                if (!fi.Exists) // for some reason the target file was removed since last download
                {
                    ReportProgress(guidString, -1);
                    return;
                }
                fileLength = fi.Length;
                using (var httpClient = MobileAPI.CreateClient())
                {
                    var request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri(srcFileUrl)
                    };
                    // Resumes from the bytes already on disk. With 5000 bytes present, the request
                    // asks for "bytes=5000-".
                    if (fileLength > 0)
                    {
                        var range = new RangeHeaderValue();
                        range.Ranges.Add(new RangeItemHeaderValue(fileLength, null));
                        request.Headers.Range = range;
                    }
                    var response = httpClient.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead).Result;
                    // A 416 answer is accepted here, because it can mean the file is already
                    // complete. The Content-Range check below decides whether it really is.
                    if (response.StatusCode != System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        response.EnsureSuccessStatusCode();
                    }

                    System.IO.FileMode fileMode;
                    // A Content-Range header means a partial body that follows the existing bytes,
                    // so the data is appended. The total size comes from the header. A 416 whose
                    // total differs from the local length is treated as an error.
                    if (response.Content.Headers.ContentRange != null)
                    {
                        fileMode = System.IO.FileMode.Append;
                        totalSize = response.Content.Headers.ContentRange.Length.Value;
                        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && fileLength != totalSize)
                        {
                            response.EnsureSuccessStatusCode();
                        }
                    }
                    else
                    {
                        // No Content-Range means the server sent the whole file, so the temp file
                        // is truncated and the count starts again at zero.
                        fileMode = System.IO.FileMode.Truncate;
                        fileLength = 0L;
                        // Without a Content-Length the length is unknown (0) and the body is read to its end.
                        totalSize = response.Content.Headers.ContentLength ?? 0L;
                    }
                    // Skips reading when the local length already equals the known total.
                    if (fileLength < totalSize || totalSize == 0)
                    {
                        using (var stream = response.Content.ReadAsStreamAsync().Result)
                        using (var fileStream = System.IO.File.Open(tempPath, fileMode, System.IO.FileAccess.Write))
                        {
                            var buffer = new byte[2048];
                            while (true)
                            {
                                var read = stream.Read(buffer, 0, buffer.Length);
                                if (read == 0) break;

                                fileStream.Write(buffer, 0, read);
                                fileStream.Flush();
                                fileLength += read;

                                // 3000 of 12000 bytes gives 25. The value is capped at 99, and an
                                // unknown size also gives 99, so 100 is sent only after the file
                                // has been moved.
                                var progress = System.Math.Min(
                                    totalSize != 0 ? (int)(fileLength * 100 / totalSize) : 99,
                                    99); // 99 to avoid progress reset
                                ReportProgress(guidString, progress);
                            }
                        }
                    }
                }
                if (!System.IO.Directory.Exists(Droid.ApplicationInfo.FileCachePath))
                {
                    System.IO.Directory.CreateDirectory(Droid.ApplicationInfo.FileCachePath);
                }
                // Clearing tempPath after the move stops the error handler below from opening a
                // file that is no longer there.
                System.IO.File.Move(tempPath, localPath);
                tempPath = null;
                ReportProgress(guidString, 100);
            }
            catch (System.Exception e)
            {
                // These values are attached to the exception so they appear in the error log.
                e.Data["URL"] = srcFileUrl;
                e.Data["Range"] = fileLength;
                e.Data["Length"] = totalSize;
                e.Data["TempPath"] = tempPath;
                e.Data["LocalPath"] = localPath;
                // When the error is not filtered out, the temp file is cut to zero length. The
                // next attempt then sends no Range and starts over; otherwise the partial data
                // stays for a ranged resume.
                if (!AppContext.LogErrorFiltered(e, NetworkExceptionFilter.Instance))
                {
                    // make sure error file access was allowed by this process and reset the lock
                    try
                    {
                        if (tempPath != null)
                        {
                            using (System.IO.File.Open(tempPath, System.IO.FileMode.Truncate))
                            { }
                        }
                    }
                    catch (System.Exception e2)
                    {
                        AppContext.LogError(e2);
                    }
                }
                // Sent on every failure, so DownloadManager stops treating the GUID as active.
                ReportProgress(guidString, -1);
            }
        }

        /// <summary>
        /// Broadcast locally and consumed by DownloadManager.OnReceive.
        /// </summary>
        private void ReportProgress(string guid, int progress)
        {
            var intent = new global::Android.Content.Intent(DownloadManager.DownloadProgressIntent);
            intent.PutExtra("guid", guid);
            intent.PutExtra("progress", progress);
            LocalBroadcastManager.GetInstance(this).SendBroadcast(intent);
        }
    }
}
