/*
 * Runs JSON-RPC over a WebSocket. A client either dials a URI or wraps an already open socket.
 * Outgoing messages are serialized and sent in fragments under a one-at-a-time lock. A background
 * receive loop rebuilds whole text messages, hands incoming method calls to the service and
 * matches responses to waiting requests by ID through a shared pending-response table. Connection
 * state is an int changed with compare-and-exchange, so only one caller carries out each connect
 * or disconnect. Teardown completes every pending request with null, and waiting callers turn that
 * into a disconnect error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Json.Rpc.Clients
{
    public sealed class RpcWebSocketClient : RpcClient
    {
        /// <summary>
        /// Pending requests keyed by request ID, each completed by the receive loop or by teardown.
        /// Every access locks the dictionary itself, because sends, the receive loop and
        /// disconnects touch it from different threads.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<RpcResponse>> _responseTable = new Dictionary<int, TaskCompletionSource<RpcResponse>>(4);
        /// <summary>
        /// Count of one, so only one message is being sent at a time and the fragments of two
        /// messages never interleave on the socket.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        public readonly Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();

        private readonly RpcConnectionDirection _direction;
        public override RpcConnectionDirection Direction => _direction;

        private readonly Uri _uri;
        private WebSocket _webSocket;

        /// <summary>
        /// Holds an RpcConnectionState as an int so Interlocked.CompareExchange can swap it;
        /// volatile makes the State getter see the latest value.
        /// </summary>
        private volatile int _state = (int)RpcConnectionState.Disconnected;
        public override RpcConnectionState State => (RpcConnectionState)_state;

        /// <summary>
        /// Only stores the URI and stays Disconnected; no socket exists until ConnectAsync creates
        /// one.
        /// </summary>
        public RpcWebSocketClient(Uri uri, RpcService service, RpcClientOptions options = null) : base(service, options) 
        {
            _direction = RpcConnectionDirection.Outgoing;

            _uri = uri;
            _state = (int)RpcConnectionState.Disconnected;
        }

        /// <summary>
        /// Wraps a socket that is assumed open: the state is set straight to Connected, OnConnected
        /// is raised here, and with AutoRun the receive loop starts at once.
        /// </summary>
        public RpcWebSocketClient(WebSocket webSocket, RpcConnectionDirection direction, RpcService service, RpcClientOptions options = null) : base(service, options)
        {
            _direction = direction;

            _webSocket = webSocket;

            _state = (int)RpcConnectionState.Connected;
            OnConnected(EventArgs.Empty);

            if (this.options.AutoRun)
            {
                backgroundTask = Task.Run(ReceiveAsync);
            }
        }

        public override void Connect(int timeout = -1)
        {
            ConnectAsync(timeout).GetAwaiter().GetResult();
        }

        public override async Task ConnectAsync(int timeout = -1)
        {
            if (_uri == null)
            {
                throw new InvalidOperationException("No value was set for URI, it is not possible to connect to a WebSocket on this connection.");
            }

            // Moves Disconnected to Connecting only; the returned previous state decides what
            // happens. Only a caller that saw Disconnected builds a socket, and callers that see
            // Connecting or Connected fall through without doing anything.
            var state = Interlocked.CompareExchange(ref _state, (int)RpcConnectionState.Connecting, (int)RpcConnectionState.Disconnected);
            
            if (state == (int)RpcConnectionState.Disconnecting)
            {
                throw new InvalidOperationException("Tried to connect while already connecting to server.");
            }

            if (state == (int)RpcConnectionState.Disconnected)
            {
                var webSocket = new ClientWebSocket();

                // Headers must be set before ConnectAsync, because they go out with the opening
                // handshake.
                foreach (var requestHeader in RequestHeaders)
                {
                    webSocket.Options.SetRequestHeader(requestHeader.Key, requestHeader.Value);
                }

                try
                {
                    if (timeout == -1)
                    {
                        await webSocket.ConnectAsync(_uri, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        // The token cancels after timeout milliseconds; with 5000 a handshake
                        // still pending after five seconds is cancelled and reported as a
                        // TimeoutException.
                        var cts = new CancellationTokenSource(timeout);

                        try
                        {
                            await webSocket.ConnectAsync(_uri, cts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException ex)
                        {
                            throw new TimeoutException("The operation timed out.", ex);
                        }
                    }
                }
                catch
                {
                    // Restore state after failed connection.
                    Interlocked.CompareExchange(ref _state, (int)RpcConnectionState.Disconnected, (int)RpcConnectionState.Connecting);
                    // The state is put back to Disconnected only if it is still Connecting, then
                    // the original failure, including the TimeoutException above, is rethrown to
                    // the caller.
                    OnDisconnected(EventArgs.Empty);
                    throw;
                }

                // Assigned before the receive loop starts, since the loop reads _webSocket
                // directly.
                _webSocket = webSocket;

                if (options.AutoRun)
                {
                    backgroundTask = Task.Run(ReceiveAsync);
                }

                // The receive loop may already be running at this point, even though the state
                // becomes Connected only now.
                Interlocked.CompareExchange(ref _state, (int)RpcConnectionState.Connected, (int)RpcConnectionState.Connecting);
                OnConnected(EventArgs.Empty);
            }
        }

        public override async Task DisconnectAsync()
        {
            // Only the caller that moves Connected to Disconnecting does the teardown; any other
            // state returns at once, so repeated calls from sends, the receive loop and users are
            // harmless.
            var state = Interlocked.CompareExchange(ref _state, (int)RpcConnectionState.Disconnecting, (int)RpcConnectionState.Connected);

            if (state == (int)RpcConnectionState.Connected)
            {
                try
                {
                    // Open socket: full close handshake, waited on for at most one second. The
                    // task is awaited only if it finished first, so its exception surfaces.
                    // CloseReceived: the peer started closing, so only our close frame is sent.
                    if (_webSocket.State == WebSocketState.Open)
                    {
                        var task = _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        var first = await Task.WhenAny(task, Task.Delay(1000)).ConfigureAwait(false);

                        if (ReferenceEquals(task, first)) await task;
                    }
                    else if (_webSocket.State == WebSocketState.CloseReceived)
                    {
                        await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Runs even if closing throws. Pending sources are copied and cleared under
                    // the lock, then completed outside it with null. Waiters read null as
                    // RpcDisconnectedException.
                    List<TaskCompletionSource<RpcResponse>> tasks;

                    lock (_responseTable)
                    {
                        tasks = _responseTable.Values.ToList();
                        _responseTable.Clear();
                    }

                    foreach(var task in tasks)
                    {
                        task.TrySetResult(null);
                    }

                    // A receive still pending on the disposed socket then fails, and the loop's
                    // catch calls DisconnectAsync, which returns at once because the state is no
                    // longer Connected.
                    _webSocket.Dispose();

                    Interlocked.CompareExchange(ref _state, (int)RpcConnectionState.Disconnected, (int)RpcConnectionState.Disconnecting);
                    OnDisconnected(EventArgs.Empty);
                }
            }
        }

        public override void Disconnect()
        {
            DisconnectAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks the calling thread until the async send and any awaited response finish.
        /// </summary>
        internal override T __impl__SendRequest<T>(RpcRequest request, int timeout)
        {
            return __impl__SendRequestAsync<T>(request, timeout).GetAwaiter().GetResult();
        }

        internal override async Task<T> __impl__SendRequestAsync<T>(RpcRequest request, int timeout)
        {
            // A request without ID is a notification: nothing is registered, and after sending the
            // method returns default without waiting.
            TaskCompletionSource<RpcResponse> taskCompletionSource = null;

            if (request.ID != null)
            {
                // Asynchronous continuations keep the awaiting caller's code from running inline
                // on the receive loop thread when the loop sets the result.
                taskCompletionSource = new TaskCompletionSource<RpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

                lock (_responseTable)
                {
                    // Dictionary.Add throws if the same ID is already pending. That happens before
                    // the try, so the finally cannot remove the earlier request's entry.
                    _responseTable.Add(request.ID.Value, taskCompletionSource);
                }
            }

            try
            {
                try
                {
                    await SendMessageAsync(request).ConfigureAwait(false);
                }
                catch (System.Net.WebSockets.WebSocketException ex)
                {
                    if (ex.WebSocketErrorCode != WebSocketError.Success)
                    {
                        await DisconnectAsync().ConfigureAwait(false);

                        throw new RpcDisconnectedException(ex);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException from sending, such as a socket that is not
                    // open, is treated as a lost connection: the client is torn down and a
                    // disconnect error is thrown.
                    await DisconnectAsync().ConfigureAwait(false);

                    throw new RpcDisconnectedException(ex);
                }

                if (taskCompletionSource != null)
                {
                    var task = taskCompletionSource.Task;
                    // Task.Delay(-1) never completes, so a timeout of -1 waits for the response
                    // without limit.
                    var first = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);

                    if (ReferenceEquals(task, first))
                    {
                        var response = await task.ConfigureAwait(false);

                        // Null is what DisconnectAsync sets on pending requests, so it means the
                        // connection closed before a reply came.
                        if (response == null)
                        {
                            throw new RpcDisconnectedException();
                        }

                        if (response.Error != null)
                        {
                            // Maps the error code to a registered exception type; an unmapped code
                            // leaves exceptionType null.
                            options.Exceptions.TryGetValue(response.Error.Code, out var exceptionType);

                            throw RpcException.Create(exceptionType, response.Error);
                        }
                        else if (response.Result != null)
                        {
                            try
                            {
                                return response.Result.FromJSON<T>(RpcClient.JsonSerializerOptions);
                            }
                            catch (JsonException ex)
                            {
                                throw new RpcParseErrorException("Invalid JSON response.", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new RpcInternalErrorException("Invalid response.", ex);
                            }
                        }
                        else
                        {
                            return default;
                        }
                    }
                    else
                    {
                        // The response did not arrive within timeout milliseconds; the finally
                        // removes the entry, so a late reply finds nothing and is dropped.
                        throw new RpcTimeoutException(string.Format("Timeout while waiting for response to {0}.", request.ID.Value));
                    }
                }
                else
                {
                    return default;
                }
            }
            finally
            {
                // Removes the entry whatever the outcome, so the table holds only requests still
                // being awaited.
                if (request.ID != null)
                {
                    lock (_responseTable)
                    {
                        _responseTable.Remove(request.ID.Value);
                    }
                }
            }
        }

        internal override Task __impl__SendResponseAsync(RpcResponse response)
        {
            try
            {
                return SendMessageAsync(response);
            }
            catch (InvalidOperationException)
            {
                return Task.CompletedTask;
            }
        }

        private async Task SendMessageAsync(object message)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                // The message is fully serialized into memory first, so its total length is known
                // before any fragment is sent.
                using (var memoryStream = new MemoryStream(4096))
                {
                    // leaveOpen keeps memoryStream usable after the writer is disposed; disposing
                    // the writer flushes its buffered text into the stream.
                    using (var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8, 4096, true))
                    {
                        message.ToStream(streamWriter, RpcClient.JsonSerializerOptions);
                    }

                    int sentBytes = 0;

                    while(sentBytes < memoryStream.Length)
                    {
                        // Fragments of at most 32 KiB; a 70,000 byte message goes out as 32768,
                        // 32768 and 2464 bytes, and only the last is flagged end of message.
                        // GetBuffer may be longer than the data, so Length bounds every slice.
                        var sliceLength = Math.Min(1024 * 32, (int)memoryStream.Length - sentBytes);
                        await _webSocket.SendAsync(new ArraySegment<byte>(memoryStream.GetBuffer(), sentBytes, sliceLength), WebSocketMessageType.Text, (sentBytes + sliceLength) == memoryStream.Length, CancellationToken.None).ConfigureAwait(false);
                        sentBytes += sliceLength;
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        protected override async Task ReceiveAsync()
        {
            // An 80 KiB receive buffer; larger messages arrive over several ReceiveAsync calls and
            // are joined in memoryStream.
            var webSocketReceiveBuffer = new ArraySegment<byte>(new byte[1024 * 80]);

            try
            {
                using (var memoryStream = new MemoryStream(1024 * 8))
                {
                    while (true)
                    {
                        Dictionary<string, object> dictionary;

                        try
                        {
                            WebSocketReceiveResult webSocketReceiveResult;

                            // Appends each received fragment until EndOfMessage, so one loop pass
                            // handles exactly one whole message.
                            do
                            {
                                webSocketReceiveResult = await _webSocket.ReceiveAsync(webSocketReceiveBuffer, options.CancellationToken).ConfigureAwait(false);

                                memoryStream.Write(webSocketReceiveBuffer.Array, webSocketReceiveBuffer.Offset, webSocketReceiveResult.Count);
                            }
                            while (!webSocketReceiveResult.EndOfMessage);

                            memoryStream.Position = 0;

                            // Binary messages are discarded; the finally still empties the stream
                            // before the next message.
                            if (webSocketReceiveResult.MessageType == WebSocketMessageType.Binary)
                            {
                                continue;
                            }

                            if (webSocketReceiveResult.MessageType == WebSocketMessageType.Close)
                            {
                                // A close frame from the peer tears the client down and ends the
                                // loop.
                                await DisconnectAsync().ConfigureAwait(false);
                                return;
                            }

                            try
                            {
                                dictionary = memoryStream.FromStream<Dictionary<string, object>>(RpcClient.JsonSerializerOptions);
                            }
                            catch
                            {
                                // Text that does not parse as a JSON object is skipped and the
                                // loop keeps reading.
                                continue;
                            }
                        }
                        finally
                        {
                            // Resetting position and length here runs on every path, including
                            // continue, so no bytes carry over into the next message.
                            memoryStream.Position = 0;
                            memoryStream.SetLength(0);
                        }

                        // Only objects carrying a "jsonrpc" member are handled.
                        if (dictionary == null || !dictionary.ContainsKey("jsonrpc"))
                        {
                            continue;
                        }

                        if (dictionary.ContainsKey("method"))
                        {
                            // Incoming calls run on the thread pool and are not awaited, so a slow
                            // handler does not hold up reading responses.
                            _ = Task.Run(() => this.HandleMethodAsync(dictionary));
                        }
                        else
                        {
                            // Anything without "method" is taken as a response and matched to its
                            // waiting request by ID; an ID with no pending entry, such as one that
                            // already timed out, is ignored.
                            var response = dictionary.FromJSON<RpcResponse>(RpcClient.JsonSerializerOptions);
                            TaskCompletionSource<RpcResponse> taskCompletionSource = null;

                            lock (_responseTable)
                            {
                                _responseTable.TryGetValue(response.ID, out taskCompletionSource);
                            }

                            taskCompletionSource?.TrySetResult(response);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including cancellation through options.CancellationToken or a
                // closed socket, ends the loop and disconnects the client.
                await DisconnectAsync().ConfigureAwait(false);
            }
        }
    }
}
