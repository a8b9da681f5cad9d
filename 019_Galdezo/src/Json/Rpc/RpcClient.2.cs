/*
 * Runs one JSON-RPC 2.0 connection over a stream, sending requests and notifications and answering
 * incoming calls through an optional RpcInterface. Subclasses call State_SwitchToConnecting before
 * opening a transport, then State_AcceptConnection with the stream, or null on failure. That call
 * starts a read loop in which ReadStreamAsJSON re-arms itself for each message. Outgoing requests
 * park an RpcCall in _callbacks keyed by ID, and the read loop fills it when the matching response
 * arrives. _state changes only by compare-and-swap, and the writer is guarded by _writerLock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace Galdezo.JSON.RPC
{
    public abstract class RpcClient
    {

        // note : using non-readonly field because we need to pass it with a "ref", which means we need
        // a memory address, which is not possible for readonly fields
        private volatile Int32 _requestID;

        /// <summary>
        /// Stays -1 for clients built with a service; accepted clients get the listener's ID, which
        /// keys the listener's registry.
        /// </summary>
        private readonly Int32 _connectionID           = -1;
        private readonly Object _writerLock            = new Object();
        private StreamReader _reader                   = null;
        private StreamWriter _writer                   = null;
        private readonly RpcInterface _interface       = null;
        private readonly RpcListener _listener         = null;
        /// <summary>
        /// Pending requests by request ID; always accessed under a lock on the dictionary itself,
        /// since the read loop and callers use it from different threads.
        /// </summary>
        private Dictionary<Int32, RpcCall> _callbacks  = new Dictionary<Int32, RpcCall>();
        /// <summary>
        /// Milliseconds SendMessage waits for each reply, so 60000 is one minute; accepted clients
        /// get the listener's Timeout on registration.
        /// </summary>
        protected Int32 replyTimeout                   = 60000;

        /// <summary>
        /// 0 connected, 1 connecting, 2 disconnected, 3 disconnecting, as the switches in
        /// State_SwitchToConnecting and Disconnect show.
        /// </summary>
        private volatile Int32 _state                  = 2;            // This is not an enum, since Interlocked only works with ints anyway

        private EventHandler _connectedEvent           = null;
        private EventHandler _disconnectedEvent        = null;

        public event EventHandler Connected
        {
            // Lock-free add: retries until no other thread replaced the delegate between the read
            // and the swap.
            add       { EventHandler original; do { original = _connectedEvent; } while (Interlocked.CompareExchange(ref _connectedEvent, ((EventHandler)Delegate.Combine(original, value)), original) != original); }
            remove    { EventHandler original; do { original = _connectedEvent; } while (Interlocked.CompareExchange(ref _connectedEvent, ((EventHandler)Delegate.Remove (original, value)), original) != original); }
        }

        public event EventHandler Disconnected
        {
            add       { EventHandler original; do { original = _disconnectedEvent; } while (Interlocked.CompareExchange(ref _disconnectedEvent, ((EventHandler)Delegate.Combine(original, value)), original) != original); }
            remove    { EventHandler original; do { original = _disconnectedEvent; } while (Interlocked.CompareExchange(ref _disconnectedEvent, ((EventHandler)Delegate.Remove (original, value)), original) != original); }
        }

        protected virtual void OnConnected(EventArgs e) { if (_connectedEvent != null) _connectedEvent(this, e); }
        protected virtual void OnDisconnected(EventArgs e) { if (_disconnectedEvent != null) _disconnectedEvent(this, e); }

        /// <summary>
        /// Used for every serialization and deserialization of requests, responses and results in
        /// this class.
        /// </summary>
        internal static readonly JsonObjectContract _requestContract =
                new JsonObjectContract
                {
                    CallConstructor      = CallConstructor.Always, 
                    DictionaryFormat     = DictionaryFormat.Auto,
                    MemberSerialization  = MemberSerialization.OptOut
                };

        public abstract void Connect();

        /// <summary>
        /// Outbound client that starts disconnected; without a service, every incoming method call
        /// is answered with method-not-found.
        /// </summary>
        internal RpcClient(RpcService service = null)
        {
            _state      = 2;
            _interface  = service != null ? new RpcInterface(service) : null;
        }

        /// <param name="id">
        /// The ID of which the client has to keep track of
        /// </param>
        internal RpcClient(Int32 id, RpcListener listener)
        {
            _state        = 1;
            _connectionID = id;
            _listener     = listener;
            _interface    = listener.Interface;
            
            // register client to server
            listener.RegisterClient(this);
        }

        public Int32 ConnectionID { get { return _connectionID; } }

        public Int32 Timeout { get { return replyTimeout; } set { replyTimeout = value; } }

        /// <summary>
        /// Called by sub-classes before a connection is attempted
        /// </summary>
        internal bool State_SwitchToConnecting()
        {
            // Switch from disconnected to connecting
            switch (Interlocked.CompareExchange(ref _state, 1, 2))
            {
                // Disconnecting throws; connecting or connected returns false so a repeated
                // Connect does nothing, and only a successful switch from 2 to 1 returns true.
                case 3:  throw new InvalidOperationException("Unable to reconnect while disconnecting");
                case 2:  break;
                default: return false;
            }

            return true;
        }

        /// <summary>
        /// Called once the (TCP/Pipe/...) connection has been established
        /// </summary>
        internal void State_AcceptConnection(Stream s)
        {
            // Null signals a failed connect: go back from connecting to disconnected and raise
            // Disconnected without ever raising Connected.
            if (s == null)
            {
                Interlocked.CompareExchange(ref _state, 2, 1);
                OnDisconnected(EventArgs.Empty);
                return;
            }

            _reader = new StreamReader(s, Encoding.UTF8);
            // The writer is published under the same lock that SendMessage and SendResponse read
            // it under, so they see either null or a complete writer.
            lock (_writerLock)
                _writer = new StreamWriter(s, Encoding.UTF8);

            // Issues the first asynchronous read; every later read is issued by ReadStreamAsJSON.
            JsonSerializer.BeginFromStream(_reader, ReadStreamAsJSON, null);
            Interlocked.CompareExchange(ref _state, 0, 1);

            OnConnected(EventArgs.Empty);
        }

        /// <summary>
        /// Only a connected client proceeds; a call while disconnected or already disconnecting
        /// returns, so repeated or concurrent calls, including one from a failed read, tear down
        /// once.
        /// </summary>
        public virtual void Disconnect()
        {
            // Switch to status disconnecting from connected, but only when there is a connection open
            switch (Interlocked.CompareExchange(ref _state, 3, 0))
            {
                case 1:  throw new InvalidOperationException("Unable to disconnect while connecting");
                case 0:  break;
                default: return;
            }

            // close stream
            _reader.BaseStream.Close();
            _reader = null;

            lock (_writerLock)
                _writer = null;

            // remove ourselves from listener if neccesary
            if (_listener != null)
                _listener.UnregisterClient(this);

            // Handles are set on a copy outside the lock because each woken SendMessage removes
            // its own entry under that lock; a woken call has no Response and so throws
            // RpcDisconnectedException.
            List<RpcCall> copyOfCallbacks;
            lock (_callbacks)
                copyOfCallbacks = _callbacks.Values.ToList();

            // wake up all pending requests
            foreach (var entry in copyOfCallbacks)
                entry.WaitHandle.Set();

            Interlocked.CompareExchange(ref _state, 2, 3);
            OnDisconnected(EventArgs.Empty);
        }

        /// <summary>
        /// IDs come from an atomic increment, so the first request gets 1 and concurrent callers
        /// never share an ID; the (Object[])null cast selects the array overload of RpcRequest.
        /// </summary>
        public T Request<T>(String method)                          { var id = Interlocked.Increment(ref _requestID); return SendMessage<T>(new RpcRequest(id, method, (Object[])null), replyTimeout); }
        public T Request<T>(String method, params Object[] parameters) { var id = Interlocked.Increment(ref _requestID); return SendMessage<T>(new RpcRequest(id, method, parameters), replyTimeout); }

        /// <summary>
        /// Notifications carry no ID, so SendMessage returns right after writing, but it still
        /// throws RpcDisconnectedException when not connected.
        /// </summary>
        public void Notify(String method)                           { SendMessage<Object>(new RpcRequest(method, (Object[])null), replyTimeout); }
        public void Notify(String method, params Object[] parameters)  { SendMessage<Object>(new RpcRequest(method, parameters), replyTimeout); }

        void ReadStreamAsJSON(IAsyncResult result)
        {
            try
            {
                // Only a JSON object survives the cast; the next read is then issued before this
                // message is handled, so the early returns below do not stall the stream.
                var json = JsonSerializer.EndFromStream(result) as Dictionary<String, Object>;

                // continue reading the next message
                JsonSerializer.BeginFromStream(_reader, ReadStreamAsJSON, null);

                if (json == null || !json.ContainsKey("jsonrpc"))
                    return;

                // A method member marks an incoming call; anything else is treated as a response
                // to one of this client's requests.
                if (json.ContainsKey("method"))
                {
                    // INCOMING METHOD CALL
                    var request     = JsonSerializer.FromJSON<RpcRequest>(json, _requestContract);

                    try
                    {
                        if (_interface == null)
                            throw new RpcMethodNotFoundException(request.Method);

                        var returnValue = _interface.Invoke(this, request); 
                        // A call without an ID is a notification, so its return value is
                        // discarded.
                        var hasResponse = (request.ID != null);

                        if (hasResponse)
                        {
                            var response = new RpcResponse((Int32)request.ID, returnValue);
                            SendResponse(response);
                        }
                    }
                    catch (TargetInvocationException e)
                    {
                        // responses are optional for notifications
                        if (request.ID != null)
                        {
                            // Reflection wraps the method's own exception, so the inner one is
                            // reported; RpcError keeps an RpcException's code and maps any other
                            // exception to InternalError.
                            var error    = new RpcError(e.InnerException);
                            var response = new RpcResponse(error, (Int32)request.ID);
                            SendResponse(response);
                        }
                    }
                    catch (Exception e)
                    {
                        // responses are optional for notifications
                        if (request.ID != null)
                        {
                            // Covers the method-not-found thrown above when no service is
                            // attached, and any other exception from Invoke.
                            var error    = new RpcError(e);
                            var response = new RpcResponse(error, (Int32)request.ID);
                            SendResponse(response);
                        }
                    }
  
                }
                else
                {   
                    // METHOD RESPONSE  
                    RpcResponse response = null;
                    response = JsonSerializer.FromJSON<RpcResponse>(json, _requestContract);

                    RpcCall call = null;

                 
                    // A response whose ID has no pending entry, for example one arriving after its
                    // caller timed out and removed it, is dropped.
                    lock (_callbacks)
                        _callbacks.TryGetValue(response.ID, out call);

                    if (call == null)  
                        return;

                    // Response is stored before the handle is set, so the woken caller reads it.
                    call.Response = response;
                    call.WaitHandle.Set();

                }
            }
            catch (Exception)             
            {
                // there is no more input available, disconnect
                Disconnect();
            }

        }

        /// <summary>
        /// Registers the call before writing so a fast reply already finds its entry. It then
        /// writes under the writer lock, waits, removes the entry, and turns the outcome into a
        /// value or an exception.
        /// </summary>
        T SendMessage<T>(RpcRequest request, Int32 timeout)
        {
            RpcCall call = null;

            // Calls without an ID are notifications, and have no response
            if (request.ID != null)
            {
                call = new RpcCall();
                lock (_callbacks)
                    _callbacks.Add((Int32)request.ID, call);
            }

            // lock (private) writer
            try
            {
                lock (_writerLock)
                {
                    if (_writer == null)
                        throw new RpcDisconnectedException();
                    
                    JsonSerializer.ToStream(request, _writer, _requestContract);
                }
            }
            catch (InvalidOperationException)
            {
                // A write on a closed writer surfaces as InvalidOperationException and is reported
                // as a lost connection.
                throw new RpcDisconnectedException();
            }

            // notifcation
            if (call == null)
                return default(T);

            // wait for a response
            var signaled = call.WaitHandle.WaitOne(timeout);

            // Removed whether or not a reply came, so a late reply finds no entry.
            lock (_callbacks)
                _callbacks.Remove(request.ID.Value);

            // did we fail ?
            if (signaled == false)
                throw new RpcTimeoutException(String.Format("Did not receive a response for call with ID '{0}'", request.ID));

            // is the connection closed ?
            if (call.Response == null)
                throw new RpcDisconnectedException();

            // server did not like our input 
            if (call.Response.Error != null)
                throw new RpcRemoteException(call.Response.Error);

            // are we returning a value ?
            if (call.Response.Result == null)
                return default(T);

            // coerce json value into the declared response type
            try
            {
                // A null result has already returned default(T) above, for instance 0 for Int32;
                // otherwise the result is converted, with a JsonException becoming a parse error
                // and any other failure an internal error.
                return JsonSerializer.FromJSON<T>(call.Response.Result, _requestContract);
            }
            catch (JsonException e)
            {
                throw new RpcParseErrorException("Return type mismatch while parsing response from server", e);
            }
            catch (Exception e)
            {
                throw new RpcInternalErrorException("Exception thrown while parsing response from server", e);
            }
        }

        /// <summary>
        /// Failures are swallowed: a cleared writer or closed stream drops the reply instead of
        /// throwing into the read loop, whose catch would call Disconnect.
        /// </summary>
        void SendResponse(RpcResponse response)
        {
            try
            {
                lock (_writerLock)
                {
                    if (_writer == null)
                        return;

                    JsonSerializer.ToStream(response, _writer, _requestContract);
                }
            }
            catch (InvalidOperationException)
            {
                // tried to write to a closed stream
            }
        }

    }
}
