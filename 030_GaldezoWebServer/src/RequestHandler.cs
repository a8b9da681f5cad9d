using System.Net;
using System.Threading.Tasks;

namespace Galdezo.WebServer {
/// <summary>
///   A handler that does its work synchronously; the listener runs it like any <see cref="RequestHandlerAsync" />.
/// </summary>
public abstract class RequestHandler : RequestHandlerAsync {
protected RequestHandler(string path) : base(path) {
}

protected abstract void HandleRequest(HttpContext httpContext);

protected virtual void ShowError(HttpStatusCode statusCode, HttpResponse response) {
	ShowErrorAsync(statusCode, response).GetAwaiter().GetResult();
}

protected override Task HandleRequestAsync(HttpContext httpContext) {
	HandleRequest(httpContext);

	return Task.CompletedTask;
}
}
}
