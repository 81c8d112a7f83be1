/*
 * Sets limits for inbound traffic from a peer, checks requests against them, and parses the fixed
 * fields of an InitV3 header. InboundController maps a contiguous range of operation codes onto an
 * array of per-operation limits. Each operation can also hold per-parameter settings, indexed by
 * parameter code minus ParamsStart. The Setup methods fill these limits; CheckOperationLimits and
 * CheckMessageLimits test one request against counters held in a PeerMetaDataContext, and
 * CheckAndLogOperationLimitsViolations reports the maxima those counters reached.
 * SetupParamMetaData copies the per-parameter limits and metadata choices into a read context, and
 * InitV3Handler picks the registered protocol named in the header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.SocketServer.Annotations;
using Photon.SocketServer.Diagnostics;

namespace Photon.SocketServer.Rpc.Protocols
{
    #pragma warning disable 1591

    internal static class GlobalProtocolTraits
    {
        public const int MAX_DEPTH = 32;

        public const int MAX_OBJECTS = 1048576;

        public static void CheckDepth(int depth)
        {
            // Depth may reach MAX_DEPTH + 1, so depth 33 passes and depth 34 throws.
            if (depth > MAX_DEPTH + 1)
            {
                throw new InvalidDataException(string.Format("can not serialize data. we allow only {0} nesting levels", MAX_DEPTH));
            }
        }

        public static void CheckMaxObject(int count)
        {
            // The count must stay below MAX_OBJECTS, so 1048575 passes and 1048576 throws.
            if (count >= MAX_OBJECTS)
            {
                throw new InvalidDataException(string.Format("can not deserialize data. we allow only {0} object instances", MAX_OBJECTS));
            }
        }
    }

    /// <summary>
    /// SetupOperationParameter stores one of these for a single parameter. MetaDataAction is one of
    /// InboundController's PROVIDE_* values, and SetupParamMetaData copies SizeLimit and CountLimit
    /// into the read context. Both limits default to int.MaxValue.
    /// </summary>
    public readonly struct ParameterData
    {
        public readonly byte MetaDataAction;

        public readonly int SizeLimit;

        public readonly int CountLimit;

        public ParameterData(byte metaDataAction, int sizeLimit = int.MaxValue, int countLimit = int.MaxValue)
        {
            this.MetaDataAction = metaDataAction;
            this.SizeLimit = sizeLimit;
            this.CountLimit = countLimit;
        }
    }

    /// <summary>
    /// SetupOperationLimits applies these per-operation limits. A MsgRate of 0 makes
    /// CheckOperationLimits reject the operation outright, which is why BlockOperation sets all
    /// three values to 0.
    /// </summary>
    public readonly struct OperationLimits
    {
        public readonly int RequestSize;
        public readonly int MsgRate;
        public readonly int DataRate;

        public OperationLimits(int requestSize, int msgRate = int.MaxValue, int dataRate = int.MaxValue)
        {
            // All three values must be non-negative. Zero is allowed because it is the blocked
            // marker.
            if (dataRate < 0) throw new ArgumentOutOfRangeException(nameof(dataRate), "Value should be either equal to 0 or greater equal than 0");
            if (msgRate < 0) throw new ArgumentOutOfRangeException(nameof(msgRate), "Value should be either equal to 0 or greater equal than 0");
            if (requestSize < 0) throw new ArgumentOutOfRangeException(nameof(requestSize), "Value should be greater equal 0");

            this.RequestSize = requestSize;
            this.MsgRate = msgRate;
            this.DataRate = dataRate;
        }

        public static OperationLimits BlockOperation()
        {
            return new OperationLimits(0, 0, 0);
        }
    }

    /// <summary>
    /// SetupMessagesLimits applies these limits to user messages, and unlike OperationLimits the
    /// values are not validated. A MsgRate of 0, as BlockMessages produces, makes
    /// CheckMessageLimits reject every message.
    /// </summary>
    public readonly struct MessagesLimits
    {
        public readonly int RequestSize;
        public readonly int MsgRate;
        public readonly int DataRate;

        public MessagesLimits(int requestSize, int msgRate = int.MaxValue, int dataRate = int.MaxValue)
        {
            this.RequestSize = requestSize;
            this.MsgRate = msgRate;
            this.DataRate = dataRate;
        }

        public static MessagesLimits BlockMessages()
        {
            return new MessagesLimits(0, 0, 0);
        }
    }


    public class InboundController
    {
        /// <summary>
        /// CheckOperationLimits and CheckMessageLimits treat a MsgRate equal to this value as
        /// blocked, and CheckAndLogOperationLimitsViolations skips such operations.
        /// </summary>
        public const int Blocked = 0;

        /// <summary>
        /// CheckAndLogOperationLimitsViolations skips any limit set to this value.
        /// </summary>
        public const int Unlimited = int.MaxValue;

        /// <summary>
        /// protocol will not provide information on parameter (either it have size and number of elements) and will not collect meta data on it
        /// </summary>
        public const byte PROVIDE_NO_INFO = 0;

        /// <summary>
        /// protocol will provide information only on overall size of the parameter
        /// </summary>
        public const byte PROVIDE_SIZE = 1;

        /// <summary>
        /// protocol will provide information on overall size of the parameter and number of elements in a collection
        /// and will collect meta data on size of serialized elements
        /// </summary>
        public const byte PROVIDE_SIZE_OF_SUB_KEYS = 2;

        /// <summary>
        /// Limits for one operation code, stored at index opCode - OpsStart in Operations.
        /// ParametersData stays null until SetupOperationParameter is called for that operation.
        /// </summary>
        public struct OperationSettings
        {
            public int RequestSize;

            public int MsgRate;

            public int DataRate;

            public ParameterData[] ParametersData;

            /// <summary>
            /// Clone uses this constructor. ParametersData gets its own array, so later
            /// SetupOperationParameter calls on either controller leave the other untouched.
            /// </summary>
            internal OperationSettings(in OperationSettings origin)
            {
                this.RequestSize = origin.RequestSize;

                if (origin.ParametersData != null)
                {
                    this.ParametersData = new ParameterData[origin.ParametersData.Length];
                    Array.Copy(origin.ParametersData, this.ParametersData, this.ParametersData.Length);
                }
                else
                {
                    this.ParametersData = null;
                }

                this.MsgRate = origin.MsgRate;
                this.DataRate = origin.DataRate;
            }
        }

        /// <summary>
        /// Null after the parameterless constructor. In that case the setup methods throw, while
        /// the check and metadata methods let every request through.
        /// </summary>
        public OperationSettings[] Operations { get; }

        public byte OpsStart { get; }
        /// <summary>
        /// Each range length is last id minus start id plus one; for example, OpsStart 10 with last
        /// id 20 gives 11 slots.
        /// </summary>
        public int OpsRangeLen { get; }

        public byte ParamsStart { get; }
        public int ParamsRangeLen { get; }


        /// <summary>
        /// CheckMessageLimits reads these three limits. They start unlimited and change only
        /// through SetupMessagesLimits or by being copied in a clone.
        /// </summary>
        public int GpMessagesSizeLimit { get; private set; } = int.MaxValue;

        public int GpMessagesRate { get; private set; } = int.MaxValue;

        public int GpMessagesDataRate { get; private set; } = int.MaxValue;

        /// <summary>
        /// When true, CheckAndLogOperationLimitsViolations builds a report. These four settings
        /// take their initial values from PhotonSettings and Clone does not copy them, so a clone
        /// starts again from the configured defaults.
        /// </summary>
        public bool OnlyLogLimitsViolations { get; set; } =
            Configuration.PhotonSettings.Default.Limits.OnlyLogViolations;

        public int MessageRateLimit { get; set; } = Configuration.PhotonSettings.Default.Limits.MessageRate;

        public int MessageDataRateLimit { get; set; } = Configuration.PhotonSettings.Default.Limits.MessageDataRate;

        public int MaxMessageSizeLimit { get; set; } = Configuration.PhotonSettings.Default.Limits.MaxMessageSize;

        public InboundController()
        {
        }

        /// <summary>
        /// Creates one OperationSettings per op code in the range, with every limit Unlimited and
        /// no parameter data. The parameter range only fixes the length of the ParametersData
        /// arrays created later.
        /// </summary>
        public InboundController(byte opsStartId, byte opsLastId, byte paramsStartId, byte paramsLastId)
        {
            if (opsStartId > opsLastId)
            {
                throw new ArgumentException("opsStartId should be less equal opsLastId");
            }

            if (paramsStartId > paramsLastId)
            {
                throw new ArgumentException("paramsStartId should be less equal paramsLastId");
            }

            // The byte operands are promoted to int, so the full range 0..255 yields 256 without
            // overflow.
            var rangeLen = opsLastId - opsStartId + 1;

            this.Operations = new OperationSettings[rangeLen];

            for (int i = 0; i < rangeLen; i++)
            {
                this.Operations[i].MsgRate = Unlimited;
                this.Operations[i].DataRate = Unlimited;
                this.Operations[i].RequestSize = Unlimited;
            }

            this.OpsStart = opsStartId;
            this.OpsRangeLen = opsLastId - opsStartId + 1;
            this.ParamsStart = paramsStartId;
            this.ParamsRangeLen = paramsLastId - paramsStartId + 1;
        }

        /// <summary>
        /// Copies Operations element by element through the OperationSettings copy constructor. The
        /// range fields are copied only when Operations exists; otherwise they stay at zero.
        /// </summary>
        private InboundController (InboundController origin)
        {
            if (origin.Operations != null)
            {
                this.Operations = new OperationSettings[origin.Operations.Length];

                for (int i = 0; i < this.Operations.Length; i++)
                {
                    this.Operations[i] = new OperationSettings(origin.Operations[i]);
                }                

                this.OpsStart = origin.OpsStart;
                this.OpsRangeLen = origin.OpsRangeLen;

                this.ParamsStart = origin.ParamsStart;
                this.ParamsRangeLen = origin.ParamsRangeLen;
            }
            
            this.GpMessagesRate = origin.GpMessagesRate;
            this.GpMessagesDataRate = origin.GpMessagesDataRate;
            this.GpMessagesSizeLimit = origin.GpMessagesSizeLimit;

        }

        /// <summary>
        /// Example: with ParamsStart 1 and ParamsRangeLen 5, parameterCode 3 goes to slot 2. The
        /// first call for an operation creates its array filled with PROVIDE_NO_INFO and unlimited
        /// entries, so parameters that were never set stay neutral. Throws if the range constructor
        /// was not used or if either code is out of range.
        /// </summary>
        [PublicAPI]
        public void SetupOperationParameter(byte opCode, byte parameterCode, ParameterData pdata)
        {
            if (Operations == null)
            {
                throw new Exception("RegisterRanges is not called or called with wrong parameters. ranges should not be empty");
            }

            if (OutsideOpsRange(opCode, out var opIdx))
            {
                throw new ArgumentOutOfRangeException(nameof(opCode), $"Value should be between {this.OpsStart} and {this.OpsStart + this.OpsRangeLen - 1}");
            }

            if (OutsideParamRange(parameterCode, out var paramIdx))
            {
                throw new ArgumentOutOfRangeException(nameof(parameterCode), $"Value should be between {this.ParamsStart} and {this.ParamsStart + this.ParamsRangeLen - 1}");
            }

            // A ref is required because OperationSettings is a struct; a plain local would be a
            // copy, and the new array would be lost.
            ref var opSettings = ref this.Operations[opIdx];
            
            if (opSettings.ParametersData == null)
            {
                opSettings.ParametersData = new ParameterData[this.ParamsRangeLen];

                for (int i = 0; i < this.ParamsRangeLen; i++)
                {
                    opSettings.ParametersData[i] = new ParameterData(PROVIDE_NO_INFO, Unlimited, Unlimited);
                }
            }

            opSettings.ParametersData[paramIdx] = pdata;
        }

        /// <summary>
        /// Overwrites the three limits of one operation in place and leaves its ParametersData as
        /// it is.
        /// </summary>
        [PublicAPI]
        public void SetupOperationLimits(byte opCode, OperationLimits limits)
        {
            if (Operations == null)
            {
                throw new Exception("RegisterRanges is not called or called with wrong parameters. ranges should not be empty");
            }

            if (OutsideOpsRange(opCode, out var opIdx))
            {
                throw new ArgumentOutOfRangeException(nameof(opCode), $"Value should be between {this.OpsStart} and {this.OpsStart + this.OpsRangeLen - 1}");
            }

            ref var opSettings = ref this.Operations[opIdx];
            opSettings.RequestSize = limits.RequestSize;
            opSettings.DataRate = limits.DataRate;
            opSettings.MsgRate = limits.MsgRate;
        }
        
        /// <summary>
        /// With all limits set to 0, CheckOperationLimits returns -37 for this opcode.
        /// </summary>
        [PublicAPI]
        public void BlockOperation(byte opCode)
        {
            this.SetupOperationLimits(opCode, OperationLimits.BlockOperation());
        }

        /// <summary>
        /// No range check is needed because these limits apply to all user messages.
        /// </summary>
        [PublicAPI]
        public void SetupMessagesLimits(MessagesLimits limits)
        {
            this.GpMessagesRate = limits.MsgRate;
            this.GpMessagesDataRate = limits.DataRate;
            this.GpMessagesSizeLimit = limits.RequestSize;
        }

        /// <summary>
        /// The checks run in a fixed order: blocked (-42), size (-43), message rate (-40), then
        /// data rate (-41). Counters advance only after the first two checks pass, so blocked or
        /// oversized messages are not counted, but messages rejected for rate still are.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckMessageLimits(PeerMetaDataContext peerRateCounters, int dataLen, out short errorCode, out string errorMsg)
        {
            if (this.GpMessagesRate == Blocked)
            {
                errorCode = -42;
                errorMsg = "UserMsgs are not allowed on server";
                return false;
            }

            if (dataLen > this.GpMessagesSizeLimit)
            {
                errorCode = -43;
                errorMsg = $"UserMsg size limit is exceeded. limit_{this.GpMessagesSizeLimit}, size_{dataLen}";
                return false;
            }

            // Each counter value is shifted right by 3, that is, divided by 8, so a counter
            // returning 80 gives a rate of 10. If a counter is null the result is a null int?, and
            // a comparison with null is false, so that limit is not enforced.
            var rate = peerRateCounters.MessagesRateCounter?.Increment(1) >> 3;
            var dataRate = peerRateCounters.MessagesDataRateCounter?.Increment(dataLen) >> 3;

            if (rate > this.GpMessagesRate)
            {
                errorCode = -40;
                errorMsg = $"UserMsgs rate is exceeded. limit_{this.GpMessagesRate}, rate_{rate}, dataRate_{dataRate}";
                return false;
            }

            if (dataRate > this.GpMessagesDataRate)
            {
                errorCode = -41;
                errorMsg = $"UserMsgs data rate is exceeded. limit_{this.GpMessagesDataRate}, rate_{dataRate}, msgRate_{rate}";
                return false;
            }

            errorCode = 0;
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns true when Operations is null. Out-of-range codes and operations with MsgRate 0
        /// both give -37. An oversized request gives -38, records its size in the peer's MaxOpSize
        /// and leaves the rate counters untouched. Otherwise both counters are incremented, and
        /// then the message rate (-35) and the data rate (-36) are checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckOperationLimits(PeerMetaDataContext peerContexts, byte id, int dataSize, out short errorCode, out string errorMsg)
        {
            if (this.Operations == null)
            {
                errorMsg = string.Empty;
                errorCode = 0;
                return true;
            }

            if (OutsideOpsRange(id, out var opIdx))
            {
                errorMsg = $"OpCode_{id} is blocked";
                errorCode = -37;
                return false;
            }

            ref var opSettings = ref this.Operations[opIdx];

            if (opSettings.MsgRate == Blocked)
            {
                errorMsg = $"OpCode_{id} is blocked";
                errorCode = -37;
                return false;
            }

            // The peer's counters share Operations' index opIdx. The ref lets MaxOpSize be written
            // back into the peer context.
            ref var counters = ref peerContexts.GetContextItem(opIdx);

            if (opSettings.RequestSize < dataSize)
            {
                // Here MaxOpSize only grows, and only from rejected sizes;
                // CheckAndLogOperationLimitsViolations reads it.
                if (dataSize > counters.MaxOpSize)
                {
                    counters.MaxOpSize = dataSize;
                }
                errorMsg = $"OpCode_{id} size limit exceeded. limit_{opSettings.RequestSize}, size_{dataSize}";
                errorCode = -38;
                return false;
            }

            // Example: a MsgRate of 10 allows counter values up to 87, since 87 >> 3 is 10 and 88
            // >> 3 is 11.
            var rate = counters.MsgRateCounter?.Increment(1) >> 3;
            var dataRate = counters.DataRateCounter?.Increment(dataSize) >> 3;


            if (rate > opSettings.MsgRate)
            {
                errorMsg = $"OpCode_{id} rate exceeded. limit_{opSettings.MsgRate}, rate_{rate}, dataRate_{dataRate}";
                errorCode = -35;
                return false;
            }

            if (dataRate > opSettings.DataRate)
            {
                errorMsg = $"OpCode_{id} data rate exceeded. limit_{opSettings.DataRate}, rate_{dataRate}, msgRate_{rate}";
                errorCode = -36;
                return false;
            }

            errorMsg = string.Empty;
            errorCode = 0;
            return true;
        }

        /// <summary>
        /// Returns false with an empty msg unless OnlyLogLimitsViolations is set. Otherwise it
        /// compares each operation's counter Max, shifted as in CheckOperationLimits, and the
        /// recorded MaxOpSize against the limits, skipping blocked operations and unlimited values.
        /// Returns true with a header and one line per exceeded limit, or false when nothing is
        /// exceeded or the guard refuses.
        /// </summary>
        [PublicAPI]
        public bool CheckAndLogOperationLimitsViolations(PeerMetaDataContext peerContext, out string msg, LogCountGuard guard)
        {
            if (!OnlyLogLimitsViolations)
            {
                msg = string.Empty;
                return false;
            }

            var sb = new System.Text.StringBuilder(1000);
            msg = string.Empty;

            bool headerWritten = false;

            // Writes the header only once and asks the guard only before the first line, so one
            // report costs the guard a single increment.
            bool CheckIfLoggingAllowedAndSetupMsgHeader()
            {
                if (headerWritten)
                {
                    return true;
                }

                if (!guard.IncrementAndCheck(1))
                {
                    return false;
                }

                headerWritten = true;
                sb.AppendLine("Limit exceeded. peer exceed limits:");
                return true;
            }


            if (Operations != null)
            {
                for (int i = 0; i < Operations.Length; i++)
                {
                    ref var op = ref this.Operations[i];

                    if (op.MsgRate == Blocked)
                    {
                        continue;
                    }

                    ref var opCtx = ref peerContext.GetContextItem(in i);
                    int? rate;


                    if (op.MsgRate != Unlimited)
                    {
                        rate = opCtx.MsgRateCounter?.Max >> 3;
                        if (rate > op.MsgRate)
                        {
                            // A guard refusal stops the whole report: the partly filled builder is
                            // dropped and msg stays empty.
                            if (!CheckIfLoggingAllowedAndSetupMsgHeader()) return false;
                            // OpsStart + i turns the array index back into the opcode.
                            sb.AppendLine($"  ops rate limit. OpCode_{OpsStart + i}, rate_{rate}, limit_{op.MsgRate};");
                        }
                    }
                    if (op.DataRate != Unlimited)
                    {
                        rate = opCtx.DataRateCounter?.Max>> 3;
                        if (rate > op.DataRate)
                        {
                            if (!CheckIfLoggingAllowedAndSetupMsgHeader()) return false;
                            sb.AppendLine($"  ops data rate limit. OpCode_{OpsStart + i}, rate_{rate}, limit_{op.DataRate};");
                        }
                    }
                    if (op.RequestSize != Unlimited && opCtx.MaxOpSize > op.RequestSize)
                    {
                        if (!CheckIfLoggingAllowedAndSetupMsgHeader()) return false;
                        sb.AppendLine($"  ops size limit. OpCode_{OpsStart + i}, size_{opCtx.MaxOpSize}, limit_{op.RequestSize};");
                    }
                }

                if (headerWritten)
                {
                    msg = sb.ToString();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The copy has its own Operations and ParametersData arrays plus the message limits; see
        /// the private constructor.
        /// </summary>
        public InboundController Clone()
        {
            return new InboundController(this);
        }

        /// <summary>
        /// Any action other than PROVIDE_NO_INFO, including values above PROVIDE_SIZE_OF_SUB_KEYS,
        /// counts as needing info, while only PROVIDE_SIZE_OF_SUB_KEYS asks for sub-key data.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool NeedsParamInfo(byte action)
        {
            return action != PROVIDE_NO_INFO;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool NeedsSubKeysInfo(byte action)
        {
            return action == PROVIDE_SIZE_OF_SUB_KEYS;
        }

        /// <summary>
        /// Both overloads pass the read context's fields by ref, so the private SetupParamMetaData
        /// writes the limits and metadata straight into the context.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetupParamMetaData(ref GpBinaryByte.ReadContext16 context, byte opCode, byte paramCode)
        {
            this.SetupParamMetaData(ref context.ParamMetaData, ref context.CollectSubTypesMetaData, context.MetaData, opCode, paramCode, ref context.ParameterMaxElementsCount, ref context.ParameterMaxSize);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetupParamMetaData(ref ReadContext context, byte opCode, byte paramCode)
        {
            this.SetupParamMetaData(ref context.ParamMetaData, ref context.CollectSubTypesMetaData, context.MetaData, opCode, paramCode, ref context.ParameterMaxElementsCount, ref context.ParameterMaxSize);
        }

        /// <summary>
        /// Returns opCode - OpsStart, or -1 for codes outside the range, including every code when
        /// Operations is null and the range length is 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal int GetOperationIndex(in byte opCode)
        {
            if (OutsideOpsRange(opCode, out var opIdx))
            {
                return -1;
            }

            return opIdx;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool OutsideOpsRange(byte opCode, out int idx)
        {
            // Example: with OpsStart 10 and OpsRangeLen 11, opCode 15 gives idx 5, while 9 gives
            // -1 and 21 gives 11, both outside.
            idx = opCode - this.OpsStart;
            return idx < 0 || idx >= this.OpsRangeLen;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool OutsideParamRange(byte paramCode, out int idx)
        {
            idx = paramCode - this.ParamsStart;
            return idx < 0 || idx >= this.ParamsRangeLen;
        }

        /// <summary>
        /// Falls back to the shared noInfoParameterData when either code is out of range or the
        /// operation has no ParametersData. The only caller reads through the returned ref without
        /// writing to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ref ParameterData GetParamMetaData(byte opCode, byte parameterCode)
        {
            if (OutsideOpsRange(opCode, out var opIdx))
            {
                return ref noInfoParameterData;
            }

            if (OutsideParamRange(parameterCode, out var paramIdx))
            {
                return ref noInfoParameterData;
            }

            // Copying the struct does no harm here, because ParametersData is an array reference
            // and the returned ref still points into the controller's own array.
            var opSettings = this.Operations[opIdx];

            if (opSettings.ParametersData == null)
            {
                return ref noInfoParameterData;
            }

            return ref opSettings.ParametersData[paramIdx];

        }

        private static ParameterData noInfoParameterData = new ParameterData(PROVIDE_NO_INFO, Unlimited, Unlimited);


        /// <summary>
        /// Does nothing when Operations is null, which leaves the context's limits unchanged.
        /// Otherwise it always sets the count and size limits. Only when the action asks for info
        /// does it create a fresh ParameterMetaData, enable sub-type collection for
        /// PROVIDE_SIZE_OF_SUB_KEYS, and register the metadata under paramCode.
        /// </summary>
        private void SetupParamMetaData(ref ParameterMetaData paramMetaData, ref bool collectSubTypesMetaData, RequestMetaData metaData, byte opCode, byte paramCode, ref int countLimit, ref int sizeLimit)
        {
            if (this.Operations == null)
            {
                return;
            }

            ref var opParamData = ref this.GetParamMetaData(opCode, paramCode);
            countLimit = opParamData.CountLimit;
            sizeLimit = opParamData.SizeLimit;

            if (!NeedsParamInfo(opParamData.MetaDataAction))
            {
                return;
            }

            paramMetaData = new ParameterMetaData();

            if (NeedsSubKeysInfo(opParamData.MetaDataAction))
            {
                paramMetaData.SubtypeMetaData = new System.Collections.Generic.Dictionary<object, System.Collections.Generic.KeyValuePair<int, int>>();
                collectSubTypesMetaData = true;
            }

            // Set only while still null, so it keeps the first metadata registered on this object;
            // every parameter's metadata is also stored under its code.
            if (metaData.ParamMetaData == null)
            {
                metaData.ParamMetaData = paramMetaData;
            }

            metaData[paramCode] = paramMetaData;
        }
    }

    public static class InitV3Handler
	{
        private static readonly ExitGames.Logging.ILogger log = ExitGames.Logging.LogManager.GetCurrentClassLogger();

        private static readonly Type TypeOfDictionary = typeof(Dictionary<byte, object>);
        private static readonly Type TypeOfString = typeof(string);
        public static readonly Type TypeOfByteArray = typeof(Byte[]);

        /// <summary>
        /// Flags used by the Gp Init V3 protocol.
        /// </summary>
        [Flags]
        public enum InitV3Flags : short
		{
            /// <summary>No flags set.</summary>
			NoFlags = 0,

			EncryptionFlag = 0x1,
        
            /// <summary>A client is connecting through IPv6.</summary>
			IPv6Flag = 0x2,

            /// <summary>Set by clients for a release build of their SDK.</summary>
			ReleaseSdkFlag = 0x4,
        }

        /// <summary>
        /// Reads, from startIndex: two flag bytes (high byte first), one protocol byte, four
        /// version bytes, an SDK id byte, an SDK version byte and an app-name length byte. The
        /// fixed part is read without length checks, so data must hold at least startIndex + 10
        /// bytes. Returns false with a null initRequest for an unknown protocol byte, an
        /// unregistered protocol or an app-name length that does not fit.
        /// </summary>
        public static bool TryParseInitV3Request(byte[] data, int startIndex, out InitRequest initRequest)
        {
            initRequest = null;
            var flags = (InitV3Flags)((data[startIndex] << 8) | data[startIndex + 1]);
            // The client counts as using a debug library unless ReleaseSdkFlag is set; flag bytes
            // 00 04 give a release client, and 00 02 give an IPv6 debug client.
            var clientUsingDebugLib = (flags & InitV3Flags.ReleaseSdkFlag) == 0;
            var isIPv6 = (flags & InitV3Flags.IPv6Flag) != 0;

            // skip over v3 flags
            int index = startIndex + 2;

            // get v3 protocol type
            var protocolTypeByte = data[index++];
            ProtocolType protocolType;
            switch (protocolTypeByte)
            {
                // Only protocol bytes 16, 17 and 18 are accepted; any other value is logged and
                // rejected.
                case 16:
                    protocolType = ProtocolType.GpBinaryV16;
                    break;
                case 17:
                    protocolType = ProtocolType.GpBinaryV17;
                    break;
                case 18:
                    protocolType = ProtocolType.GpBinaryV18;
                    break;
                default:
                    // The log shows at most the first 1024 bytes of data, in hex.
                    log.WarnFormat("Unknown protocol type: {0} in InitV3 header. data:{1}", protocolTypeByte, BitConverter.ToString(data, 0, Math.Min(1024, data.Length)));
                    return false;
            }

            Protocol.LogUsedProtocol(protocolType, "v3");
            // A recognised protocol byte still fails here if its protocol is not registered in
            // Protocol.Protocols.
            if (!Protocol.Protocols.TryGetValue(protocolType, out var protocol))
            {
                log.DebugFormat("Can not get protocol for type: {0} in InitV3 header. data:{1}", protocolType, BitConverter.ToString(data, 0, Math.Min(1024, data.Length)));
                return false;
            }

            // read client version
            var clientVer = new Version(data[index++],
                 data[index++],
                 data[index++],
                 data[index++]);

            // read client sdk id
            var sdkId = data[index++];

            // read client sdk version
            var sdkVersion = data[index++];

            // read app name
            var appNameLength = (ushort)data[index];

            // Here index points at the length byte (startIndex + 9), and the length must be
            // smaller than the number of bytes after it. For example, with startIndex 0 and
            // data.Length 30, 20 bytes follow, so lengths up to 19 pass and 20 fails.
            if (appNameLength >= data.Length - index - 1)
            {
                log.WarnFormat("InitV3: Error app name lenght ({0}) exceeds data length:{1}. clientVer:{2}, sdkId:{3}, data:{4}", appNameLength, data.Length, clientVer, sdkId, BitConverter.ToString(data, 0, Math.Min(1024, data.Length)));
                return false;
            }

            // The InitRequest receives the whole data array, not just the parsed fields.
            initRequest = new InitRequest(protocol, clientVer, sdkId, sdkVersion, clientUsingDebugLib, isIPv6, data);
            return true;
        }
    }

    #pragma warning restore 1591
}
