/*
 * Holds size bookkeeping for a parsed request: RequestMetaData keeps the total request size, an
 * optional whole-parameter entry and a list of per-parameter entries keyed by parameter id, which
 * its byte indexer reads and writes.
 */
using System.Collections.Generic;

namespace Photon.SocketServer.Rpc.Protocols
{
    public class ParameterMetaData
    {
        public int DataSize;
        public Dictionary<object, KeyValuePair<int, int>> SubtypeMetaData;
    }
    public class RequestMetaData
    {
        public int RequestDataSize;
        public ParameterMetaData ParamMetaData;
        public List<KeyValuePair<byte, ParameterMetaData>> ParametersMetaData;
        internal byte[] originalData;

        public ParameterMetaData this[byte paramId]
        {
            get
            {
                if (ParametersMetaData == null)
                {
                    return null;
                }

                // Find returns a default pair when no entry has this id, and that pair's Value is
                // null, so a missing id also yields null.
                return ParametersMetaData.Find(kv => kv.Key == paramId).Value;
            }

            set {
                if (ParametersMetaData == null)
                {
                    ParametersMetaData = new List<KeyValuePair<byte, ParameterMetaData>>();
                }

                // Replacing in place keeps at most one entry per id and preserves the order in
                // which ids were first set.
                int index = ParametersMetaData.FindIndex(0, kv => kv.Key == paramId);
                KeyValuePair<byte, ParameterMetaData> kv = new KeyValuePair<byte, ParameterMetaData>(paramId, value);

                if (index == -1)
                {
                    ParametersMetaData.Add(kv);
                }
                else
                {
                    ParametersMetaData[index] = kv;
                }
            }
        }
    }
}
