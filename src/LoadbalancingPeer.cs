using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using ExitGames.Concurrency.Fibers;
using ExitGames.Logging;
using Photon.SocketServer.Annotations;
using Photon.SocketServer.Diagnostics;
using Photon.SocketServer.Rpc;
using Photon.SocketServer.Rpc.Protocols;
using Photon.SocketServer.Rpc.Reflection;
using Photon.SocketServer.Security;
using PhotonHostRuntimeInterfaces;

namespace Photon.SocketServer
{
    /// <summary>
    /// Holds one serialized payload together with the peers it is sent to. Peers starts empty.
    /// </summary>
    internal class BroadcastEventData
    {
        #region Constructors and Destructors

        public BroadcastEventData([NotNull] byte[] data, MessageContentType messageContentType)
        {
            this.Data = data;
            this.MessageContentType = messageContentType;
            this.Peers = new List<PeerBase>();
        }

        #endregion

        #region Public Properties
        
        [NotNull]
        public readonly MessageContentType MessageContentType;

        [NotNull]
        public readonly byte[] Data;

        [NotNull]
        public readonly List<PeerBase> Peers;

        #endregion

        /// <summary>
        /// Returns a new array with the unmanaged peers in the same order as Peers.
        /// </summary>
        public IPhotonPeer[] GetUnmanagedPeers()
        {
            IPhotonPeer[] target = new IPhotonPeer[this.Peers.Count];
            for (int i = 0; i < this.Peers.Count; i++)
            {
                target[i] = this.Peers[i].UnmanagedPeer;
            }

            return target;
        }
    }

    /// <summary>
    /// Defines an abstract <b>Photon</b> client peer.
    /// </summary>
    public abstract class ClientPeer : PeerBase
    {
        /// <summary>
        /// 257 is 256 + 1, so TraceIfEnabledInConnect needs both bit 0 and bit 8 set in the trace
        /// options. Either bit alone is not enough.
        /// </summary>
        private const int InboundTraceOptions = 257;

        #region Constructors and Destructors

        /// <summary>
        /// Creates a new instance of a client peer.
        /// </summary>
        /// <param name="initRequest">The peer initialization request.</param>
        protected ClientPeer(InitRequest initRequest)
            : base(initRequest)
        {
        }

        #endregion
        
        #region Public Methods

        public void Trace(bool enabled, string tag)
        {
            // make it visible in API
            base.Trace(enabled, tag);
        }

        public void GetTraceStatus(out int traceOptions, out int enableOptions, out string tag)
        {
            base.GetTraceStatus(out traceOptions, out enableOptions, out tag);
        }

        public void TraceIfEnabledInConnect(string tag)
        {
            int options, enable;
            string currentTag;
            this.GetTraceStatus(out options, out enable, out currentTag);
            // All bits of InboundTraceOptions must be present; extra bits in options do not
            // matter.
            if ((options & InboundTraceOptions) == InboundTraceOptions)
            {
                this.Trace(true, tag);
            }
        }
        #endregion
    }

    /// <summary>
    /// Defines event data.
    /// </summary>
    public sealed class EventData : IEventData
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref = "EventData" /> class while taking the passed parameters
        /// into account.
        /// </summary>
        /// <param name = "eventCode">The event code.</param>
        /// <param name = "dataContract">The data  contract.</param>
        public EventData(byte eventCode, object dataContract)
        {
            this.Code = eventCode;
            // dataContract is typed object here, so the object overload of SetParameters runs even
            // when a dictionary is passed.
            this.SetParameters(dataContract);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "EventData" /> class while taking the passed parameters
        /// into account.
        /// </summary>
        /// <param name = "eventCode">The event code.</param>
        /// <param name = "parameters">The parameters.</param>
        public EventData(byte eventCode, [NotNull]Dictionary<byte, object> parameters)
        {
            this.Code = eventCode;
            this.Parameters = parameters;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "EventData" /> class while taking the passed parameters
        /// into account.
        /// </summary>
        /// <param name = "eventCode">The event code.</param>
        public EventData(byte eventCode)
        {
            this.Code = eventCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "EventData" /> class.
        /// </summary>
        public EventData()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>The event code.</value>
        public byte Code { get; set; }

        /// <summary>
        /// Gets or sets the event parameters.
        /// </summary>
        /// <value>The event parameters</value>
        public Dictionary<byte, object> Parameters { get; set; }

        #endregion

        #region Public Indexers

        /// <summary>
        /// Gets or sets a single parameter of the event by a parameter key.
        /// </summary>
        /// <param name = "parameterKey">The parameter key.</param>
        /// <returns>The parameter.</returns>
        public object this[byte parameterKey]
        {
            get
            {
                // Throws if Parameters is null, which it is after the code-only and parameterless
                // constructors. An absent key throws KeyNotFoundException.
                return this.Parameters[parameterKey];
            }

            set
            {
                // Setting a key adds or replaces that entry, but still needs Parameters to be
                // non-null.
                this.Parameters[parameterKey] = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends this event instance to a list of peers asynchronously while preserving the order.
        /// </summary>.
        /// <typeparam name="TPeer">Type of peer.</typeparam>
        /// <param name="eventData">The event Data.</param>
        /// <param name="peers">List of peers to send data to</param>
        /// <param name="sendParameters">Send parameters.</param>
        public static void SendTo<TPeer>(IEventData eventData, [NotNull]IEnumerable<TPeer> peers, SendParameters sendParameters) where TPeer : PeerBase
        {
            if (eventData == null)
            {
                throw new ArgumentNullException("eventData");
            }

            if (peers == null)
            {
                throw new ArgumentNullException("peers");
            }

            // Both arguments are checked before the call. The broadcast goes through
            // ApplicationBase.Instance, so an application instance must exist.
            ApplicationBase.Instance.BroadCastEvent(eventData, peers, sendParameters);
        }

        /// <summary>
        /// Sends this event instance to a list of peers asynchronously while preserving the order.
        /// </summary>.
        /// <typeparam name="TPeer">Type of peer.</typeparam>
        /// <param name="peers">List of peers to send data to</param>
        /// <param name="sendParameters">Send parameters.</param>
        public void SendTo<TPeer>(IEnumerable<TPeer> peers, SendParameters sendParameters) where TPeer : PeerBase
        {
            // This passes the instance itself as the event data to the static overload.
            SendTo<TPeer>(this, peers, sendParameters);
        }

        /// <summary>
        /// Sets this event instance's parameters.
        /// </summary>
        /// <param name="dataContract">The 
        /// with data contract attributes
        /// which are used to map a .NET object to event parameters.
        /// </param> 
        public void SetParameters([CanBeNull]object dataContract)
        {
            // Null clears Parameters. Otherwise the object's DataMember-marked members are mapped
            // into a new dictionary.
            this.Parameters = dataContract == null ? null :
                ObjectDataMemberMapper.GetValues<DataMemberAttribute>(dataContract);
        }

        /// <summary>
        /// Sets this event instance's parameters.
        /// </summary>
        /// <param name="parameters">The parameter dictionary.</param> 
        public void SetParameters([CanBeNull]Dictionary<byte, object> parameters)
        {
            // The dictionary is stored as given, so later changes by the caller show up in this
            // event.
            this.Parameters = parameters;
        }

        /// <summary>
        /// Serializes this event instance into a .dat formatted data according to the
        /// server protocol.
        /// </summary>
        /// <remarks>
        /// This method has to exist in order to serialize/deserialize some messages.
        /// </remarks>
        public byte[] Serialize(IRpcProtocol protocol, SerializeSetup setup)
        {
            return protocol.SerializeEventData(this, setup);
        }
        #endregion        
    }

    /// <summary>
    /// <para>
    /// Defines an <b>Photon</b> logon request instance.
    /// </para>
    /// <para>
    /// In next future, InitRequest instance might be used to get additional info about clients: sdkId,
    /// </para>
    /// <para>
    ///   PlatformId, LibVersion
    /// </para>
    /// </summary>
    public sealed class InitRequest
    {
        #region Constants and Fields

        private const int MaximumApplicationIdLength = 256;

        private const int UseVerbosityUpToLength = 1024;

        private const int HmacSignatureLength = 32;

        private const short NotReadyErrorCode = -7;

        private const short InvalidAuthenticationErrorCode = -18;

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// bytes from init request message if it's usingInitV3.
        /// </summary>
        private readonly byte[] initRequestData;

        /// <summary>
        /// Id of the application, client wants to connect to.
        /// </summary>
        private string applicationId;

        /// <summary>
        /// Version of the client.
        /// </summary>
        private readonly Version clientVersion;

        /// <summary>
        /// Id of SDK used by client.
        /// </summary>
        private readonly byte sdkId;

        /// <summary>
        /// indicator, if client is pinging with IPv6 address.
        /// </summary>
        private bool sourceUsingIPv6;

        /// <summary>
        /// URI with application extension for http peer. Not null only for http peers.
        /// </summary>
        private readonly Uri uri;

        /// <summary>
        /// Counter for notifying when there are too many HTTP headers being added
        /// too quickly.
        /// </summary>
        private static readonly LogCountGuard httpHeadersAddLogGuard = new LogCountGuard(TimeSpan.FromMinutes(1), 10);

        /// <summary>
        /// Protocol used by peer to transfer data.
        /// </summary>
        private readonly IRpcProtocol protocol;

        /// <summary>
        /// Data used by server to encrypt/decrypt init data.
        /// </summary>
        private EncryptionData encryptionData;

        /// <summary>
        /// logon flood guard
        /// </summary>
        private static readonly LogCountGuard handleTokenLogGuard = new LogCountGuard(TimeSpan.FromSeconds(30), 1);

        #endregion

        #region Constructors and Destructors

        internal InitRequest(string applicationId, Version clientVersion, IRpcProtocol protocol, byte sdkId, bool sourceUsingIPv6, bool debug)
        {
            this.applicationId = applicationId;
            this.clientVersion = clientVersion;
            this.protocol = protocol;
            this.sdkId = sdkId;
            this.sourceUsingIPv6 = sourceUsingIPv6;
            this.ClientUsingDebugLib = debug;
            // Every constructor creates an InitV3Response, so ResponseObject and the reject path
            // have one to write to.
            this.InitResponse = new InitV3Response();
        }

        internal InitRequest(string applicationId, Version clientVersion,
               IRpcProtocol protocol, Uri uri, System.Net.WebHeaderCollection header, object initObject,
               byte sdkId, bool usingIPv6, bool debug) : this(applicationId, clientVersion, protocol, sdkId, usingIPv6, debug)
        {
            this.HttpHeaders = header;
            this.uri = uri;
            this.InitObject = initObject;
        }

        public InitRequest(IRpcProtocol protocol, IPhotonPeer peer)
        {
            this.protocol = protocol;
            this.PhotonPeer = peer;
            // This is the only constructor that sets PhotonPeer and creates RequestFiber. The
            // fiber is started right away so work can be queued on it.
            this.RequestFiber = new PoolFiber();
            this.RequestFiber.Start();
            this.InitResponse = new InitV3Response();
        }

        /// <summary>
        /// Create init request from bytes. this constructor is used when client send init request message.
        /// </summary>
        public InitRequest(IRpcProtocol protocol, Version clientLibVersion, byte sdkid, byte platformId, bool debug, bool usingIPv6, byte[] initRequest)
            : this(String.Empty, clientLibVersion, protocol, sdkid, usingIPv6, debug)
        {
            // Non-null raw bytes make IsInitV3Used true. The app id stays empty until
            // HandleInitRequestV3 reads it from these bytes.
            this.initRequestData = initRequest;
            this.PlatformId = platformId;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the application id.
        /// </summary>
        [PublicAPI]
        public string ApplicationId
        {
            get
            {
                return this.applicationId;
            }
        }

        /// <summary>
        /// Gets the version of the client.
        /// </summary>
        [PublicAPI]
        public Version ClientVersion
        {
            get
            {
                return this.clientVersion;
            }
        }

        /// <summary>
        /// Gets the connection id.
        /// </summary>
        [PublicAPI]
        public int ConnectionId
        {
            get
            {
                // Peer-derived properties need PhotonPeer, which only the IPhotonPeer constructor
                // or the internal setter provides.
                return this.PhotonPeer.GetConnectionID();
            }
        }

        /// <summary>
        /// Gets the init object.
        /// This is binary data, client sent to Photon at initialisation.
        /// Server-side code can use this data to authorize the user.
        /// After successful authorization, use method SetAuthToken to set auth token parameter of InitRequest instance.
        /// </summary>
        [PublicAPI]
        public object InitObject { get; private set; }

        /// <summary>
        /// Gets decrypted AuthToken from user data.
        /// If there was no token in init request or Encryption flag was not set, returns null.
        /// </summary>
        [PublicAPI]
        public object DecryptedAuthToken { get; private set; }

        /// <summary>
        /// Gets the local IP.
        /// </summary>
        [PublicAPI]
        public string LocalIP
        {
            get
            {
                return this.PhotonPeer.GetLocalIP();
            }
        }

        /// <summary>
        /// Gets the local port.
        /// </summary>
        [PublicAPI]
        public int LocalPort
        {
            get
            {
                return this.PhotonPeer.GetLocalPort();
            }
        }

        /// <summary>
        /// Gets the peer instance this InitRequest related to.
        /// </summary>
        [CLSCompliant(false)]
        [PublicAPI]
        public IPhotonPeer PhotonPeer { get; internal set; }

        /// <summary>
        /// Gets the protocol used for the transferring of operation data.
        /// </summary>
        [PublicAPI]
        public IRpcProtocol Protocol
        {
            get
            {
                return this.protocol;
            }
        }

        /// <summary>
        /// Gets the remote IP address (e.g. the clients public IP).
        /// </summary>
        [PublicAPI]
        public string RemoteIP
        {
            get
            {
                return this.PhotonPeer.GetRemoteIP();
            }
        }

        /// <summary>
        /// Gets the remote port.
        /// </summary>
        [PublicAPI]
        public int RemotePort
        {
            get
            {
                return this.PhotonPeer.GetRemotePort();
            }
        }

        /// <summary>
        /// Gets the remote application extension path for http peers. Null for all others.
        /// </summary>
        [PublicAPI]
        public Uri Uri
        {
            get
            {
                return this.uri;
            }
        }

        /// <summary>
        /// Photon client SDK ID (language of client peer)
        /// </summary>
        [PublicAPI]
        public byte SdkId
        {
            get
            {
                return this.sdkId;
            }
        }

        /// <summary>
        /// Id of the platform on which client runs. Only for UDP peer with v1.4 binary protocol.
        /// </summary>
        [PublicAPI]
        public byte PlatformId { get; set; }

        /// <summary>
        /// Indicates, if client is using debug version of the client library.
        /// </summary>
        [PublicAPI]
        public bool ClientUsingDebugLib { get; private set; }

        /// <summary>
        /// Indicates, if the source is using iPv6.
        /// </summary>
        [PublicAPI]
        public bool SourceUsingIPv6
        {
            get
            {
                return this.sourceUsingIPv6;
            }
        }

        /// <summary>
        /// Gets or sets a custom object that will be returned to client as a part of response OptionKey.CallbackObject.
        /// </summary>
        [PublicAPI]
        public object ResponseObject
        {
            get
            {
                return this.InitResponse.ResponseObject;
            }
            set
            {
                this.InitResponse.ResponseObject = value;
            }
        }

        /// <summary>
        /// Gets or sets a user data.
        /// 
        /// This is for internal use only.
        /// There is no guarantee that this property will be supported in the future.
        /// </summary>
        [PublicAPI]
        public object UserData { get; set; }

        /// <summary>
        /// HTTP headers passed by a client with the initial HTTP init call.
        /// Only available for HTTP-based clients.
        /// </summary>
        [PublicAPI]
        public System.Net.WebHeaderCollection HttpHeaders { get; private set; }


        /// <summary>
        /// Used for V3 protocol
        /// </summary>
        [PublicAPI]
        public InitV3Response InitResponse { get; set; }
        [PublicAPI]
        public bool IsInitV3Used
        {
            get { return this.initRequestData != null; }
        }

        [PublicAPI]
        public NetworkProtocolType NetworkProtocol
        {
            get
            {
                return PeerBase.PeerTypeToNetworkProtocolType(this.PhotonPeer.GetPeerType());
            }
        }

        [PublicAPI]
        public PeerType PeerType
        {
            get { return this.PhotonPeer.GetPeerType(); }
        }

        [PublicAPI]
        public byte ChannelCount { get; internal set; }

        public bool IsRejected { get; private set; }
        /// <summary>
        /// If it's true, server will hold the response until the condition is cleared (set by RejectWithDelayedResponse() method)
        /// Client will not change its state until response is received.
        /// </summary>

        [PublicAPI]
        public bool IsRejectWithDelayedResponse
        {
            // Only a positive delay counts as delayed. A reject with delay 0 still sets
            // IsRejected, but this stays false.
            get { return this.ResponseDelay > 0; }
        }

        /// <summary>
        /// Delay of response on Operation InitV3 if the form of number of seconds.
        /// after the number elapsed response is sent.
        /// Can be set to short positive value or 0 to wait indefinitely.
        /// </summary>

        [PublicAPI]
        public int ResponseDelay { get; private set; }

        internal IFiber RequestFiber { get; set; }

        internal EncryptionData EncryptionData
        {
            get
            {
                return this.encryptionData;
            }
        }

        /// <summary>
        /// when this flag is set, ini Response will be send to Client only after receiving generated in answer init request from server
        /// </summary>
        /// <remarks>
        /// This flag is needed for clients that can not distinguish commands based on their ID numbers. E.g. Android SDK
        /// </remarks>
        internal bool WebSocketExpectInitRequest { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// This reads RemoteIP, RemotePort, LocalIP and LocalPort, so it also needs PhotonPeer.
        /// </summary>
        public string GetInfoAsString()
        {
            var builder = new StringBuilder();
            builder.AppendFormat("Client info: appId:'{0}',", this.applicationId);
            builder.AppendFormat(" ver:{0}, platformId:{1}, sdkId:{2}", this.clientVersion, this.PlatformId, this.sdkId);
            builder.AppendFormat(" isDebug:{0}, RemoteIp:{1}/{2}", this.ClientUsingDebugLib, this.RemoteIP, this.RemotePort);
            builder.AppendFormat(" Local Ip:{0}/{1}, Use IPv6:{2}", this.LocalIP, this.LocalPort, this.SourceUsingIPv6);
            return builder.ToString();
        }

        /// <summary>
        /// Only v1.3.4 UDP peer supports this feature. Other ports will ignore errorCode and debugMsg
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="debugMsg"></param>
        [PublicAPI]
        public void RejectWithDelayedResponse(short errorCode = NotReadyErrorCode, string debugMsg = "Server is not ready to accept clients. Wait and reconnect", int responseDelay = 0)
        {
            // A negative delay throws before any state changes, so a failed call leaves the
            // response and IsRejected untouched.
            if (responseDelay < 0)
            {
                throw new ArgumentException("Value should 0 or greater", "responseDelay");
            }
            this.InitResponse.ErrorCode = errorCode;
            this.InitResponse.DebugString = debugMsg;
            this.ResponseDelay = responseDelay;
            this.IsRejected = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// V3 requests parse the raw init bytes first, which hold the app id; the app id check
        /// follows for every request.
        /// </summary>
        internal bool HandleInitRequest(ApplicationBase application)
        {
            if (this.IsInitV3Used && !this.HandleInitRequestV3(application))
            {
                return false;
            }

            return this.ValidateAppId();
        }

        /// <summary>
        /// An empty or null id passes.
        /// </summary>
        private bool ValidateAppId()
        {
            if (string.IsNullOrEmpty(this.applicationId))
            {
                return true;
            }

            int appIdLength = this.applicationId.Length;
            // Ids longer than 256 characters are refused.
            if (appIdLength > MaximumApplicationIdLength)
            {
                log.Warn("AppId Validation: Too long app id: " + this.applicationId.Substring(0, Math.Min(appIdLength, 512)) + "...");
                return false;
            }

            for (var i = 0; i < appIdLength; i++)
            {
                var ch = this.applicationId[i];
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. '_'
                // and '-' are the only other characters allowed.
                if (!char.IsLetterOrDigit(ch) && (ch != '_') && (ch != '-'))
                {
                    log.Warn("AppId Validation: app id contains invalid characters: " + this.applicationId.Substring(0, Math.Min(appIdLength, 512)) + "...");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles the init request from a client or a load balancer.
        /// </summary>
        /// <remarks>
        /// Format of init message
        /// header  - TypeOfOperation(byte), Operation code(byte), atts count(int16)(should be equal 3)
        /// 
        /// first att - Init command flags(int16) 
        ///     bit 1: if set - protocol is encrypted, encrypted flag should be set if there are authToken
        ///     other bits should be 0
        /// second att - appName, string
        /// third att - auth token(not encrypted), which contains parameters needed to encrypt and decrypt dictionary
        /// last att - dictionary with params, after encryption flag is set this should be data type, not dictionary
        /// </remarks>
        /// <param name="application">Instance of application handling the request</param>
        /// <returns>True, if the request was handled successful</returns>
        private bool HandleInitRequestV3(ApplicationBase application)
        {
            const int initFlagsPosition = 1;
            var init = this.initRequestData;

            // Flags are a big-endian 16-bit value in bytes 1 and 2, so the bytes 0x00 0x01 give 1.
            var flags = (InitV3Handler.InitV3Flags)(short)(init[initFlagsPosition] << 8 | init[initFlagsPosition + 1]);                                   //read flags            
            var encrypted = flags.HasFlag(InitV3Handler.InitV3Flags.EncryptionFlag);

            string errorMsg;
            const int appNameLengthPosition = 10;

            // The app name length is a single byte, so a name holds at most 255 bytes of UTF-8.
            var appNameLen = init[appNameLengthPosition];
            // A name length that would leave no byte after the name is refused. With 20 bytes of
            // data, a length of 9 or more fails, because 20 - 10 - 1 = 9.
            if (appNameLen >= init.Length - appNameLengthPosition - 1)
            {
                this.InitResponse.DebugString = "app name length exceeds data length";
                log.WarnFormat("InitV3: Error app name length ({0}) exceeds data length:{1}. clientVer:{2}, sdkId:{3}, data:{4}", appNameLen, init.Length, this.clientVersion, this.sdkId, BitConverter.ToString(init, 0, Math.Min(UseVerbosityUpToLength, init.Length)));
                return false;
            }

            var dictOffset = appNameLengthPosition + 1;
            if (appNameLen > 0)
            {
                // The name starts right after its length byte. It replaces the empty id set by the
                // byte-array constructor; a zero length keeps that empty id.
                this.applicationId = System.Text.Encoding.UTF8.GetString(init, appNameLengthPosition + 1, appNameLen);
                dictOffset = appNameLengthPosition + 1 + appNameLen;
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("InitV3: connection to app:'{0}'. clientVer:{1}, sdkId:{2}", this.applicationId, this.clientVersion, this.sdkId);
                }
            }

            // The token length is a big-endian unsigned 16-bit value, so a token can be up to
            // 65535 bytes. The bytes 0x01 0x00 give 256.
            var tokenLen = (ushort)(init[dictOffset] << 8 | init[dictOffset + 1]);       // token goes after AppName   
            dictOffset += 2;

            // Encrypted setup data can only be read with parameters carried in the token. The
            // encryption flag without a token is therefore refused before any decryption is tried.
            if (tokenLen == 0 && encrypted)
            {
                this.InitResponse.DebugString = "Encryption flag is set, but there is no token in request";
                log.WarnFormat("InitV3: encryption flag is set, but there is no token in request. flags:{0}, clientVer:{1}, sdkId:{2}, data:{3}", flags, this.clientVersion, this.sdkId, BitConverter.ToString(init, 0, Math.Min(UseVerbosityUpToLength, init.Length)));
                return false;
            }

            // The token must leave at least one byte for the dictionary. With 40 bytes of data and
            // the token starting at offset 30, a length of 10 or more fails.
            if (tokenLen >= init.Length - dictOffset)
            {
                this.InitResponse.DebugString = "token length exceeds data length";
                log.WarnFormat("InitV3: Error token length ({0}) exceeds data length:{1}. clientVer:{2}, sdkId:{3}, data:{4}", tokenLen, init.Length, this.clientVersion, this.sdkId, BitConverter.ToString(init, 0, Math.Min(UseVerbosityUpToLength, init.Length)));
                return false;
            }

            if (tokenLen > 0)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("InitV3: there is token in init request:offset:{0}, len:{1}. clientVer:{2}, sdkId:{3}", dictOffset + 1, tokenLen, this.clientVersion, this.sdkId);
                }

                // The token is handled before the dictionary because it fills encryptionData,
                // which DecryptInitDictionary reads. It also moves dictOffset past the token.
                if (!this.HandleToken(application, init, ref dictOffset, tokenLen, encrypted, out errorMsg))
                {
                    this.InitResponse.DebugString = errorMsg;
                    return false;
                }
            }


            Dictionary<byte, object> dict;
            if (encrypted)
            {
                // This is reached only after HandleToken succeeded with the encryption flag set,
                // and that requires encryptionData to have been stored.
                if (!this.DecryptInitDictionary(init, dictOffset, init.Length - dictOffset, out dict))
                {
                    return false;
                }
            }
            else
            {
                // Unencrypted setup data is parsed in place, from dictOffset to the end, using the
                // custom type cache and the inbound controller.
                if (!this.protocol.TryParse(init, dictOffset, init.Length - dictOffset, out object parsedObject, out errorMsg, new SerializeSetup(CustomTypeCache.Instance, Photon.SocketServer.Protocol.InboundController)))
                {
                    log.WarnFormat("InitV3: failed to parse dictionary data. protocol:{0}, clientVer:{1}, sdkId:{2}, offset:{3}, errorMsg:'{5}', data:{4}", this.protocol.ProtocolType, this.clientVersion, this.sdkId, dictOffset, BitConverter.ToString(init, 0, Math.Min(UseVerbosityUpToLength, init.Length)), errorMsg);
                    this.InitResponse.DebugString = errorMsg;
                    return false;
                }
                // Any other parsed type, including a dictionary with other key or value types, is
                // rejected.
                dict = parsedObject as Dictionary<byte, object>;
                if (dict == null)
                {
                    this.InitResponse.DebugString = "Init request payload is not Dictionary<byte, object>";
                    log.WarnFormat("Unknown type of init object. {0}. clientVer:{1}, sdkId:{2}, data:{3}", parsedObject.GetType(), this.clientVersion, this.sdkId, BitConverter.ToString(init, 0, Math.Min(UseVerbosityUpToLength, init.Length)));
                    return false;
                }
            }
            // The dictionary is applied only after every length, token and decryption check has
            // passed.
            if (!this.FillInitRequestFromDictionary(dict, out errorMsg))
            {
                this.InitResponse.DebugString = errorMsg;
                return false;
            }
            return true;
        }

        private bool HandleToken(ApplicationBase application, byte[] data, ref int offset, ushort length, bool encrypted, out string errorMsg)
        {
            // The application decrypts the token, and a null result means failure. When decData is
            // not null, it carries the encryption parameters for the rest of the setup data.
            this.DecryptedAuthToken = application.DecryptAuthTokenInternal(this, 
                data, offset, length, out Dictionary<byte, object> decData, out errorMsg);
            if (this.DecryptedAuthToken == null)
            {
                errorMsg = $"InitV3: Failed to decrypt token. errorMsg:{errorMsg}";
                // Both failure warnings go through handleTokenLogGuard so that repeated bad
                // handshakes are throttled in the log.
                log.Warn(handleTokenLogGuard, $"InitV3: Failed to decrypt token. errorMsg:{errorMsg} clientVer:{this.clientVersion}, sdkId:{this.sdkId}, data:{BitConverter.ToString(data, offset, length)}");
                return false;
            }

            // Encrypted setup data without encryption parameters from the token cannot be
            // decrypted, so it fails here.
            if (encrypted)
            {
                if (decData == null)
                {
                    errorMsg = "InitV3: init data are encrypted but we did not get encryption params from token.";
                    log.Warn(handleTokenLogGuard, $"InitV3: init data are encrypted but we did not get encryption params from token. clientVer:{this.clientVersion}, sdkId:{this.sdkId}, data:{BitConverter.ToString(data, offset, length)}");
                    return false;
                }
            }

            // The offset moves past the token only after decryption succeeded. On any earlier
            // failure it stays at the token start.
            offset += length;

            // Encryption parameters are validated and kept even when the setup data is plain. An
            // invalid set fails the handshake in both cases.
            if (decData != null)
            {
                var encData = new EncryptionData(this.protocol, decData);
                if (!encData.IsValid)
                {
                    errorMsg = $"InitV3: EncryptionData is invalid. errorMsg:{encData.GetErrorMessage()}";
                    log.Warn(handleTokenLogGuard, errorMsg);
                    return false;
                }
                // Only a valid set is stored; otherwise encryptionData keeps its previous value.
                this.encryptionData = encData;
            }

            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Decrypts the first data and deserializes it
        /// </summary>
        private bool DecryptInitDictionary(byte[] init, int offset, int len, out Dictionary<byte, object> initDict)
        {
            // The mode comes from the encryption parameters taken from the token.
            switch ((EncryptionModes)this.encryptionData.EncryptionMode)
            {
                case EncryptionModes.PayloadEncryption:
                    {
                        // Payload encryption decrypts all remaining bytes with the shared secret
                        // and has no HMAC to check.
                        var enc = new RijndaelCryptoProvider(this.encryptionData.EncryptionSecret);
                        var plainData = enc.Decrypt(init, offset, len);
                        return this.ProcessPlainData(plainData, init, out initDict);
                    }
                case EncryptionModes.DatagramEncryption:
                case EncryptionModes.DatagramEncryptionGCM:
                case EncryptionModes.DatagramEncryptionWithRandomInitialNumbers:
                    {
                        var dec = new Decryptor();
                        dec.Init(this.encryptionData.EncryptionSecret, this.encryptionData.AuthSecret);
                        // The HMAC is checked over the full length, signature included, before
                        // anything is decrypted, so altered data is refused undecrypted.
                        if (!dec.CheckHMAC(init, offset, len))
                        {
                            this.InitResponse.DebugString = "InitV3: Init data have invalid HMAC";
                            initDict = null;
                            log.WarnFormat("Init data has invalid HMAC. data:{0}", BitConverter.ToString(init, 0, Math.Min(UseVerbosityUpToLength, init.Length)));
                            return false;
                        }

                        // The last 32 bytes are the HMAC signature and are left out of decryption.
                        // With 80 bytes remaining, 48 are decrypted.
                        var plainData = dec.DecryptBufferWithIV(init, offset, len - HmacSignatureLength);
                        return this.ProcessPlainData(plainData, init, out initDict);

                    }
                default:
                    {
                        var msg = string.Format("InitV3: Unexpected value for encryption mode {0}", (EncryptionModes)this.encryptionData.EncryptionMode);
                        initDict = null;
                        // An unknown mode rejects the client with error -18 and no delay, so
                        // IsRejectWithDelayedResponse stays false.
                        this.RejectWithDelayedResponse(InvalidAuthenticationErrorCode, msg, 0);
                        log.Warn(msg);
                        return false;
                    }
            }
        }

        private bool ProcessPlainData(byte[] plainData, byte[] initialData, out Dictionary<byte, object> initDict)
        {
            initDict = null;
            // A null result from the decryptor is treated as failed decryption.
            if (plainData == null)
            {
                this.InitResponse.DebugString = "Failed to decrypt data";
                log.WarnFormat("Failed to parse init data. clientVer:{0}, sdkId:{1}, data:{2}", this.clientVersion, this.sdkId, BitConverter.ToString(initialData, 0, Math.Min(UseVerbosityUpToLength, initialData.Length)));
                return false;
            }

            // Decrypted data is parsed from offset 0 with a default SerializeSetup, not the
            // custom-type setup used on the unencrypted path.
            if (!this.protocol.TryParse(plainData, 0, plainData.Length, out object plainObject, out string errorMsg, default(SerializeSetup)))
            {
                this.InitResponse.DebugString = "Failed to parse init data. errorMsg:" + errorMsg;
                log.WarnFormat("Failed to parse init data. errorMsg:{1}, data:{0}", BitConverter.ToString(plainData, 0, Math.Min(UseVerbosityUpToLength, plainData.Length)), errorMsg);
                return false;
            }

            // Only a Dictionary<byte, object> is accepted as setup data.
            if (!(plainObject is Dictionary<byte, object> dict))
            {
                this.InitResponse.DebugString = $"Init data has invalid type. Expected Dictionary<byte, object>. got:{plainObject.GetType()}";
                log.WarnFormat(this.InitResponse.DebugString);
                return false;
            }

            initDict = dict;
            return true;
        }

        /// <summary>
        /// Only the CustomObject key is read. A missing key is not an error and leaves InitObject
        /// unset, and this method always returns true.
        /// </summary>
        private bool FillInitRequestFromDictionary([NotNull]IDictionary<byte, object> dictionary, out string errorMsg)
        {
            errorMsg = string.Empty;

            // Init dictionary data
            if (dictionary.TryGetValue(InitV3Parameters.CustomObject, out object initData))
            {
                this.InitObject = initData;
            }

            return true;
        }

        /// <summary>
        /// The type check is exact, so a value of a derived type fails. On failure, value is left
        /// unchanged.
        /// </summary>
        private bool GetDictionaryValue<T>(IDictionary<byte, object> dic, byte id, [CanBeNull]ref T value, out string errorMsg)
        {
            errorMsg = string.Empty;
            if (!dic.TryGetValue(id, out object v))
            {
                errorMsg = string.Format("Can not find key with id:{0}", id);
                return false;
            }

            if (v.GetType() != typeof(T))
            {
                errorMsg = string.Format("Key with id:{0} has unexpected type. Expected:{1}, got:{2}", id, typeof(T), v.GetType());
                return false;
            }

            value = (T)v;
            return true;
        }

        #endregion
    }

    /// <summary>
    /// <para>
    /// Defines the data contained in the InitV3 packet.
    /// </para>
    /// </summary>
    internal class InitV3Parameters
    {
        /// <summary>
        /// <para>
        /// Object passed by client on InitV3 operation. Can be used for authentication.
        /// </para>
        /// </summary>
        public const byte CustomObject = 0;

        /// <summary>
        /// <para>
        /// Debug information key.
        /// </para>
        /// </summary>
        public const byte DebugInfo = 1;
    }

    /// <summary>
    /// <para>
    /// Response parameters that are delivered to the peer that sent the InitV3 method request (if sent over Photon protocol v3).
    /// </para>
    /// </summary>
    public class InitV3Response
    {
        public short ErrorCode { get; set; }
        public string DebugString { get; set; }
        /// <summary>
        /// <para>
        /// Optional custom object returned to the client.
        /// </para>
        /// </summary>
        public Object ResponseObject { get; set; }
    }

    /// <summary>
    /// Defines an operation request to a server.
    /// </summary>
    public sealed class OperationRequest
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationRequest" /> class while taking
        /// the given parameters into account.
        /// </summary>
        /// <param name = "operationCode">The operation code.</param>
        /// <param name = "dataContract">The data contract.</param>
        public OperationRequest(byte operationCode, object dataContract)
        {
            this.OperationCode = operationCode;
            // dataContract is typed object here, so the object overload of SetParameters runs even
            // when a dictionary is passed.
            this.SetParameters(dataContract);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationRequest" /> class while taking
        /// the given parameters into account.
        /// </summary>
        /// <param name = "operationCode">The operation code.</param>
        /// <param name = "parameters">The parameters.</param>
        public OperationRequest(byte operationCode, Dictionary<byte, object> parameters)
        {
            this.OperationCode = operationCode;
            this.Parameters = parameters;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationRequest" /> class while taking
        /// the given parameters into account.
        /// </summary>
        /// <param name = "operationCode">The operation code.</param>
        public OperationRequest(byte operationCode)
        {
            this.OperationCode = operationCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationRequest" /> class.
        /// </summary>
        public OperationRequest()
        {
        }

        #endregion

        #region Public Indexers

        /// <summary>
        /// Gets or sets a single parameter of the <see cref = "OperationRequest" /> by a parameter key.
        /// </summary>
        /// <param name = "parameterKey">The parameter key.</param>
        /// <returns>The parameter.</returns>
        public object this[byte parameterKey]
        {
            get
            {
                // Throws if Parameters is null, which it is after the code-only and parameterless
                // constructors.
                return this.Parameters[parameterKey];
            }

            set
            {
                this.Parameters[parameterKey] = value;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the operation code.
        /// </summary>
        /// <value>The operation code.</value>
        public byte OperationCode { get; set; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public Dictionary<byte, object> Parameters { get; set; }

        public Photon.SocketServer.Rpc.Protocols.RequestMetaData RequestMetaData { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the operation parameters while taking the given parameters
        /// into account.
        /// </summary>
        /// <param name="dataContract">The 
        /// with data contract attributes
        /// which are used to map a .NET object to operation parameters.
        /// </param>
        public void SetParameters(object dataContract)
        {
            // Null clears Parameters. Otherwise the object's DataMember-marked members are mapped
            // into a new dictionary.
            this.Parameters = dataContract == null ? null : 
                ObjectDataMemberMapper.GetValues<DataMemberAttribute>(dataContract);
        }

        /// <summary>
        /// /// Sets the operation parameters while taking the given parameters
        /// into account.
        /// </summary>
        /// <param name="parameters">Parameter dictionary.</param>
        public void SetParameters(Dictionary<byte, object> parameters)
        {
            this.Parameters = parameters;
        }

        #endregion
    }

    /// <summary>
    /// Defines an operation response as a response to an operation request by
    /// the server.
    /// </summary>
    public sealed class OperationResponse
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationResponse" /> class.
        /// </summary>
        public OperationResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationResponse" /> class while taking the passed parameters
        /// into account.
        /// </summary>
        /// <param name = "operationCode">The operation code.</param>
        public OperationResponse(byte operationCode)
        {
            this.OperationCode = operationCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationResponse" /> class while taking the passed parameters
        /// into account.
        /// </summary>
        /// <param name = "operationCode">The operation code.</param>
        /// <param name = "dataContract">The data contract.</param>
        public OperationResponse(byte operationCode, object dataContract)
        {
            this.OperationCode = operationCode;
            // dataContract is typed object here, so the object overload of SetParameters runs even
            // when a dictionary is passed.
            this.SetParameters(dataContract);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "OperationResponse" /> class while taking the passed parameters
        /// into account.
        /// </summary>
        /// <param name = "operationCode">The operation code.</param>
        /// <param name = "parameters">The parameters.</param>
        public OperationResponse(byte operationCode, Dictionary<byte, object> parameters)
        {
            this.OperationCode = operationCode;
            this.Parameters = parameters;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the debug message that is normally populated when something went wrong.
        /// </summary>
        public string DebugMessage { get; set; }

        /// <summary>
        /// Gets or sets the operation code.
        /// </summary>
        /// <value>The operation code.</value>
        public byte OperationCode { get; set; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public Dictionary<byte, object> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the return code.
        /// </summary>
        /// <value>The return code.</value>
        public short ReturnCode { get; set; }

        #endregion

        #region Public Indexers

        /// <summary>
        /// Gets or sets a single parameter of the operation response by a parameter key.
        /// </summary>
        /// <param name = "parameterKey">The parameter key.</param>
        /// <returns>The parameter.</returns>
        public object this[byte parameterKey]
        {
            get
            {
                // Throws if Parameters is null, which it is after the parameterless and code-only
                // constructors.
                return this.Parameters[parameterKey];
            }

            set
            {
                this.Parameters[parameterKey] = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the operation response parameters while taking the given parameters
        /// into account.
        /// </summary>
        /// <param name="dataContract">The 
        /// with data contract attributes
        /// which are used to map a .NET object to operation response parameters.
        /// </param>
        public void SetParameters([CanBeNull]object dataContract)
        {
            // Null clears Parameters. Otherwise the object's DataMember-marked members are mapped
            // into a new dictionary.
            this.Parameters = dataContract == null ? null : 
                ObjectDataMemberMapper.GetValues<DataMemberAttribute>(dataContract);
        }

        /// <summary>
        /// Sets the operation response parameters while taking the given 
        /// dictionary into account.
        /// </summary>
        /// <param name="parameters">The parameters dictionary.</param>
        public void SetParameters([CanBeNull]Dictionary<byte, object> parameters)
        {
            this.Parameters = parameters;
        }
        #endregion
    }
}
