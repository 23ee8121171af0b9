/*
 * Keeps a queue of files to download and tracks the download jobs running in the background. A
 * file is queued by creating an empty file named from its storage GUID in "N" format plus its
 * extension, inside DownloadQueuePath. DownloadManagerService then appends the downloaded bytes to
 * that same file and moves it into FileCachePath when it is complete. A concurrent dictionary,
 * keyed by GUID, marks the jobs handed to the service. Progress broadcasts from the service,
 * received in OnReceive, update or remove those entries and raise OnDownloadProgress.
 */
using AndroidX.LocalBroadcastManager.Content;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace LanlaNia.MobileApp.Droid
{
    [global::Android.App.IntentFilter(new[] { DownloadProgressIntent })]
    internal class DownloadManager : global::Android.Content.BroadcastReceiver, IDownloadManager
    {
        public const string DownloadProgressIntent = "LanlaNia.MobileApp.Droid.DownloadProgress";
        // A key is present from the moment StartDownload hands a job over until a -1 or 100
        // broadcast arrives. The value is the last progress reported.
        private ConcurrentDictionary<Guid, int> downloadQueue;
        private static DownloadManager instance;

        public event Action<Guid, int> OnDownloadProgress;

        // The first call creates the instance and registers it for broadcasts. Later calls return
        // the existing instance, and the context passed to them is ignored.
        public static DownloadManager Init(global::Android.Content.Context context)
        {
            if (instance == null)
            {
                lock (typeof(DownloadManager))
                {
                    instance = new DownloadManager(context);
                }
            }
            return instance;
        }

        private DownloadManager(global::Android.Content.Context context)
        {
            Context = context;
            downloadQueue = new ConcurrentDictionary<Guid, int>();

            var broadcastManager = LocalBroadcastManager.GetInstance(Context);
            // Registered with LocalBroadcastManager, so it receives the broadcasts sent by
            // ReportProgress in DownloadManagerService.
            broadcastManager.RegisterReceiver(this, new global::Android.Content.IntentFilter(DownloadProgressIntent));
        }

        private global::Android.Content.Context Context { get; set; }

        // Only creates the queue file; it does not start anything. ProcessQueue picks the file up
        // later. For a GUID with extension "pdf", the name is the 32 hex digits followed by
        // ".pdf". Returns false if the file is already cached or already queued.
        public bool QueueDownload(FileField.FileDescriptor value)
        {
            if (value == null)
                return false;

            string fileName = Path.ChangeExtension(value.StorageGuid.ToString("N"), value.Extension);

            var localFileName = Path.Combine(ApplicationInfo.FileCachePath, fileName);
            if (File.Exists(localFileName))
                return false;

            if (File.Exists(Path.Combine(ApplicationInfo.DownloadQueuePath, fileName)))
                return false;

            using (File.Create(Path.Combine(ApplicationInfo.DownloadQueuePath, fileName)))
            { }
            return true;
        }

        // True if the queue file exists, or if the service still holds the GUID in memory.
        public bool IsDownloadingOrQueued(FileField.FileDescriptor value)
        {
            string fileName = Path.ChangeExtension(value.StorageGuid.ToString("N"), value.Extension);
            var downloadFileName = Path.Combine(ApplicationInfo.DownloadQueuePath, fileName);
            // ensure the file is located in Downloads folder
            // it is quite possible that the file is already moved to LocalPath by service
            // in that case there is no reason to start another download
            if (File.Exists(downloadFileName))
                return true;
            // the top-level queue is a concurrent memory only queue for task services
            return downloadQueue.ContainsKey(value.StorageGuid);
        }

        // Unlike QueueDownload, this starts the job at once. It still returns true when
        // StartDownload declines because a job for this GUID is already running.
        public bool EnsureFileIsDownloading(FileField.FileDescriptor value)
        {
            if (value == null)
                return false;
            if (value.LocalPath != null) // file is already downloaded
                return false;

            string fileName = Path.ChangeExtension(value.StorageGuid.ToString("N"), value.Extension);

            var localFileName = Path.Combine(ApplicationInfo.FileCachePath, fileName);
            if (File.Exists(localFileName))
                return false;

            var downloadFileName = Path.Combine(ApplicationInfo.DownloadQueuePath, fileName);
            // ensure the file is located in Downloads folder
            // it is quite possible that the file is already moved to LocalPath by service
            // in that case there is no reason to start another download
            if (!File.Exists(downloadFileName))
            {
                using (File.Create(downloadFileName))
                { }
            }
            StartDownload(value.StorageGuid, fileName);
            return true;
        }

        // Scans the queue folder and skips names that do not parse as an "N" GUID. Jobs start in
        // order of file creation time, oldest first. Returns true if at least one new job was
        // started.
        public bool ProcessQueue(CancellationToken token)
        {
            var startedAnyway = false;
            var tasks = Directory.GetFiles(ApplicationInfo.DownloadQueuePath, "*")
                .Select(fileName => new { fileName, guid = ParseFileName(fileName) })
                .Where(c => c.guid != Guid.Empty)
                .Select(c => new { c, fi = new FileInfo(c.fileName) })
                .OrderBy(c => c.fi.CreationTimeUtc)
                .Select(c => new TaskInfo
                {
                    Guid = c.c.guid,
                    FileName = c.fi.Name,
                    Token = token,
                });

            foreach (var task in tasks)
            {
                startedAnyway |= StartDownload(task.Guid, task.FileName);
            }
            return startedAnyway;
        }

        // TryAdd acts as the gate: a second job for the same GUID is refused until OnReceive
        // removes the key. The extras set here are exactly the ones OnHandleWork reads.
        private bool StartDownload(Guid guid, string fileName)
        {
            if (downloadQueue.TryAdd(guid, 0))
            {
                var intent = new global::Android.Content.Intent(
                    Context, typeof(DownloadManagerService));
                intent.PutExtra("url", MobileAPI.BuildGetDeviceFileUrl(
                    AppContext.Domain, guid));
                intent.PutExtra("guid", guid.ToString());
                intent.PutExtra("tempPath", Path.Combine(ApplicationInfo.DownloadQueuePath, fileName));
                intent.PutExtra("localPath", Path.Combine(ApplicationInfo.FileCachePath, fileName));
                DownloadManagerService.Enqueue(Context, intent);
                return true;
            }
            return false;
        }

        // When parsing fails, TryParseExact leaves the out value as Guid.Empty, and ProcessQueue
        // filters that value out.
        private Guid ParseFileName(string path)
        {
            Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out Guid guid);
            return guid;
        }

        // A value of -1 means failure and 100 means success. Either one frees the GUID, so a later
        // StartDownload can run it again. The dictionary is updated before handlers run, so they
        // see the new state.
        public override void OnReceive(global::Android.Content.Context context, global::Android.Content.Intent intent)
        {
            var guid = Guid.Parse(intent.GetStringExtra("guid"));
            var progress = intent.GetIntExtra("progress", 0);
            if (progress == -1 || progress == 100)
            {
                downloadQueue.TryRemove(guid, out _);
            }
            else
            {
                downloadQueue.AddOrUpdate(guid, progress, (_, value) => progress);
            }
            OnDownloadProgress?.Invoke(guid, progress);
        }

        public static DownloadManager Instance => instance;
    }

    internal class TaskInfo
    {
        public Guid Guid;
        public string FileName;
        public CancellationToken Token;
    }
}
