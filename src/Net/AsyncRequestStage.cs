/*
 * Numbered stages that an asynchronous HTTP request can be marked with. They cover the get and
 * post paths, stream and response callbacks, timeout handling, failures and cleanup.
 */
namespace Photon.SocketServer.Net
{
	public enum AsyncRequestStage
	{
		/// <summary>
		/// Zero is the default value, so a stage that was never set reads as this member.
		/// </summary>
		Creted = 0,
		GetAsyncCalled = 1,
		DoGetAsyncScheduled = 2,
		CancelCalled = 3,
		CancelFinished = 4,
		PostAsyncCalled = 5,
		DoPostAsyncScheduled = 6,
		CleanupCalled = 7,
		CleanupFinished = 8,
		/// <summary>
		/// Numbers are set explicitly and do not follow the order of the steps. For example,
		/// DoGetAsyncCalled is 9, after CleanupFinished at 8, so numeric order cannot be read as
		/// sequence.
		/// </summary>
		DoGetAsyncCalled = 9,
		CallingBeginGetResponse = 10,
		DoPostAsyncCalled = 11,
		CallingBeginGetRequestStream = 12,
		EndRequestCalled = 13,
		UserCallbackCalled = 14,
		GetRequestStreamCallbackCalled = 15,
		GetRequestStreamCallbackFailedToUpdateStatus = 16,
		WebRequestEndGetRequestStream = 17,
		GetResponseCallBackCalled = 18,
		GetResponseCallBackFailedToGetResponse = 19,
		WebResponseStreamBeginReadCalled = 20,
		ReadCallbackCalled = 21,
		WebResponseStreamEndReadCalled = 22,
		WebResponseStreamReadingFinished = 23,
		ReadCallbackWebResponseStreamBeginReadCalled = 24,
		SetExceptionCalled = 25,
		SetExceptionOnceCalled = 26,
		SetTimeoutExceptionCalled = 27,
		TimeoutCallbackWithTimeoutIsCalled = 28,
		TimeoutCallbackFailedUpdateStatus = 29,
		SetExceptionOnceFailedUpdateStatus = 30,
		TimeoutCallbackCalled = 31,
		TimeoutCallbackFinished = 32,
		CancelFailedToSetStatus = 33,
		GetRequestStreamCallbackStartingTimeoutCallback = 34,
		StartTimeoutCheckRegisteringTimeoutCallback = 35,
		DoGetAsyncRegisteringTimeoutCallback = 36,
		DoPostAsyncRegisteringTimeoutCallback = 37,
		GetResponseCallBackRegisteringTimeout = 38,
		ReadCallbackRegisteringTimeoutCallback = 39,
		GetResponseCallBackEndGetResponseCalled = 40,
		GetResponseCallBackGetResponseStreamCalled = 41,
		GetResponseCallBackFailedToUpdateStatus = 42,
		ReadCallbackFailedToSetStatus = 43,
		FinalReadCallbackFailedToSetStatus = 44,
		AsyncResultFinishedSynchronously = 45,
		TimeoutListNodeAlreadyRemoved = 46,
		TimeoutListRemoving = 47,
		TimeoutListRemoved = 48,
		TimeoutListAdded = 49,
		TimeoutListProcessWebResponse = 50,
		/// <summary>
		/// This is the highest number, 51. Because every value is fixed explicitly, a new stage
		/// needs a number that no other member already uses.
		/// </summary>
		FaultBecauseOfTooBigResponse = 51,
	}
}
