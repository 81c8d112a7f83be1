/*
 * Base class for route handlers. The interface entry point logs at debug level and forwards to the
 * virtual OnReceive. That method dispatches on the verb to Get or Post and answers any other verb
 * with a 404 error text. Subclasses override Get and/or Post.
 */
namespace Photon.SocketServer.REST
{
	using Photon.SocketServer.Annotations;

	using ExitGames.Logging;

	public abstract class RestRequestHandler : IRestRequestHandler
	{
		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		protected RestRequestHandler()
		{
		}

		[PublicAPI]
		protected virtual void OnReceive(RestRequest request, IRestRequestContext requestContext)
		{
			// The match is exact and case-sensitive, so "get" or "PUT" falls to the default
			// branch.
			switch (request.Verb)
			{
				case "GET":
					this.Get(request, requestContext);
					break;
				case "POST":
					this.Post(request, requestContext);
					break;
				default:
					log.WarnFormat("Verb {0} is not handled", request.Verb);
					requestContext.SendErrorResponse(404, "Not found");
					break;
			}
		}

		/// <summary>
		/// The default Get and Post send nothing, so a client gets no reply unless the subclass
		/// overrides the verb it uses.
		/// </summary>
		protected virtual void Get(RestRequest request, IRestRequestContext context)
		{
		}

		protected virtual void Post(RestRequest request, IRestRequestContext context)
		{
		}

		void IRestRequestHandler.OnReceive(RestRequest request, IRestRequestContext requestContext)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Got REST request. Verb:{0}, uri:{1}", request.Verb, request.Uri);
			}
			this.OnReceive(request, requestContext);
		}
	}
}
