/*
 * Types shared with the hub: the command sent with each notification, a stored entry, a
 * notification's payload and a call's result.
 */
namespace Lib.MetadataCommon
{
using System;

	public enum NotifyCmd
	{
		RemoteAdd,
		RemoteEndDum,
		RemoteDelete,
		RemoteUpdate,
		RemoteOpen,
		GetDBTaskWork,
	}

	public class MetadataEntry
	{
		public Guid Guid { get; set; }

		public long Id { get; set; }

		public string AppId { get; set; }

		public long LastModifiedTime { get; set; }

		public string Tag { get; set; }

		public long CreateTime { get; set; }

		public string Type { get; set; }

		/// <summary>
		/// Content holds the entity as JSON text, which the tests read back with
		/// Serialize.ToObject.
		/// </summary>
		public string Content { get; set; }
	}

	public class NotifyData
	{
		public string TableName { get; set; }

		public Guid Guid { get; set; }

		public MetadataEntry MetadataEntry { get; set; }
	}

	public class Result
	{
		public bool Status { get; set; }

		public string Data { get; set; }
	}
}
