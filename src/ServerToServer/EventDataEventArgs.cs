using System;

namespace Photon.SocketServer.ServerToServer
{
	/// <summary>
	/// Event arguments containing <see cref="IEventData"/> and <see cref="SendParameters"/>. This is a mutable class.
	/// </summary>
	public class EventDataEventArgs : EventArgs
	{
		/// <summary>
		/// Both values are fixed at construction; SendParameters is a struct, so the getter returns
		/// a copy.
		/// </summary>
		private readonly IEventData eventData;
		private readonly SendParameters sendParameters;

		/// <summary>
		/// Initializes a new instance of the <see cref="EventDataEventArgs"/> class.
		/// </summary>
		/// <param name="eventData">Event data.</param>
		/// <param name="sendParameters">Send parameters.</param>
		public EventDataEventArgs(IEventData eventData, SendParameters sendParameters)
		{
			// No null check; a null event data is stored as given.
			this.eventData = eventData;
			this.sendParameters = sendParameters;
		}

		/// <summary>
		/// Gets the <see cref="IEventData"/>.
		/// </summary>
		/// <value>The <see cref="IEventData"/>.</value>
		public IEventData EventData
		{
			get
			{
				return this.eventData;
			}
		}

		/// <summary>
		/// Gets the <see cref="SendParameters"/>.
		/// </summary>
		/// <value>The <see cref="SendParameters"/>.</value>
		public SendParameters SendParameters
		{
			get
			{
				return this.sendParameters;
			}
		}
	}
}
