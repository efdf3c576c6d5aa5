/*
 * Sends one typed request to the pinpad over TCP and waits for the typed response that carries the
 * same RequestID. RunTcpClient connects with retries and, unless the request is an abort, starts a
 * Channel1Server on a background task. HandleTcpClient then sends the request as XML and reads
 * replies until the RequestIDs match. Afterwards the socket is closed, the token source is
 * cancelled and that server is disposed. CcvPacketExtension frames a string as a four-byte
 * big-endian length followed by its UTF-8 bytes.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.CcvPaymentPlugin.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker {
	internal static class CcvPacketExtension {
		/// <summary>
		/// The length counts UTF-8 bytes, not characters, and on a little-endian host the reverse
		/// puts it high byte first: "abc" becomes 00 00 00 03 61 62 63.
		/// </summary>
		public static byte[] ToCcvPacket(this string str) {
			byte[] strB = Encoding.UTF8.GetBytes(str);

			byte[] strBLen = BitConverter.GetBytes(strB.Length);
			Array.Reverse(strBLen);
			var packet = strBLen.ToList();
			packet.AddRange(strB.ToList());

			return packet.ToArray();
		}

		/// <summary>
		/// Reverses the given list in place before reading four bytes, so the big-endian bytes 00
		/// 00 01 00 give 256 on a little-endian host.
		/// </summary>
		public static int GetPacketSize(this System.Collections.Generic.List<byte> list) {
			list.Reverse();
			var arr = list.ToArray();

			return BitConverter.ToInt32(arr, 0);
		}
	}

	public sealed class Channel0Client {
		private static Channel1Server tcpServer;
		public static Channel1Server server { get; private set; }

		public Channel0Client() {
			PluginContext.Log.Debug("Channel0Client.ctor");
		}

		#region TcpClient(byte[])
		private static T2 HandleTcpClient<T1, T2>(TcpClient tcpClient, T1 request) {
			T2 response = default;

			var requestId = request.GetType().GetProperty("RequestID")?.GetValue(request).ToString();

			var requestMsg = request.ToXml();
			PluginContext.Log.Info("Channel0Client.RunClient (CardService) :: (SEND)>>>> RequestID " + requestId);
			PluginContext.Log.Debug("Channel0Client.RunClient (CardService) :: (SEND)>>>> RequestID " + requestId + ":\n" + requestMsg);

			string responseId = string.Empty;
			var clientStream = tcpClient.GetStream();

			// A stream that cannot be read returns default(T2) without sending anything.
			if (!clientStream.CanRead) {
				return response;
			}

			clientStream.SendMessage(requestMsg);
			PluginContext.Log.Debug("Channel0Client.HandleTcpClient :: Send request to pinpad.");

			// Receive response
			PluginContext.Log.Debug("Channel0Client.HandleTcpClient :: Wait response from pinpad.");
			string responseMsg;
			// Replies with a different RequestID are parsed and dropped, and reading goes on. Null
			// characters are stripped before XML parsing, and the IDs are compared as strings.
			do {
				responseMsg = clientStream.RecieveMessage();
				response = responseMsg.Replace("\0", "").FromXml<T2>();
				responseId = response.GetType().GetProperty("RequestID")?.GetValue(response).ToString();
			} while (!responseId.Equals(requestId));
			PluginContext.Log.Debug("Channel0Client.HandleTcpClient :: (RECEIVED)<<<<:\n" + responseMsg);
			PluginContext.Log.Info("Channel0Client.HandleTcpClient :: (RECEIVED) RequestID " + responseId);

			return response;
		}

		private static TcpClient GetTcpClient() {
			// Receive timeout is 7 × 60000 ms, which is seven minutes. The send timeout is 3000
			// ms, and both buffers hold 64000 bytes.
			return new TcpClient {
				ReceiveTimeout = 7 * 60000,
				SendTimeout = 3000,
				ReceiveBufferSize = 64000,
				SendBufferSize = 64000
			};
		}

		public static void TokenDestroy(CancellationTokenSource _ct) {
			_ct?.Cancel();
		}

		/// <summary>
		/// Returns default(T2) when every connection attempt fails, or when sending or receiving
		/// throws, because those exceptions are logged and not rethrown.
		/// </summary>
		public static T2 RunTcpClient<T1, T2>(T1 request, CancellationTokenSource _ct = null, IViewManager viewManager = null) {
			bool isAbortCall = false;
			try {
				// A missing RequestType property gives null, and the cast of null to the enum
				// throws and is swallowed, so such requests are handled as normal ones.
				var requestType = request.GetType().GetProperty("RequestType")?.GetValue(request);
				if ((Xsd.EnumRequestType)requestType == Xsd.EnumRequestType.AbortRequest) {
					isAbortCall = true;
				}
			} catch (Exception) {
				// ignored
			}
			int attempt = 0;
			if (_ct == null) {
				_ct = new CancellationTokenSource();
			}
			PluginContext.Log.Debug("Channel0Client.RunClient :: Started");

			T2 response = default;

			TcpClient tcpClient = null;
			bool connected = false;
			IAsyncResult result = null;
			while (true) {
				try {
					tcpClient = GetTcpClient();
					result = tcpClient.BeginConnect(Settings.Default.IpAddress,
						Settings.Default.ClientPort,
						null,
						null);
					// Gives each attempt one second to connect before it counts as a failure and
					// is retried after the configured pause; a refused connection fails at once.
					connected = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1), false) && tcpClient.Connected;
					if (connected) {
						break;
					}
					tcpClient.Close();
					PluginContext.Log.Error($"Channel0Client.RunClient :: Connection with pinpad {Settings.Default.IpAddress}:{Settings.Default.ClientPort} failed.");
					throw new TimeoutException($"Channel0Client.RunClient :: Connection with pinpad {Settings.Default.IpAddress}:{Settings.Default.ClientPort} failed.");
				} catch {
					// Example: with RepeatLastMessageCount 3 and RepeatLastMessageTimeout 5, three
					// one-second attempts run, each followed by a five-second pause. The loop ends
					// after the third pause with connected false.
					attempt++;
					viewManager?.ChangeProgressBarMessage(string.Format(Resources.Language.Pay_TryGetResponseFromPinpad, attempt, Settings.Default.RepeatLastMessageCount));
					Thread.Sleep(TimeSpan.FromSeconds(Settings.Default.RepeatLastMessageTimeout));
					if (attempt >= Settings.Default.RepeatLastMessageCount) {
						break;
					}
				}
			}

			if (connected) {
				try {
					if (!isAbortCall) {
						// Abort requests skip this, so they neither replace tcpServer nor dispose
						// a server that another request may still be using.
						var listenServer = tcpServer = new Channel1Server();
						Task.Run(() => {
							listenServer.Listen(_ct.Token);
						});
					} else {
						PluginContext.Log.Debug("Channel0Client.RunClient :: Calling AbortRequest operation no action to listen server required.");
					}
					PluginContext.Log.Info($"Channel0Client.RunClient :: Connection with pinpad {Settings.Default.IpAddress}:{Settings.Default.ClientPort} established.");
					tcpClient.EndConnect(result);
					response = HandleTcpClient<T1, T2>(tcpClient, request);
					// Shutting down the send side tells the peer that no more data follows before
					// the socket is closed.
					tcpClient.Client.Shutdown(SocketShutdown.Send);
				} catch (Exception e) {
					PluginContext.Log.Error("Channel0Client.RunClient", e);
				} finally {
					tcpClient.Close();
					// Cancelling ends the Listen task, and a source passed in by the caller is
					// cancelled as well.
					_ct?.Cancel();
					// The port is freed before the next request starts its own server.
					if (!isAbortCall) tcpServer?.Dispose();
					PluginContext.Log.Debug("Channel0Client.RunClient :: Finished");
				}
			}
			return response;
		}
		#endregion
	}
}
