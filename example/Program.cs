/*
 * Runs a small server: each operation a client sends comes back to it with the same code and
 * parameters, and operation 1 also goes out as an event to every connected peer. Connected peers
 * live in one shared list that the application guards with a lock. The list grows when the
 * framework asks for a peer and shrinks when that peer disconnects. Broadcasts and the REST status
 * route read copies of it. Main parses the ports, starts the host with three listeners, waits for
 * Ctrl+C or the end of the input, and then stops the host.
 */
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Threading;

    using ExitGames.Logging;

    using Photon.SocketServer;
    using Photon.SocketServer.REST;
    using Photon.SocketServer.ServerToServer;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// A small application on the stand-in host: every operation is answered with its own
    /// parameters; operation <see cref="ExamplePeer.BroadcastOperationCode"/> also sends them as an
    /// event to every connected peer.
    /// </summary>
    public class ExampleApplication : ApplicationBase
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by the framework's callbacks and the REST handler, so every access locks the list
        /// itself.
        /// </summary>
        private readonly List<ExamplePeer> peers = new List<ExamplePeer>();

        /// <summary>
        /// The port of another running instance to link to, or 0.
        /// </summary>
        public ushort ConnectPort { get; set; }

        public ExamplePeer[] GetPeers()
        {
            lock (this.peers)
            {
                // Returns a copy, so callers can send to the peers without holding the lock; with
                // no peers it is an empty array.
                return this.peers.ToArray();
            }
        }

        public void RemovePeer(ExamplePeer peer)
        {
            lock (this.peers)
            {
                this.peers.Remove(peer);
            }
        }

        protected override PeerBase CreatePeer(InitRequest initRequest)
        {
            var peer = new ExamplePeer(initRequest, this);
            // The peer is listed before it goes back to the framework, so a broadcast that runs
            // afterwards includes it.
            lock (this.peers)
            {
                this.peers.Add(peer);
            }

            log.InfoFormat("Peer connected: {0}:{1}, app {2}", initRequest.RemoteIP, initRequest.RemotePort, initRequest.ApplicationId);
            return peer;
        }

        protected override void Setup()
        {
            this.AddRestApiRoute("status", new StatusHandler(this));
            // 0 is the default when no --connect argument is given, and it means no link.
            if (this.ConnectPort != 0)
            {
                // Targets the TCP listener of another instance on this machine, which this same
                // Main also names "Example"; the last argument carries this instance's name.
                new ExampleOutboundPeer(this).ConnectTcp(new IPEndPoint(IPAddress.Loopback, this.ConnectPort), "Example", "linked from " + this.ApplicationName);
            }
        }

        protected override void TearDown()
        {
            log.Info("TearDown");
        }
    }

    public class ExamplePeer : ClientPeer
    {
        /// <summary>
        /// Serves as the operation code that triggers a broadcast and as the code of the event it
        /// sends.
        /// </summary>
        public const byte BroadcastOperationCode = 1;

        private readonly ExampleApplication application;

        public ExamplePeer(InitRequest initRequest, ExampleApplication application)
            : base(initRequest)
        {
            this.application = application;
        }

        protected override void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
            // The sender is in the list, so it receives the event too, and it gets the event
            // before its response.
            if (operationRequest.OperationCode == BroadcastOperationCode)
            {
                new EventData(BroadcastOperationCode, operationRequest.Parameters).SendTo(this.application.GetPeers(), sendParameters);
            }

            // Every request, including unknown codes, is answered with its own code and its own
            // parameter dictionary.
            this.SendOperationResponse(new OperationResponse(operationRequest.OperationCode, operationRequest.Parameters), sendParameters);
        }

        protected override void OnDisconnect(DisconnectReason reasonCode, string reasonDetail)
        {
            // Without this, GetPeers would keep returning peers that have gone.
            this.application.RemovePeer(this);
        }
    }

    /// <summary>
    /// Link to another instance: once established it sends operation 1, which the other instance
    /// answers and broadcasts; it logs what comes back.
    /// </summary>
    public class ExampleOutboundPeer : OutboundS2SPeer
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        public ExampleOutboundPeer(ApplicationBase application)
            : base(application)
        {
        }

        protected override void OnConnectionEstablished(object responseObject)
        {
            log.InfoFormat("Link established, response object: {0}", responseObject);
            // The other instance echoes this request and broadcasts it; this link is one of its
            // peers, so both the response and the event arrive below.
            this.SendOperationRequest(new OperationRequest(ExamplePeer.BroadcastOperationCode, new Dictionary<byte, object> { { 1, "hello over the link" } }), new SendParameters());
        }

        protected override void OnConnectionFailed(int errorCode, string errorMessage)
        {
            log.InfoFormat("Link failed: {0} {1}", errorCode, errorMessage);
        }

        protected override void OnOperationResponse(OperationResponse operationResponse, SendParameters sendParameters)
        {
            log.InfoFormat("Link response: operation {0}, return code {1}, parameter 1: {2}", operationResponse.OperationCode, operationResponse.ReturnCode, operationResponse.Parameters?[1]);
        }

        protected override void OnEvent(IEventData eventData, SendParameters sendParameters)
        {
            log.InfoFormat("Link event: {0}, parameter 1: {1}", eventData.Code, eventData.Parameters?[1]);
        }

        /// <summary>
        /// Requests from the other side of the link are ignored.
        /// </summary>
        protected override void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
        }

        protected override void OnDisconnect(DisconnectReason reasonCode, string reasonDetail)
        {
            log.InfoFormat("Link closed: {0}", reasonCode);
        }
    }

    /// <summary>
    /// REST route "status": GET answers with the number of connected peers, POST echoes the body.
    /// </summary>
    public class StatusHandler : RestRequestHandler
    {
        private readonly ExampleApplication application;

        public StatusHandler(ExampleApplication application)
        {
            this.application = application;
        }

        protected override void Get(RestRequest request, IRestRequestContext context)
        {
            context.SendResponse($"peers: {this.application.GetPeers().Length}");
        }

        protected override void Post(RestRequest request, IRestRequestContext context)
        {
            var body = request.RequestData;
            // Decodes only the segment's Count bytes from Offset as UTF-8; a body of "hi" is
            // answered with "posted: hi".
            context.SendResponse("posted: " + Encoding.UTF8.GetString(body.Array, body.Offset, body.Count));
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: Example &lt;port&gt;. Listens on 127.0.0.1 for TCP clients on port, WebSocket
        /// clients on port + 1 and REST requests on port + 2, until Ctrl+C or the end of the input.
        /// With --connect &lt;port&gt; it links to the instance listening on that port.
        /// </summary>
        public static int Main(string[] args)
        {
            ushort connectPort = 0;
            // "5000" gives port 5000 and no link, and "5000 --connect 6000" links to 6000; the
            // --connect pair is checked only when there are exactly three arguments.
            if (args.Length < 1 || !ushort.TryParse(args[0], out var port)
                || (args.Length == 3 && (args[1] != "--connect" || !ushort.TryParse(args[2], out connectPort))))
            {
                Console.Error.WriteLine("usage: Example <port> [--connect <port>]");
                return 1;
            }

            var application = new ExampleApplication { ConnectPort = connectPort };
            var host = new StandInHost(application, "Example");
            host.Start();
            host.Listen(ListenerType.Tcp, port);
            // The cast wraps: with port 65535, WebSocket gets port 0 and REST gets port 1.
            host.Listen(ListenerType.WebSocket, (ushort)(port + 1));
            host.Listen(ListenerType.Rest, (ushort)(port + 2));
            Console.WriteLine($"Listening on 127.0.0.1: TCP {port}, WebSocket {port + 1}, REST {port + 2}");

            // Either Ctrl+C or the end of the input sets this event, and the first one to do so
            // releases Wait.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive, so host.Stop still runs.
                e.Cancel = true;
                stop.Set();
            };
            // A background thread does not keep the process running after Main returns; ReadLine
            // returns null at the end of the input.
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }

                stop.Set();
            }) { IsBackground = true }.Start();

            stop.Wait();
            host.Stop();
            return 0;
        }
    }
}
