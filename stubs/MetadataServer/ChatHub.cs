// Stand-in for the metadata server: its hub keeps the tables and named locks in memory.
namespace MetadataServer
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Lib.MetadataCommon;
using Lib.Serialize;

	public class ChatHub : Hub
	{
		private static readonly TimeSpan LockerLease = TimeSpan.FromSeconds(30);
		private static readonly Dictionary<string, Dictionary<Guid, MetadataEntry>> _tables = new Dictionary<string, Dictionary<Guid, MetadataEntry>>();
		private static readonly Dictionary<string, (string Holder, DateTime Until)> _lockers = new Dictionary<string, (string Holder, DateTime Until)>();
		private static long _lastId;

		public async Task<Result> OpenTable(string tableName)
		{
			await Groups.AddToGroupAsync(Context.ConnectionId, tableName);
			return await GetAllMetadata(tableName);
		}

		public async Task<Result> GetAllMetadata(string tableName)
		{
			MetadataEntry[] entries;
			lock (_tables) entries = Table(tableName).Values.OrderBy(e => e.Id).ToArray();
			foreach (MetadataEntry entry in entries)
			{
				await Clients.Caller.SendAsync("Notify", NotifyCmd.RemoteOpen, ToJson(tableName, entry, entry.Guid));
			}

			await Clients.Caller.SendAsync("Notify", NotifyCmd.RemoteEndDum, tableName);
			return new Result { Status = true };
		}

		public async Task<Result> Add(MetadataEntry entry, string tableName)
		{
			lock (_tables)
			{
				Dictionary<Guid, MetadataEntry> table = Table(tableName);
				if (table.ContainsKey(entry.Guid)) return new Result();
				entry.Id = ++_lastId;
				table[entry.Guid] = entry;
			}

			await Clients.Group(tableName).SendAsync("Notify", NotifyCmd.RemoteAdd, ToJson(tableName, entry, entry.Guid));
			return new Result { Status = true };
		}

		public async Task<Result> Update(MetadataEntry entry, string tableName)
		{
			lock (_tables)
			{
				Dictionary<Guid, MetadataEntry> table = Table(tableName);
				if (!table.TryGetValue(entry.Guid, out MetadataEntry stored)) return new Result();
				entry.Id = stored.Id;
				table[entry.Guid] = entry;
			}

			await Clients.Group(tableName).SendAsync("Notify", NotifyCmd.RemoteUpdate, ToJson(tableName, entry, entry.Guid));
			return new Result { Status = true };
		}

		public async Task<Result> Delete(Guid guid, string tableName)
		{
			lock (_tables)
			{
				if (!Table(tableName).Remove(guid)) return new Result();
			}

			await Clients.Group(tableName).SendAsync("Notify", NotifyCmd.RemoteDelete, ToJson(tableName, null, guid));
			return new Result { Status = true };
		}

		public Result GetCount(string tableName)
		{
			lock (_tables) return new Result { Status = true, Data = Table(tableName).Count.ToString() };
		}

		public Result GetOneMetadata(Guid guid, string tableName)
		{
			lock (_tables) return Found(Table(tableName).GetValueOrDefault(guid));
		}

		public Result GetLastMetadata(string tableName)
		{
			lock (_tables) return Found(Table(tableName).Values.MaxBy(e => e.Id));
		}

		public Result GetVersion()
		{
			return new Result { Status = true, Data = typeof(ChatHub).Assembly.GetName().Version.ToString() };
		}

		public Result GetLocker(string resource)
		{
			lock (_lockers)
			{
				if (_lockers.TryGetValue(resource, out (string Holder, DateTime Until) held) && held.Holder != Context.ConnectionId && held.Until > DateTime.UtcNow) return new Result();
				_lockers[resource] = (Context.ConnectionId, DateTime.UtcNow + LockerLease);
				return new Result { Status = true, Data = Context.ConnectionId };
			}
		}

		public Result UpdateLocker(string resource)
		{
			return Held(resource, true);
		}

		public Result ReleaseLocker(string resource)
		{
			return Held(resource, false);
		}

		private Result Held(string resource, bool renew)
		{
			lock (_lockers)
			{
				if (!_lockers.TryGetValue(resource, out (string Holder, DateTime Until) held) || held.Holder != Context.ConnectionId) return new Result();
				if (renew) _lockers[resource] = (held.Holder, DateTime.UtcNow + LockerLease);
				else _lockers.Remove(resource);
				return new Result { Status = true, Data = held.Holder };
			}
		}

		/// <summary>
		/// A table is created the first time it is named; callers hold the lock on _tables.
		/// </summary>
		private static Dictionary<Guid, MetadataEntry> Table(string tableName)
		{
			if (!_tables.TryGetValue(tableName, out Dictionary<Guid, MetadataEntry> table)) _tables[tableName] = table = new Dictionary<Guid, MetadataEntry>();
			return table;
		}

		private static Result Found(MetadataEntry entry)
		{
			return entry == null ? new Result() : new Result { Status = true, Data = Serialize.ToJson(entry, true) };
		}

		private static string ToJson(string tableName, MetadataEntry entry, Guid guid)
		{
			return Serialize.ToJson(new NotifyData { TableName = tableName, MetadataEntry = entry, Guid = guid }, true);
		}
	}
}
