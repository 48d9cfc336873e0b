/*
 * Keeps a local, thread-safe copy of typed entities that a remote hub pushes through
 * notifications, and forwards writes and lock, count and lookup requests to that hub. Callers
 * register types and then call Init, which builds or reuses the client, hooks connection changes
 * and starts connecting in the background. Each connect reopens the registered tables. Incoming
 * notifications pass through ServiceBack into AddItem, UpdateItem, RemoveItem or End, which change
 * the entity map and per-type order lists and queue change events. A long-running loop drains that
 * queue in batches and raises ElemChanged. Add, Update and Delete do not touch the map themselves;
 * only the server's echoed notifications do.
 */
namespace Lib.MetadataClient
{
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lib.Framework.Conllection;
using Lib.Log;
using Lib.MetadataCommon;
using Lib.Serialize;

	public sealed class MetadataCache : IDisposable
	{
		private MetadataClient m_MetadataClient;
		/// <summary>
		/// Maps a table key to the entity type its JSON content is deserialized into; it is also
		/// the list of tables opened on connect and dumped by ResetData.
		/// </summary>
		private readonly ConcurrentDictionary<string, Type> _metadataTypes = new ConcurrentDictionary<string, Type>();
		/// <summary>
		/// Per-table guid lists in arrival order; AddItem appends a guid once and RemoveItem takes
		/// it out.
		/// </summary>
		private readonly ConcurrentDictionary<string, ConcurrentList<Guid>> _typesOrder = new ConcurrentDictionary<string, ConcurrentList<Guid>>();
		/// <summary>
		/// All cached entities across every table, keyed by guid alone.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, BaseEntity> _metaEntities = new ConcurrentDictionary<Guid, BaseEntity>();

		/// <summary>
		/// Changes waiting for SendEvent; each enqueue is followed by setting the event below so
		/// the loop wakes before its 4-second timeout.
		/// </summary>
		private readonly ConcurrentQueue<EventModifiedArg> m_ModifiedElement = new ConcurrentQueue<EventModifiedArg>();
		private readonly AutoResetEvent m_SendEventAutoResetEvent = new AutoResetEvent(false);
		/// <summary>
		/// Receives each drained batch on the SendEvent thread, not on the thread that received the
		/// notification.
		/// </summary>
		public Action<List<EventModifiedArg>> ElemChanged;
		public ForwardMessageDelegate ForwardMessageEvent;
		public ConnectedDelegate ConnectedChanged;

		public MetadataCache(string serverIp, string logName)
		{
			LogName = logName;
			ServerIP = serverIp;

			disposedValue = false;
			// Starts the dispatch loop at construction, so events queued before Init are still
			// delivered; it runs until Dispose.
			Task.Factory.StartNew(SendEvent, TaskCreationOptions.LongRunning);
		}

		public string LogName { get; set; }

		public string ServerIP { get; set; }

		/// <summary>
		/// Returns true once connecting has been scheduled, not once connected. A changed ServerIP
		/// disposes the old client and builds a new one; otherwise the existing client is reused.
		/// </summary>
		public bool Init()
		{
			try
			{
				if (m_MetadataClient != null && !m_MetadataClient.ServerIp.Equals(ServerIP))
				{
					m_MetadataClient.Dispose();
					m_MetadataClient = null;
				}

				if (m_MetadataClient == null)
				{
					m_MetadataClient = new MetadataClient(ServerIP, LogName);
				}

				// Removed first so that a reused client holds the handler once.
				m_MetadataClient.OnConnectChange -= M_MetadataClientOnOnConnectChange;
				m_MetadataClient.OnConnectChange += M_MetadataClientOnOnConnectChange;
				// InitClient builds the hub connection and registers ServiceBack for Notify
				// messages; a failure there is rethrown and lands in the catch below.
				m_MetadataClient.InitClient(ServiceBack);
				// Start retries by itself every 5 seconds until it connects, so it is run off the
				// caller's thread.
				Task.Run(() => { m_MetadataClient.Start(true); });
				return true;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "Init error", exception);
			}

			return false;
		}

		/// <summary>
		/// Raised on first connect and on every reconnecting, reconnected or closed change. A true
		/// value starts reopening every registered table, without awaiting it, before listeners are
		/// told.
		/// </summary>
		private void M_MetadataClientOnOnConnectChange(bool isConnected)
		{
			if (isConnected) OpenOrCreateTablesOnServerSide();
			ConnectedChanged?.Invoke(isConnected);
		}

		/// <summary>
		/// Dispatches a hub notification; any deserialization or handler exception is logged with
		/// the raw data and dropped, so one bad message does not stop later ones.
		/// </summary>
		private void ServiceBack(NotifyCmd cmd, string data)
		{
			try
			{
				switch (cmd)
				{
					case NotifyCmd.RemoteAdd:
						// Every command except RemoteEndDum and GetDBTaskWork carries a serialized
						// NotifyData; the others pass data through raw.
						NotifyData dataAdd = Serialize.ToObject<NotifyData>(data);
						AddItem(dataAdd.MetadataEntry, dataAdd.TableName);
						break;
					case NotifyCmd.RemoteEndDum:
						End(data);
						break;
					case NotifyCmd.RemoteDelete:
						NotifyData dataDel = Serialize.ToObject<NotifyData>(data);
						RemoveItem(dataDel.Guid, dataDel.TableName);
						break;
					case NotifyCmd.RemoteUpdate:
						NotifyData dataUpdate = Serialize.ToObject<NotifyData>(data);
						UpdateItem(dataUpdate.MetadataEntry, dataUpdate.TableName);
						break;
					case NotifyCmd.RemoteOpen:
						// Opened-table entries go through the same path as remote adds, so they
						// fill both the map and the order lists.
						NotifyData dataOpen = Serialize.ToObject<NotifyData>(data);
						AddItem(dataOpen.MetadataEntry, dataOpen.TableName);
						break;
					case NotifyCmd.GetDBTaskWork:
						ForwardMessage(data);
						break;
				}
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, $"ServiceBack error. cmd: {cmd}, data: {data}", exception);
			}
		}

		/// <summary>
		/// Re-registering a key replaces its type but keeps its existing order list. A type
		/// registered while already connected is opened only on the next connect.
		/// </summary>
		public void RegisterMetadataType<T>(string key)
		{
			if (!_metadataTypes.ContainsKey(key))
			{
				_metadataTypes.TryAdd(key, typeof(T));
			}
			else
			{
				_metadataTypes[key] = typeof(T);
			}

			if (!_typesOrder.ContainsKey(key))
			{
				_typesOrder.TryAdd(key, new ConcurrentList<Guid>());
			}
		}

		/// <summary>
		/// Returns null for an empty guid, an unknown guid, or a stored entity that is not a T.
		/// </summary>
		public T Get<T>(Guid id) where T : BaseEntity
		{
			if (id == Guid.Empty) return null;
			if (_metaEntities.TryGetValue(id, out BaseEntity result)) return result as T;
			return null;
		}

		/// <summary>
		/// Returns the cache's own list, not a copy, so it keeps changing as notifications arrive;
		/// null if the table was never registered.
		/// </summary>
		public ConcurrentList<Guid> GetOrderGuidList(string tableName)
		{
			if (!_typesOrder.TryGetValue(tableName, out ConcurrentList<Guid> list)) return null;
			return list;
		}

		/// <summary>
		/// Opens tables one at a time; an exception stops the loop and gives false. A null result
		/// from an unconnected client is not an exception, so the loop goes on.
		/// </summary>
		public async Task<bool> OpenOrCreateTablesOnServerSide()
		{
			try
			{
				foreach (KeyValuePair<string, Type> item in _metadataTypes)
				{
					await m_MetadataClient.RequestServer("OpenTable", item.Key);
				}

				return true;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "OpenOrCreateTablesOnServerSide error", exception);
			}

			return false;
		}

		/// <summary>
		/// Empties the local cache and asks the server to resend every registered table; the data
		/// comes back later through notifications, and a RemoteEndDum notification becomes an
		/// end-of-dump event through End.
		/// </summary>
		public bool ResetData()
		{
			try
			{
				// The order lists are cleared with the entity map, as the dumps refill both.
				_metaEntities.Clear();
				foreach (ConcurrentList<Guid> list in _typesOrder.Values) list.Clear();

				foreach (KeyValuePair<string, Type> type in _metadataTypes)
				{
					// Requests are not awaited: true means every request was started, and a failed one
					// is logged.
					m_MetadataClient.RequestServer("GetAllMetadata", type.Key).ContinueWith(task => Logger.Error(LogName, "ResetData error", task.Exception), TaskContinuationOptions.OnlyOnFaulted);
				}

				return true;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "ResetData error", exception);
			}

			return false;
		}

		/// <summary>
		/// Sends the entity only when its guid is not cached yet; the cache gains it later, when
		/// the RemoteAdd notification arrives. Gives false when already cached, when no result
		/// comes back (as when not connected), or on an exception.
		/// </summary>
		public async Task<bool> Add(BaseEntity entity)
		{
			try
			{
				// The stamp is written on the caller's object too, so it changes even if the
				// request then fails.
				entity.LastModifiedTime = DateTime.Now.Ticks;
				// Content carries the whole entity as JSON, and TypeName serves both as the entry
				// type and as the table name of the request.
				MetadataEntry entry = new MetadataEntry
				{
					Guid = entity.Guid,

					AppId = entity.AppId,
					LastModifiedTime = entity.LastModifiedTime,
					Tag = entity.Tag,
					CreateTime = entity.CreateTime,

					Type = entity.TypeName,
					Content = Serialize.ToJson(entity, true)
				};

				if (!_metaEntities.ContainsKey(entity.Guid))
				{
					Result result = await m_MetadataClient.RequestServer("Add", entry, entry.Type);
					if (result != null) return result.Status;
				}
				else
				{
					Logger.Info(LogName, "can't add the data, because already have this data in cache.");
				}
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "Add error", exception);
			}

			return false;
		}

		/// <summary>
		/// Mirrors Add for guids already cached; the cached copy is replaced only when the
		/// RemoteUpdate notification arrives.
		/// </summary>
		public async Task<bool> Update(BaseEntity entity)
		{
			try
			{
				entity.LastModifiedTime = DateTime.Now.Ticks;
				MetadataEntry entry = new MetadataEntry
				{
					Guid = entity.Guid,

					AppId = entity.AppId,
					LastModifiedTime = entity.LastModifiedTime,
					Tag = entity.Tag,
					CreateTime = entity.CreateTime,

					Type = entity.TypeName,
					Content = Serialize.ToJson(entity, true)
				};

				if (_metaEntities.ContainsKey(entity.Guid))
				{
					Result result = await m_MetadataClient.RequestServer("Update", entry, entry.Type);
					if (result != null) return result.Status;
				}
				else
				{
					Logger.Info(LogName, "can't update the data, because have no this data in cache.");
				}
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "Add error", exception);
			}

			return false;
		}

		/// <summary>
		/// The cached entity supplies the table name, so a guid not in the cache is never sent and
		/// yields false.
		/// </summary>
		public async Task<bool> Delete(Guid guid)
		{
			try
			{
				if (guid == Guid.Empty) return false;

				if (_metaEntities.TryGetValue(guid, out BaseEntity entity))
				{
					Result result = await m_MetadataClient.RequestServer("Delete", guid, entity.TypeName);
					if (result != null) return result.Status;
				}
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "Delete error", exception);
			}

			return false;
		}

		public bool Exist(Guid id)
		{
			return _metaEntities.ContainsKey(id);
		}

		/// <summary>
		/// Each lock call returns the server's Data string on success, and an empty string on a
		/// false status or any exception.
		/// </summary>
		public async Task<string> GetLocker(string resource)
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("GetLocker", resource);
				return result.Status ? result.Data : string.Empty;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "GetLocker error", exception);
			}

			return "";
		}

		public async Task<string> ReleaseLocker(string resource)
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("ReleaseLocker", resource);
				return result.Status ? result.Data : string.Empty;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "ReleaseLocker error", exception);
			}

			return "";
		}

		public async Task<string> UpdateLocker(string resource)
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("UpdateLocker", resource);
				return result.Status ? result.Data : string.Empty;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "UpdateLocker error", exception);
			}

			return "";
		}

		public async Task<string> GetVersion()
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("GetVersion");
				return result.Status ? result.Data : string.Empty;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "GetVersion error", exception);
			}

			return "";
		}

		/// <summary>
		/// Data is parsed as a long; a false status gives 0, and a parse failure is caught and also
		/// gives 0.
		/// </summary>
		public async Task<long> GetCount(string tableName)
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("GetCount", tableName);
				return result.Status ? long.Parse(result.Data) : 0;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "GetCount error", exception);
			}

			return 0;
		}

		/// <summary>
		/// Reads straight from the server, not the local cache; Data is turned into a
		/// MetadataEntry, not into the registered entity type.
		/// </summary>
		public async Task<MetadataEntry> GetOneItem(Guid guid, string tableName)
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("GetOneMetadata", guid, tableName);
				return result.Status ? Serialize.ToObject<MetadataEntry>(result.Data) : null;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "GetCount error", exception);
			}

			return null;
		}

		public async Task<MetadataEntry> GetLastItem(string tableName)
		{
			try
			{
				Result result = await m_MetadataClient.RequestServer("GetLastMetadata", tableName);
				return result.Status ? Serialize.ToObject<MetadataEntry>(result.Data) : null;
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, "GetLastItem error", exception);
			}

			return null;
		}

		/// <summary>
		/// Marks the end of a table's dump in the event stream; the table name is the raw
		/// notification payload.
		/// </summary>
		internal void End(string tableName)
		{
			m_ModifiedElement.Enqueue(new EventEndOfDumpArg
			{
				TableName = tableName,
			});

			m_SendEventAutoResetEvent.Set();
		}

		/// <summary>
		/// Empty content counts as a deletion and calls Delete, which sends a request only if the
		/// guid is cached; its task is not awaited.
		/// </summary>
		internal void AddItem(MetadataEntry entry, string tableName)
		{
			try
			{
				if (string.IsNullOrEmpty(entry.Content))
				{
					Delete(entry.Guid);
				}
				else if (_metadataTypes.ContainsKey(entry.Type))
				{
					BaseEntity receivedEntity = (BaseEntity)Serialize.ToObject(entry.Content, _metadataTypes[entry.Type]);
					if (receivedEntity != null)
					{
						// Id comes from the entry, replacing whatever the JSON content held.
						receivedEntity.Id = entry.Id;

						// An existing guid is replaced and still reported as added, as happens
						// when tables are reopened after a reconnect.
						_metaEntities.AddOrUpdate(receivedEntity.Guid, receivedEntity, (_, _) =>
						{
							return receivedEntity;
						});

						m_ModifiedElement.Enqueue(new EventAddedArg
						{
							Object = receivedEntity,
							TableName = tableName,
						});

						m_SendEventAutoResetEvent.Set();

						// The order list is found by entry type, and the guid is appended only if
						// absent, so a re-added entity keeps its first position.
						if (_typesOrder.TryGetValue(entry.Type, out ConcurrentList<Guid> list) && !list.ConcurrentFunc(l => l.Contains(receivedEntity.Guid)))
						{
							list.Add(receivedEntity.Guid);
						}
					}
				}
				else
				{
					Logger.Warning(LogName, $"【AddItem】Type {entry.Type} with guid {entry.Guid} is not supported");
				}
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, exception.Message, exception);
			}
		}

		/// <summary>
		/// Applies only to guids already cached; an unknown guid is ignored without a log, and an
		/// unregistered type is logged as unsupported.
		/// </summary>
		internal void UpdateItem(MetadataEntry entry, string tableName)
		{
			try
			{
				if (string.IsNullOrEmpty(entry.Content))
				{
					Delete(entry.Guid);
				}
				else if (_metaEntities.ContainsKey(entry.Guid))
				{
					if (_metadataTypes.ContainsKey(entry.Type))
					{
						BaseEntity newEntity = (BaseEntity)Serialize.ToObject(entry.Content, _metadataTypes[entry.Type]);
						if (newEntity != null)
						{
							_metaEntities.TryGetValue(newEntity.Guid, out BaseEntity oldEntity);
							// TryUpdate succeeds only if the map still holds the value read just
							// above; if another thread replaced it in between, this update and its
							// event are skipped.
							if (_metaEntities.TryUpdate(newEntity.Guid, newEntity, oldEntity))
							{
								m_ModifiedElement.Enqueue(new EventUpdateArg
								{
									Object = newEntity,
									TableName = tableName,
								});

								m_SendEventAutoResetEvent.Set();
							}
						}
					}
					else
					{
						Logger.Warning(LogName, $"[UpdateItem]Type {entry.Type} with guid {entry.Guid} is not supported");
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, exception.Message, exception);
			}
		}

		/// <summary>
		/// Only a guid actually removed produces an event, so a repeated delete notification is
		/// silent; the event carries the removed entity.
		/// </summary>
		internal void RemoveItem(Guid key, string tableName)
		{
			if (_metaEntities.TryRemove(key, out BaseEntity entity))
			{
				m_ModifiedElement.Enqueue(new EventDeletedArg
				{
					Key = key,
					Object = entity,
					TableName = tableName,
				});

				m_SendEventAutoResetEvent.Set();

				if (_typesOrder.TryGetValue(tableName, out ConcurrentList<Guid> list))
				{
					list?.Remove(entity.Guid);
				}
			}
		}

		/// <summary>
		/// Each pass drains the whole queue into one batch, raises ElemChanged if the batch has
		/// items, then waits up to 4000 ms or until a producer sets the event. A handler exception
		/// is logged, that batch is gone, and the loop continues.
		/// </summary>
		private void SendEvent()
		{
			while (!disposedValue)
			{
				try
				{
					List<EventModifiedArg> list = new List<EventModifiedArg>();
					bool processAll = true;
					while (processAll)
					{
						if (m_ModifiedElement.TryDequeue(out EventModifiedArg item))
						{
							list.Add(item);
						}
						else
						{
							processAll = false;
						}
					}

					if (list.Count > 0)
					{
						ElemChanged?.Invoke(list);
					}

					m_SendEventAutoResetEvent.WaitOne(4000);
				}
				catch (Exception exception)
				{
					Logger.Error(LogName, exception.Message, exception);
				}
			}

			// Once disposed, any events still queued are discarded, and the loop itself releases
			// the wait handle.
			m_ModifiedElement.Clear();
			m_SendEventAutoResetEvent?.Dispose();
		}

		internal void ForwardMessage(string message)
		{
			ForwardMessageEvent?.Invoke(message);
		}

		#region IDisposable Support

		private bool disposedValue;

		/// <summary>
		/// disposedValue is set before signalling, so the woken SendEvent loop sees it and exits; a
		/// second Dispose does nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				disposedValue = true;
				if (disposing)
				{
					m_SendEventAutoResetEvent?.Set();
					_metaEntities?.Clear();
					_metadataTypes?.Clear();
					_typesOrder?.Clear();
					m_MetadataClient?.Dispose();
					m_MetadataClient = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		#endregion
	}

	/// <summary>
	/// Base of the batched change events; the subtype tells a listener whether an entity was added,
	/// updated or deleted, or a dump finished.
	/// </summary>
	public abstract class EventModifiedArg
	{
		public string TableName { get; set; }
	}

	public class EventAddedArg : EventModifiedArg
	{
		public BaseEntity Object { get; set; }
	}

	public class EventUpdateArg : EventModifiedArg
	{
		public BaseEntity Object { get; set; }
	}

	public class EventDeletedArg : EventModifiedArg
	{
		public Guid Key { get; set; }
		public BaseEntity Object { get; set; }
	}

	public class EventEndOfDumpArg : EventModifiedArg
	{
	}
}
