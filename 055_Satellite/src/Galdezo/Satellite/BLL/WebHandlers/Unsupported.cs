using System.Net;
using System.Threading.Tasks;
using Galdezo.WebServer;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Answers the API paths that the satellite does not serve (registered after all other handlers) with
  /// 501 Not Implemented, so they do not fall through to the user interface.
  /// </summary>
  public class Unsupported : RequestHandlerAsync
  {
    private const string Prefix = "/api";

    public Unsupported() : base(null)
    {
      Session = false;
    }

    public override bool Match(string path)
    {
      return path.Equals(Prefix, System.StringComparison.OrdinalIgnoreCase) || path.StartsWith(Prefix + "/", System.StringComparison.OrdinalIgnoreCase);
    }

    protected override Task HandleRequestAsync(HttpContext httpContext)
    {
      return ShowErrorAsync(HttpStatusCode.NotImplemented, httpContext.Response);
    }
  }
}
