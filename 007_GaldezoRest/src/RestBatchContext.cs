/*
 * Keeps a session object and a lock-guarded, case-sensitive store of named values that callers
 * read and write by type.
 */
namespace Galdezo.Rest
{
	public class RestBatchContext
	{
		private readonly System.Collections.Generic.Dictionary<string, object> _data = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.Ordinal);

		internal RestBatchContext(Galdezo.WebServer.HttpRequest request, object session)
		{
			_session = session;
		}

		private readonly object _session;
		public object Session { get { return _session; } }

		public T GetData<T>(string name)
		{
			lock (_data)
			{
				object data;
				// A missing name yields default(T), while a stored value of an incompatible type
				// makes the cast throw.
				if (!_data.TryGetValue(name, out data))
					return default(T);
				return (T)data;
			}
		}

		public void SetData<T>(string name, T data)
		{
			lock (_data)
				_data[name] = data;
		}
	}
}
