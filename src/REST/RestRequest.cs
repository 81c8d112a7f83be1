/*
 * Holds one parsed request: the verb, the absolute URI, the lower-cased headers, and the whole
 * received buffer together with the offset where the body starts. The properties are only set by
 * the internal constructor.
 */
namespace Photon.SocketServer.REST
{
	using System;
	using System.Collections.Generic;

	using Photon.SocketServer.Annotations;

	public class RestRequest
	{
		internal RestRequest(byte[] data, Uri uri, Dictionary<string, string> headers, int startData, string httpVerb)
		{
			this.PlainBytes = data;
			this.Uri = uri;
			this.Headers = headers;
			this.Verb = httpVerb;
			this.RequestDataOffset = startData;
		}

		[PublicAPI]
		public string Verb { get; private set; }

		[PublicAPI]
		public byte[] PlainBytes { get; private set; }

		[PublicAPI]
		public int RequestDataOffset { get; private set; }

		/// <summary>
		/// Spans from the body offset to the end of the buffer, without copying. For example, a
		/// 100-byte buffer with offset 60 gives 40 bytes, and a request with nothing after the
		/// blank line gives a count of 0.
		/// </summary>
		[PublicAPI]
		public ArraySegment<byte> RequestData { get { return new ArraySegment<byte>(this.PlainBytes, this.RequestDataOffset, this.PlainBytes.Length - this.RequestDataOffset); } }

		[PublicAPI]
		public Uri Uri { get; private set; }

		[PublicAPI]
		public Dictionary<string, string> Headers { get; private set; }
	}
}
