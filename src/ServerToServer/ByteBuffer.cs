/*
 * Fills a fixed-size byte array from successive input chunks. Each Read call copies only as many
 * bytes as are still missing and returns that number, so the caller can tell how much of the chunk
 * was used. Complete turns true once the array is full.
 */
namespace Photon.SocketServer.ServerToServer
{
    using System;

    internal class ByteBuffer
    {
        readonly byte[] binaryData;

        public ByteBuffer(int size)
        {
            this.BytesRead = 0;
            this.binaryData = new byte[size];
        }

        public byte[] Buffer
        {
            get
            {
                return this.binaryData;
            }
        }

        public int BytesRead { get; private set; }

        public bool Complete
        {
            get
            {
                // A buffer created with size 0 reports complete at once.
                return this.BytesRead == Size;
            }
        }

        public int Size
        {
            get
            {
                return this.binaryData.Length;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Example: with Size 6 and BytesRead 4, missing is 2. With offset 2 and count 10,
            // available is 8, so 2 bytes are copied and 2 is returned.
            int missing = this.binaryData.Length - this.BytesRead;
            int available = count - offset;
            if (available >= missing)
            {
                System.Buffer.BlockCopy(buffer, offset, this.binaryData, this.BytesRead, missing);
                this.BytesRead += missing;
                return missing;
            }
            else
            {
                System.Buffer.BlockCopy(buffer, offset, this.binaryData, this.BytesRead, available);
                this.BytesRead += available;
                return available;
            }
        }
    }
}
