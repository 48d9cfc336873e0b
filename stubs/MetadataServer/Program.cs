// Stand-in for the metadata server: an in-memory SignalR host at /ChatHub, not the real server.
namespace MetadataServer
{
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lib.MetadataCommon;

	public static class Program
	{
		/// <summary>
		/// Builds the host; Main and the tests both start it from here.
		/// </summary>
		public static WebApplication Build(string[] args)
		{
			WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
			// 28400 is the port that MetadataClient builds its address with.
			if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:28400");
			builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 5 * 1024 * 1024)
				.AddJsonProtocol(options => options.PayloadSerializerOptions.PropertyNamingPolicy = null);
			WebApplication app = builder.Build();
			app.MapHub<ChatHub>("/ChatHub");
			return app;
		}

		public static async Task Main(string[] args)
		{
			WebApplication app = Build(args);
			await app.StartAsync();
			IHubContext<ChatHub> hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();
			// Each line typed here is forwarded to every client; the end of input ends only this loop.
			string line;
			while ((line = await Task.Run(Console.ReadLine)) != null)
			{
				await hub.Clients.All.SendAsync("Notify", NotifyCmd.GetDBTaskWork, line);
			}

			await app.WaitForShutdownAsync();
		}
	}
}
