/*
 * Connects a cache to the server given as the first argument, waits for the connection and for the
 * end of the Note table's initial dump, then adds one Note per remaining argument. It waits until
 * each of those Notes comes back as an added event, then prints the count and every cached Note in
 * order. The handlers release these waits; each wait stops after 30 seconds and its result is
 * ignored.
 */
namespace Example
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lib.MetadataClient;

	public class Note : BaseEntity
	{
		public string Text { get; set; }
	}

	/// <summary>
	/// Usage: Example serverIp text... ; adds one Note for each text and prints the cached Notes.
	/// </summary>
	public static class Program
	{
		public static async Task Main(string[] args)
		{
			TimeSpan timeout = TimeSpan.FromSeconds(30);
			// Skip(1) drops the server address; with no texts the countdown starts at zero, so its
			// wait returns at once.
			List<Note> notes = args.Skip(1).Select(text => new Note { TypeName = "Note", Text = text }).ToList();
			ManualResetEventSlim connected = new ManualResetEventSlim(), dumped = new ManualResetEventSlim();
			CountdownEvent echoed = new CountdownEvent(notes.Count);

			MetadataCache cache = new MetadataCache(args[0], "Example");
			cache.RegisterMetadataType<Note>("Note");
			cache.ConnectedChanged += isConnected =>
			{
				Console.WriteLine($"ConnectedChanged: {isConnected}");
				if (isConnected) connected.Set();
			};
			cache.ElemChanged += batch =>
			{
				foreach (EventModifiedArg arg in batch)
				{
					Note note = (arg as EventAddedArg)?.Object as Note ?? (arg as EventUpdateArg)?.Object as Note ?? (arg as EventDeletedArg)?.Object as Note;
					Console.WriteLine($"{arg.GetType().Name}: {arg.TableName} {note?.Text} {note?.Id}");
					if (arg is EventEndOfDumpArg) dumped.Set();
					else if (arg is EventAddedArg && notes.Any(n => n.Guid == note?.Guid)) echoed.Signal();
				}
			};
			cache.ForwardMessageEvent += message => Console.WriteLine($"ForwardMessageEvent: {message}");

			cache.Init();
			connected.Wait(timeout);
			dumped.Wait(timeout);
			foreach (Note note in notes)
			{
				await cache.Add(note);
			}

			echoed.Wait(timeout);
			Console.WriteLine($"GetCount: {await cache.GetCount("Note")}");
			// The order is copied under the list's lock, so the Get calls run outside it.
			foreach (Guid guid in cache.GetOrderGuidList("Note").ConcurrentFunc(list => list.ToArray()))
			{
				Note note = cache.Get<Note>(guid);
				Console.WriteLine($"Note {note.Id}: {note.Text}");
			}

			cache.Dispose();
		}
	}
}
