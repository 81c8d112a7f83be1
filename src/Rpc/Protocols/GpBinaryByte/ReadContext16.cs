/*
 * Holds the mutable state passed through one binary read, namely the reader, caches, controller,
 * metadata, limits and error details. It is a ref struct, so it lives only on the stack. The
 * readonly fields are fixed at construction, and the remaining fields change as reading goes on.
 */
namespace Photon.SocketServer.Rpc.Protocols.GpBinaryByte
{
	using ExitGames.IO;

	public ref struct ReadContext16
	{
		public readonly IBinaryReader Reader;

		public readonly CustomTypeCache PrivateCustomTypeCache;

		public readonly InboundController InboundController;

		public RequestMetaData MetaData;
		public ParameterMetaData ParamMetaData;

		public bool CollectSubTypesMetaData;
		public bool ReadingStringArray;

		public int ParameterMaxElementsCount;
		public int ParameterMaxSize;

		public short ErrorCode;
		public string ErrorMessage;

		public ReadContext16(IBinaryReader binaryReader, SerializeSetup setup)
		{
			this.Reader = binaryReader;
			this.PrivateCustomTypeCache = setup.PrivateCustomTypeCache;
			// Falls back to the shared Protocol.InboundController when the setup supplies none.
			this.InboundController = setup.InboundController ?? Protocol.InboundController;

			this.MetaData = new RequestMetaData();
			this.ParamMetaData = null;

			this.CollectSubTypesMetaData = false;
			this.ReadingStringArray = false;

			// Both limits start at int.MaxValue, so they are effectively unbounded until something
			// lowers them.
			this.ParameterMaxElementsCount = int.MaxValue;
			this.ParameterMaxSize = int.MaxValue;

			// A code of 0 and an empty message are the starting state before any error is
			// recorded.
			this.ErrorCode = 0;
			this.ErrorMessage = string.Empty;
		}
	}
}
