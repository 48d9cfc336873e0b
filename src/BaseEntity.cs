/*
 * Defines the base record the metadata cache stores and serializes, with identity and timestamp
 * fields, and the delegate shapes for connection, version and forwarded-message callbacks.
 */
namespace Lib.MetadataClient
{
using System;

	public class BaseEntity
	{
		public Guid Guid { get; set; }

		public long Id { get; set; }

		public string AppId { get; set; }

		public long LastModifiedTime { get; set; }

		public long CreateTime { get; set; }

		public string Tag { get; set; }

		public string TypeName { get; set; }

		public long Index { get; set; }

		public BaseEntity()
		{
			Guid = Guid.NewGuid();
			// Both times start equal, in local-time ticks.
			CreateTime = LastModifiedTime = DateTime.Now.Ticks;
		}
	}

	public delegate void ConnectedDelegate(bool isConnected);

	public delegate void NotifyVersionDelegate(string version);

	public delegate void ForwardMessageDelegate(string message);
}
