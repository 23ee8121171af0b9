/*
 * Keeps the process-wide state of a paired device: device id, server domain, sync timestamps and a
 * state value that is announced through static callbacks. Tasks, alerts, error logs and device
 * settings live in a local SQLite database, which is created from an embedded template and
 * upgraded with embedded SQL scripts. TryInit (on start) or Pair (on first use) must succeed
 * before the other calls, because they fill DeviceId and Domain. DoSendReceive runs a sync round:
 * it uploads outbox alerts and tasks, downloads tasks and alerts, registers the device key and
 * sends stored error logs. Only one round runs at a time, guarded by cancellationTokenSource and
 * needRequery. Every database access except ResetSendDeviceKey goes through LockedConnection,
 * which orders readers and writers with one process-wide reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.FirebasePushNotification;
using SQLite;
using SQLitePCL;

namespace LanlaNia.MobileApp
{
	public static class AppContext
	{
		public const string DatabaseName = "cache.sqlite3";
		/// <summary>
		/// Schema version the code expects. TryInit upgrades a lower stored version with the single
		/// script named after that stored version, then writes 9. For example, a version 7 file
		/// runs upgrade.v7.sql and is then marked 9. InitNew copies the cache.v9 template.
		/// </summary>
		private const int DbVersion = 9;

		/// <summary>
		/// Size in bytes above which SubmitTasks drops a file from a task's values instead of
		/// uploading it. Zero-byte files are dropped the same way.
		/// </summary>
		public const int UploadLimit = 20478976;

		public const string DefaultDomain = "www.taskserver.example";

		public static readonly TimeSpan ForegroundRefreshInterval = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Guid.Empty means no pairing. TryInit returns false for it, and DeleteDatabase resets to
		/// it.
		/// </summary>
		public static Guid DeviceId { get; set; }
		public static string Domain { get; set; }

		/// <summary>
		/// Sent to the server by GetNewTasks as the point to fetch changes from, and replaced by
		/// the server's LastUpdated value on each successful download.
		/// </summary>
		public static DateTime LastUpdate { get; set; }

		/// <summary>
		/// Set to the current UTC time by UpdateLastUpdated, and also when a download throws.
		/// </summary>
		public static DateTime LastRefresh { get; set; }

		/// <summary>
		/// When true, and the platform supports 2FA, DoSendReceive registers a fresh public key and
		/// then clears this flag in memory and in the devices table.
		/// </summary>
		public static bool SendDeviceKey { get; set; }

		/// <summary>
		/// Only this class sets it. Most places that change it also invoke OnStateChanged;
		/// DeleteDatabase does not touch it.
		/// </summary>
		public static AppContextState State { get; private set; }

		/// <summary>
		/// Callbacks are plain static delegates, invoked on whichever thread runs the operation,
		/// including continuations after awaits inside DoSendReceive.
		/// </summary>
		public static Action<AppContextState> OnStateChanged;
		public static Action OnNewTasks;
		public static Action OnNewAlerts;

		/// <summary>
		/// Each receives the database id of the task or alert affected.
		/// </summary>
		public static Action<int> OnSendTask, OnSubmitTask, OnSubmitAlert, OnDeleteTask;
		public static Action OnDeleteTasks;
		public static Action OnUpdateAvailable;

		/// <summary>
		/// Replaced by the server's value on every successful download; OnUpdateAvailable fires
		/// whenever it is non-null afterwards.
		/// </summary>
		public static string UpdateURL;

		/// <summary>
		/// Doubles as the running flag of DoSendReceive: non-null exactly while a round holds it,
		/// claimed by CompareExchange from null, and the source that CancelSendReceive cancels.
		/// </summary>
		private static CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// 0 when no round runs, 1 while a round is in progress, 2 when a forced caller asked for
		/// another round during the current one.
		/// </summary>
		private static int needRequery;

		static AppContext()
		{
			// The native SQLite provider must be initialised before any connection opens. The
			// static constructor runs before the first member of this class is used.
			SQLitePCL.Batteries_V2.Init();
		}

		/// <summary>
		/// Clears the in-memory settings and deletes the database and cache folders, but leaves
		/// State and the callbacks untouched.
		/// </summary>
		public static void ResetDB()
		{
			DeleteDatabase();
		}

		/// <summary>
		/// Overwrites the database file with the embedded snapshot of an older schema version, so
		/// that the next TryInit runs the upgrade path from that version.
		/// </summary>
		public static void TestUpgradeFrom(int version)
		{
			string dbPath = Services.Get<IApplicationInfo>().DatabasePath;

			var thisAssemblyTypeInfo = typeof(AppContext).GetTypeInfo();

			// Create SQLite file
			using (var outputStream = File.Create(dbPath))
			{
				using (var inputStream = thisAssemblyTypeInfo.Assembly.GetManifestResourceStream($"{thisAssemblyTypeInfo.Namespace}.Db.cache.v{version}.sqlite3"))
				{
					inputStream.CopyTo(outputStream);
				}
			}
		}

		/// <summary>
		/// Returns true only when the database file exists and stores a non-empty DeviceId. With no
		/// file it returns false and leaves State as it was. Any failure while reading or upgrading
		/// deletes the database and returns false, so the device must pair again.
		/// </summary>
		public static bool TryInit()
		{
			var res = false;
			var dbPath = Services.Get<IApplicationInfo>().DatabasePath;
			try
			{
				if (File.Exists(dbPath))
				{
					int version;
					VersionRecord record;
					using (var conn = LockedConnection.Get(dbPath, true))
					{
						// Row 1 of the version table is the single version record that InitNew
						// writes.
						record = conn.Get<VersionRecord>(1);
					}
					version = record.Version;

					// Only an older file is upgraded; a stored version equal to or above DbVersion
					// is used as is.
					if (version < DbVersion)
					{
						try
						{
							// upgrade from older version
							string update;
							var thisAssemblyTypeInfo = typeof(AppContext).GetTypeInfo();
							var fileName = $"{thisAssemblyTypeInfo.Namespace}.Db.upgrade.v{version}.sql";
							using (var sr = new StreamReader(thisAssemblyTypeInfo.Assembly.GetManifestResourceStream(fileName)))
							{
								update = sr.ReadToEnd();
							}

							// Should be defined on own line
							update += "\r\n";
							var updateCommands = update.Split(new[] { "\r\ngo\r\n" }, StringSplitOptions.None);
							using (var conn = LockedConnection.Get(dbPath, true))
							{
								foreach (var command in updateCommands)
								{
									var c = command.Trim();
									// Empty pieces come from leading, trailing or doubled
									// separators and are skipped.
									if (c.Length > 0)
									{
										conn.Execute(c);
									}
								}

								// Final DB upgrade
								record.Version = DbVersion;
								// The version is written only after every command has run. The
								// commands are not wrapped in a transaction, so a failure part-way
								// goes to the catch below, which deletes the whole database.
								conn.Update(record);
							}
						}
						catch (Exception e)
						{
							Services.TryGet<IDebugLog>()?.Log(e);
							DeleteDatabase();
							return false;
						}
					}

					DeviceRecord settings;
					using (var conn = LockedConnection.Get(dbPath, false))
					{
						settings = conn.Get<DeviceRecord>(1);
					}

					DeviceId = settings.DeviceId;
					Domain = settings.Domain;
					LastUpdate = settings.LastUpdate;
					LastRefresh = settings.LastRefresh;
					SendDeviceKey = settings.SendDeviceKey;

					// A stored empty id means the file holds no pairing, which gives NotPaired
					// below.
					res = (DeviceId != Guid.Empty);

					State = res ? AppContextState.Idle : AppContextState.NotPaired;

					OnStateChanged?.Invoke(State);
				}
			}
			catch (Exception e)
			{
				// Also reached when the version or device row is missing. res stays false.
				Services.TryGet<IDebugLog>()?.Log(e);
				DeleteDatabase();
			}

			return res;
		}

		/// <summary>
		/// Takes its filter from the service registry. The caller-info attributes record the
		/// calling file and line for LogError.
		/// </summary>
		public static bool LogErrorFiltered(Exception e, [System.Runtime.CompilerServices.CallerFilePath] string fileName = null, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			return LogErrorFiltered(e, Services.TryGet<INetworkExceptionFilter>(), fileName, lineNumber);
		}

		/// <summary>
		/// Returns true when the filter maps the exception to null. Callers treat that as a network
		/// failure and stop the round. Otherwise the exception the filter returns is logged to the
		/// errorlog table and the method returns false.
		/// </summary>
		public static bool LogErrorFiltered(Exception e, INetworkExceptionFilter filter, [System.Runtime.CompilerServices.CallerFilePath] string fileName = null, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			if (filter != null)
			{
				e = filter.Filter(e);
				if (e == null)
					return true;  // filtered error 
			}
			LogError(e, false, fileName, lineNumber);
			return false;
		}

		public static void CancelSendReceive()
		{
			// Only signals the token. The round stops at its next cancellation check or when an
			// awaited call observes the token.
			cancellationTokenSource?.Cancel();
		}

		public static bool IsSending()
		{
			return cancellationTokenSource != null;
		}

		/// <summary>
		/// Returns the new task and alert counts from this call's download. It returns (0, 0) when
		/// unpaired, when no download ran, or when another round was already running. It returns
		/// (-1, -1) when the download threw. With the defaults (send and receive both true), the
		/// upload-only branch is skipped: the round downloads first, then uploads, then registers
		/// the key and sends logs.
		/// </summary>
		public static async Task<Tuple<int, int>> DoSendReceive(bool send = true, bool receive = true, bool forceRequery = false, CancellationToken cancellationToken = default)
		{
			var appInfo = Services.Get<IApplicationInfo>();
			var log = Services.TryGet<IDebugLog>();

			var networkError = false;
			var receiveSucceeded = true;
			Tuple<int, int> newCounts = Tuple.Create(0, 0);

			if (State == AppContextState.NotPaired)
				return newCounts;

			// Linked, so both the caller's token and CancelSendReceive stop the round.
			using (var ct = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				// Only the caller that swaps null for its own source runs rounds. Any other caller
				// takes the else branch.
				if (Interlocked.CompareExchange(ref cancellationTokenSource, ct, null) == null)
				{
					do
					{
						// Marks a round as running. Reading 2 means a forced requery came in
						// during the previous iteration, so this repeat iteration only downloads:
						// with send false, the upload after the download is skipped too.
						var incomingState = Interlocked.Exchange(ref needRequery, 1);
						if (incomingState == 2)
						{
							send = false;
							receive = true;
						}

						log?.Log($"DoSendReceive at works. Round: {incomingState}, Send: {send}, Receive: {receive}");

						try
						{
							var hasError = false;
							// Upload-only path, used when the caller asked for send without
							// receive.
							if (!ct.Token.IsCancellationRequested && send && !receive)
							{
								State = AppContextState.Uploading;
								OnStateChanged?.Invoke(State);
								var solutionCode = await SubmitTasksAndAlerts(ct.Token);
								// -1 means a filtered network failure. A positive value is the
								// number of records that failed and stay queued.
								networkError |= (solutionCode == -1);
								hasError = (solutionCode != 0);
							}

							if (!networkError && !ct.Token.IsCancellationRequested && receive)
							{
								State = AppContextState.Downloading;
								OnStateChanged?.Invoke(State);
								try
								{
									newCounts = await GetNewTasks(ct.Token);
								}
								catch (Exception e)
								{
									hasError = true;
									networkError |= LogErrorFiltered(e);
									receiveSucceeded = false;
								}

								// GetNewTasks switches to NotPaired when the server no longer
								// knows the device. Cancelling here skips the upload, the key
								// registration and the logs.
								if (State == AppContextState.NotPaired)
								{
									ct.Cancel();
								}

								if (!networkError && !ct.Token.IsCancellationRequested && send)
								{
									State = AppContextState.Uploading;
									OnStateChanged?.Invoke(State);
									var solutionCodeAfter = await SubmitTasksAndAlerts(ct.Token);
									networkError |= solutionCodeAfter == -1;
									hasError = solutionCodeAfter != 0;
								}
							}

							// device key registration
							if (appInfo.Supports2FA && SendDeviceKey && !networkError)
							{
								if (!ct.Token.IsCancellationRequested)
								{
									try
									{
										var keyGenerator = new KeyGenerator();
										await keyGenerator.Init(true);
										var publicKey = keyGenerator.GetPublicKey();
										await MobileAPI.RegisterDevicePublicKey(Domain, DeviceId, publicKey, ct.Token);
										ResetSendDeviceKey();
									}
									catch (Exception e)
									{
										networkError |= LogErrorFiltered(e);
									}
								}
							}

							if (!networkError)
							{
								if (!ct.Token.IsCancellationRequested)
								{
									// Stored logs are sent after a step reported errors, or after
									// any round that both sent and received.
									if (hasError || (receive && send))
									{
										// Submit stored error logs
										State = AppContextState.SendingLogs;
										OnStateChanged?.Invoke(State);
										try
										{
											await SubmitLogs(ct.Token);
										}
										catch (Exception e)
										{
											networkError |= LogErrorFiltered(e);
										}
									}
								}
							}
						}
						finally
						{
							// Released after every iteration, even when a step throws, so
							// IsSending reports false and the loop condition can claim the flag
							// again for a repeat.
							Interlocked.Exchange(ref cancellationTokenSource, null);
						}
						// A repeat round takes the running flag again, so it can be cancelled and no other
						// caller starts a round beside it.
					} while (needRequery == 2 && Interlocked.CompareExchange(ref cancellationTokenSource, ct, null) == null);

					// Back to 0, so forced callers arriving later find no round to reschedule and
					// start their own.
					Interlocked.Exchange(ref needRequery, 0);
					log?.Log("DoSendReceive complete");
				}
				else
				{
					// DoSendReceive is already running
					if (forceRequery)
					{
						log?.Log("DoSendReceive rescheduled");
						// Moves 1 to 2 only while a round is in progress. The running loop sees
						// the 2 after its current iteration and repeats once.
						Interlocked.CompareExchange(ref needRequery, 2, 1);
					}
					else
					{
						log?.Log("DoSendReceive ignored");
					}
				}

				// Runs for ignored and rescheduled callers as well. NotPaired is kept, so
				// listeners never see an unpaired device as idle.
				if (State != AppContextState.NotPaired)
				{
					State = AppContextState.Idle;
					OnStateChanged?.Invoke(State); // eventually state has been change by anither thread
				}

				return receiveSucceeded ? newCounts : Tuple.Create(-1, -1);
			}
		}

		/// <summary>
		/// Builds a resource key from the counts and fills in only the plural counts. (3, 1) gives
		/// "MessageNewTasksAlert" with {3, 0}. (1, 2) gives "MessageNewTaskAlerts" with {2, 0}: the
		/// alert count takes slot 0 because the slot index moves only for plural counts. Returns
		/// null when neither count is positive, including (-1, -1).
		/// </summary>
		public static string GetNotificationText(Tuple<int, int> counts)
		{
			if (counts.Item1 > 0 || counts.Item2 > 0)
			{
				var key = "MessageNew";
				var param = new object[] { 0, 0 };
				var pi = 0;
				if (counts.Item1 > 0)
				{
					if (counts.Item1 > 1)
					{
						key += "Tasks";
						param[pi++] = counts.Item1;
					}
					else
					{
						key += "Task";
					}
				}

				if (counts.Item2 > 0)
				{
					if (counts.Item2 > 1)
					{
						key += "Alerts";
						param[pi++] = counts.Item2;
					}
					else
					{
						key += "Alert";
					}
				}

				return string.Format(Properties.Res.ResourceManager.GetString(key), param);
			}

			return null;
		}

		/// <summary>
		/// Builds a GUID from the first 16 bytes of the SHA-256 of the stream, read from its
		/// current position, with the high nibble of byte 10 taken from the stream's length.
		/// </summary>
		private static Guid ComputeHash(Stream content)
		{
			var length = content.Length;
			var data = SHA256.Create().ComputeHash(content);

			// Maps the length to one of sixteen high-nibble values in ascending steps. For
			// example, 10000 bytes is above 7168 but at most 15360, so the value is 0x10, and
			// anything above 1740800 gets 0xF0.
			var lastByte = (length <= 7168) ? (byte)0x00 :
						   (length <= 15360) ? (byte)0x10 :
						   (length <= 23552) ? (byte)0x20 :
						   (length <= 32768) ? (byte)0x30 :
						   (length <= 43008) ? (byte)0x40 :
						   (length <= 58368) ? (byte)0x50 :
						   (length <= 78848) ? (byte)0x60 :
						   (length <= 98304) ? (byte)0x70 :
						   (length <= 113664) ? (byte)0x80 :
						   (length <= 147456) ? (byte)0x90 :
						   (length <= 205824) ? (byte)0xA0 :
						   (length <= 303104) ? (byte)0xB0 :
						   (length <= 444416) ? (byte)0xC0 :
						   (length <= 782336) ? (byte)0xD0 :
						   (length <= 1740800) ? (byte)0xE0 : (byte)0xF0;

			// The Guid byte constructor reads its first three groups little-endian, so reversing
			// them makes ToString show the digest bytes in order. The version nibble is set to 4
			// and the variant bits to 10, as in RFC 4122 random GUIDs.
			return new Guid(new[]{
				data[3], data[2], data[1], data[0], data[5], data[4], data[7],
				(byte)((data[6] & 0x0F) | 0x40), (byte)((data[8] & 0x3F) | 0x80), data[9],
				(byte)((data[10] & 0x0F) | lastByte), data[11], data[12], data[13], data[14], data[15]
			});
		}

		/// <summary>
		/// Sends alerts first. A -1 from them skips tasks. Otherwise it returns the sum of
		/// failures, for example 1 failed alert plus 2 failed tasks gives 3. A -1 from tasks
		/// overrides the sum.
		/// </summary>
		private static async Task<int> SubmitTasksAndAlerts(CancellationToken token = default)
		{
			var result = await SubmitAlerts(token);
			if (result != -1)
			{
				var resultTasks = await SubmitTasks(token);
				result = (resultTasks == -1) ? -1 : (result + resultTasks);
			}

			return result;
		}

		private static async Task<int> SubmitAlerts(CancellationToken token = default)
		{
			var appInfo = Services.Get<IApplicationInfo>();

			// The alert is a little bit different: 
			// at a REST level the alerts are POSTed only when the button is pressed.
			// The button press does not wait for the POST, so it is set immediately to
			// SentToServer. But it can happen that the POST fails, then we need to resubmit it.
			int numErrors = 0;
			// Each pass fetches the oldest alert still waiting, skipping as many as have failed in
			// this call, so a failing alert is not retried in the same call and the loop still
			// ends.
			while (!token.IsCancellationRequested)
			{
				AlertRecordValues record = null;
				string stage = "record";
				try
				{
					using (var connection = LockedConnection.Get(appInfo.DatabasePath, false))
					{
						record = connection.Query<AlertRecordValues>(@"select id, guid, sent, button from alerts where state = ? order by sent limit 1 offset " +
							numErrors.ToString(),
							(int)TaskState.SentToServer).FirstOrDefault();
					}
					if (record == null)
						break;
					// The user-agent string passed along is "Platform
					// PlatformVersion/ApplicationVersion".
					await MobileAPI.SaveDeviceAlerts(Domain, DeviceId, record.Guid, record.AsXml(appInfo.Platform + " " + appInfo.PlatformVersion + "/" + appInfo.ApplicationVersion, record.Sent), token);

					// OK?   
					using (var connection = LockedConnection.Get(appInfo.DatabasePath, true))
					{
						// Moves the alert on only if it is still waiting to be sent, and stamps
						// sent with the time of the successful POST.
						connection.Execute("update alerts set state = ?, sent = ?, error = ? where id = ? and state = ?",
							(int)TaskState.Read, DateTime.UtcNow, null,
							record.Id, (int)TaskState.SentToServer);
					}

					OnSubmitAlert?.Invoke(record.Id);
				}
				catch (Exception e)
				{
					// Write Bad record error to the DB
					try
					{
						using (var connection = LockedConnection.Get(appInfo.DatabasePath, true))
						{
							var typeName = e.GetType().Name;
							// Drops the 9-character "Exception" suffix, so "IOException" is
							// reported as "IO".
							if (typeName.EndsWith("Exception")) typeName = typeName.Substring(0, typeName.Length - 9);
							var message = "An error occured while sending " + stage + "\r\n\r\n" + typeName + ": " + e.Message;
							connection.Execute("update alerts set error = ? where id = ?", message, record.Id);
						}
					}
					catch (Exception e2)
					{
						LogError(e2);
					}
					// A filtered network failure ends the whole submission with -1. Remaining
					// alerts stay queued for the next round.
					if (LogErrorFiltered(e)) return -1;
					numErrors++;
				}
			}

			return numErrors;
		}

		/// <summary>
		/// Same scan-with-offset loop as SubmitAlerts, over Outbox tasks. Each task's file fields
		/// are uploaded or resolved from the cache before the task's values are posted.
		/// </summary>
		private static async Task<int> SubmitTasks(CancellationToken token = default)
		{
			var appInfo = Services.Get<IApplicationInfo>();
			int numErrors = 0;
			while (!token.IsCancellationRequested)
			{
				TaskRecordValues record = null;
				string stage = "record";
				try
				{
					using (var connection = LockedConnection.Get(appInfo.DatabasePath, false))
					{
						record = connection.Query<TaskRecordValues>(@"select id, guid, sent, [values] from tasks where state = ? order by sent limit 1 offset " +
							numErrors.ToString(), (int)TaskState.Outbox).FirstOrDefault();
					}
					if (record == null)
						break;

					var values = ValueBag.FromJson(record.Values);

					var filesToUpload = values.Where(x =>
						x.Value.Type == FieldType.File || x.Value.Type == FieldType.Image || x.Value.Type == FieldType.Signature);

					foreach (var f in filesToUpload)
					{
						var fileDescriptor = (FileField.FileDescriptor)f.Value.Value;
						// A descriptor without LocalPath has already been uploaded or dropped, so
						// a task retried after a later failure does not upload its files again.
						if (fileDescriptor?.LocalPath != null)
						{
							if (File.Exists(fileDescriptor.LocalPath))
							{
								// register uploading
								var processFile = true;

								// Let's check file size first
								var size = fileDescriptor.Size;
								stage = "file " + fileDescriptor.FileName + " (" + size + " bytes)";
								// Empty and oversize files are removed from the values and logged,
								// and the task is still sent without them.
								if (size == 0)
								{
									processFile = false;
									var ex = new MobileAPI.ApiResponseException(fileDescriptor.FileName + ": empty files are not allowed");
									values.SetValue(f.Key, null);// skip empty file all together 
									LogError(ex);
								}
								else if (size > UploadLimit)
								{
									processFile = false;
									var ex = new MobileAPI.ApiResponseException($"{fileDescriptor.FileName}: file size {size} exceeds the limit of {UploadLimit} bytes");
									values.SetValue(f.Key, null);// skip large file all together 
									LogError(ex);
								}

								if (processFile)
								{
									Guid storageGuid;
									using (var fileStream = File.OpenRead(fileDescriptor.LocalPath))
									{
										// The lookup uses the local hash, while uploaded files are
										// cached under the GUID the server returns. A hit
										// therefore only happens when the server's GUID matches
										// the local hash, and then the local copy is deleted
										// without uploading.
										storageGuid = ComputeHash(fileStream);
										var cacheFilename = Path.Combine(appInfo.FileCachePath, Path.ChangeExtension(storageGuid.ToString("N"), Path.GetExtension(fileDescriptor.LocalPath)));
										if (File.Exists(cacheFilename))
										{
											// file exists already and doesn't need uploading. keep asuming it has been uploaded the first time.
											fileStream.Close();
											File.Delete(fileDescriptor.LocalPath);
										}
										else
										{
											// Rewinds, because hashing read the stream to its end.
											fileStream.Position = 0;
											storageGuid = await MobileAPI.UploadFile(
												Domain, DeviceId, record.Guid,
												fileDescriptor.FileName, fileDescriptor.MimeType,
												fileStream, token);
											fileStream.Close();

											// maintain the cache
											Safe(() =>
											{
												Directory.CreateDirectory(appInfo.FileCachePath);
												File.Move(fileDescriptor.LocalPath, Path.Combine(appInfo.FileCachePath, Path.ChangeExtension(storageGuid.ToString("N"), Path.GetExtension(fileDescriptor.LocalPath))));
											});
										}
									}
									fileDescriptor.StorageGuid = storageGuid;
									fileDescriptor.LocalPath = null;
								}

								// Values are saved after each file, and only while the task is
								// still in Outbox, so finished uploads survive a later failure in
								// the same task.
								using (var connection = LockedConnection.Get(appInfo.DatabasePath, true))
								{
									connection.Execute("update tasks set [values] = ? where id = ? and state = ?",
										values.ToJson(),
										record.Id, (int)TaskState.Outbox);
								}
							}
						}
					}

					// Reset so that a failure in the final post is reported as the record rather
					// than the last file.
					stage = "record";

					await MobileAPI.SaveDeviceTasks(Domain, DeviceId, record.Guid, values.AsXml(appInfo.Platform + " " + appInfo.PlatformVersion + "/" + appInfo.ApplicationVersion, record.Sent), token);

					// OK! set state sent
					using (var connection = LockedConnection.Get(appInfo.DatabasePath, true))
					{
						connection.Execute("update tasks set state = ?, sent = ?, hasErrors = ?, sendError = ? where id = ? and state = ?",
							(int)TaskState.Sent, DateTime.UtcNow, false, null,
							record.Id, (int)TaskState.Outbox);
					}

					OnSubmitTask?.Invoke(record.Id.Value);
				}
				catch (Exception e)
				{
					// Write Bad record error to the DB
					try
					{
						using (var connection = LockedConnection.Get(appInfo.DatabasePath, true))
						{
							var typeName = e.GetType().Name;
							if (typeName.EndsWith("Exception")) typeName = typeName.Substring(0, typeName.Length - 9);
							var message = "An error occured while sending " + stage + "\r\n\r\n" + typeName + ": " + e.Message;
							// The task stays in Outbox, marked with the error text, and is retried
							// in a later round.
							connection.Execute("update tasks set hasErrors = ?, sendError = ? where id = ? and state = ?", 1, message, record.Id, (int)TaskState.Outbox);
						}
					}
					catch (Exception e2)
					{
						LogError(e2);
					}
					// A filtered network failure aborts with -1, leaving this task and the rest
					// queued.
					if (LogErrorFiltered(e)) return -1;

					// next time try the next item
					numErrors++;
				}
			}

			return numErrors;
		}

		/// <summary>
		/// Copies the current template to a new database, writes version row 1 and device row 1,
		/// creates the cache folders, then sets the in-memory settings and announces Idle. On any
		/// failure it removes the files and folders and returns false, without changing the
		/// in-memory settings.
		/// </summary>
		private static bool InitNew(string domain, Guid deviceId)
		{
			var appInfo = Services.Get<IApplicationInfo>();
			var databaseFile = appInfo.DatabasePath;
			var fileCachePath = appInfo.FileCachePath;
			var downloadQueuePath = appInfo.DownloadQueuePath;
			var uploadQueuePath = appInfo.UploadQueuePath;
			try
			{
				// database
				var thisAssemblyTypeInfo = typeof(AppContext).GetTypeInfo();
				using (var outputStream = File.Create(databaseFile))
				{
					using (var inputStream = thisAssemblyTypeInfo.Assembly.GetManifestResourceStream($"{thisAssemblyTypeInfo.Namespace}.Db.cache.v{DbVersion}.sqlite3"))
					{
						inputStream.CopyTo(outputStream);
					}
				}

				using (var con = LockedConnection.Get(databaseFile, true))
				{
					con.InsertOrReplace(new VersionRecord { Id = 1, Version = DbVersion });
					// TaskList.NoLastUpdate is what the first GetNewTasks after pairing sends as
					// LastUpdate.
					con.InsertOrReplace(new DeviceRecord { Id = 1, Domain = domain, DeviceId = deviceId, LastUpdate = TaskList.NoLastUpdate, LastRefresh = TaskList.NoLastUpdate, SendDeviceKey = false });
				}

				// caches
				Safe(() => { Directory.CreateDirectory(fileCachePath); });
				Safe(() => { Directory.CreateDirectory(downloadQueuePath); });
				Safe(() => { Directory.CreateDirectory(uploadQueuePath); });

				DeviceId = deviceId;
				Domain = domain;
				LastUpdate = TaskList.NoLastUpdate;
				LastRefresh = TaskList.NoLastUpdate;

				State = AppContextState.Idle;
				OnStateChanged?.Invoke(State);
				OnNewTasks?.Invoke();
				return true;
			}
			catch (Exception e)
			{
				Services.TryGet<IDebugLog>()?.Log(e);
				Safe(() => { File.Delete(databaseFile); });
				Safe(() => { Directory.Delete(downloadQueuePath, true); });
				Safe(() => { Directory.Delete(uploadQueuePath, true); });
				Safe(() => { Directory.Delete(fileCachePath, true); });
				return false;
			}
		}

		/// <summary>
		/// Builds the device label from name and model, for example "Office (X1)", or the model
		/// alone when no name is set. It creates a key pair when 2FA is supported, registers with
		/// the server to get the device id, then creates the local database. Any exception returns
		/// false.
		/// </summary>
		public static async Task<bool> Pair(PairingData pairingData, CancellationToken token = default)
		{
			try
			{
				// pairing procedure
				var environment = Services.Get<IApplicationInfo>();
				var nameModel = (environment.DeviceName == null) ? environment.DeviceModel : (environment.DeviceName + " (" + environment.DeviceModel + ")");
				var userGuid = pairingData.UserGuid;

				byte[] publicKey = null;
				if (environment.Supports2FA)
				{
					var keyGenerator = new KeyGenerator();
					await keyGenerator.Init(true);
					publicKey = keyGenerator.GetPublicKey();
				}

				var deviceId = await MobileAPI.RegisterDevice(pairingData.Domain, userGuid, environment.PlatformCode, environment.IMEI, nameModel, publicKey, token);

				var initResult = InitNew(pairingData.Domain, deviceId);
				if (initResult)
				{
					// Push token registration catches its own errors and returns false, and its
					// result is ignored, so a failure there does not undo pairing.
					await RegisterDeviceNotificationToken(Plugin.FirebasePushNotification.CrossFirebasePushNotification.Current.Token, token);
				}

				if (initResult && environment.Supports2FA && publicKey == null)
				{
					// Serious problem. App registered without public key!
					// Log it, but let pairing proceed.

					LogError(new NotSupportedException("Public key is not initialized"));
				}

				return initResult;
			}
			catch (Exception e)
			{
				Services.TryGet<IDebugLog>()?.Log(e);
				return false;
			}
		}

		/// <summary>
		/// Returns false when unpaired or when the call throws (the error is logged). Otherwise it
		/// returns the server's answer.
		/// </summary>
		public static async Task<bool> RegisterDeviceNotificationToken(string notificationToken, CancellationToken token = default)
		{
			if (State == AppContextState.NotPaired)
				return false;  // we are not paired, so we cannot send updated device token

			try
			{
				var environment = Services.Get<IApplicationInfo>();

				return await MobileAPI.RegisterDeviceNotificationToken(Domain, DeviceId, environment.PlatformCode, notificationToken, token);
			}
			catch (Exception e)
			{
				LogError(e);
				return false;
			}
		}

		/// <summary>
		/// Stops any running round first. Local data and the private key are removed only after the
		/// server confirms the unregistration. A false answer or an exception keeps everything and
		/// returns false.
		/// </summary>
		public static async Task<bool> Unpair(CancellationToken token = default)
		{
			CancelSendReceive();
			try
			{
				if (await MobileAPI.UnregisterDevice(Domain, DeviceId, token))
				{
					KeyGenerator.DeletePrivateKey();
					DeleteDatabase();
					State = AppContextState.NotPaired;
					OnStateChanged?.Invoke(State);
					return true;
				}
			}
			catch (Exception e)
			{
				LogError(e);
			}
			return false;
		}

		/// <summary>
		/// Clears the in-memory settings first, then removes each folder and the file in its own
		/// Safe call, so one failed deletion does not stop the others. State and SendDeviceKey are
		/// not changed here.
		/// </summary>
		private static void DeleteDatabase()
		{
			var appInfo = Services.Get<IApplicationInfo>();

			Domain = null;
			DeviceId = Guid.Empty;
			LastUpdate = TaskList.NoLastUpdate;
			LastRefresh = TaskList.NoLastUpdate;

			// Exception must not block the result
			Safe(() =>
			{
				Directory.Delete(appInfo.UploadQueuePath, true);
			});

			Safe(() =>
			{
				Directory.Delete(appInfo.DownloadQueuePath, true);
			});

			Safe(() =>
			{
				Directory.Delete(appInfo.FileCachePath, true);
			});

			Safe(() =>
			{
				File.Delete(appInfo.DatabasePath);
			});
		}

		/// <summary>
		/// One group of sticky tasks that share a DbName. The struct holds a reference to its list,
		/// so copies of an entry share the same Tasks.
		/// </summary>
		public struct GroupedTaskListEntry
		{
			public GroupedTaskListEntry(string name)
			{
				Title = name;
				Tasks = new List<TaskRecord>();
			}

			public string Title { get; private set; }

			public List<TaskRecord> Tasks { get; private set; }
		}

		/// <summary>
		/// Relies on GetList ordering sticky tasks by dbName: each run of equal names becomes one
		/// group. For example, names A, A, B give two groups. Returns null when unpaired and an
		/// empty list when there are no sticky tasks.
		/// </summary>
		public static List<GroupedTaskListEntry> GetGroupedSticky()
		{
			List<GroupedTaskListEntry> result = null;

			var tasks = GetList(TaskState.Sticky);

			if (tasks != null)
			{
				result = new List<GroupedTaskListEntry>();

				using (var enumerator = tasks.GetEnumerator())
				{
					if (enumerator.MoveNext())
					{
						var res = new GroupedTaskListEntry(enumerator.Current.DbName);
						res.Tasks.Add(enumerator.Current);

						while (enumerator.MoveNext())
						{
							if (enumerator.Current.DbName != res.Title)
							{
								result.Add(res);
								res = new GroupedTaskListEntry(enumerator.Current.DbName);
							}

							res.Tasks.Add(enumerator.Current);
						}

						result.Add(res);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns null when unpaired. States without a case in the switch come back in no defined
		/// order.
		/// </summary>
		public static List<TaskRecord> GetList(TaskState state)
		{
			if (State == AppContextState.NotPaired)
				return null;

			using (var conn = LockedConnection.Get(GetConnectionString(), false))
			{
				string orderBy = "";
				switch (state)
				{
					case TaskState.Inbox:
						orderBy = " order by created desc";
						break;
					case TaskState.Outbox:
					case TaskState.Sent:
						orderBy = " order by sent desc";
						break;
					case TaskState.Sticky:
						orderBy = " order by dbName, title";
						break;
				}
				return conn.Query<TaskRecord>
				($"select id, guid, sticky, fromSticky, dbId, dbName, title, subtitle, iconId, color, state, created, read, hasErrors, sent from tasks where state = ?{orderBy}", (int)state);
			}
		}

		/// <summary>
		/// A count of 0 or less returns every alert. The query sorts newest first, so the offset
		/// skips the newest rows: count 20 with offset 40 returns the 41st to 60th most recent. No
		/// pairing check is made.
		/// </summary>
		public static List<AlertRecord> GetAlertList(int count, int offsetFromBottom)
		{
			using (var conn = LockedConnection.Get(GetConnectionString(), false))
			{
				var q = "select * from alerts order by created desc";
				if (count > 0)
					q += string.Format(" limit {0} offset {1}", count, offsetFromBottom);
				return conn.Query<AlertRecord>(q);
			}
		}

		/// <summary>
		/// States with no tasks have no key. The Alert key holds the number of unread alerts.
		/// Returns null when unpaired.
		/// </summary>
		public static Dictionary<TaskState, int> GetItemCounts()
		{
			if (State == AppContextState.NotPaired)
				return null;

			using (var conn = LockedConnection.Get(GetConnectionString(), false))
			{
				var counts = conn.Query<ItemCountRecord>("select state, count(*) as count from tasks group by state")
					.ToDictionary(k => k.State, v => v.Count);
				var alertsCount = conn.ExecuteScalar<int>("select count(*) from alerts where state = ?", (int)TaskState.NotRead);
				counts.Add(TaskState.Alert, alertsCount);
				return counts;
			}
		}

		/// <summary>
		/// Applies the whole server reply under one write lock and one transaction: upserts,
		/// deletions and the new LastUpdate. Queued files are downloaded only after commit, so the
		/// lock is not held during transfers. Sticky tasks and updates of existing rows are not
		/// counted separately; each non-sticky task and each alert in the reply counts as new.
		/// </summary>
		private static async Task<Tuple<int, int>> GetNewTasks(CancellationToken token = default)
		{
			try
			{
				var taskList = await MobileAPI.GetDeviceTasks(Domain, DeviceId, LastUpdate, token);
				if (taskList.Paired)
				{
					var newTaskCount = 0;
					var newAlertCount = 0;
					var itemsDeleted = 0;
					bool tasksChanged = false, alertsChanged = false;
					using (var conn = LockedConnection.Get(GetConnectionString(), true))
					{
						// If anything throws before Commit, the connection is disposed with the
						// transaction still open, and SQLite discards the uncommitted changes when
						// it closes.
						conn.BeginTransaction();

						// create / update tasks
						foreach (var task in taskList.Tasks)
						{
							var record = task.ToTaskRecord();
							conn.InsertOrReplace(record);
							QueueFiles(conn, task.Fields.OfType<FileField>().Where(f => f.Value != null).Select(f => f.Value));
							tasksChanged = true;
							if (!task.Sticky)
							{
								newTaskCount++;
							}
						}

						// delete tasks
						itemsDeleted = DeleteInactiveTasks(conn, taskList.ActiveTaskGuids);

						// create alerts
						foreach (var alert in taskList.Alerts)
						{
							var record = alert.ToAlertRecord();
							conn.InsertOrReplace(record);
							alertsChanged = true;
							newAlertCount++;
						}

						// delete alerts
						DeleteInactiveAlerts(conn, taskList.ActiveTaskGuids);

						// device info
						UpdateLastUpdated(conn, taskList.LastUpdated);

						conn.Commit();
					}

					ProcessFileQueue(token);

					// action
					if (itemsDeleted != 0)
					{
						OnDeleteTasks?.Invoke();
					}

					if (tasksChanged)
					{
						OnNewTasks?.Invoke();
					}

					if (alertsChanged)
					{
						OnNewAlerts?.Invoke();
					}

					// Updates
					Interlocked.Exchange(ref UpdateURL, taskList.UpdateURL);
					if (UpdateURL != null)
					{
						OnUpdateAvailable?.Invoke();
					}

					return Tuple.Create(newTaskCount, newAlertCount);
				}
				else
				{
					// The server no longer knows this device, so local data and the key are wiped
					// in the same way Unpair does after confirmation.
					KeyGenerator.DeletePrivateKey();
					DeleteDatabase();
					State = AppContextState.NotPaired;
					OnStateChanged?.Invoke(State);
					return Tuple.Create(0, 0);
				}
			}
			catch (Exception)
			{
				LastRefresh = DateTime.UtcNow;  // skip refresh for a while to give us a chance to finish pending jobs
				throw;
			}
		}

		/// <summary>
		/// Task here is the app's task type, not System.Threading.Tasks.Task. Id 0, a missing row
		/// or a row in another state gives null.
		/// </summary>
		public static Task GetTask(TaskState state, int id)
		{
			Task result = null;
			if (id != 0)
			{
				using (var conn = LockedConnection.Get(GetConnectionString(), false))
				{
					var record = conn.Find<TaskRecord>(id);
					if (record != null && record.State == state)
					{
						result = Task.FromTaskRecord(record);
					}
				}
			}
			return result;
		}

		public static bool SaveTaskValues(Task task)
		{
			// Updates only Inbox rows, and returns whether a row changed.
			if (task != null && task.Created != task.Modified)  // not a simple task
			{
				using (var conn = LockedConnection.Get(GetConnectionString(), true))
				{
					return conn.Execute("update tasks set modified = ?, [values] = ? where id = ? and state = ?",
						task.Modified, task.ValueBag.ToJson(), task.Id, (int)TaskState.Inbox) != 0;
				}
			}
			else
			{
				return false;
			}
		}

		public static bool SetAlertButton(int alertId, int buttonId)
		{
			using (var conn = LockedConnection.Get(GetConnectionString(), true))
			{
				// Setting SentToServer queues the alert for SubmitAlerts in the next round. The
				// old error text is cleared.
				return conn.Execute("update alerts set state = ?, button = ?, sent = ?, error = null where id = ?",
					(int)TaskState.SentToServer, buttonId, DateTime.UtcNow, alertId) != 0;
			}
		}

		public static bool SendTask(Task task)
		{
			if (task != null)
			{
				int rowCount;
				using (var conn = LockedConnection.Get(GetConnectionString(), true))
				{
					// Don't try to set inbox+sent+hasErrors criteria.
					rowCount = conn.Execute("update tasks set state = ?, sent = ?, hasErrors = ?, [values] = ? where id = ?",
						(int)TaskState.Outbox, DateTime.UtcNow, false, task.ValueBag.ToJson(), task.Id);
				}

				if (rowCount != 0)
				{
					OnSendTask?.Invoke(task.Id);
					return true;
				}
			}
			return false;
		}

		public static bool MarkTaskRead(int id)
		{
			try
			{
				// App details say this function has occasionaly caused crashes in SQLite code

				using (var conn = LockedConnection.Get(GetConnectionString(), true))
				{
					// Exceptions are logged and reported as false instead of reaching the UI.
					return (conn.Execute("update tasks set read = 1 where id = ?", id)) != 0;
				}
			}
			catch (Exception e)
			{
				LogError(e);
				return false;
			}
		}

		/// <summary>
		/// Only enqueues each descriptor. The downloads themselves run in ProcessFileQueue after
		/// the transaction commits.
		/// </summary>
		private static void QueueFiles(SQLiteConnection connection, IEnumerable<FileField.FileDescriptor> files)
		{
			IDownloadManager downloadManager = Services.Get<IDownloadManager>();
			foreach (var f in files)
			{
				downloadManager.QueueDownload(f);
			}
		}

		private static void ProcessFileQueue(CancellationToken token = default)
		{
			IDownloadManager downloadManager = Services.Get<IDownloadManager>();
			downloadManager.ProcessQueue(token);
		}

		public static bool IsSimpleTask(int taskId)
		{
			using (var conn = LockedConnection.Get(GetConnectionString(), false))
				return conn.ExecuteScalar<bool>("select simpleTask from tasks where id = ?", taskId);
		}

		//  methods below work with files ommiting state check
		//--------------------------------------------------------

		public static void DeleteCacheFiles(DateTime cutOff)
		{
			// Delete old files then
			Safe(() =>
			{
				var path = Services.Get<IApplicationInfo>().FileCachePath;

				// Looks only at files directly in the cache folder. Each deletion is wrapped
				// separately, so one locked file does not stop the rest. LastWriteTimeUtc is
				// compared as UTC, so cutOff should be UTC too.
				if (Directory.Exists(path))
				{
					var files = Directory.GetFiles(path);
					for (int i = 0; i < files.Length; i++)
					{
						var fi = new FileInfo(files[i]);

						if (fi.LastWriteTimeUtc < cutOff)
						{
							Safe(() =>
							{
								fi.Delete();
							});
						}
					}
				}
			});
		}


		/// <summary>
		/// Copies a sticky task into a new read Inbox task and returns its id, or 0 when the sticky
		/// task is missing.
		/// </summary>
		public static int CreateFromSticky(int id)
		{
			var cId = 0;
			using (var conn = LockedConnection.Get(GetConnectionString(), true))
			{
				var record = conn.Find<TaskRecord>(id);
				if (record != null)
				{
					record.Id = null; // force insert new item w/o id collision
					record.Read = true;
					record.FromSticky = true;
					record.State = TaskState.Inbox;
					record.Created = DateTime.UtcNow;
					record.Modified = record.Created;
					// When the insert is ignored, the id of the existing Inbox row with the same
					// GUID is returned instead. For example, opening the same sticky task twice
					// yields one Inbox task.
					cId = (conn.Insert(record, "OR IGNORE") == 0) ? conn.ExecuteScalar<int>("select id from tasks where state = ? and guid = ?", (int)TaskState.Inbox, record.Guid) : (int)record.Id;
				}
			}

			if (cId != 0)
			{
				OnNewTasks?.Invoke();
			}

			return cId;
		}

		public static bool DeleteTask(int taskId)
		{
			int rowCount;
			using (var conn = LockedConnection.Get(GetConnectionString(), true))
			{
				// Deletes the task in any state.
				rowCount = conn.Delete<TaskRecord>(taskId);
			}

			if (rowCount != 0)
			{
				OnDeleteTask?.Invoke(taskId);
				return true;
			}
			return false;
		}

		public static bool DeleteSentTasks()
		{
			int rowCount;
			using (var conn = LockedConnection.Get(GetConnectionString(), true))
			{
				rowCount = conn.Execute("delete from tasks where state = ?", (int)TaskState.Sent);
				if (rowCount != 0)
				{
					// Vacuum only runs after rows were removed. It runs inside the same write
					// lock, so no reader sees the file mid-rebuild.
					conn.Execute("vacuum");
				}
			}

			if (rowCount != 0)
			{
				OnDeleteTasks?.Invoke();
				return true;
			}
			return false;
		}

		/// <summary>
		/// For GUIDs g1 and g2 the statement reads: delete from tasks where state in(0, 1, 2) and
		/// guid not in("g1","g2"). Each GUID is written in its default hyphenated form.
		/// </summary>
		private static int DeleteInactiveTasks(SQLiteConnection connection, List<Guid> activeTasks)
		{
			var sb = new StringBuilder("delete from tasks where state in(0, 1, 2)");
			if (activeTasks.Count > 0)
			{
				sb.AppendFormat(" and guid not in(\"{0}\"", activeTasks[0]);
				for (int i = 1; i < activeTasks.Count; i++)
				{
					sb.AppendFormat(",\"{0}\"", activeTasks[i]);
				}
				sb.Append(')');
			}
			return connection.Execute(sb.ToString());
		}

		private static int DeleteInactiveAlerts(SQLiteConnection connection, List<Guid> activeTasks)
		{
			// "1 = 1" lets the optional clause always begin with "and".
			var sb = new StringBuilder("delete from alerts where 1 = 1");
			if (activeTasks.Count > 0)
			{
				sb.AppendFormat(" and guid not in(\"{0}\"", activeTasks[0]);
				for (int i = 1; i < activeTasks.Count; i++)
				{
					sb.AppendFormat(",\"{0}\"", activeTasks[i]);
				}
				sb.Append(')');
			}
			return connection.Execute(sb.ToString());
		}

		// Should not use LockedConnection to avoid deadlock
		private static void ResetSendDeviceKey()
		{
			using (var connection = new SQLiteConnection(GetConnectionString(), true))
			{
				// The in-memory flag is cleared before the write. If the update throws, this
				// session stops re-registering, while the stored flag stays set and the next
				// TryInit restores it.
				SendDeviceKey = false;
				connection.Execute("update devices set sendDeviceKey = 0 where deviceId = ?", DeviceId);
			}
		}

		private static void UpdateLastUpdated(SQLiteConnection connection, DateTime lastUpdate)
		{
			// lastUpdate is the server's value; lastRefresh is the local time of this download.
			var now = DateTime.UtcNow;
			connection.Execute("update devices set lastRefresh = ?, lastUpdate = ? where deviceId = ?",
				now, lastUpdate, DeviceId);
			LastUpdate = lastUpdate;
			LastRefresh = now;
		}

		/// <summary>
		/// Unwraps nested AggregateExceptions through their first inner exception. A non-fatal
		/// cancellation only reaches the debug log. Anything else is also stored as an errorlog row
		/// for SubmitLogs, but only when the database file exists; failures while storing are
		/// swallowed.
		/// </summary>
		public static void LogError(Exception e, bool fatal = false, [System.Runtime.CompilerServices.CallerFilePath] string fileName = null, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
		{
			if (e == null) return;

			while (e is AggregateException)
				e = e.InnerException;

			if (!fatal && e is OperationCanceledException)
			{
				Services.TryGet<IDebugLog>()?.Log(e, fileName, lineNumber);
				return;
			}

			Services.TryGet<IDebugLog>()?.Log(e, fileName, lineNumber);
			if (fileName != null && lineNumber != 0)
				e.Data["LogError.From"] = Utilities.GetFileLine(fileName, lineNumber);
			Safe(() =>
			{
				var appInfo = Services.Get<IApplicationInfo>();

				if (File.Exists(appInfo.DatabasePath))
				{
					using (var conn = LockedConnection.Get(GetConnectionString(), true))
					{
						var record = new LogRecord()
						{
							Fatal = fatal,
							Created = DateTime.UtcNow,
							Xml = Error.PublishErrorToXml(fatal, e, new[] {
								new KeyValuePair<string, object>("App", Utilities.GetUserAgent(appInfo)),
								new KeyValuePair<string, object>(nameof(appInfo.IMEI), appInfo.IMEI),
								new KeyValuePair<string, object>(nameof(appInfo.Culture), appInfo.Culture) })
						};

						conn.Insert(record);
					}
				}
			});
		}

		/// <summary>
		/// Sends the oldest log first and deletes it once the server accepts it. A failed record is
		/// restamped to now, which moves it to the end of the queue. The loop stops when the table
		/// is empty or the first failed record returns to the front. For example, with A failing, B
		/// succeeding and C failing, the order is A, B, C, then A again, and the loop stops.
		/// </summary>
		private static async System.Threading.Tasks.Task SubmitLogs(CancellationToken token = default)
		{
			string platform = Services.Get<IApplicationInfo>().Platform;
			int badRecordId = 0;
			while (!token.IsCancellationRequested)
			{
				LogRecord record;
				using (var conn = LockedConnection.Get(GetConnectionString(), false))
				{
					record = conn
						.Query<LogRecord>("select id, fatal, created, xml from errorlog order by created limit 1")
						.FirstOrDefault();
				}

				if (record == null)
					return;

				if (record.Id == badRecordId)
					return; // no point to try this bad record several times per entire submission round

				try
				{
					await MobileAPI.LogError(Domain, DeviceId, platform, record.Fatal, record.Xml, token);
					using (var conn = LockedConnection.Get(GetConnectionString(), true))
					{
						conn.Delete<LogRecord>(record.Id);
					}
				}
				catch (Exception e)
				{
					LogErrorFiltered(e);
					if (badRecordId == 0)
					{
						badRecordId = record.Id;
					}
					// Just revise the exception to exclude endless loop for single bad record in ech SubmitLogs
					// btw The timestamp will take it on the bottom of the sorted list.

					using (var conn = LockedConnection.Get(GetConnectionString(), true))
					{
						conn.Execute("update errorlog set created = ? where id = ?",
							DateTime.UtcNow, record.Id);
					}
				}
			}
		}

		/// <summary>
		/// The database path doubles as the SQLite connection string.
		/// </summary>
		private static string GetConnectionString()
		{
			return Services.Get<IApplicationInfo>().DatabasePath;
		}


		/// <summary>
		/// Thread safe SQLite connection wrapper class.
		/// All functions commonly accesses these features
		/// </summary>
		private class LockedConnection : SQLiteConnection
		{
			/// <summary>
			/// Milliseconds Get waits for the lock before failing.
			/// </summary>
			private const int ConnectionTimeout = 5000;

			/// <summary>
			/// Releases the lock taken in Get. It belongs to this connection and runs once, in
			/// Dispose.
			/// </summary>
			private System.Action exitLock;

			/// <summary>
			/// SQLite is always synchronized when syncronization mode is switched on by default
			/// and allows conccurenccy of reads. But journal mode seems to kill all
			/// these multi-thread conccurencies to avoid database file overlock
			/// So, I have to implement additional multi-thread locking to the user code
			/// </summary>
			private static readonly ReaderWriterLockSlim connectionReaderWriterLock = new ReaderWriterLockSlim();

			/// <summary>
			/// Opens a conccurency locked connection
			/// </summary>
			/// <param name="connection"></param>
			private LockedConnection(string connection, bool forWrite, System.Action exitLock) : base(connection, forWrite ? SQLiteOpenFlags.ReadWrite : SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache, storeDateTimeAsTicks: true)
			{
				// Write connections open ReadWrite without Create, so the file must already exist;
				// InitNew copies it from the template before opening. Dates are stored as ticks.
				this.exitLock = exitLock;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				// Exit only after disconnect to let final SQLite operations somehow complete
				exitLock?.Invoke();
				// Cleared so that a second Dispose does not release the lock twice.
				exitLock = null;
			}

			// Forces connection to be locked for this thread until Dispose to prevent 
			// simultaneous database overlock by several threads
			public static LockedConnection Get(string connection, bool forWrite)
			{
				// One static lock covers every path. It uses the default no-recursion policy, so a
				// thread holding a connection that calls Get again gets LockRecursionException.
				// The lock also has thread affinity, which is why no code here awaits while a
				// LockedConnection is open.
				var enter = forWrite ? (Func<int, bool>)connectionReaderWriterLock.TryEnterWriteLock : connectionReaderWriterLock.TryEnterReadLock;
				var exit = forWrite ? (System.Action)connectionReaderWriterLock.ExitWriteLock : connectionReaderWriterLock.ExitReadLock;
				// Waits at most ConnectionTimeout ms, then fails as a SQLite Locked error.
				if (!enter(ConnectionTimeout))
				{
					// Reported as a SQLite Locked error, so callers handle it like any other
					// database failure.
					throw SQLiteException.New(SQLite3.Result.Locked, "Connection timeout");
				}
				try
				{
					return new LockedConnection(connection, forWrite, exit);
				}
				catch
				{
					// If opening fails, for example because the file is missing, the lock is
					// released before the error propagates.
					exit();
					throw;
				}
			}
		}

		/// <summary>
		/// Runs an action and swallows any exception it throws
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		private static bool Safe(System.Action a)
		{
			// The returned flag tells whether the action ran without throwing.
			try
			{
				a.Invoke();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
