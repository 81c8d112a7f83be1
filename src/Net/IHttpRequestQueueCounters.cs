/*
 * Counter hooks for an HTTP request queue, recording requests, responses, outcomes, concurrency,
 * queue depth, back-off and execution time.
 */
namespace Photon.SocketServer.Net
{
	public interface IHttpRequestQueueCounters
	{
		void HttpQueueRequestsIncrement();

		void HttpQueueResponsesIncrement();

		void HttpQueueSuccessIncrement();

		void HttpQueueTimeoutIncrement();

		void HttpQueueErrorsIncrement();

		void HttpQueueOfflineResponsesIncrement();

		/// <summary>
		/// Members that come in increment and decrement pairs track a current level rather than a
		/// running total, so their calls need to stay balanced.
		/// </summary>
		void HttpQueueConcurrentRequestsIncrement();

		void HttpQueueConcurrentRequestsDecrement();

		void HttpQueueQueuedRequestsIncrement();

		void HttpQueueQueuedRequestsDecrement();

		/// <summary>
		/// This is the only member that takes an argument: a duration in ticks.
		/// </summary>
		void HttpRequestExecuteTimeIncrement(long ticks);

		void HttpQueueOnlineQueueCounterIncrement();

		void HttpQueueOnlineQueueCounterDecrement();

		void HttpQueueBackedoffRequestsIncrement();

		void HttpQueueBackedoffRequestsDecrement();

		void HttpRequestIncrement();

		void HttpResponseIncrement();

		void HttpSuccessIncrement();

		void HttpTimeoutIncrement();

		void HttpErrorsIncrement();
	}
}
