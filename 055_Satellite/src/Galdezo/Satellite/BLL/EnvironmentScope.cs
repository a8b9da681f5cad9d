using System;
using System.Threading;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Creates a logical scope for a given environment.
  /// </summary>
  public class EnvironmentScope : IDisposable
  {
    private static readonly AsyncLocal<EnvironmentScope> value = new AsyncLocal<EnvironmentScope>();
    private EnvironmentScope parent;
    private readonly EnvironmentContext context;

    /// <summary>
    /// The context that is valid in the current thread async.
    /// </summary>
    internal static EnvironmentContext ActiveContext
    {
      get { return value.Value?.context; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EnvironmentScope" /> class.
    /// </summary>
    public EnvironmentScope(EnvironmentContext context)
    {
      this.context = context;
      this.parent = value.Value;
      value.Value = this;
    }

    /// <summary>
    /// Resets the scope hard so that its not at any wanted future scope.
    /// </summary>
    public static void Reset()
    {
      value.Value = null;
    }

    /// <summary>
    /// Disposes the underlying instance.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing && value.Value == this)
      {
        value.Value = parent;
        parent = null;
      }
    }

    /// <summary>
    /// Disposes the scope and restores the parent scope.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }
  }
}
