/*
 * Carries JSON-RPC traffic over a single stream by wrapping it in a UTF-8 reader and writer once
 * OnConnected receives it. ReceiveAsync then reads one JSON object at a time, hands method calls
 * to HandleMethodAsync, and matches each response to its waiting sender through the requests
 * dictionary keyed by ID. All writes and writer swaps go through a one-slot semaphore. An integer
 * state changed by Interlocked compare-exchange moves Disconnected → Connecting → Connected →
 * Disconnecting → Disconnected. Disconnect completes every pending request with null, which
 * senders turn into RpcDisconnectedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Json.Rpc
{
	/// <summary>
	/// A JSON-RPC client that transmits messages over a provided <see cref="Stream"/>.
	/// </summary>
	public abstract class RpcClientStream : RpcClient
	{
		internal abstract void Connect(Stream stream);

		/// <summary>
		/// Reports Incoming only when the listener constructor set the listener; the other
		/// constructors leave it null.
		/// </summary>
		public override RpcConnectionDirection Direction => listener == null ? RpcConnectionDirection.Outgoing : RpcConnectionDirection.Incoming;

		public override RpcConnectionState State => (RpcConnectionState) this.state;

		public override int ConnectionID => this.id;

		private readonly int id = -1;

		private StreamReader reader;

		private StreamWriter writer;

		/// <summary>
		/// One slot, so at most one message is written at a time and the writer is never replaced
		/// during a write.
		/// </summary>
		private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Pending requests keyed by request ID; every access locks the dictionary itself because
		/// the receive loop and senders run concurrently.
		/// </summary>
		private readonly Dictionary<int, TaskCompletionSource<RpcResponse>> requests =
			new Dictionary<int, TaskCompletionSource<RpcResponse>>(4);

		private readonly RpcListener listener;

		/// <summary>
		/// Kept as an int rather than the enum so Interlocked.CompareExchange can act on it; State
		/// casts it back.
		/// </summary>
		private volatile int state = (int) RpcConnectionState.Disconnected;

		/// <summary>
		/// Instantiates a new JSON-RPC client that is not yet connected.
		/// </summary>
		protected RpcClientStream(RpcService service, RpcClientOptions options) : base(service, options)
		{
			state = (int) RpcConnectionState.Disconnected;
		}

		/// <summary>
		/// Instantiates a new JSON-RPC client over the given stream.
		/// </summary>
		protected RpcClientStream(Stream stream, RpcService service, RpcClientOptions options) : base(service, options)
		{
			state = (int) RpcConnectionState.Connecting;
			// Leaves the state at Connected, or at Disconnected if the stream is null.
			this.OnConnected(stream);
		}

		/// <summary>
		/// Constructs a new <see cref="RpcClientStream"/> for a connection instantiated by a <see cref="RpcListener"/>.
		/// </summary>
		protected RpcClientStream(int connectionId, RpcListener listener) : base(listener.Invoker, new RpcClientOptions(listener))
		{
			// Stays at Connecting with no reader or writer until OnConnected is given a stream.
			state = (int) RpcConnectionState.Connecting;
			this.id = connectionId;
			this.listener = listener;
		}

		public override Task ConnectAsync(int timeout = -1)
		{
			this.Connect(timeout);
			return Task.CompletedTask;
		}

		public override Task DisconnectAsync()
		{
			this.Disconnect();
			return Task.CompletedTask;
		}

		protected override async Task ReceiveAsync()
		{
			try
			{
				while (true)
                {
					Dictionary<string, object> data =
						await JsonSerializer.FromStreamAsync(this.reader).ConfigureAwait(false) as
							Dictionary<string, object>;

					// Input that is not an object, or that lacks "jsonrpc", is skipped without an
					// error.
					if (data == null || !data.ContainsKey("jsonrpc"))
						continue;

					if (data.ContainsKey("method"))
                    {
						// Not awaited, so a slow handler does not stop the loop from reading
						// further messages.
						Task.Run(() => this.HandleMethodAsync(data));
						continue;
                    }

					RpcResponse response = JsonSerializer.FromJSON<RpcResponse>(data, JsonSerializerOptions);
					TaskCompletionSource<RpcResponse> tcs;
					lock (this.requests)
					{
						this.requests.TryGetValue(response.ID, out tcs);
					}

					// A response whose ID is no longer registered, for example after a failed
					// send, is dropped.
					if (tcs == null)
						continue;

					tcs.TrySetResult(response);
                }
			}
			catch (Exception)
			{
				// Any read failure, including the one caused by Disconnect closing the stream,
				// ends the loop; a second Disconnect call returns early because the state is no
				// longer Connected.
				await this.DisconnectAsync().ConfigureAwait(false);
			}
		}

		internal bool StartConnecting()
		{
			// Only Disconnected becomes Connecting, so true goes only to the caller that made that
			// change; Connecting or Connected give false and Disconnecting throws.
			int prevState = Interlocked.CompareExchange(ref this.state, (int) RpcConnectionState.Connecting,
				(int) RpcConnectionState.Disconnected);

			if (prevState == (int) RpcConnectionState.Disconnecting)
				throw new InvalidOperationException(Strings.Rpc_Disposed);

			if (prevState != (int)RpcConnectionState.Disconnected)
				return false;

			return true;
		}

		internal void OnConnected(Stream stream)
		{
			if (stream == null)
			{
				// A null stream rolls Connecting back to Disconnected and raises the disconnected
				// event instead.
				Interlocked.CompareExchange(ref this.state, (int) RpcConnectionState.Disconnected,
					(int) RpcConnectionState.Connecting);
				this.OnDisconnected(EventArgs.Empty);
				return;
			}

			this.reader = new StreamReader(stream, Encoding.UTF8);
			// Assigned under the semaphore so a concurrent send sees either null or a finished
			// writer.
			this.semaphore.Wait();
			this.writer = new StreamWriter(stream, Encoding.UTF8);
			this.semaphore.Release();

			Interlocked.CompareExchange(ref this.state, (int) RpcConnectionState.Connected,
				(int) RpcConnectionState.Connecting);
			this.OnConnected(EventArgs.Empty);

			if (options.AutoRun)
				backgroundTask = Task.Run(this.ReceiveAsync);
		}

		public override void Disconnect()
		{
			// Only a Connected client proceeds, so concurrent calls run the teardown once.
			int prevState = Interlocked.CompareExchange(ref this.state, (int) RpcConnectionState.Disconnecting,
				(int) RpcConnectionState.Connected);

			if (prevState == (int) RpcConnectionState.Connecting)
				return;

			if (prevState != (int) RpcConnectionState.Connected)
				return;

			try
			{
				// Closing the underlying stream makes the pending read in ReceiveAsync fail.
				this.reader.BaseStream.Close();
			}
			catch
			{
				// Ignore.
			}

			this.reader = null;
			this.semaphore.Wait();
			this.writer = null;
			this.semaphore.Release();

			this.listener?.Disconnect(this);

			List<TaskCompletionSource<RpcResponse>> tcs;
			lock (this.requests)
			{
				tcs = this.requests.Values.ToList();
				this.requests.Clear();
			}

			// Waiting senders receive null and throw RpcDisconnectedException.
			foreach (TaskCompletionSource<RpcResponse> task in tcs)
			{
				task.TrySetResult(null);
			}

			Interlocked.CompareExchange(ref this.state, (int) RpcConnectionState.Disconnected,
				(int) RpcConnectionState.Disconnecting);
			this.OnDisconnected(EventArgs.Empty);
		}

		internal override T __impl__SendRequest<T>(RpcRequest request, int timeout)
		{
			return this.__impl__SendRequestAsync<T>(request, timeout).GetAwaiter().GetResult();
		}

		internal override async Task<T> __impl__SendRequestAsync<T>(RpcRequest request, int timeout)
		{
			TaskCompletionSource<RpcResponse> task = null;
			// Registered before writing so a quick reply cannot arrive unmatched; a request
			// without an ID is a notification and returns default once written.
			if (request.ID.HasValue)
			{
				task = new TaskCompletionSource<RpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
				lock (this.requests)
				{
					// A duplicate ID makes Dictionary.Add throw before anything is sent.
					this.requests.Add(request.ID.Value, task);
				}
			}

			try
			{
				try
				{
					await this.semaphore.WaitAsync(timeout).ConfigureAwait(false);
					try
					{
						if (this.writer == null)
							throw new RpcDisconnectedException();

						await JsonSerializer.ToStreamAsync(request, this.writer, JsonSerializerOptions).ConfigureAwait(false);
					}
					finally
					{
						this.semaphore.Release();
					}
				}
				catch (ObjectDisposedException e)
				{
					this.Disconnect();
					throw new RpcDisconnectedException(e);
				}
				catch (InvalidOperationException e)
				{
					this.Disconnect();
					throw new RpcDisconnectedException(e);
				}
			}
			catch
			{
				// Removing the entry on any send failure stops a later response from completing an
				// abandoned task.
				if (request.ID.HasValue)
				{
					lock (this.requests)
					{
						this.requests.Remove(request.ID.Value);
					}
				}

				throw;
			}

			if (task != null)
			{
				// A timeout of -1 never cancels; with 5000 the task is cancelled after five
				// seconds and surfaces as RpcTimeoutException.
				CancellationTokenSource cts = new CancellationTokenSource(timeout);
				cts.Token.Register(() => task.TrySetCanceled());
				try
				{
					RpcResponse response = await task.Task.ConfigureAwait(false);

					lock (this.requests)
					{
						this.requests.Remove(request.ID.Value);
					}

					if (response == null)
						throw new RpcDisconnectedException();

					if (response.Error != null)
					{
						// An unmapped code leaves exceptionType null, so RpcException.Create falls
						// back to RpcRemoteException.
						this.options.Exceptions.TryGetValue(response.Error.Code, out Type exceptionType);
						throw RpcException.Create(exceptionType, response.Error);
					}

					// A null result yields default(T), such as 0 for int.
					if (response.Result == null)
						return default;

					try
					{
						return JsonSerializer.FromJSON<T>(
							response.Result,
							JsonSerializerOptions
						);
					}
					catch (JsonException e)
					{
						throw new RpcParseErrorException(Strings.Rpc_ParsingResponseFailed, e);
					}
					catch (Exception e)
					{
						throw new RpcInternalErrorException(Strings.Rpc_ParsingResponseFailed, e);
					}
				}
				catch (TaskCanceledException)
				{
					throw new RpcTimeoutException(string.Format(Strings.Rpc_TimeoutExpired, request.ID));
				}
			}

			return default;
		}

		internal override async Task __impl__SendResponseAsync(RpcResponse response)
		{
			try
			{
				await this.semaphore.WaitAsync().ConfigureAwait(false);
				try
				{
					// A response written after disconnecting is dropped without an error.
					if (writer == null)
						return;

					await JsonSerializer.ToStreamAsync(response, this.writer, JsonSerializerOptions)
						.ConfigureAwait(false);
				}
				finally
				{
					this.semaphore.Release();
				}
			}
			catch (InvalidOperationException)
			{
				// Ignore.
			}
		}
	}
}
