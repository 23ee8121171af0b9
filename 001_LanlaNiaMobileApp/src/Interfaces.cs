/*
 * Interfaces through which the shared code reaches each platform: app and device details and
 * storage paths, debug logging, a queue of file downloads, the sorting of network exceptions and
 * the making of HTTP handlers, plus the callback for a changed field value.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanlaNia.MobileApp
{
	public delegate void NotifyValueChangedDelegate(TaskField field);

	public interface IHrefField
	{
		string Href { get; }
	}

	public interface IApplicationInfo
	{
		string AppName { get; }
		string ApplicationVersion { get; }
		string DeviceModel { get; }
		string DeviceName { get; }
		string IMEI { get; }
		PlatformCode PlatformCode { get; }
		string Platform { get; }
		string PlatformVersion { get; }
		string Culture { get; }
		string DatabasePath { get; }
		string FileCachePath { get; }
		string DownloadQueuePath { get; }
		string UploadQueuePath { get; }
		bool Supports2FA { get; }
	}

	public interface IDebugLog
	{
		/// <summary>
		/// Callers pass only the text or exception; CallerFilePath and CallerLineNumber fill in
		/// fileName and lineNumber at the call site unless they are given explicitly.
		/// </summary>
		void Log(string text, [CallerFilePath] string fileName = null, [CallerLineNumber] int lineNumber = 0);
		void Log(Exception e, [CallerFilePath] string fileName = null, [CallerLineNumber] int lineNumber = 0);
	}

	public interface IDownloadManager
	{
		bool QueueDownload(FileField.FileDescriptor value);
		bool ProcessQueue(CancellationToken token);
	}

	/// <summary>
	/// Returns null for an exception that is a passing network failure, else the exception.
	/// </summary>
	public interface INetworkExceptionFilter
	{
		Exception Filter(Exception e);
	}

	public interface IHttpMessageHandlerFactory
	{
		HttpMessageHandler Create();
	}
}
