namespace Photon.SocketServer
{
	using System.Collections.Generic;

	using Photon.SocketServer.Rpc;

	/// <summary>
	/// the result of serializing an event to localize data by certain protocol, to not do
	/// the serialization for each target peer but only once per event. Usage is optional
	/// but recommended when sending an event to multiple targets.
	/// </summary>
	public sealed class SerializedEventData : IEventData
	{
		/// <summary>
		/// Serialization happens once in the constructor; later changes to Parameters are not
		/// reflected in Data.
		/// </summary>
		private readonly IEventData eventData;
		private readonly IRpcProtocol rpcProtocol;
		private readonly byte[] serializedData;

		public SerializedEventData(IEventData eventData, IRpcProtocol rpcProtocol, SerializeSetup setup)
		{
			this.eventData = eventData;
			this.rpcProtocol = rpcProtocol;
			// The event is serialized eagerly so sending to many peers with the same protocol
			// reuses one byte array.
			this.serializedData = eventData.Serialize(rpcProtocol, setup);
		}

		internal SerializedEventData(IEventData eventData, IRpcProtocol rpcProtocol, byte[] data)
		{
			this.eventData = eventData;
			this.rpcProtocol = rpcProtocol;
			this.serializedData = data;
		}

		public byte Code
		{
			get
			{
				return this.eventData.Code;
			}
		}

		public IEventData EventData
		{
			get
			{
				return this.eventData;
			}
		}

		public Dictionary<byte, object> Parameters
		{
			get
			{
				return this.eventData.Parameters;
			}
		}

		public object this[byte parameterKey]
		{
			get
			{
				return this.Parameters[parameterKey];
			}

			set
			{
				// Writes go to the wrapped event's dictionary, not to the cached bytes.
				this.Parameters[parameterKey] = value;
			}
		}

		public IRpcProtocol Protocol
		{
			get
			{
				return this.rpcProtocol;
			}
		}

		public byte[] Data
		{
			get
			{
				return this.serializedData;
			}
		}

		public byte[] Serialize(IRpcProtocol protocol, SerializeSetup setup)
		{
			// The cache is reused only for the identical protocol instance (reference equality);
			// any other protocol reserializes, and the setup argument is ignored on a cache hit.
			return protocol == this.rpcProtocol ? this.serializedData : this.eventData.Serialize(protocol, setup);
		}
	}
}
