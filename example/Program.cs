namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;

    using ExitGames.Logging;

    using Photon.SocketServer;
    using Photon.SocketServer.REST;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// A small application on the stand-in host: every operation is answered with its own
    /// parameters; operation <see cref="ExamplePeer.BroadcastOperationCode"/> also sends them as an
    /// event to every connected peer.
    /// </summary>
    public class ExampleApplication : ApplicationBase
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        private readonly List<ExamplePeer> peers = new List<ExamplePeer>();

        public ExamplePeer[] GetPeers()
        {
            lock (this.peers)
            {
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
        }

        protected override void TearDown()
        {
            log.Info("TearDown");
        }
    }

    public class ExamplePeer : ClientPeer
    {
        public const byte BroadcastOperationCode = 1;

        private readonly ExampleApplication application;

        public ExamplePeer(InitRequest initRequest, ExampleApplication application)
            : base(initRequest)
        {
            this.application = application;
        }

        protected override void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
            if (operationRequest.OperationCode == BroadcastOperationCode)
            {
                new EventData(BroadcastOperationCode, operationRequest.Parameters).SendTo(this.application.GetPeers(), sendParameters);
            }

            this.SendOperationResponse(new OperationResponse(operationRequest.OperationCode, operationRequest.Parameters), sendParameters);
        }

        protected override void OnDisconnect(DisconnectReason reasonCode, string reasonDetail)
        {
            this.application.RemovePeer(this);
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
            context.SendResponse("posted: " + Encoding.UTF8.GetString(body.Array, body.Offset, body.Count));
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: Example &lt;port&gt;. Listens on 127.0.0.1 for TCP clients on port, WebSocket
        /// clients on port + 1 and REST requests on port + 2, until Ctrl+C or the end of the input.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !ushort.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: Example <port>");
                return 1;
            }

            var application = new ExampleApplication();
            var host = new StandInHost(application, "Example");
            host.Start();
            host.Listen(ListenerType.Tcp, port);
            host.Listen(ListenerType.WebSocket, (ushort)(port + 1));
            host.Listen(ListenerType.Rest, (ushort)(port + 2));
            Console.WriteLine($"Listening on 127.0.0.1: TCP {port}, WebSocket {port + 1}, REST {port + 2}");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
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
