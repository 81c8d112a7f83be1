namespace Photon.SocketServer
{
	using PhotonHostRuntimeInterfaces;

	/// <summary>
	/// Describes the compression and encryption features and channel that should be used to send the operation response.
	/// </summary>
	public struct SendParameters
	{
		/// <summary>
		/// Gets or sets the ChannelId which should be used to send the response.
		/// </summary>
		/// <value>The channel id.</value>
		/// <remarks>Photon allow 7 unreliable + 7 reliable channels, by default 2 of them are reserved for system (one of them for PeerControl). The use value is in range 0..6.</remarks>
		public byte ChannelId { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the event should be encrypted. If Unreliable is set to false, this property is ignored.
		/// </summary>
		/// <value><c>true</c> if encrypted; otherwise, <c>false</c>.</value>
		public bool Encrypted { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the message is sent immediately
		/// </summary>
		/// <remarks>Default: false - messages will be accumulated and send in next interval (depending on server config) </remarks>
		public bool Flush { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether Unreliable was set to true.
		/// </summary>
		/// <remarks>If reliable delivery is desired, value must be false.</remarks>
		/// <value><c>true</c> if Unreliable; otherwise, <c>false</c>.</value>
		public bool Unreliable
		{
			get
			{
				// Both reliable modes count as reliable; every other delivery mode reads as
				// unreliable here.
				return DeliveryMode != DeliveryMode.Reliable && DeliveryMode != DeliveryMode.ReliableUnsequenced;
			}

			set
			{
				// Setting false always yields plain Reliable, so a ReliableUnsequenced value is
				// lost on a round trip through this setter.
				this.DeliveryMode = value ? DeliveryMode.UnReliable : DeliveryMode.Reliable;
			}
		}

		/// <summary>
		/// The Delivery mode (reliability and sequencing) of the respective request/operation response
		/// </summary>
		public DeliveryMode DeliveryMode { get; set;  }

		// make sure this do not break because of future changes in reliability values
		internal static MessageReliablity ToMessageReliability(Photon.SocketServer.DeliveryMode mode)
		{
			// The managed UnReliable maps to the unmanaged unsequenced value; other values pass
			// through by numeric cast, so the two enums must keep matching numbers.
			if (mode == DeliveryMode.UnReliable)
			{
				return (MessageReliablity)DeliveryMode.UnReliableUnsequenced;
			}

			return (MessageReliablity)mode;
		}

		// make sure this do not break because of future changes in reliability values
		internal static Photon.SocketServer.DeliveryMode ToDeliveryMode(MessageReliablity reliablity)
		{
			// Inverse of ToMessageReliability: unsequenced unreliable comes back as UnReliable, so
			// the two conversions round-trip for that case.
			if (reliablity == MessageReliablity.UnreliableUnsequenced)
			{
				return DeliveryMode.UnReliable;
			}

			return (Photon.SocketServer.DeliveryMode)reliablity;
		}
	}
}
