/*
 * Parses a raw HTTP-style request from a native peer, picks a handler by matching the path's
 * ending, and lets that handler answer. Create builds the peer, stores it as the native peer's
 * user data, then starts its fiber. The constructor has already queued the first parse of the
 * initial bytes, so that parse runs on the fiber only after Start. Later receives parse each
 * buffer directly on the calling thread. The parse needs a blank-line terminator, a request line,
 * unique headers and a host header, and the client is disconnected if any of these is missing or
 * malformed. A path with no matching route gets a "404, NotFound" message and a disconnect one
 * second later.
 */
namespace Photon.SocketServer.REST
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	using Photon.SocketServer.Diagnostics;

	using ExitGames.Concurrency.Fibers;
	using ExitGames.Logging;

	using PhotonHostRuntimeInterfaces;

	internal class ManagedRestApiPeer : IManagedPeer
	{
		/// <summary>
		/// Encoded once and shared by every instance; it is sent unreliable and unsequenced.
		/// </summary>
		private static byte[] NotFound = Encoding.UTF8.GetBytes("404, NotFound");
		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Runs queued actions in order: the first InitRestPeer call and the delayed disconnect
		/// both run here.
		/// </summary>
		private readonly IFiber fiber = new PoolFiber();
		private readonly ApplicationBase application;
		private readonly IPhotonPeer nativePeer;

		private ManagedRestApiPeer(ApplicationBase applicationBase, IPhotonPeer nativePeer, byte[] data)
		{
			this.application = applicationBase;
			this.nativePeer = nativePeer;

			// Queued rather than called, so the first parse cannot start until Create has stored
			// this peer as user data and started the fiber.
			this.fiber.Enqueue(() => InitRestPeer(data));

			ManagedCorePerformanceCounters.ManagedPeers.Increment();
		}

		/// <summary>
		/// Decrementing the counter is the only cleanup, and the method always returns true.
		/// </summary>
		bool IManagedPeer.Application_OnDisconnect(DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
		{
			ManagedCorePerformanceCounters.ManagedPeers.Decrement();
			return true;
		}

		/// <summary>
		/// Runs on the caller's thread rather than the fiber, and treats each received buffer as a
		/// complete new request that is parsed from index 0.
		/// </summary>
		void IManagedPeer.Application_OnReceive(byte[] data, SendParameters sendParameters, int rtt, int rttVariance, int numFailure)
		{
			this.InitRestPeer(data);
		}

		void IManagedPeer.Application_OnSendBufferEmpty()
		{
		}

		public static void Create(ApplicationBase applicationBase, IPhotonPeer nativePeer, byte[] data)
		{
			var managedRestApiPeer = new ManagedRestApiPeer(applicationBase, nativePeer, data);
			// Set before Start, so the native peer already holds this object when the queued parse
			// runs.
			nativePeer.SetUserData(managedRestApiPeer);
			managedRestApiPeer.fiber.Start();
		}

		private void InitRestPeer(byte[] data)
		{
			RestRequest restRequest = null;

			if (!BasicHttpHeaderHandling(data, 0, ref restRequest))
			{
				this.nativePeer.DisconnectClient();
				return;
			}

			IRestRequestHandler controller = GetController(restRequest);
			if (controller == null)
			{
				this.nativePeer.Send(NotFound, MessageReliablity.UnreliableUnsequenced, 0, MessageContentType.Custom);
				// The disconnect runs on the fiber 1000 ms later instead of at once, so the
				// connection does not close right behind the unreliable 404 send.
				this.fiber.Schedule(() => this.nativePeer.DisconnectClient(), 1000);
				return;
			}
			var requestContext = new RestRequestContext(this.nativePeer);
			controller.OnReceive(restRequest, requestContext);
		}

		private IRestRequestHandler GetController(RestRequest restRequest)
		{
			// Locks the shared route collection itself, and the first entry in enumeration order
			// that matches wins. Matching is by suffix, so route "/status" matches "/api/status"
			// and also "/mystatus".
			lock (application.RestApiRoutes)
			{
				foreach (KeyValuePair<string, IRestRequestHandler> routeEntry in application.RestApiRoutes)
				{
					if (restRequest.Uri.AbsolutePath.EndsWith(routeEntry.Key))
					{
						return routeEntry.Value;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// startindex is always 0 here. It decides the minimum length and the URI scheme, but the
		/// header text is always decoded from index 0.
		/// </summary>
		private static bool BasicHttpHeaderHandling(byte[] data, int startindex, ref RestRequest restRequest)
		{
			int dataOffset = 0;

			// At least four bytes are needed to hold the "\r\n\r\n" terminator.
			if (data.Length < 4 + startindex)
			{
				log.DebugFormat("OnInit - Data must contain at least X byte.!");
				return false;
			}

			int headerEndIndex = 0;
			bool validHeaderEnd = false;
			// The loop stops at Length - 4 so that data[i + 3] stays in range. For "GET /
			// HTTP/1.1\r\nHost: h\r\n\r\nBODY", i is the first '\r' of the blank line, and
			// dataOffset = i + 4 points at 'B'.
			for (int i = startindex; i < data.Length - 3; i++)
			{
				if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
				{
					validHeaderEnd = true;
					headerEndIndex = i;
					dataOffset = i + 4;
					break;
				}
			}
			if (!validHeaderEnd)
			{
				log.DebugFormat("OnInit - missing end of header: \\r\\n\\r\\n!");
				return false;
			}

			string header = Encoding.ASCII.GetString(data, 0, headerEndIndex);
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("OnInit - {0}", header);
			}
			// Empty entries are dropped, so stray blank lines inside the header do not count as
			// invalid header lines.
			string[] headerLines = header.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (headerLines.Length == 0)
			{
				log.DebugFormat("OnInit - missing request line!");
				return false;
			}

			string[] verbAndPath = headerLines[0].Split(' ');
			if (verbAndPath.Length < 2)
			{
				log.DebugFormat("OnInit - invalid request line!");
				return false;
			}

			string httpVerb = verbAndPath[0];
			string path = verbAndPath[1];
			Dictionary<string, string> headers = new Dictionary<string, string>();

			for (int i = 1; i < headerLines.Length; i++)
			{
				// Splits on colon-space exactly, so a line such as "Host:h" with no space gives
				// one part and rejects the whole request.
				string[] parts = headerLines[i].Split(new[] { ": " }, StringSplitOptions.None);
				if (parts.Length < 2)
				{
					log.DebugFormat("OnInit - invalid header line!");
					return false;
				}

				// Keys are lower-cased, so "Host" and "host" count as duplicates, and the lookup
				// below can use "host".
				string key = parts[0].ToLower();
				if (headers.ContainsKey(key))
				{
					log.DebugFormat("OnInit - duplicate header!");
					return false;
				}

				headers.Add(key, parts[1]);
			}

			string host;
			if (!headers.TryGetValue("host", out host))
			{
				log.DebugFormat("OnInit - missing host header!");
				return false;
			}

			Uri uri;
			if (!Uri.TryCreate((startindex == 0 ? "http://" : "rts://") + host + path, UriKind.Absolute, out uri))
			{
				log.DebugFormat("OnInit - invalid uri!");
				return false;
			}

			restRequest = new RestRequest(data, uri, headers, dataOffset, httpVerb);

			return true;
		}
	}
}
