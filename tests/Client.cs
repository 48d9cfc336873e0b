namespace Tests
{
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Lib.MetadataClient;
using Xunit;

	public class Item : BaseEntity
	{
		public string Text { get; set; }
	}

	/// <summary>
	/// Starts the stand-in server once, on the address that MetadataClient builds for 127.0.0.1.
	/// </summary>
	public sealed class ServerFixture : IDisposable
	{
		public WebApplication App { get; } = MetadataServer.Program.Build(new[] { "--urls", "http://127.0.0.1:28400" });

		public ServerFixture()
		{
			App.StartAsync().GetAwaiter().GetResult();
		}

		public void Dispose()
		{
			App.StopAsync().GetAwaiter().GetResult();
		}
	}

	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}

	/// <summary>
	/// A MetadataCache with one table registered, recording every event that it raises.
	/// </summary>
	public sealed class Client : IDisposable
	{
		private readonly BlockingCollection<object> m_Events = new BlockingCollection<object>();

		public Client(string table, string serverIp = "127.0.0.1")
		{
			Table = table;
			Cache = new MetadataCache(serverIp, table);
			Cache.RegisterMetadataType<Item>(table);
			Cache.ConnectedChanged += isConnected => m_Events.Add(isConnected);
			Cache.ElemChanged += batch => batch.ForEach(m_Events.Add);
			Cache.ForwardMessageEvent += message => m_Events.Add(message);
			Cache.Init();
		}

		public MetadataCache Cache { get; }

		public string Table { get; }

		public static Client Open(string table)
		{
			Client client = new Client(table);
			client.Next<EventEndOfDumpArg>();
			return client;
		}

		public Item NewItem(string text)
		{
			return new Item { TypeName = Table, Text = text };
		}

		/// <summary>
		/// Adds a new Item and waits for the server's echo of it.
		/// </summary>
		public async Task<Item> Added(string text)
		{
			Item item = NewItem(text);
			Assert.True(await Cache.Add(item));
			NextAdded();
			return item;
		}

		/// <summary>
		/// The order list changes just after the event is queued, so it is awaited for up to 10 seconds.
		/// </summary>
		public bool OrderIs(params Guid[] expected)
		{
			return SpinWait.SpinUntil(() => Cache.GetOrderGuidList(Table).ConcurrentFunc(list => list.SequenceEqual(expected)), TimeSpan.FromSeconds(10));
		}

		/// <summary>
		/// Skips events until one of type T that matches; fails after 10 seconds without one.
		/// </summary>
		public T Next<T>(Func<T, bool> match = null)
		{
			while (m_Events.TryTake(out object item, TimeSpan.FromSeconds(10)))
			{
				if (item is T found && (match == null || match(found))) return found;
			}

			throw new TimeoutException("no " + typeof(T).Name);
		}

		public Item NextAdded()
		{
			return (Item)Next<EventAddedArg>().Object;
		}

		public void Dispose()
		{
			Cache.Dispose();
		}
	}
}
