#region Using Directives

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

using ExitGames.Logging;

using Photon.SocketServer.Annotations;
using Photon.SocketServer.Configuration;
using Photon.SocketServer.Diagnostics;
using Photon.SocketServer.Rpc;
using Photon.SocketServer.Rpc.Protocols;
using Photon.SocketServer.Security;

using PhotonHostRuntimeInterfaces;

#endregion

namespace Photon.SocketServer.ServerToServer
{

	/// <summary>
	/// S2S Peer that initializes connection as a client and connects to remote server via TCP or UDP.
	/// </summary>
	public abstract class OutboundS2SPeer : S2SPeerBase
	{
		/// <summary>
		/// Null is never checked; connect calls read its Running flag and sink, so a null
		/// application fails there.
		/// </summary>
		private readonly ApplicationBase application;

		#region static fields

		/// <summary>
		/// The static Log instance.
		/// </summary>
		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Placeholder peer used while no connection is established.
		/// </summary>
		private static readonly IPhotonPeer DisconnectedPeer = new DisconnectedPhotonPeer();

		/// <summary>
		/// The protocol used when none is given.
		/// </summary>
		private static readonly IRpcProtocol DefaultProtocol = GetDefaultRpcProtocol();

		#endregion

		#region non-static fields

		private string appId;
		private object customUserInitData;

		/// <summary>
		/// Read from settings per instance; ConnectToServerUdp with useInitV3 and the WebSocket
		/// connect overwrite it for this instance.
		/// </summary>
		private bool useV3Init = GetUseInitV3Value();

		#region udp encryption parameters
		private byte[] encryptionSecret;
		private byte[] hmacSecret;
		private uint[] initialSeqNums;
		#endregion

		#region token based encryption parameters
		private byte[] tokenBytes;
		#endregion

		#endregion

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="OutboundS2SPeer"/> class.
		/// </summary>
		/// <param name="application">
		/// The application for creating this peer instance
		/// </param>
		protected OutboundS2SPeer(ApplicationBase application)
			: this(DefaultProtocol, DisconnectedPeer)
		{
			this.application = application;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OutboundS2SPeer"/> class.
		/// </summary>
		/// <param name="application">
		/// The application for creating this peer instance
		/// </param>
		/// <param name="protocol">
		/// communication protocol
		/// </param>
		protected OutboundS2SPeer(ApplicationBase application, IRpcProtocol protocol)
			: this(protocol ?? DefaultProtocol, DisconnectedPeer)
		{
			this.application = application;
		}

		private static IRpcProtocol GetDefaultRpcProtocol()
		{
			// Used when the configured name is empty, fails to parse as ProtocolType, or is not in
			// the allowed Protocols table.
			IRpcProtocol defaultProtocol = Photon.SocketServer.Protocol.GpBinaryV162;

			var rpcProtocolString = PhotonSettings.Default.S2S.RpcProtocol;
			if (string.IsNullOrWhiteSpace(rpcProtocolString))
			{
				if (log.IsDebugEnabled)
					log.Debug(string.Format("S2S Protocol Config: No protocol is configured. default one '{0}' will be used", defaultProtocol.GetType()));

				return defaultProtocol;
			}

			ProtocolType rpcProtocolType;
			if (!Enum.TryParse(rpcProtocolString, out rpcProtocolType))
			{
				if (log.IsWarnEnabled)
					log.Warn(string.Format("S2S Protocol Config: Wrong Protocol name is set in config: '{0}'. key:'PhotonConfig.S2S.RpcProtocol'. default one '{1}' will be used", rpcProtocolString, defaultProtocol.GetType()));
				return defaultProtocol;
			}

			IRpcProtocol protocol;
			if (!Photon.SocketServer.Protocol.Protocols.TryGetValue(rpcProtocolType, out protocol))
			{
				if (log.IsWarnEnabled)
					log.Warn(string.Format("S2S Protocol Config: Protocol {0} is not allowed. default one '{1}' will be used", rpcProtocolString, defaultProtocol.GetType()));
				return defaultProtocol;
			}

			if (log.IsDebugEnabled)
				log.Debug("S2S Protocol Config: Protocol is configured. use '" + rpcProtocolString + "'");

			return protocol;
		}

		private static bool GetUseInitV3Value()
		{
			var useInitV3 = PhotonSettings.Default.S2S.UseInitV3;

			if (log.IsDebugEnabled)
			{
				string initVariant = useInitV3 ? "InitV3" : "InitV2";
				log.Debug("S2S InitV3 Config: " + initVariant + " will be used");
			}

			return useInitV3;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OutboundS2SPeer"/> class.
		/// </summary>
		/// <param name="protocol">
		/// The protocol.
		/// </param>
		/// <param name="unmanagedPeer">
		/// Peer identifying unmanaged peer object. It can be <see cref="DisconnectedPeer"/> object, if connection not established.
		/// </param>
		private OutboundS2SPeer(IRpcProtocol protocol, IPhotonPeer unmanagedPeer)
			: base(protocol, unmanagedPeer, ConnectionState.Disconnected)
		{
			// Kept alive after disconnect so the same peer can connect again.
			this.DisposeOnDisconnect = false;
			// Balanced by the decrement in Dispose.
			ManagedCorePerformanceCounters.ManagedPeers.Increment();
			this.ClientVersion = Versions.TcpOutboundPeerVersion;
		}

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Establish tcp connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="useMux">
		/// Multiplexing is not supported anymore; passing <c>true</c> throws.
		/// </param>
		/// <param name="protocol">
		/// The protocol.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started; <c>false</c> when the application is not running.
		/// </returns>
		[PublicAPI]
		public bool ConnectTcp(IPEndPoint remoteEndPoint, string applicationName, bool useMux = false, IRpcProtocol protocol = null)
		{
			return this.ConnectTcp(remoteEndPoint, applicationName, null, useMux, protocol);
		}

		/// <summary>
		/// Establish tcp connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// Custom object to pass to the other server on connecting.
		/// </param>
		/// <param name="useMux">
		/// Multiplexing is not supported anymore; passing <c>true</c> throws.
		/// </param>
		/// <param name="protocol">
		///	Protocol.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started; <c>false</c> when the application is not running.
		/// </returns>
		[PublicAPI]
		public bool ConnectTcp(IPEndPoint remoteEndPoint, string applicationName, object customInitObject, bool useMux = false, IRpcProtocol protocol = null)
		{
			// The useMux check comes first, so a true useMux throws with the peer still Disconnected.
			if (useMux)
			{
				throw new NotImplementedException("useMux is not supported anymore");
			}

			if (!this.InitializeConnect(remoteEndPoint, applicationName, protocol, customInitObject, null))
			{
				return false;
			}

			this.UnmanagedPeer = this.application.ApplicationSink.Connect(
				remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, this);
			return true;
		}

		/// <summary>
		/// Establish tcp connection to given peer with an initialization token and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// Custom object to pass to the other server on connecting.
		/// </param>
		/// <param name="token">
		/// The initialization token.
		/// </param>
		/// <param name="protocol">
		///	Protocol.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started; <c>false</c> when the application is not running.
		/// </returns>
		[PublicAPI]
		public bool ConnectTcp(IPEndPoint remoteEndPoint, string applicationName, object customInitObject, byte[] token, IRpcProtocol protocol = null)
		{
			if (!this.InitializeConnect(remoteEndPoint, applicationName, protocol, customInitObject, token))
			{
				return false;
			}

			this.UnmanagedPeer = this.application.ApplicationSink.Connect(
				remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, this);
			return true;
		}

		/// <summary>
		/// Establish udp connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="numChannels">
		/// Number of channels to be used for this udp connection. Limit: 15
		/// </param>
		/// <param name="mtu">
		/// The MTU.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerUdp(IPEndPoint remoteEndPoint, string applicationName, byte numChannels, short? mtu)
		{
			return this.ConnectToServerUdp(remoteEndPoint, applicationName, null, numChannels, mtu);
		}

		/// <summary>
		/// Establish udp connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="numChannels">
		/// Number of channels to be used for this udp connection. Limit: 15
		/// </param>
		/// <param name="mtu">
		/// The MTU.
		/// </param>
		/// <param name="protocol">
		/// The protocol to send application communication with. It will be serialized into the outbound initialization message.
		/// </param>
		/// <param name="useInitV3">
		/// V3 init offers extended possibilities. Need to be used for gcm encryption.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerUdp(
			IPEndPoint remoteEndPoint,
			string applicationName,
			byte numChannels,
			short? mtu,
			IRpcProtocol protocol,
			bool useInitV3)
		{
			// Set before validation, so the choice sticks even when the call returns false or
			// throws.
			this.useV3Init = useInitV3;
			if (!this.InitializeConnect(remoteEndPoint, applicationName, protocol, null, null))
			{
				return false;
			}

			// Two initial sequence numbers per channel are required; for example 4 channels need 8
			// values.
			if (this.initialSeqNums != null && this.initialSeqNums.Length != 2 * numChannels)
			{
				throw new ArgumentOutOfRangeException(
					string.Format(
						"length of initialSeqNum ({0}) is not equal to 2* numChannels({1})",
						this.initialSeqNums.Length,
						2 * numChannels));
			}

			// Port is cast to ushort; IPEndPoint already limits it to 0..65535.
			this.UnmanagedPeer = this.application.ApplicationSink.ConnectENet(
				remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, numChannels, this, mtu);
			return true;
		}

		/// <summary>
		/// Establish udp connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// Custom initialization init object to be sent.
		/// </param>
		/// <param name="numChannels">
		/// Number of channels to be used for this UDP connection. Limit: 15
		/// </param>
		/// <param name="mtu">
		/// The MTU.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerUdp(
			IPEndPoint remoteEndPoint, string applicationName, object customInitObject, byte numChannels, short? mtu)
		{
			if (!this.InitializeConnect(remoteEndPoint, applicationName, null, customInitObject, null))
			{
				return false;
			}

			if (this.initialSeqNums != null && this.initialSeqNums.Length != 2 * numChannels)
			{
				throw new ArgumentOutOfRangeException(
					string.Format(
						"length of initialSeqNum ({0}) is not equal to 2* numChannels({1})",
						this.initialSeqNums.Length,
						2 * numChannels));
			}

			this.UnmanagedPeer = this.application.ApplicationSink.ConnectENet(
				remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, numChannels, this, mtu);
			return true;
		}

		/// <summary>
		/// Establish UDP connection to given peer and start application communication protocol after success.
		/// Can be used for the GCM udp encryption mode that uses initialization token.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port)
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// Custom init object to be sent.
		/// </param>
		/// <param name="token">
		/// The initialization token. Necessary for connecting with gcm udp encryption mode.
		/// </param>
		/// <param name="numChannels">
		/// Number of channels to be used for this udp connection. Limit: 15
		/// </param>
		/// <param name="mtu">
		/// The MTU.
		/// </param>
		/// <param name="protocol">
		/// The protocol to send application communication with. It will be serialized into the outbound initialization message.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerUdp(
			IPEndPoint remoteEndPoint, string applicationName, object customInitObject, byte[] token, byte numChannels, short? mtu, IRpcProtocol protocol = null)
		{
			// Unlike the other UDP overloads this skips the sequence-number length check.
			if (!this.InitializeConnect(remoteEndPoint, applicationName, protocol, customInitObject, token))
			{
				return false;
			}

			this.UnmanagedPeer = this.application.ApplicationSink.ConnectENet(
					remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, numChannels, this, mtu);
			return true;
		}

		/// <summary>
		/// Establish websocket connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port) and app name
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="webSocketVersion">
		/// The websocket version to connect.
		/// </param>
		/// <param name="protocol">
		/// The communication protocol (json proto to connect with).
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerWebSocket(
			IPEndPoint remoteEndPoint, string applicationName, WebSocketVersion webSocketVersion, IRpcProtocol protocol)
		{
			return this.ConnectToServerWebSocket(
				remoteEndPoint, applicationName, null, webSocketVersion, protocol);
		}

		/// <summary>
		/// Establish websocket connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port).
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// The custom initialization object.
		/// </param>
		/// <param name="webSocketVersion">
		/// The websocket version to connect.
		/// </param>
		/// <param name="protocol">
		/// The protocol.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerWebSocket(
			IPEndPoint remoteEndPoint, string applicationName, object customInitObject, WebSocketVersion webSocketVersion, IRpcProtocol protocol)
		{
			// Uses the token stored by a previous connect, not a parameter.
			if (!this.InitializeConnect(remoteEndPoint, applicationName, protocol, customInitObject, this.tokenBytes))
			{
				return false;
			}

			// WebSocket peers always use the V2 init response path in OnReceiveInternal.
			this.useV3Init = false;

			this.UnmanagedPeer = this.application.ApplicationSink.ConnectWebSocket(
					remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, webSocketVersion, applicationName, Enum.GetName(typeof(ProtocolType), protocol.ProtocolType), this);
			return true;
		}

		/// <summary>
		/// Establish websocket connection supporting Hixie76 handshake to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port).
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// The custom initialization object.
		/// </param>
		/// <param name="origin">
		/// The websocket origin.
		/// </param>
		/// <param name="token">
		/// The initialization token.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerWebSocketHixie76(
			IPEndPoint remoteEndPoint, string applicationName, object customInitObject, string origin, byte[] token = null)
		{
			// Hixie76 connections always use the Json protocol.
			if (!this.InitializeConnect(remoteEndPoint, applicationName, Photon.SocketServer.Protocol.Json, customInitObject, token))
			{
				return false;
			}

			this.UnmanagedPeer = this.application.ApplicationSink.ConnectHixie76WebSocket(
				remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, applicationName, origin, this);
			return true;
		}

		/// <summary>
		/// Establish webrsocket connection supporting Hixie76 handshake to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port).
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="origin">
		/// The websocket origin.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerWebSocketHixie76(IPEndPoint remoteEndPoint, string applicationName, string origin)
		{
			return this.ConnectToServerWebSocketHixie76(
				remoteEndPoint, applicationName, null, origin, null);
		}

		/// <summary>
		/// Establish webrtc (datachannel) connection to given peer and start application communication protocol after success.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port).
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="customInitObject">
		/// The custom initialization object.
		/// </param>
		/// <param name="protocol">
		/// The protocol.
		/// </param>
		/// <param name="token">
		/// The initialization token.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> when connection started.
		/// </returns>
		[PublicAPI]
		public bool ConnectToServerWebRTC(IPEndPoint remoteEndPoint, string applicationName, object customInitObject, IRpcProtocol protocol, byte[] token = null)
		{
			if (!this.InitializeConnect(remoteEndPoint, applicationName, protocol, customInitObject, token))
			{
				return false;
			}

			this.application.ApplicationSink.ConnectWebRTC(
				remoteEndPoint.Address.ToString(), (ushort)remoteEndPoint.Port, applicationName, 1024, 1024, this, null);
			return true;
		}

		/// <summary>
		/// Inits the udp encryption to be used on the connection.
		/// </summary>
		/// <param name="encryptSecret">
		/// The encrypt secret.
		/// </param>
		/// <param name="authSecret">
		/// The authentication secret.
		/// </param>
		/// <param name="initSeqNums">
		/// The initial sequence numbers.
		/// </param>
		/// <exception cref="Exception">
		/// Thrown if the connection is already established.
		/// </exception>
		[PublicAPI]
		public void InitUdpEncryption(byte[] encryptSecret, byte[] authSecret, uint[] initSeqNums)
		{
			// Encryption settings must be in place before a connect call, since SendInitRequest
			// and SetEncryption read them at establish time.
			if (!ReferenceEquals(this.UnmanagedPeer, DisconnectedPeer))
			{
				throw new Exception("Connection is already established. Can not setup encryption");
			}

			this.encryptionSecret = encryptSecret;
			this.hmacSecret = authSecret;
			this.initialSeqNums = initSeqNums;
		}

		/// <summary>
		/// Set the peer version
		/// </summary>
		/// <param name="version"></param>
		public void SetClientVersion(Version version)
		{
			this.ClientVersion = version;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Initializes internal state of the object to establish connection.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// Destination end point (ip and port).
		/// </param>
		/// <param name="applicationName">
		/// Application name.
		/// </param>
		/// <param name="protocol">
		/// The communication protocol.
		/// </param>
		/// <param name="custom">
		/// custom init object to be passed to the other server.
		/// </param>
		/// <param name="token">
		/// The initialization token.
		/// </param>
		/// <returns>
		/// Returns <c>true</c> if connection can be initialized.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// this instance was disposed.
		/// </exception>
		private bool InitializeConnect(
			IPEndPoint remoteEndPoint, string applicationName, IRpcProtocol protocol, object custom, byte[] token)
		{
			if (remoteEndPoint == null)
			{
				throw new ArgumentNullException("remoteEndPoint");
			}

			if (applicationName == null)
			{
				throw new ArgumentNullException("applicationName");
			}

			// A stopped application returns false without touching state; null arguments still
			// throw first.
			if (!this.application.Running)
			{
				return false;
			}

			// Check and transition happen under one lock so two concurrent connects cannot both
			// leave Disconnected.
			lock (this.SyncRoot)
			{
				if (this.ConnectionState == ConnectionState.Disposed)
				{
					throw new ObjectDisposedException(this.GetType().ToString());
				}

				if (this.ConnectionState != ConnectionState.Disconnected)
				{
					throw new InvalidOperationException("The connection is already open.");
				}

				this.ConnectionState = ConnectionState.Connecting;
				// Resets the per-connection disconnect counter for reuse after a prior connection.
				this.OnDiconnectCount = 0;
				this.appId = applicationName;
				this.customUserInitData = custom;

				// A null protocol keeps the current one, which is the constructor's protocol or
				// the previous connect's.
				if (protocol != null)
				{
					this.Protocol = protocol;
				}

				this.tokenBytes = token;
			}

			return true;
		}

		/// <summary>
		/// This method is invoked when the outbound connection gets established.
		/// </summary>
		/// <param name="initResponse">
		/// Object received in the remote server's connection response.
		/// </param>
		protected virtual void OnConnectionEstablished(InitV3Response initResponse)
		{
			// The subclass callback runs first, even when the init response carries an error; the
			// disconnect follows afterwards.
			this.OnConnectionEstablished(initResponse.ResponseObject);

			if (initResponse.ErrorCode != 0)
			{
				if (log.IsWarnEnabled)
				{
					log.Warn($"Disconnecting because of error init response from the server. ErrorCode:{initResponse.ErrorCode},Msg:{initResponse.DebugString}");
				}

				this.Disconnect(initResponse.ErrorCode);
			}
		}

		/// <summary>
		/// This method is invoked when the outbound connection gets established.
		/// </summary>
		/// <param name="responseObject">
		/// Object received in the remote server's connection response.
		/// </param>
		protected abstract void OnConnectionEstablished(object responseObject);

		/// <summary>
		/// Called after connect attempt fails.
		/// </summary>
		/// <param name="errorCode">
		/// Error code indicating failure reason.
		/// </param>
		/// <param name="errorMessage">
		/// More detailed failure reason.
		/// </param>
		protected abstract void OnConnectionFailed(int errorCode, string errorMessage);

		/// <summary>
		/// Runs on the request fiber; it stores the real peer and keeps Connecting until the init
		/// response arrives.
		/// </summary>
		private void OnConnectionEstablished(IPhotonPeer photonPeer)
		{
			lock (this.SyncRoot)
			{
				this.UnmanagedPeer = photonPeer;
				this.ConnectionState = ConnectionState.Connecting;
			}

			if (log.IsDebugEnabled)
			{
				log.DebugFormat(
					"OnOutboundConnectionEstablished: remoteEndPoint={0}:{1}, localEndPoint={2}:{3}",
					this.RemoteIP,
					this.RemotePort,
					this.LocalIP,
					this.LocalPort);
			}

			this.application.IncrementPeerCounter();

			// WebRTC sends a plain init request and returns early, skipping V2/V3 init and
			// encryption setup.
			if (photonPeer.GetListenerType() == ListenerType.WebRTC)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug("OnOutboundConnectionEstablished - WebRTCListener: sending init request");
				}

				var requestBytes = this.Protocol.SerializeInitRequest(this.appId, this.ClientVersion);
				var sendResult = photonPeer.Send(requestBytes, MessageReliablity.Reliable, 0, MessageContentType.Binary);
				if (sendResult != SendResults.Ok)
				{
					log.WarnFormat("OnOutboundConnectionEstablished - WebRTCListener: sent init request failed: {0}", sendResult);
				}

				return;
			}

			// WebSocket sends no init request here and returns without setting encryption.
			if (photonPeer.GetListenerType() == ListenerType.WebSocket)
			{
				if (log.IsDebugEnabled)
					log.DebugFormat("OnConnectionEstablished - WebSocketListener, sending no init request");
				return;
			}

			// Init goes out before SetEncryption, so the init request itself is sent before
			// encryption is applied to the peer.
			this.SendInitRequest();
			this.SetEncryption();
		}

		private void OnOutboundConnectionFailed(int errorCode, string errorMessage)
		{
			lock (this.SyncRoot)
			{
				this.ConnectionState = ConnectionState.Disconnected;
			}

			if (log.IsDebugEnabled)
			{
				log.DebugFormat("OnOutboundConnectionFailed: errorCode={0}, errorMessage={1}", errorCode, errorMessage);
			}

			this.OnConnectionFailed(errorCode, errorMessage);

			// Reset after the subclass callback, so the callback still sees the failed peer; a
			// connect that the callback started keeps its own peer.
			if (this.ConnectionState == ConnectionState.Disconnected)
			{
				this.UnmanagedPeer = DisconnectedPeer;
			}
		}

		private void SendInitRequest()
		{
			byte[] data;

			if (this.useV3Init)
			{
				EncryptionData encryptData = null;

				if (this.encryptionSecret != null)
				{
					var encryptionMode = EncryptionModes.DatagramEncryptionGCM;
					// A non-empty HMAC secret selects random-initial-number mode; otherwise GCM is
					// kept.
					if (this.hmacSecret != null && this.hmacSecret.Length > 0)
					{
						encryptionMode = EncryptionModes.DatagramEncryptionWithRandomInitialNumbers;
					}

					// Without initial sequence numbers this overrides both choices above with
					// plain datagram encryption.
					if (this.initialSeqNums == null || this.initialSeqNums.Length == 0)
					{
						// request encryption setup after init
						encryptionMode = EncryptionModes.DatagramEncryption;
					}

					encryptData = new EncryptionData()
					{
						EncryptionMode = (byte)encryptionMode,
						EncryptionSecret = this.encryptionSecret,
						AuthSecret = this.hmacSecret
					};
				}

				data = this.Protocol.SerializeInitRequestV3(
					this.appId,
					this.ClientVersion,
					10,
					1,
					false,
					message: this.customUserInitData,
					token: this.tokenBytes,
					encryption: encryptData,
					setup: new SerializeSetup(this.privateCustomTypeCache, null));
			}
			else
			{
				data = this.Protocol.SerializeInitRequestV2(
					this.appId,
					(this.RemoteIP.Contains(":") ? "[" + this.RemoteIP + "]" : this.RemoteIP) + ":" + this.RemotePort,
					this.ClientVersion,
					55,
					this.customUserInitData);

				// message was serialized with user init data
				this.customUserInitData = null;
			}

			// request specific reliability
			var sendResult = this.UnmanagedPeer.Send(data, MessageReliablity.Reliable, 0, this.Protocol.MessageContentType);
			if (sendResult == SendResults.Ok)
			{
				// Flushed at once so the init request is not held until the next send interval.
				this.UnmanagedPeer.Flush();
				return;
			}

			// unable to connect to server
			// use lock to ensure consistency between thread
			lock (this.SyncRoot)
			{
				// On failure the state returns to Disconnected before the failure callback,
				// allowing another connect.
				this.ConnectionState = ConnectionState.Disconnected;
			}

			this.UnmanagedPeer.DisconnectClient();
			this.OnOutboundConnectionFailed((int)sendResult, sendResult.ToString());
		}

		#endregion

		#region Handling PeerBase Methods

		/// <summary>
		/// Called when the connection gets established.
		/// </summary>
		/// <param name="photonPeer">
		/// Identifies the unmanaged peers.
		/// </param>
		/// <param name="data">
		/// The data passed between server.
		/// </param>
		/// <param name="userData"></param>
		internal void OnOutboundConnectionEstablished(IPhotonPeer photonPeer, byte[] data, object userData)
		{
			// Both overloads hand work to the request fiber so state changes are serialized with
			// other peer callbacks.
			this.RequestFiber.Enqueue(
				() => {
					this.OnConnectionEstablished(photonPeer);
				});
		}

		/// <summary>
		/// Called when the connection gets established.
		/// </summary>
		/// <param name="photonPeer">
		/// Identifies the unmanaged peers.
		/// </param>
		internal void OnOutboundConnectionEstablished(IPhotonPeer photonPeer)
		{
			this.RequestFiber.Enqueue(
				() => {
					this.OnConnectionEstablished(photonPeer);
				});
		}

		/// <summary>
		/// Called by photon socket client when the connection attempt fails.
		/// </summary>
		/// <param name="photonPeer">
		/// The photon peer.
		/// </param>
		/// <param name="userData">
		/// The user data.
		/// </param>
		/// <param name="errorCode">
		/// The error code.
		/// </param>
		/// <param name="errorMessage">
		/// The error message.
		/// </param>
		internal void OnOutboundConnectionFailed(IPhotonPeer photonPeer, object userData, int errorCode, string errorMessage)
		{
			this.RequestFiber.Enqueue(
				() => {
					this.OnOutboundConnectionFailed(errorCode, errorMessage);
				});
		}

		/// <summary>
		/// Called when the photon has received new data from the remote peer.
		/// </summary>
		/// <param name="data">
		/// The received data.
		/// </param>
		internal override void OnReceiveInternal(byte[] data, SendParameters sendParameters, int rtt, int rttVariance, int numFailures)
		{
			// Only the first message while Connecting is handled as the init response; all later
			// traffic goes to the base handler.
			if (this.ConnectionState != ConnectionState.Connecting)
			{
				base.OnReceiveInternal(data, sendParameters, rtt, rttVariance, numFailures);
				return;
			}

			RtsMessageHeader header;
			if (!this.Protocol.TryParseMessageHeader(data, out header))
			{
				log.Warn("invalid s2s header, disconnecting");
				// Disconnect is called before the throw so the link is closed even if the
				// exception is caught upstream.
				this.Disconnect(-12);
				throw new InvalidDataException("invalid s2s header");
			}

			if (header.MessageType != RtsMessageType.InitResponse)
			{
				log.Warn("unexpected message type " + header.MessageType);
				this.Disconnect(-12);
				return;
			}

			// V2, WebSocket and WebRTC connections mark Connected unconditionally before parsing
			// the response; WebRTC always sends the plain init request.
			if (!this.useV3Init || this.NetworkProtocol == NetworkProtocolType.WebSocket || this.NetworkProtocol == NetworkProtocolType.WebRTC)
			{
				// use lock to ensure consistency between threads
				lock (this.SyncRoot)
				{
					this.ConnectionState = ConnectionState.Connected;
				}

				var response = Photon.SocketServer.Protocol.TryParseInitResponseObject(data, this.Protocol);
				this.OnConnectionEstablished(response);
			}
			else
			{
				InitV3Response initV3Response;

				Photon.SocketServer.Protocol.TryParseInitV3Response(data, this.Protocol.HeaderSize, this.Protocol,
					new SerializeSetup(this.privateCustomTypeCache, null), out initV3Response);

				// V3 marks Connected only on error code 0; a non-zero code leaves Connecting and
				// triggers the disconnect in OnConnectionEstablished.
				if (initV3Response.ErrorCode == 0)
				{
					// after successful init -> established
					lock (this.SyncRoot)
					{
						this.ConnectionState = ConnectionState.Connected;
					}
				}

				this.OnConnectionEstablished(initV3Response);
			}
		}

		/// <summary>
		/// Handle possible tcp disconnect indication.
		/// </summary>
		/// <param name="reasonCode">more detailed reason</param>
		/// <param name="reasonDetail">additional info</param>
		internal override void OnApplicationDisconnect(
			DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
		{
			base.OnApplicationDisconnect(reasonCode, reasonDetail, rtt, rttVariance, numFailures);
			this.UnmanagedPeer = DisconnectedPeer;
		}

		/// <summary>
		/// Releases underlying managed and unmanaged resources.
		/// </summary>
		/// <param name="disposing">
		/// Only managed resources, no unmanaged ones.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			ManagedCorePerformanceCounters.ManagedPeers.Decrement();
			base.Dispose(disposing);
		}

		private void SetEncryption()
		{
			// Requires both secrets; an encryption secret without an HMAC secret still goes into a
			// V3 init but is never set on the peer.
			if (this.encryptionSecret != null && this.hmacSecret != null)
			{
				this.UnmanagedPeer.SetEncryption(
					this.encryptionSecret, this.hmacSecret, this.initialSeqNums);

				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Encryption is set to unmanaged peer. p:{0}", this);
				}

				// Secrets are dropped after handing them to the peer, so a reconnect needs
				// InitUdpEncryption again.
				this.encryptionSecret = null;
				this.hmacSecret = null;
				this.initialSeqNums = null;
			}
		}

		private class DisconnectedPhotonPeer : IPhotonPeer
		{
			public int GetConnectionID()
			{
				return 0;
			}

			public SendResults Send(byte[] data, MessageReliablity reliability, byte channelId, MessageContentType messageContentType)
			{
				return SendResults.FailedDisconnected;
			}

			public void Flush()
			{
			}

			public void DisconnectClient()
			{
			}

			public void AbortClient()
			{
			}

			public ushort GetLocalPort()
			{
				return 0;
			}

			public string GetLocalIP()
			{
				return string.Empty;
			}

			public ushort GetRemotePort()
			{
				return 0;
			}

			public string GetRemoteIP()
			{
				return string.Empty;
			}

			public void SetUserData(object pObj)
			{
			}

			public object GetUserData()
			{
				return null;
			}

			public ListenerType GetListenerType()
			{
				return (ListenerType)(-1);
			}

			public PeerType GetPeerType()
			{
				return (PeerType)(-1);
			}

			public void SetDebugString(string debugString)
			{
			}

			public void GetStats(out int rtt, out int rttVariance, out int numFailures)
			{
				rtt = 0;
				rttVariance = 0;
				numFailures = 0;
			}

			public IntPtr _InternalGetPeerInfo(int why)
			{
				return IntPtr.Zero;
			}

			public SendResults _InternalBroadcastSend(
				byte[] data, MessageReliablity reliability, byte channelId, MessageContentType messageContentType)
			{
				return SendResults.FailedDisconnected;
			}

			public int GetLastTouched()
			{
				throw new NotImplementedException();
			}

			public void SetEncryption(byte[] encryptionSecret, byte[] hmacSecret, uint[] initialSeqNums)
			{
				throw new NotImplementedException();
			}

			public void Trace(uint enable, object tag)
			{
				throw new NotImplementedException();
			}

			public void GetTraceStatus(out uint traceOptions, out uint enabledOptions, out string tag)
			{
				throw new NotImplementedException();
			}
		}

		#endregion
	}
}
