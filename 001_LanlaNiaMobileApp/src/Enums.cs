namespace LanlaNia.MobileApp
{
	/// <summary>
	/// Task box, stored as int in tasks.state; 0-2 are the states the server owns. The alert rows
	/// use NotRead, SentToServer and Read (see AlertState), and Alert only keys the unread count.
	/// The app's older names stand for the same boxes.
	/// </summary>
	public enum TaskState
	{
		None = 0,
		Inbox = 1,
		Sticky = 2,
		Outbox = 3,
		Sent = 4,
		Alert = 5,
		NotRead = 6,
		SentToServer = 7,
		Read = 8,
		Pending = Inbox,
		Queue = Inbox,
		Edit = Inbox,
		Errors = Inbox,
		Create = Sticky,
		SentItems = Sent,
		Incomplete = Sent,
	}

	public enum AlertState
	{
		Inbox = TaskState.NotRead,
		SentToServer = TaskState.SentToServer,
		Sent = TaskState.Read,
	}

	public enum AppContextState
	{
		NotPaired = 0,
		Idle,
		Uploading,
		Downloading,
		SendingLogs,
	}

	public enum FieldType
	{
		Text,
		Multiline,
		Tel,
		Email,
		Url,
		Checkbox,
		Duration,
		Number,
		Date,
		Time,
		Datetime,
		Select,
		Radio,
		Flags,
		File,
		Image,
		Signature,
		Barcode,
		Location,
		GUID,
		Phone = Tel,
		LongText = Multiline,
		TimeLog = Datetime,
		Choice = Select,
		Related = Radio,
		ImageFile = Image,
	}

	public enum FieldMode
	{
		Default = 0,
		ReadOnly,
		Required,
		Read = ReadOnly,
	}

	public enum FieldAlign
	{
		Left = 0,
		Center,
		Right,
	}

	public enum BarcodeType
	{
		Any = 0,
		EAN13,
		EAN8,
		UPCA,
		UPCE,
		QRCode,
		ITF,
		Code128,
		Code39,
		Code93,
	}

	public enum MapType
	{
		MapRoadmap = 0,
		MapSattelite,
		MapHybrid,
		MapTerrain,
	}

	public enum MultilineDataEntry
	{
		Small = 0,
		Large,
	}

	public enum UnitPosition
	{
		RightSide = 0,
		LeftSide,
		Between,
	}

	public enum PlatformCode
	{
		Android,
		iOS,
	}
}
