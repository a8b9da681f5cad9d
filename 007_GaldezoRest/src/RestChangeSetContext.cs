using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Rest
{
  /// <summary>
  /// A changeset context represents state for a change set, in the context of a specific batch and transaction
  /// </summary>
  public class RestChangeSetContext
  {
    private readonly Dictionary<string, object> changesetContext = new Dictionary<string, object>(StringComparer.Ordinal);

    private readonly RestTransaction transaction;
    private readonly RestBatchContext batch;

    /// <summary>
    /// The transaction the changeset is operating in
    /// </summary>
    public RestTransaction Transaction { get { return transaction; } }

    /// <summary>
    /// The Batch the changeset is operating within
    /// </summary>
    public RestBatchContext Batch { get { return batch; } }

    private readonly Dictionary<string, object> responseMap = new Dictionary<string, object>();

    /// <summary>
    /// Responses from previous processed queries are stored in the response map
    /// </summary>
    /// <remarks>Only internal so it is not visible outside this assembly</remarks>
    internal Dictionary<string, object> ResponseMap {  get { return responseMap; } }

    /// <summary>
    /// The internal constructor for the class. 
    /// </summary>
    /// <param name="context">The Batch Context the chanceset are to operate within</param>
    internal RestChangeSetContext(RestBatchContext context, RestTransaction txn)
    {
      this.batch = context;
      this.transaction = txn;
    }

    /// <summary>
    /// Get a record from the response map.
    /// </summary>
    /// <param name="path">A string containing an entity and an optional query string</param>
    /// <param name="query">The query string from the / if it exists</param>
    internal object GetResponseMapRecord(string path, out string query)
    {
      int j = path.IndexOf('/');

      object r;
      while (true) 
      { 
        var i = j;

        string key = i <= 0 ? path : path.Substring(0, i);

        if (!ResponseMap.TryGetValue(key, out r))
          throw new RestBadRequestException("The map for {0} is undefined in mapping for batch request in changeset context", new object[] { key });

        query = i > 0 ? path.Substring(i) : "";
        break;
      }

      return r;
    }

    /// <summary>
    /// Get user data stored under the name parameter
    /// </summary>
    /// <typeparam name="T">The type of the object stored in the container</typeparam>
    /// <param name="name">The name of user data to be stored</param>
    /// <returns>data object of type T</returns>
    public T GetData<T>(string name)
    {
      lock (changesetContext)
      {
        object value;

        if (!changesetContext.TryGetValue(name, out value))
          return default(T);

        return (T)value;
      }
    }

    /// <summary>
    /// Set a piece of user data in the data container
    /// </summary>
    /// <typeparam name="T">The type of the user data</typeparam>
    /// <param name="name">The name of the data to be stored</param>
    /// <param name="data">An object of type T</param>
    public void SetData<T>(string name, T data)
    {
      lock (changesetContext)
      {
        changesetContext[name] = data;
      }
    }
  }
}
