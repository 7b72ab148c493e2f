/*
 * Keeps one process-wide client connection to an Azure Web PubSub hub and routes its traffic. Init
 * starts a long-running receive loop on a background task and blocks until that loop signals,
 * through a shared ManualResetEvent, that connecting succeeded or failed. Outgoing messages,
 * except SendStringAsync, go through the service client rather than the socket. Each received text
 * message loses a leading bracketed prefix, is parsed as JSON and is dispatched by its cmd field
 * to pong replies, online-user tracking or the registered callbacks. StopAsync cancels the loop
 * and resets the shared state so Init can run again.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Messaging.WebPubSub;
using Common;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace App.Infrastructure
{
	/// <summary>
	/// WebPubSubのWebSocket(クライアント)を管理するクラスです。システム全体で同時に１つしか
	/// 稼働しないためシングルトンで実装しています。
	/// </summary>
	internal class WebPubSubManager
	{
		private WebPubSubManager() { }

		/// <summary>
		/// Lazy builds the single instance on first access, thread-safely in its default mode.
		/// </summary>
		private static readonly Lazy<WebPubSubManager> instance = new Lazy<WebPubSubManager>(() => new WebPubSubManager());

		public static WebPubSubManager Instance => instance.Value;

		private ClientWebSocket? _WebSock;
		private WebPubSubServiceClient? _WebPubSub;
		/// <summary>
		/// Receives anonymous objects whose cmd is "[multi-login]", or "[log-url]" together with
		/// from and url.
		/// </summary>
		private Action<dynamic>? _ApplicationCallback;
		public const string TO_ALL = "@all";
		// WebSocketからのリモート・ブラウザー制御要求を受信して処理するハンドラ
		private Action<string, string, string>? _RemoteBrowserController;

		// WebSocketからのシステム・メッセージを受信して処理するハンドラ
		private Action<string>? _OnSystemMessageReceived;

		private string _UserId { get; set; } = string.Empty;
		private string _MachineId { get; set; } = string.Empty;
		/// <summary>
		/// Set by the receive loop once the connect attempt has ended, whether it succeeded or
		/// failed; Init blocks on it.
		/// </summary>
		private ManualResetEvent _Event = new ManualResetEvent(false);
		/// <summary>
		/// Maps each user id that answered the current ping round to the time of its latest pong.
		/// It is locked on itself because pongs are handled on the receive task while
		/// ActiveConnections may run on other threads.
		/// </summary>
		private Dictionary<string, DateTime> _UserAccounts = new Dictionary<string, DateTime>();
		/// <summary>
		/// Id of the ping round whose pongs are being collected; a pong carrying a different id
		/// starts a new round.
		/// </summary>
		private string _PingId = string.Empty;
		private DateTime _PongFirstReceived = new DateTime();
		private Task? _WebSocketTask;
		/// <summary>
		/// Replaced on every Init so that a source cancelled by an earlier stop or failure does not
		/// stop the new loop.
		/// </summary>
		private CancellationTokenSource _Cts = new CancellationTokenSource();

		/// <summary>
		/// An empty account returns without changes. If a loop is still running, _UserId is still
		/// replaced, so later outgoing "from" fields carry the new account, but the connection
		/// stays as it is.
		/// </summary>
		public void Init(
				string account,
				string connectionString,
				string hubName,
				Action<dynamic>? applicationCallback = null)
		{
			if (string.IsNullOrEmpty(account)) { return; }
			_UserId = account;

			if (_WebSocketTask != null && !_WebSocketTask.IsCompleted)
			{
				SdLog.Warn(
					$"[webscok] WebSocket is already running. Overwrite _UserId as {account}",
					ConsoleColor.Yellow);
				return;
			}
			// A fresh id per start lets pongs from another process logged in under the same
			// account be told apart by their mid.
			_MachineId = Guid.NewGuid().ToString();
			_ApplicationCallback = applicationCallback;
			_Cts = new CancellationTokenSource();
			_Event.Reset(); // 前の接続 (失敗も) の合図を残さない
			_WebSocketTask = Task.Factory.StartNew(() =>
				_WebSocketProc(_Cts.Token, account, connectionString, hubName),
					_Cts.Token,
					TaskCreationOptions.LongRunning,
					TaskScheduler.Default).Unwrap();
			// The _event is set inside _WebSocketProc when WebSocket connection has established.
			_Event.WaitOne();
			// _WebPubSub is null here when the connect attempt failed, so the token is cancelled
			// and no ping is sent.
			if (_WebPubSub == null)
			{
				_Cts.Cancel();
				return;
			}
			// The first ping fills _UserAccounts as the other clients answer.
			Ping();
			return;
		}

		private async Task _WebSocketProc(
				CancellationToken cts,
				string userId,
				string connectionString,
				string hubName)
		{
			// An existing service client and an existing socket are reused; only missing ones are
			// created.
			if (_WebPubSub == null)
			{
				_WebPubSub = new WebPubSubServiceClient(connectionString, hubName);
			}

			if (_WebSock == null)
			{
				// ユーザーのクライアント資格情報を使用してクライアント WebSocket を作成する
				Uri clientUri = _WebPubSub.GetClientAccessUri(userId: userId);
				_WebSock = new ClientWebSocket();
				try
				{
					await _WebSock.ConnectAsync(clientUri, cts);
				}
				catch (Exception ex)
				{
					SdLog.Err(
						$"[webscok] WebSocket connection failed or canceled. {ex.Message}",
						ConsoleColor.Red);
					// Init の待ちを解く (_WebPubSub が null なら Init はあきらめる)
					_WebSock.Dispose();
					_WebSock = null;
					_WebPubSub = null;
					_Event.Set();
					return;
				}
				SdLog.Info(
					$"[webscok] WebSocket connected as {userId}.",
					ConsoleColor.DarkBlue);
			}
			// Signals Init after a successful connect, and also when an earlier socket was reused.
			_Event.Set();

			// Starts at 64 KiB and doubles when full: a 100 KiB message fills 65536 bytes, the
			// buffer grows to 131072 and the next receive continues at offset 65536.
			var receiveBuffer = new byte[1024 * 64];
			while (_WebSock?.State == WebSocketState.Open)
			{
				try
				{
					// 複数のフレームに分かれたメッセージは最後のフレームまでつなげる
					WebSocketReceiveResult result;
					int received = 0;
					do
					{
						if (received == receiveBuffer.Length) Array.Resize(ref receiveBuffer, receiveBuffer.Length * 2);
						result = await _WebSock.ReceiveAsync(new ArraySegment<byte>(receiveBuffer, received, receiveBuffer.Length - received), cts);
						received += result.Count;
					} while (!result.EndOfMessage);
					// Answers the peer's Close frame with a normal closure and leaves the loop.
					if (result.MessageType == WebSocketMessageType.Close)
					{
						await _WebSock.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
						SdLog.Debug("[webscok] WebSocket closed.", ConsoleColor.Red);
						break;
					}
					else
					{
						try
						{
							var res = System.Text.Encoding.UTF8.GetString(receiveBuffer, 0, received);
							SdLog.Debug($"[webscok] recv: {res}", ConsoleColor.Yellow);

							// WebPubSubは先頭にユーザーIDが追記されるため取り除く
							var match = Regex.Match(res, @"^\[([^\]]+)\]");
							// The pattern removes one leading "[...]" group, so
							// "[u1]{\"cmd\":\"ping\"}" becomes "{\"cmd\":\"ping\"}"; text without
							// it is processed unchanged.
							if (match.Success)
							{
								res = res.Substring(match.Groups[0].Value.Length);
								_Process(res);
							}
							else
							{
								_Process(res);
							}
						}
						catch (Exception ex)
						{
							// Bad JSON or a handler that throws is only logged, and the loop keeps
							// receiving.
							SdLog.Err($"[websock] exception when parsing message\r\n{ex}", ConsoleColor.Red);
						}
					}
				}
				catch (Exception ex)
				{
					// Receive failures, including the cancellation raised by the token during
					// ReceiveAsync, end the loop.
					SdLog.Warn($"[wss] (thread is about to exit) {ex.Message}", ConsoleColor.Yellow);
					break;
				}
			}
			// Clearing the field makes IsConnected false and lets a later Init connect again.
			_WebSock?.Dispose();
			_WebSock = null;
			SdLog.Debug($"[webscok] (thread exit) WebSocket disposed. {_WebSock}", ConsoleColor.Red);

			return;
		}

		public async Task StopAsync()
		{
			try
			{
				if (_WebSocketTask != null)
				{
					// Cancelling interrupts the pending ReceiveAsync; the wait is capped at 100
					// seconds so a stuck loop cannot block the stop forever.
					_Cts.Cancel(true);
					var timeout = Task.Delay(TimeSpan.FromSeconds(100));
					await Task.WhenAny(_WebSocketTask, timeout);
					_WebSocketTask = null;

					if (_WebPubSub != null)
					{
						// CloseAllConnections acts on the whole hub, so connections of other
						// clients in the hub are closed too.
						_WebPubSub.CloseAllConnections();
						_WebPubSub = null;
					}
				}
				return;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"StopAsync failed: {ex}");
				return;
			}
			finally
			{
				// Runs even after an exception, clearing ping tracking so the next Init starts
				// with an empty user list.
				_Event.Reset();
				lock (_UserAccounts) _UserAccounts.Clear();
				_PingId = string.Empty;
				_PongFirstReceived = new DateTime(0);
				_WebSocketTask = null;
				_WebPubSub = null;
				_WebSock?.Dispose(); // まだ受信中のループはこれで抜ける
				_WebSock = null;
				SdLog.Debug("[wss] StopAsync()", ConsoleColor.Magenta);
			}
		}

		public string UserAccount => _UserId;

		public bool IsConnected => _WebSock?.State == WebSocketState.Open;

		/// <summary>
		/// Writes straight to the socket, so it needs an open connection; with no socket the
		/// null-forgiving access throws.
		/// </summary>
		public Task SendStringAsync(string message) =>
			_WebSock!.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);

		public void SetRemoteBrowserController(Action<string, string, string> controller)
		{
			_RemoteBrowserController = controller;
		}
		public void SetOnReceiveSystemMessage(Action<string> sysmessage)
		{
			_OnSystemMessageReceived = sysmessage;
		}

		public List<string> ActiveConnections()
		{
			// Returns a copy taken under the lock, so callers can enumerate it while pongs keep
			// arriving.
			lock (_UserAccounts) return _UserAccounts.Keys.ToList();
		}

		public void Ping()
		{
			if (_WebPubSub == null) { return; }
			// Every connection in the hub, this one included, answers with a pong that echoes this
			// id.
			_WebPubSub.SendToAll(
				new
				{
					cmd = "ping",
					from = _UserId,
					id = Guid.NewGuid().ToString(),
					mid = _MachineId
				}.ToJson(
					autoResolveCircularReference: false),
				ContentType.TextPlain);
		}

		public void SystemMessage(string to, string payload)
		{
			if (_WebPubSub == null) { return; }
			// TO_ALL broadcasts to the hub; any other value is treated as a single user id.
			if (to == TO_ALL)
			{
				_WebPubSub.SendToAll(
					new
					{
						cmd = "sysmsg",
						from = _UserId,
						id = Guid.NewGuid().ToString(),
						payload = payload
					}.ToJson(
						autoResolveCircularReference: false),
					ContentType.TextPlain);
				return;
			}
			_WebPubSub.SendToUser(
				to,
				new
				{
					cmd = "sysmsg",
					from = _UserId,
					id = Guid.NewGuid().ToString(),
					payload = payload
				}.ToJson(
					autoResolveCircularReference: false),
				ContentType.TextPlain);
		}
		public void SendToAll(string from, string message)
		{
			if (string.IsNullOrEmpty(message)) { return; }
			if (_WebPubSub == null) { return; }
			_WebPubSub.SendToAll(message, contentType: ContentType.TextPlain);
		}
		public void SendJsonToAll(ExpandoObject? dobj)
		{
			if (_WebPubSub == null) { return; }
			if (dobj == null) { return; }
			dynamic tmp = dobj;
			// An existing "from" is kept; only a missing one is filled with the current account.
			if (!dobj.Has("from"))
			{
				tmp.from = _UserId;
			}
			dobj = tmp as ExpandoObject;
			if (dobj == null) { return; }
			_WebPubSub.SendToAll(dobj.ToJson(autoResolveCircularReference: false),
				contentType: ContentType.TextPlain);
		}

		public bool SendTo(string to, string message)
		{
			if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(message)) { return false; }
			if (_WebPubSub == null) { return false; }
			var response = _WebPubSub.SendToUser(
				to,
				message,
				contentType: ContentType.TextPlain);
			// The service answers an accepted send with 202; any other status returns false.
			return response.Status == 202;
		}
		public void SendJsonTo(string to, ExpandoObject? dobj)
		{
			if (_WebPubSub == null) { return; }
			if (string.IsNullOrEmpty(to) || dobj == null) { return; }
			dynamic tmp = dobj;
			if (!dobj.Has("from"))
			{
				tmp.from = _UserId;
			}
			// A missing "to" is filled with the target, so receivers can see who the message was
			// addressed to.
			if (!dobj.Has("to"))
			{
				tmp.to = to;
			}
			dobj = tmp as ExpandoObject;
			if (dobj == null) { return; }
			_WebPubSub.SendToUser(to,
				dobj.ToJson(autoResolveCircularReference: false),
				contentType: ContentType.TextPlain);
		}

		private void _Process(string message)
		{
			if (string.IsNullOrEmpty(message)) return;
			// The message must be a JSON object with a non-empty string cmd; anything else is
			// dropped silently.
			ExpandoObject? dobj = JsonConvert.DeserializeObject<ExpandoObject>(message);
			if (dobj == null) return;
			if (!dobj.Has("cmd")) return;
			if (_WebPubSub == null) { return; }
			string cmd;
			cmd = dobj.HasValue<string>("cmd");
			if (string.IsNullOrEmpty(cmd)) { return; }

			// Rebuilt for each message; the handlers read the manager's fields when they run.
			var process = new Dictionary<string, Action<ExpandoObject>>()
			{
				{ "ping", (dobj) =>
					{
						// A ping without from or id throws here, and the receive loop's parse
						// handler only logs it.
						dynamic dyn = dobj;
						string from = dyn.from.ToString();
						string id = dyn.id.ToString();

						// pongを返す
						_WebPubSub.SendToUser(
							from, new
							{
								cmd = "pong",
								from = _UserId,
								to = from,
								id = id,
								mid = _MachineId
							}.ToJson(autoResolveCircularReference: false),
							contentType: ContentType.TextPlain);
						SdLog.Debug($"[webscok] ping: {dobj.AsJson()}", ConsoleColor.Yellow);
						return;
					}
				},
				{ "pong", (dobj) =>
					{
						dynamic dyn = dobj;
						string from = dyn.from.ToString();
						string id = dyn.id.ToString();

						if (dobj.Has("mid"))
						{
							string mid = dyn.mid.ToString();
							// The same account answering from another machine id means the account
							// is logged in on more than one PC, so only the callback is raised and
							// the user list is left alone.
							if (from == _UserId && mid != _MachineId)
							{
								// 自分が送信したpongを受け取った場合はログインしている自分のPCが複数であり
								// ユーザーが重複してログインしている状態をダイアログで通知するため
								if (_ApplicationCallback != null)
								{
									_ApplicationCallback(new { cmd = "[multi-login]" });
								}
								return;
							}
						}

						lock (_UserAccounts)
						{
							// For example, pongs with id A fill the map; the first pong with id B
							// clears it, re-adds this account and records B.
							if (_PingId != id)
							{
								// 最初に受け取ったpongのユーザーIDを記録（オンラインのユーザー）
								_UserAccounts.Clear();
								_UserAccounts.Add(_UserId, DateTime.Now);
								_PingId = id;
								_PongFirstReceived = DateTime.Now;
							}

							if (_UserAccounts.ContainsKey(from))
							{
								_UserAccounts[from] = DateTime.Now;
							}
							else
							{
								_UserAccounts.Add(from, DateTime.Now);
							}
						}
						SdLog.Debug($"[webscok] pong: {dobj.AsJson()}", ConsoleColor.Yellow);
						return;
					}
				},
				{ "log-url-notify", (dobj) =>
					{
						dynamic dyn = dobj;
						if (_ApplicationCallback != null)
						{
							var from = dyn.from.ToString();
							_ApplicationCallback(new
							{
								cmd = "[log-url]",
								from = from,
								url = dyn.url.ToString(),
							});
						}
						return;
					}
				},
				{ "rbc", (dobj) =>
					{
						// "cmd": "rbc" = remote browser controller
						if (_RemoteBrowserController != null)
						{
							dynamic dyn = dobj;
							// Hands the id, sender and payload of a remote browser control request
							// to the registered controller.
							_RemoteBrowserController(dyn.id, dyn.from.ToString(), dyn.payload.ToString());
						}
						return;
					}
				},
				{ "sysmsg", (dobj) =>
					{
						if (_OnSystemMessageReceived != null)
						{
							dynamic dyn = dobj;
							_OnSystemMessageReceived(dyn.payload.ToString());
						}
						return;
					}
				}
			};
			// The lookup lowercases cmd, so "PING" and "ping" reach the same handler.
			if (process.ContainsKey(cmd.ToLower()))
			{
				process[cmd.ToLower()](dobj);
			}
			else
			{
				SdLog.Debug($"[webscok] unknown message: {message}", ConsoleColor.Yellow);
			}
			return;
		}
	}
}
