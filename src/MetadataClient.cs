/*
 * Wraps a SignalR hub connection to the metadata server: it builds the connection, hands Notify
 * messages to a callback, reports state changes through OnConnectChange and sends typed requests.
 * InitClient must run before Start. Start keeps retrying until the first connect succeeds, and
 * after that the automatic-reconnect policy takes over. Each RequestServer overload returns null,
 * without calling, unless the connection is in the Connected state.
 */
namespace Lib.MetadataClient
{
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Lib.Log;
using Lib.MetadataCommon;
using Lib.Serialize;

	public sealed class RandomRetryPolicy : IRetryPolicy
	{
		/// <summary>
		/// Waits 5 seconds between attempts in the first minute of reconnecting and 60 seconds
		/// after that; it never returns null, so reconnecting never gives up. For example, at 58 s
		/// elapsed the next wait is 5 s, and at 61 s it is 60 s.
		/// </summary>
		public TimeSpan? NextRetryDelay(RetryContext retryContext)
		{
			return retryContext.ElapsedTime < TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(60);
		}
	}

	public sealed class MetadataClient : IDisposable
	{
		private HubConnection connection;

		public event ConnectedDelegate OnConnectChange;

		public MetadataClient(string serverIp, string logName)
		{
			ServerIp = serverIp;
			LogName = logName;
		}

		/// <summary>
		/// False while no connection has been built.
		/// </summary>
		public bool IsConnected => connection?.State == HubConnectionState.Connected;
		public string LogName { get; set; }
		public string ServerIp { get; set; }

		internal void InitClient(Action<NotifyCmd, string> serviceBack)
		{
			try
			{
				// A null naming policy keeps JSON property names as declared on the C# types
				// instead of the camel-case default.
				connection = new HubConnectionBuilder().AddJsonProtocol(options => options.PayloadSerializerOptions.PropertyNamingPolicy = null)
					.WithUrl($"http://{ServerIp}:28400/ChatHub", options =>
					{
						options.ApplicationMaxBufferSize = 5 * 1024 * 1024;//5MB
						options.TransportMaxBufferSize = 5 * 1024 * 1024;//5MB
						// Only WebSockets is allowed, so no other transport is tried.
						options.Transports = HttpTransportType.WebSockets;
					})
					.WithAutomaticReconnect(new RandomRetryPolicy())
					.Build();
				connection.KeepAliveInterval = TimeSpan.FromSeconds(3);

				connection.Closed += ConnectionOnClosed;
				connection.Reconnected += ConnectionReconnected;
				connection.Reconnecting += ConnectionReconnecting;

				// serviceBack receives each Notify message's two arguments, the command and its
				// raw string payload.
				connection.On("Notify", serviceBack);
				Logger.Info(LogName, "InitClient.");
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, ServerIp + ", Init _client to face some error. " + exception.Message);
				// Rethrown so the caller's Init catches it and reports failure.
				throw;
			}
		}

		/// <summary>
		/// Being async void, it cannot be awaited and its errors are not seen by callers. A failed
		/// start logs, waits 5 seconds and calls itself again, repeating until StartAsync succeeds;
		/// OnConnectChange fires after a successful start only when isNotify is set.
		/// </summary>
		internal async void Start(bool isNotify)
		{
			try
			{
				if (connection != null)
				{
					await connection.StartAsync();
					if (isNotify) OnConnectChange?.Invoke(IsConnected);
					
					Logger.Info(LogName, $"Start, IsConnected: {IsConnected}, {connection.ConnectionId}.");
				}
			}
			catch (Exception ex)
			{
				Logger.Error(LogName, ServerIp + ", when start to connect server, face some error: " + ex.Message);
				await Task.Delay(5000);
				Start(isNotify);
			}
		}

		/// <summary>
		/// Reconnecting and Closed report false and Reconnected reports true, so listeners see each
		/// state change of the automatic reconnect.
		/// </summary>
		private Task ConnectionReconnecting(Exception exception)
		{
			Logger.Info(LogName, $"IsConnected: {IsConnected}, ConnectionReconnecting.");
			OnConnectChange?.Invoke(IsConnected);
			return Task.CompletedTask;
		}

		private Task ConnectionOnClosed(Exception exception)
		{
			Logger.Info(LogName, $"IsConnected: {IsConnected}, ConnectionOnClosed.");
			OnConnectChange?.Invoke(IsConnected);
			return Task.CompletedTask;
		}

		private Task ConnectionReconnected(string connectionId)
		{
			Logger.Info(LogName, $"IsConnected: {IsConnected}, ConnectionReconnected.");
			OnConnectChange?.Invoke(IsConnected);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Handlers are detached before DisposeAsync, so closing the connection raises no
		/// OnConnectChange. Being async void, it returns to the caller at the first await, before
		/// disposal has finished.
		/// </summary>
		public async void Dispose()
		{
			try
			{
				if (connection != null)
				{
					connection.Closed -= ConnectionOnClosed;
					connection.Reconnected -= ConnectionReconnected;
					connection.Reconnecting -= ConnectionReconnecting;

					await connection.DisposeAsync();
					connection = null;
				}

				Logger.Info(LogName, ServerIp + ", Dispose.");
			}
			catch (Exception exception)
			{
				Logger.Error(LogName, ServerIp + ", [MetadataClient]Dispose error.", exception);
			}
		}

		/// <summary>
		/// Exceptions from InvokeAsync, such as an error in the hub method, reach the caller;
		/// MetadataCache catches and logs them.
		/// </summary>
		public async Task<Result> RequestServer(string cmd, MetadataEntry data, string tableName)
		{
			if (!IsConnected)
			{
				Logger.Info(LogName, "RequestServer error, didn't connect the server!!!");
				return null;
			}

			if (connection == null) return null;
			return await connection.InvokeAsync<Result>(cmd, data, tableName);
		}

		public async Task<Result> RequestServer(string cmd, Guid guid, string tableName)
		{
			if (!IsConnected)
			{
				Logger.Info(LogName, "RequestServer error, didn't connect the server!!!");
				return null;
			}

			if (connection == null) return null;
			return await connection.InvokeAsync<Result>(cmd, guid, tableName);
		}

		public async Task<Result> RequestServer(string cmd, string tableName)
		{
			if (!IsConnected)
			{
				Logger.Info(LogName, "RequestServer error, didn't connect the server!!!");
				return null;
			}

			if (connection == null) return null;
			return await connection.InvokeAsync<Result>(cmd, tableName);
		}

		public async Task<Result> RequestServer(string cmd)
		{
			if (!IsConnected)
			{
				Logger.Info(LogName, "RequestServer error, didn't connect the server!!!");
				return null;
			}

			if (connection == null) return null;
			return await connection.InvokeAsync<Result>(cmd);
		}
	}
}
