using Galdezo.DAL;
using Galdezo.Json.Db;
using Galdezo.Rest;
using Galdezo.Satellite.DAL;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Represents a single rest transaction.
  /// </summary>
  public class RequestTransaction : RestTransaction
  {
    /// <summary>
    /// The underlying SQL transaction for this rest transaction.
    /// </summary>
    private readonly JsonTransaction transaction;

    /// <summary>
    /// True if the transaction has been completed.
    /// </summary>
    private bool completed;

    /// <summary>
    /// Initializes a new instance of the <see cref="RequestTransaction" /> class.
    /// </summary>
    public RequestTransaction()
    {
      transaction = DAL.Database.BeginTransaction();
    }

    /// <summary>
    /// Commits the database trasnaction.
    /// </summary>
    public override void Commit()
    {
      if (completed)
      {
        return;
      }

      transaction.Commit();
      this.completed = true;
    }

    /// <summary>
    /// Rolls the transactison back.
    /// </summary>
    public override void Rollback()
    {
      if (completed)
      {
        return;
      }

      try
      {
        this.transaction.Rollback();
      }
      catch
      {
        // Do nothing
      }
      this.completed = true;
    }
  }
}
