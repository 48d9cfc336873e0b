/*
 * Runs every test against one server that ServerFixture starts for the whole collection, so tables
 * and lockers are shared between tests. Each test uses its own table name, which keeps other
 * tests' entries out of its events and counts. Waits go through Client.Next, which skips unrelated
 * events and fails after 10 seconds.
 */
namespace Tests
{
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Lib.MetadataClient;
using Lib.MetadataCommon;
using Lib.Serialize;
using MetadataServer;
using Xunit;

	[Collection("Server")]
	public class MetadataCacheTests
	{
		private readonly ServerFixture m_Server;

		public MetadataCacheTests(ServerFixture server)
		{
			m_Server = server;
		}

		[Fact]
		public async Task InitConnectsOpensTableAndLaterCacheGetsStoredEntries()
		{
			using Client first = new Client("open");
			// Next<bool> skips to the first connection flag, which must be true.
			Assert.True(first.Next<bool>());
			first.Next<EventEndOfDumpArg>(arg => arg.TableName == "open");
			Item item = await first.Added("stored");

			using Client second = new Client("open");
			// Entries already stored arrive as added events before the end of the dump.
			Assert.Equal("stored", second.NextAdded().Text);
			second.Next<EventEndOfDumpArg>();
			Assert.Equal("stored", second.Cache.Get<Item>(item.Guid).Text);
			Assert.True(second.OrderIs(item.Guid));
		}

		[Fact]
		public async Task AddEchoesToEveryCacheOnTheTableAndRefusesCachedGuid()
		{
			using Client adder = Client.Open("add"), other = Client.Open("add");
			Item a = adder.NewItem("a"), b = adder.NewItem("b");
			Assert.True(await adder.Cache.Add(a));
			Assert.True(await adder.Cache.Add(b));
			foreach (Client client in new[] { adder, other })
			{
				Item first = client.NextAdded(), second = client.NextAdded();
				Assert.Equal(("a", "b"), (first.Text, second.Text));
				// The server assigns Ids in add order, so the second Id is larger.
				Assert.True(first.Id > 0 && second.Id > first.Id);
				Assert.True(client.OrderIs(a.Guid, b.Guid));
			}

			// A second add of the same entity must return false.
			Assert.False(await adder.Cache.Add(a));
		}

		[Fact]
		public async Task UpdateEchoesNewValueAndRefusesUncachedEntity()
		{
			using Client client = Client.Open("update");
			Item item = await client.Added("old");
			Item changed = client.NewItem("new");
			// Sharing the Guid makes changed an update of item; the final Update, with an item
			// never added, must return false.
			changed.Guid = item.Guid;
			Assert.True(await client.Cache.Update(changed));
			Assert.Equal("new", ((Item)client.Next<EventUpdateArg>().Object).Text);
			Assert.Equal("new", client.Cache.Get<Item>(item.Guid).Text);
			Assert.False(await client.Cache.Update(client.NewItem("uncached")));
		}

		[Fact]
		public async Task DeleteRemovesEntityAndRefusesEmptyGuid()
		{
			using Client client = Client.Open("delete");
			Item item = await client.Added("gone");
			Assert.True(await client.Cache.Delete(item.Guid));
			Assert.Equal(item.Guid, client.Next<EventDeletedArg>().Key);
			Assert.False(client.Cache.Exist(item.Guid));
			// With no Guids, OrderIs waits until the order list is empty.
			Assert.True(client.OrderIs());
			Assert.False(await client.Cache.Delete(Guid.Empty));
		}

		[Fact]
		public async Task ResetDataRefillsTheCacheFromTheServer()
		{
			using Client client = Client.Open("reset");
			Item item = await client.Added("kept");
			Assert.True(client.Cache.ResetData());
			// After ResetData, the stored item comes back as an added event.
			Assert.Equal(item.Guid, client.NextAdded().Guid);
			Assert.True(client.Cache.Exist(item.Guid));
		}

		[Fact]
		public async Task QueriesAnswerFromStoredData()
		{
			using Client client = Client.Open("query");
			Item first = await client.Added("first"), last = await client.Added("last");
			Assert.Equal(2, await client.Cache.GetCount("query"));
			// An unknown Guid gives null rather than an empty entry.
			Assert.Equal("first", Serialize.ToObject<Item>((await client.Cache.GetOneItem(first.Guid, "query")).Content).Text);
			Assert.Null(await client.Cache.GetOneItem(Guid.NewGuid(), "query"));
			Assert.Equal(last.Guid, (await client.Cache.GetLastItem("query")).Guid);
			Assert.Equal(typeof(ChatHub).Assembly.GetName().Version.ToString(), await client.Cache.GetVersion());
		}

		[Fact]
		public async Task LockerIsHeldByOneCacheUntilReleased()
		{
			using Client holder = Client.Open("lock"), other = Client.Open("lock");
			string id = await holder.Cache.GetLocker("resource");
			Assert.NotEmpty(id);
			// While the lock is held, another connection gets an empty string instead of an id.
			Assert.Equal("", await other.Cache.GetLocker("resource"));
			Assert.Equal(id, await holder.Cache.UpdateLocker("resource"));
			Assert.Equal(id, await holder.Cache.ReleaseLocker("resource"));
			// Once released, the other connection can take the lock.
			Assert.NotEmpty(await other.Cache.GetLocker("resource"));
		}

		[Fact]
		public async Task ForwardedMessageReachesForwardMessageEvent()
		{
			using Client client = Client.Open("forward");
			// Sends GetDBTaskWork from the server side, the way the server console forwards a
			// typed line; it must reach ForwardMessageEvent.
			await m_Server.App.Services.GetRequiredService<IHubContext<ChatHub>>().Clients.All.SendAsync("Notify", NotifyCmd.GetDBTaskWork, "hello");
			Assert.Equal("hello", client.Next<string>());
		}

		[Fact]
		public async Task NotConnectedCacheRefusesRequests()
		{
			using Client client = new Client("offline", "127.0.0.2");
			Assert.False(await client.Cache.Add(client.NewItem("lost")));
			Assert.Equal("", await client.Cache.GetLocker("offline"));
		}
	}
}
