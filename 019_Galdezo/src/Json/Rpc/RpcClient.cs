/*
 * Base for a JSON-RPC endpoint that numbers outgoing requests, sends them through abstract
 * transport methods and dispatches incoming calls to a service handler. Derived classes supply
 * connect and disconnect, the receive loop and the three __impl__ send methods. RunAsync starts
 * the receive loop in the background, and HandleMethodAsync turns an incoming payload into a call
 * and a reply. RpcClientOptions holds per-client settings, built either with defaults or from a
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Json;
using Galdezo.Common;

namespace Galdezo.Json.Rpc
{	
	/// <summary>Represents a JSON-RPC client.</summary>
	public abstract class RpcClient	{

		/// <summary>
		/// One static settings instance, shared by every client, used to turn incoming dictionaries
		/// into RpcRequest objects.
		/// </summary>
		internal static JsonObjectContract JsonSerializerOptions = new JsonObjectContract() { PrivateConstructor = true, CallConstructor = CallConstructor.Always, DictionaryFormat = DictionaryFormat.Auto, MemberSerialization = MemberSerialization.OptOut, DerivedTypes = DerivedTypes.ExactMatch, DateTimeFormat = DateTimeFormat.Iso8601 };

		/// <summary>
		/// Request ID counter, advanced with Interlocked.Increment, so the first request gets ID 1
		/// and concurrent callers get distinct IDs. After int.MaxValue it wraps to int.MinValue.
		/// </summary>
		private volatile int _id = 0;

		/// <summary>
		/// The running receive loop, kept so RunAsync can hand back the same task instead of
		/// starting a second loop.
		/// </summary>
		protected Task backgroundTask = null;
		protected readonly RpcClientOptions options;
		internal readonly RpcServiceHandler _service;

		// Timeout
		protected int replyTimeout= 60000; // 60 sec is default.
		/// <summary>
		/// Reply timeout in milliseconds, used by every Request and Notify overload that takes no
		/// explicit timeout. It is passed on unchanged, without validation.
		/// </summary>
		public int Timeout { get { return replyTimeout; } set { replyTimeout = value; } }

		public abstract RpcConnectionDirection Direction { get; }
		public abstract RpcConnectionState State { get; }
		/// <summary>
		/// Returns -1 unless a derived transport overrides it.
		/// </summary>
		public virtual int ConnectionID { get { return -1; } }

		/// <summary>Occurs when the connection to the server is established.</summary>
		public event EventHandler Connected;
		/// <summary>Occurs when the connection to the server is lost.</summary>
		public event EventHandler Disconnected;

		/// <summary>
		/// A null service is allowed, and every incoming call then fails with method-not-found.
		/// Null options are replaced with defaults, so options is never null.
		/// </summary>
		internal RpcClient(RpcServiceHandler service, RpcClientOptions options)
		{
			_service = service;
			this.options = options ?? new RpcClientOptions();
		}

		/// <summary>
		/// Wraps the service in a handler, and a null service stays null.
		/// </summary>
		protected RpcClient(RpcService service, RpcClientOptions options)
			: this(service != null ? new RpcServiceHandler(service) : null, options)
		{
		}

		#region Open/Close

		/// <summary>Establishes a connection to the server and runs the receiver with the default options.</summary>
		/// <param name="timeout">The timeout of the connection (in milliseconds). Use -1 for infinite time</param>
		public abstract void Connect(int timeout = (-1));

		/// <summary>Asynchronously establishes a connection to the server and runs the receiver with the default options.</summary>
		/// <param name="timeout">The timeout of the connection (in milliseconds). Use -1 for infinite time</param>
		public abstract Task ConnectAsync(int timeout = (-1));


		/// <summary>Disconnects and ends the receiver.</summary>
		public abstract void Disconnect();

		/// <summary>Asynchronously disconnects and ends the receiver.</summary>
		public abstract Task DisconnectAsync();

		/// <summary>Run the receiver loop asynchronously, listening for incoming requests (notifications) and responses.</summary>
		protected abstract Task ReceiveAsync();

		/// <summary>Runs the receiver loop in the background, listening for incoming requests (notifications) and responses.</summary>
		public Task RunAsync()
		{
			// A null task gives null here, which is not false, so a new loop starts. A finished or
			// faulted loop is also replaced, while one still running is returned as is.
			if (backgroundTask?.IsCompleted == false)
			{
				return backgroundTask;
			}
			// The Func<Task> overload of Task.Run unwraps, so the returned task ends when
			// ReceiveAsync's task ends, not when it merely starts.
			return backgroundTask = Task.Run(new Func<Task>(ReceiveAsync));
		}

		protected virtual void OnConnected(EventArgs e)
		{
			Connected?.Invoke(this, e);
		}

		protected virtual void OnDisconnected(EventArgs e)
		{
			Disconnected?.Invoke(this, e);
		}

		#endregion


		#region Handle messages

		/// <summary>
		/// Deserialization runs outside the try, so a malformed payload throws to the caller
		/// instead of producing an error reply. A request without an ID is a notification and gets
		/// no reply, even when the call fails, in which case the error is dropped.
		/// </summary>
		protected async Task HandleMethodAsync(Dictionary<string, object> input)
		{
			var request = JsonSerializer.FromJSON<RpcRequest>(input, JsonSerializerOptions);
			object result = null;
			try
			{

				if( _service == null)
					throw new RpcMethodNotFoundException(request.Method);

				result = await _service.Invoker(this, request).ConfigureAwait(false);

				if (request.ID != null)
				{
					var response = new RpcResponse(request.ID.Value, result);
					await __impl__SendResponseAsync(response).ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				// Unwraps the exception a reflective call wraps around the method's own exception,
				// so the error reply carries the method's exception.
				if (ex is System.Reflection.TargetInvocationException)
					ex = ex.InnerException;
				if(request.ID != null)
				{
					// The error constructor takes the error first and the ID second, the reverse
					// of the success constructor.
					var response = new RpcResponse(new RpcError(ex), request.ID.Value);
					await __impl__SendResponseAsync(response).ConfigureAwait(false);
				}
			}
		}

		#endregion

		#region Send


		public T Request<T>(string method)
		{
			// The (object[]) cast picks the array constructor overload, since a bare null would be
			// ambiguous with the dictionary overload.
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, (object[])null);

			return __impl__SendRequest<T>(request, replyTimeout);
		}

		public T Request<T>(string method, params object[] parameters)
		{
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, parameters);

			return __impl__SendRequest<T>(request, replyTimeout);
		}

		public T Request<T>(string method, Dictionary<string, object> parameters)
		{
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, parameters);

			return __impl__SendRequest<T>(request, replyTimeout);
		}

		/// <summary>
		/// Only the dictionary form has an overload with its own timeout, and this holds for the
		/// async methods too.
		/// </summary>
		public T Request<T>(string method, int timeout, Dictionary<string, object> parameters)
		{
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, parameters);

			return __impl__SendRequest<T>(request, timeout);
		}

		public void Notify(string method)
		{
			// A request built without an ID is a notification. It still goes through the request
			// path with the timeout, and its result is discarded.
			var notification = new RpcRequest(method, (object[])null);

			__impl__SendRequest<object>(notification, replyTimeout);
		}

		public void Notify(string method, params object[] parameters)
		{
			var notification = new RpcRequest(method, parameters);

			__impl__SendRequest<object>(notification, replyTimeout);
		}

		public void Notify(string method, Dictionary<string, object> parameters)
		{
			var notification = new RpcRequest(method, parameters);

			__impl__SendRequest<object>(notification, replyTimeout);
		}

		// Async:
		public Task<T> RequestAsync<T>(string method)
		{
			// Async counterparts of the Request overloads, using the same ID counter and the same
			// default timeout.
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, (object[])null);

			return __impl__SendRequestAsync<T>(request, replyTimeout);
		}

		public Task<T> RequestAsync<T>(string method, params object[] parameters)
		{
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, parameters);

			return __impl__SendRequestAsync<T>(request, replyTimeout);
		}

		public Task<T> RequestAsync<T>(string method, Dictionary<string, object> parameters)
		{
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, parameters);

			return __impl__SendRequestAsync<T>(request, replyTimeout);
		}

		public Task<T> RequestAsync<T>(string method, int timeout, Dictionary<string, object> parameters)
		{
			var request = new RpcRequest(Interlocked.Increment(ref _id), method, parameters);

			return __impl__SendRequestAsync<T>(request, timeout);
		}

		public Task NotifyAsync(string method)
		{
			var notification = new RpcRequest(method, (object[])null);

			// The Task<object> from the send is returned as a plain Task, so callers can await
			// completion but get no value.
			return __impl__SendRequestAsync<object>(notification, replyTimeout);
		}

		public Task NotifyAsync(string method, params object[] parameters)
		{
			var notification = new RpcRequest(method, parameters);

			return __impl__SendRequestAsync<object>(notification, replyTimeout);
		}

		public Task NotifyAsync(string method, Dictionary<string, object> parameters)
		{
			var notification = new RpcRequest(method, parameters);

			return __impl__SendRequestAsync<object>(notification, replyTimeout);
		}
		#endregion

		#region Abstract implementations
		internal abstract T __impl__SendRequest<T>(RpcRequest request, int timeout);

		internal abstract Task __impl__SendResponseAsync(RpcResponse response);

		internal abstract Task<T> __impl__SendRequestAsync<T>(RpcRequest request, int timeout);

		#endregion
	}

	/// <summary>
	/// Per-client settings. The public constructor gives defaults, and the internal one takes its
	/// values from a listener.
	/// </summary>
	public sealed class RpcClientOptions
	{
		// Client.
		private readonly Dictionary<int, Type> exceptions;
		private bool autoRun = true;
		/// <summary>
		/// The default token never signals cancellation.
		/// </summary>
		private CancellationToken cancellationToken = CancellationToken.None;

		public bool AutoRun
		{
			get { return this.autoRun; }
			set { this.autoRun = value; }
		}

		/// <summary>
		/// The getter has no setter, so the map itself cannot be replaced, but callers can add or
		/// remove entries that map integer keys to exception types.
		/// </summary>
		public Dictionary<int, Type> Exceptions
		{
			get { return this.exceptions; }
		}

		public CancellationToken CancellationToken
		{
			get { return this.cancellationToken; }
			set { this.cancellationToken = value; }
		}

		public RpcClientOptions()
		{
			// Starts empty, with room for four entries before it grows.
			this.exceptions = new Dictionary<int, Type>(4);
		}

		internal RpcClientOptions(RpcListener listener)
		{
			// Takes the listener's error types and finish token instead of the defaults.
			this.exceptions = listener.ErrorTypes;
			this.CancellationToken = listener.FinishToken;
		}
	}
}
