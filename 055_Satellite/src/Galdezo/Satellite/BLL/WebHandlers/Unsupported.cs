using System.Net;
using System.Threading.Tasks;
using Galdezo.WebServer;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Answers the API root, which the satellite does not serve, with 501 Not Implemented (registered after the
  /// plugins' handlers, before the user interface).
  /// </summary>
  public class Unsupported : RequestHandlerAsync
  {
    public Unsupported() : base("/api")
    {
      Session = false;
    }

    protected override Task HandleRequestAsync(HttpContext httpContext)
    {
      return ShowErrorAsync(HttpStatusCode.NotImplemented, httpContext.Response);
    }
  }
}
