/*
 * Row classes that the SQLite library maps onto local tables: stored version, paired devices,
 * tasks, alerts and the error log. Some classes map the same table with only a few of its columns.
 * Reads and updates through those classes touch only those columns and leave the others as they
 * are.
 */
using System;
using SQLite;

namespace LanlaNia.MobileApp
{
	[Table("version")]
	public class VersionRecord
	{
		[Column("id"), PrimaryKey]
		public int Id { get; set; }

		[Column("version")]
		public int Version { get; set; }
	}

	/// <summary>
	/// Id is a plain primary key without autoincrement, so the caller must supply it.
	/// </summary>
	[Table("devices")]
	public class DeviceRecord
	{
		[Column("id"), PrimaryKey]
		public int Id { get; set; }

		[Column("deviceId")]
		public Guid DeviceId { get; set; }

		[Column("domain")]
		public string Domain { get; set; }

		[Column("lastUpdate")]
		public DateTime LastUpdate { get; set; }

		[Column("lastRefresh")]
		public DateTime LastRefresh { get; set; }

		[Column("sendDeviceKey")]
		public bool SendDeviceKey { get; set; }
	}

	/// <summary>
	/// Maps only id and sendDeviceKey of devices. Updating through it changes the key flag without
	/// rewriting the domain or timestamps.
	/// </summary>
	[Table("devices")]
	public class DeviceRecordSendKeyUpdate
	{
		[Column("id"), PrimaryKey]
		public int Id { get; set; }

		[Column("sendDeviceKey")]
		public bool SendDeviceKey { get; set; }
	}

	/// <summary>
	/// Has no table attribute; it receives query results whose columns are named state and count,
	/// matched by name.
	/// </summary>
	public class ItemCountRecord
	{
		[Column("state")]
		public TaskState State { get; set; }

		[Column("count")]
		public int Count { get; set; }
	}

	[Table("tasks")]
	public class TaskRecord
	{
		/// <summary>
		/// Nullable so a new task can be inserted without an id and take the one SQLite assigns.
		/// </summary>
		[Column("id"), PrimaryKey, AutoIncrement]
		public int? Id { get; set; }

		[Column("guid")]
		public Guid Guid { get; set; }

		[Column("sticky")]
		public bool Sticky { get; set; }

		[Column("fromSticky")]
		public bool FromSticky { get; set; }

		[Column("dbId")]
		public string DbId { get; set; }

		[Column("dbName")]
		public string DbName { get; set; }

		[Column("saveAndNew")]
		public bool SaveAndNew { get; set; }

		[Column("simpleTask")]
		public bool SimpleTask { get; set; }

		[Column("iconId")]
		public int IconId { get; set; }

		[Column("needGps")]
		public bool NeedGPS { get; set; }

		[Column("hasErrors")]
		public bool HasErrors { get; set; }

		[Column("title")]
		public string Title { get; set; }

		[Column("subtitle")]
		public string Subtitle { get; set; }

		[Column("color")]
		public string Color { get; set; }

		[Column("state")]
		public TaskState State { get; set; }

		[Column("created")]
		public DateTime Created { get; set; }

		[Column("modified")]
		public DateTime Modified { get; set; }

		[Column("read")]
		public bool Read { get; set; }

		[Column("sent")]
		public DateTime Sent { get; set; }

		[Column("sendError")]
		public string SendError { get; set; }

		[Column("description")]
		public string Description { get; set; }

		[Column("values")]
		public string Values { get; set; }
	}

	/// <summary>
	/// Narrow view of tasks that carries only guid, sent time and values, keyed by id.
	/// </summary>
	[Table("tasks")]
	public class TaskRecordValues
	{
		[Column("id"), PrimaryKey]
		public int? Id { get; set; }

		[Column("guid")]
		public Guid Guid { get; set; }

		[Column("sent")]
		public DateTime Sent { get; set; }

		[Column("values")]
		public string Values { get; set; }
	}

	/// <summary>
	/// Narrow view of alerts that carries only guid, sent time and button, keyed by id.
	/// </summary>
	[Table("alerts")]
	public class AlertRecordValues
	{
		[Column("id"), PrimaryKey]
		public int Id { get; set; }

		[Column("guid")]
		public Guid Guid { get; set; }

		[Column("sent")]
		public DateTime Sent { get; set; }

		[Column("button")]
		public string Button { get; set; }
	}

	[Table("errorlog")]
	public class LogRecord
	{
		/// <summary>
		/// AutoIncrement makes the library leave the id out of inserts, so SQLite assigns it.
		/// </summary>
		[Column("id"), PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Column("fatal")]
		public bool Fatal { get; set; }

		[Column("created")]
		public DateTime Created { get; set; }

		[Column("xml")]
		public string Xml { get; set; }
	}

	[Table("alerts")]
	public class AlertRecord
	{
		[Column("id"), PrimaryKey, AutoIncrement]
		public int? Id { get; set; }

		[Column("guid")]
		public Guid Guid { get; set; }

		[Column("created")]
		public DateTime Created { get; set; }

		[Column("sent")]
		public DateTime Sent { get; set; }

		[Column("dbId")]
		public string DbId { get; set; }

		[Column("dbName")]
		public string DbName { get; set; }

		[Column("iconId")]
		public int IconId { get; set; }

		[Column("color")]
		public string Color { get; set; }

		[Column("needGPS")]
		public bool NeedGPS { get; set; }

		[Column("body")]
		public string Body { get; set; }

		[Column("values")]
		public string Values { get; set; }

		[Column("button")]
		public int Button { get; set; }

		[Column("buttons")]
		public string Buttons { get; set; }

		/// <summary>
		/// Nullable, so an alert row may have no state.
		/// </summary>
		[Column("state")]
		public AlertState? State { get; set; }

		[Column("error")]
		public string Error { get; set; }
	}
}
