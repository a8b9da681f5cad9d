/*
 * Multiplexes many named channels over one TmbProtocol transport by exchanging framed commands. A
 * static factory first runs a version handshake and returns null when the two sides do not agree.
 * Once running, a read loop parses incoming frames and dispatches proposals, acceptances, content
 * and closes. Alongside it, a write loop polls channel streams and sends their data in chunks
 * sized by weight. Both loops and the public methods share the channel, provider and local-waiter
 * dictionaries behind syncObject, and every frame sent by a connection instance passes through a
 * one-slot semaphore so frames go out one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Galdezo.Common;

namespace Galdezo.Tmb {
	public sealed class TmbConnection {
		private readonly object syncObject = new object();
		/// <summary>
		/// Lets one frame at a time reach the transport, so the bytes of two concurrent frames
		/// cannot interleave on the wire.
		/// </summary>
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
		private readonly Dictionary<ushort, TmbChannel> channels = new Dictionary<ushort, TmbChannel>(16);
		private readonly Dictionary<string, TmbChannelProvider> providers = new Dictionary<string, TmbChannelProvider>(16);
		/// <summary>
		/// FIFO queues per channel name of local registrations, each consumed by the next remote
		/// proposal carrying that name.
		/// </summary>
		private readonly Dictionary<String, Queue<LocalChannel>> localChannels = new Dictionary<String, Queue<LocalChannel>>(16);
		private readonly TmbProtocol protocol;
		private readonly CancellationToken cancellationToken = CancellationToken.None;
		/// <summary>
		/// Total bytes offered per write round, split among ready channels by weight.
		/// </summary>
		private readonly int writeWindowSize = 256 * 1024;
		/// <summary>
		/// Advanced by 2 on each allocation so ids keep this side's parity.
		/// </summary>
		private volatile int nextChannelId;
		private readonly ushort localChannel;
		private readonly TmbConnectionOptions options;
		private Task backgroundTask;

		public TmbConnectionDirection Direction { get { return protocol.Direction; } }
		public int ProtocolVersion { get; }
		
		private TmbConnection(TmbProtocol protocol, int protocolVersion, TmbConnectionOptions options) {
			this.protocol = protocol;
			// Outgoing sides own odd channel ids and incoming sides own even ones, so both ends
			// can allocate ids without colliding; IsLocalChannelId compares the low bit with this
			// value.
			localChannel =(ushort)(protocol.Direction != TmbConnectionDirection.Incoming? 1: 0);
			nextChannelId = localChannel;
			ProtocolVersion = protocolVersion;
			this.options = options;

			// With AutoRun the read and write loops start at once; otherwise RunAsync has to be
			// called before any frames flow.
			if (options.AutoRun) {
				backgroundTask = Task.Run(async () => {
					await Task.WhenAll(ReadStreamAsync(), WriteStreamAsync()).ConfigureAwait(false);
				});
			}
		}

		public Task RunAsync() {
			// Returns the loops that are already running instead of starting a second pair; a
			// finished task lets a new pair start.
			if (backgroundTask?.IsCompleted == false) {
				return backgroundTask;
			}
			return backgroundTask = Task.WhenAll(ReadStreamAsync(), WriteStreamAsync());
		}

		public static TmbConnection Create(TmbProtocol protocol) {
			return Create(protocol, new TmbConnectionOptions());
		}

		public static TmbConnection Create(TmbProtocol protocol, TmbConnectionOptions options) {
			return CreateAsync(protocol, options, CancellationToken.None).GetAwaiter().GetResult();
		}

		public static Task<TmbConnection> CreateAsync(TmbProtocol protocol, CancellationToken cancellationToken) {
			return CreateAsync(protocol, new TmbConnectionOptions(), cancellationToken);
		}

		/// <summary>
		/// Outgoing writes two Int32 values (1, 1), an 8-byte payload. Incoming needs at least 8
		/// bytes, accepts min 1 and max of at least 1, and replies with a 4-byte version. Outgoing
		/// accepts only a reply of 1. Any other case sends Terminate and yields null.
		/// </summary>
		public static async Task<TmbConnection> CreateAsync(TmbProtocol protocol, TmbConnectionOptions options, CancellationToken cancellationToken) {
			options = options ?? new TmbConnectionOptions();

			if (protocol.Direction == TmbConnectionDirection.Outgoing) {
				using (var ms = new MemoryStream()) {
					using (var by = new BinaryWriter(ms, Encoding.UTF8, true)) {
						by.Write(1); // Minimum protocol version
						by.Write(1); // Maximum protocol version
					}
					ms.Position = 0;
					await SendFrameAsync(protocol, new TmbFrame(TmbCommand.Handshake, 0, ms.ToArray()), cancellationToken).ConfigureAwait(false);
				}
			}

			var frame = await ReadFrameAsync(protocol, cancellationToken).ConfigureAwait(false);

			var protocolVersion = -1;
			// A null frame (closed transport or bad header) becomes an empty payload, so neither
			// length check passes and the version stays -1.
			using (var ms = new MemoryStream(frame?.Payload ?? new byte[0]))
			using (var br = new BinaryReader(ms, Encoding.UTF8)) {
				if (protocol.Direction == TmbConnectionDirection.Incoming && ms.Length >= 8) {
					var minimumSupportedProtocol = br.ReadUInt32();
					var maximumSupportedProtocol = br.ReadUInt32();
					protocolVersion = (minimumSupportedProtocol == 1 && maximumSupportedProtocol >= 1)? 1: (-1);
				} else if (protocol.Direction == TmbConnectionDirection.Outgoing && ms.Length >= 4) {
					protocolVersion = (br.ReadUInt32() == 1)? 1: (-1);
				}
			}
			if (protocolVersion == -1) {
				await SendFrameAsync(protocol, new TmbFrame(TmbCommand.Terminate, 0), cancellationToken).ConfigureAwait(false);
			} else if (protocol.Direction == TmbConnectionDirection.Incoming) {
				using (var ms = new MemoryStream()) {
					using (var by = new BinaryWriter(ms, Encoding.UTF8, true)) {
						by.Write(protocolVersion);
					}
					ms.Position = 0;
					await SendFrameAsync(protocol, new TmbFrame(TmbCommand.Handshake, 0, ms.ToArray()), cancellationToken).ConfigureAwait(false);
				}
			}
			if (protocolVersion == -1) {
				return null;
			} else {
				return new TmbConnection(protocol, protocolVersion, options);
			}
		}

		private void OnChannelPropose(TmbChannelProposeEventArgs args) {
			ChannelPropose?.Invoke(this, args);
		}

		public event EventHandler<TmbChannelProposeEventArgs> ChannelPropose;

		/// <summary>
		/// Interlocked.Add returns the new value, so subtracting 2 gives the id claimed by this
		/// call. An outgoing side yields 1, 3, 5 and so on. An incoming side first yields 0, which
		/// is skipped, then 2. The 16-bit mask wraps the counter, and 32767 tries cover every id of
		/// one parity.
		/// </summary>
		private ushort GetFreeChannelId() {
			for (var n = 0; n < short.MaxValue; n++) {
				var value = (ushort)((Interlocked.Add(ref nextChannelId, 2) - 2) & 0xFFFF);
				if (value != 0 && !channels.ContainsKey(value)) {
					return value;
				}
			}
			throw new TmbException(); // No free slots
		}

		private bool IsLocalChannelId(ushort id) {
			return (id & 1) == localChannel;
		}

		public void RegisterProvider(String type, TmbChannelProvider provider) {
			lock (syncObject) {
				providers[type] = provider;
			}
		}


		/// <summary>
		/// The queued entry has no awaiter; it only supplies a stream for the next remote proposal
		/// with this name.
		/// </summary>
		public void RegisterChannel(String name, Stream stream) {
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			lock (syncObject) {
				Queue<LocalChannel> queue;
				if (!localChannels.TryGetValue(name, out queue)) {
					localChannels[name] = queue = new Queue<LocalChannel>(1);
				}
				queue.Enqueue(new LocalChannel {
					stream = stream
				});
			}
		}

		public TmbChannel CreateChannel(String name) {
			return CreateChannel(name, null);
		}

		public TmbChannel CreateChannel(String name, Stream stream) {
			return CreateChannelAsync(name, stream, CancellationToken.None).GetAwaiter().GetResult();
		}

		public Task<TmbChannel> CreateChannelAsync(String name, CancellationToken token) {
			return CreateChannelAsync(name, null, token);
		}

		public Task<TmbChannel> CreateChannelAsync(String name, Stream stream, CancellationToken token) {
			return CreateChannelAsync(name, stream, token, 5000);
		}

		/// <summary>
		/// Waits for the remote side to propose a channel with this name; the read loop dequeues
		/// this waiter and completes it with the accepted channel.
		/// </summary>
		public async Task<TmbChannel> CreateChannelAsync(String name, Stream stream, CancellationToken token, int timeout) {
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}

			LocalChannel waiter;
			lock (syncObject) {
				Queue<LocalChannel> queue;
				if (!localChannels.TryGetValue(name, out queue)) {
					localChannels[name] = queue = new Queue<LocalChannel>(1);
				}
				queue.Enqueue(waiter = new LocalChannel {
					stream = stream
				});
			}

			var task = waiter.Completed();
			var timeoutTask = Task.Delay(timeout, token);
			if ((await Task.WhenAny(task, timeoutTask).ConfigureAwait(false)) == task) {
				return await task.ConfigureAwait(false);
			} else {
				// Awaiting the finished delay rethrows cancellation when the token fired; only a
				// plain expiry reaches the TimeoutException.
				await timeoutTask.ConfigureAwait(false);
				throw new TimeoutException();
			}
		}

		public Task<TmbChannel> GetChannelAsync(String name, Byte weight, CancellationToken token) {
			return GetChannelAsync(null, name, weight, token);
		}

		public Task<TmbChannel> GetChannelAsync(String type, String name, Byte weight, CancellationToken token) {
			return GetChannelAsync(type, name, weight, token, 1000);
		}

		/// <summary>
		/// Proposes a channel under one id and waits for the peer's answer. The payload holds a
		/// weight byte followed by type and name as length-prefixed UTF-8 strings, the layout
		/// ReadStreamAsync reads back. When not accepted, it re-proposes every 200 ms until the
		/// overall timeout (1000 ms by default) ends.
		/// </summary>
		public async Task<TmbChannel> GetChannelAsync(String type, String name, Byte weight, CancellationToken token, int timeout) {
			var id = GetFreeChannelId();
			var timeoutTask = Task.Delay(timeout, token);
			while (true) {
				var c = new TmbChannel(this, id, name ?? throw new ArgumentNullException(nameof(name)), type) {
					State = TmbChannelState.Pending,
					Weight = weight
				};
				// Registered as Pending before sending, so a ChannelAccepted reply from the read
				// loop can find it.
				lock (syncObject) {
					channels[id] = c;
				}

				using (var ms = new MemoryStream()) {
					using (var br = new BinaryWriter(ms, Encoding.UTF8, true)) {
						br.Write(weight);
						br.Write(type ?? "");
						br.Write(name);
					}
					ms.Position = 0;
					await SendFrameAsync(new TmbFrame(TmbCommand.ChannelPropose, id, ms.ToArray())).ConfigureAwait(false);
				}
				await c.Acceptance.ConfigureAwait(false);
				// Only the Accepted state returns the channel; any other outcome falls through to
				// the 200 ms retry.
				if (c.State == TmbChannelState.Accepted) {
					return c;
				}
				if ((await Task.WhenAny(Task.Delay(200), timeoutTask).ConfigureAwait(false)) == timeoutTask) {
					lock (syncObject) {
						channels.Remove(id);
					}
					await timeoutTask.ConfigureAwait(false);
					throw new TimeoutException();
				}
			}
		}

		public TmbChannel GetChannel(String name, Byte weight) {
			return GetChannel(null, name, weight);
		}

		public TmbChannel GetChannel(String type, String name, Byte weight) {
			return GetChannelAsync(type, name, weight, CancellationToken.None).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Only the caller whose Remove succeeds sends ChannelClose, so concurrent closes of one id
		/// send at most one frame.
		/// </summary>
		internal async Task CloseChannelAsync(ushort id) {
			var close = false;
			lock (syncObject) {
				close = channels.Remove(id);
			}
			if (close) {
				await SendFrameAsync(new TmbFrame(TmbCommand.ChannelClose, id)).ConfigureAwait(false);
			}
		}

		public void Close() => CloseAsync().GetAwaiter().GetResult();
		/// <summary>
		/// Only the transport is closed here; the read loop's finally block closes the remaining
		/// channels when that loop ends.
		/// </summary>
		public Task CloseAsync() {
			return protocol.CloseAsync(cancellationToken);
		}

		internal Task SendFrameAsync(TmbFrame frame) {
			// The buffer is sized to exactly header plus payload, the space frame.Write needs.
			return SendFrameAsync(new byte[frame.Payload.Length + TmbFrame.HeaderLength], frame);
		}

		private async Task SendFrameAsync(byte[] buffer, TmbFrame frame) {
			await sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try {
				await SendFrameAsync(protocol, buffer, frame, cancellationToken).ConfigureAwait(false);
			} finally {
				sendLock.Release();
			}
		}

		private static Task SendFrameAsync(TmbProtocol protocol, TmbFrame frame, CancellationToken cancellationToken) {
			return SendFrameAsync(protocol, new byte[frame.Payload.Length + TmbFrame.HeaderLength], frame, cancellationToken);
		}

		private static async Task SendFrameAsync(TmbProtocol protocol, byte[] buffer, TmbFrame frame, CancellationToken cancellationToken) {
			// frame.Write returns the end offset, which is used as the byte count to send.
			var offset = frame.Write(buffer, 0, buffer.Length);
			await protocol.SendAsync(buffer, 0, offset, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads exactly one frame. The buffer is first header-sized; once full, the header gives
		/// the payload length. Example: a payload of 10 grows the buffer to HeaderLength + 10, and
		/// reading continues until it is full. Because each receive is bounded by the space left,
		/// no bytes of the next frame are consumed before the loops start. Returns null on close,
		/// cancellation, a bad header or an oversized length.
		/// </summary>
		private static async Task<TmbFrame> ReadFrameAsync(TmbProtocol protocol, CancellationToken cancellationToken) {
			var buffer = new byte[TmbFrame.HeaderLength];
			var offset = 0;
			while (!cancellationToken.IsCancellationRequested) {
				var length = await protocol.ReceiveAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
				if (length == 0) {
					break;
				}
				offset += length;
				if (offset == TmbFrame.HeaderLength) {
					int expectedLength;
					if (!TmbFrame.TryParseHeader(buffer, 0, offset, out expectedLength)) {
						break;
					} else if (expectedLength < 0 || expectedLength > protocol.MaxFramePayloadSize) {
						break;
					} else if (expectedLength == 0) {
						TmbFrame frame;
						if (!TmbFrame.TryParse(buffer, 0, offset, out frame)) {
							break;
						} else {
							return frame;
						}
					} else {
						var newBuffer = new byte[expectedLength + buffer.Length];
						Array.Copy(buffer, newBuffer, buffer.Length);
						buffer = newBuffer;
					}
				} else if (offset == buffer.Length) {
					TmbFrame frame;
					if (!TmbFrame.TryParse(buffer, 0, offset, out frame)) {
						break;
					} else {
						return frame;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Polls every 100 ms while no channel has data. Example: weights 1 and 3 give shares of
		/// 65536 and 196608 bytes of the 262144 window. Each share is clamped to at least 1024
		/// bytes and at most MaxFramePayloadSize.
		/// </summary>
		private async Task WriteStreamAsync() {
			var writeBuffer = new byte[protocol.MaxFramePayloadSize];
			var pending = new List<TmbChannel>(16);
			try {
				while (!cancellationToken.IsCancellationRequested) {
					var totalWeight = 0;
					lock (syncObject) {
						foreach (var c in channels) {
							if (c.Value.Stream?.DataAvailable ?? false) {
								totalWeight += c.Value.Weight;
								pending.Add(c.Value);
							}
						}
					}
					if (pending.Count == 0) {
						await Task.Delay(100).ConfigureAwait(false);
					} else {
						foreach (var c in pending) {
							var weight = (float)c.Weight / totalWeight;
							var length = Math.Min(Math.Max((int)(writeWindowSize * weight), 1024), protocol.MaxFramePayloadSize);
							int read;
							try {
								// A failed or zero-byte pull counts as end of stream and closes
								// the channel, which sends ChannelClose to the peer.
								read = await c.Stream.PullAsync(writeBuffer, 0, length).ConfigureAwait(false);
							} catch {
								read = 0;
							}
							if (read == 0) {
								await CloseChannelAsync(c.Id).ConfigureAwait(false);
							} else {
								await SendFrameAsync(new TmbFrame(TmbCommand.ChannelContent, c.Id, writeBuffer.Segment(0, read))).ConfigureAwait(false);
							}
						}
						// The list is reused across rounds, so it is cleared after each pass.
						pending.Clear();
					}
				}
			} catch (ObjectDisposedException) {
				// It might happen that DataAvailable throws an ObjectDisposedException, because it is being closed externally
			}
		}

		/// <summary>
		/// Appends received bytes to frameBuffer and parses every complete frame it holds, shifting
		/// the leftover bytes to the front. Example: with 100 bytes buffered and a 60-byte first
		/// frame, bytes 60–99 move to 0–39 and the offset becomes 40.
		/// </summary>
		private async Task ReadStreamAsync() {
			var frameBuffer = new byte[protocol.MaxFramePayloadSize + TmbFrame.HeaderLength];
			var frameBufferOffset = 0;
			// A separate buffer reused for the control frames this loop sends in reply.
			var terminateBuffer = new byte[protocol.MaxFramePayloadSize + TmbFrame.HeaderLength];
			try {
				while (!cancellationToken.IsCancellationRequested) {
					var read = await protocol.ReceiveAsync(frameBuffer, frameBufferOffset, frameBuffer.Length - frameBufferOffset, cancellationToken).ConfigureAwait(false);
					if (read == 0) {
						break; // Connection has closed
					}
					frameBufferOffset += read;
					// Read frames if there are any
					while (TmbFrame.TryParse(frameBuffer, 0, frameBufferOffset, out var frame)) {
						var frameLength = TmbFrame.HeaderLength + frame.Payload.Length;
						if (frameLength == frameBufferOffset) {
							frameBufferOffset = 0;
						} else {
							frameBufferOffset -= frameLength;
							Array.Copy(frameBuffer, frameLength, frameBuffer, 0, frameBufferOffset);
						}

						switch (frame.Command) {
						case TmbCommand.Handshake: {
							break;
						}
						default:
							break;
						// Reads the payload in the order GetChannelAsync wrote it. The event is
						// raised before any checks. Only ids of the peer's parity are accepted.
						// The stream comes from a provider registered for a non-empty type, then a
						// queued local waiter for the name, then options.ChannelProvider. A throw,
						// a null stream or no source rejects the proposal with ChannelClose.
						case TmbCommand.ChannelPropose: {
							var success = false;
							try {
								String type = null, name = null;
								Byte weight = 0;
								using (var ms = new MemoryStream(frame.Payload))
								using (var br = new BinaryReader(ms, Encoding.UTF8, true)) {
									weight = br.ReadByte();
									type = br.ReadString();
									name = br.ReadString();
								}
								OnChannelPropose(new TmbChannelProposeEventArgs(frame.Channel, name));
								if (!IsLocalChannelId(frame.Channel)) {
									success = true;
									var channel = new TmbChannel(this, frame.Channel, name, type) {
										State = TmbChannelState.Accepted,
										Weight = weight
									};
									TmbStream stream = null;
									LocalChannel local = null;
									lock (syncObject) {
										if (!String.IsNullOrEmpty(channel.Type) && providers.TryGetValue(channel.Type, out var provider)) {
											Stream created;
											try {
												created = provider.Create(this, channel.Type, channel.Name);
											} catch {
												created = null;
											}
											if (created != null) {
												stream = new TmbProxyStream(created);
												channels[channel.Id] = channel;
											} else {
												success = false;
											}
										} else if (localChannels.TryGetValue(channel.Name, out var queue)) {
											// Takes the oldest waiter; an emptied queue is removed
											// so later proposals with the name fall through to the
											// default provider.
											local = queue.Dequeue();
											if (local.stream != null) {
												stream = new TmbProxyStream(local.stream);
											}
											if (queue.Count == 0) {
												localChannels.Remove(channel.Name);
											}
											channels[channel.Id] = channel;
										} else if (options.ChannelProvider != null) {
											Stream created;
											try {
												created = options.ChannelProvider.Create(this, channel.Type, channel.Name);
											} catch {
												created = null;
											}
											if (created != null) {
												stream = new TmbProxyStream(created);
												channels[channel.Id] = channel;
											} else {
												success = false;
											}
										} else {
											success = false;
										}
									}
									if (success) {
										await SendFrameAsync(terminateBuffer, new TmbFrame(TmbCommand.ChannelAccepted, frame.Channel)).ConfigureAwait(false);
										// A local waiter registered without a stream gets an
										// internal buffer stream instead.
										channel.Stream = stream ?? new TmbBufferStream();
										// Completes the CreateChannelAsync waiter with the
										// accepted channel.
										local?.Complete(channel);
									}
								}
							} catch (ObjectDisposedException) {
								// Connection might have closed during handling of event
								continue;
							} catch {
								success = false;
							}
							if (!success) {
								await SendFrameAsync(terminateBuffer, new TmbFrame(TmbCommand.ChannelClose, frame.Channel)).ConfigureAwait(false);
							}
							break;
						}
						case TmbCommand.ChannelAccepted: {
							// Accepts only a reply to a locally proposed channel that is still
							// Pending; anything else is answered with ChannelClose.
							if (IsLocalChannelId(frame.Channel) && channels.TryGetValue(frame.Channel, out var c) && c.State == TmbChannelState.Pending) {
								c.Stream = new TmbBufferStream();
								c.State = TmbChannelState.Accepted;
							} else {
								await SendFrameAsync(terminateBuffer, new TmbFrame(TmbCommand.ChannelClose, frame.Channel)).ConfigureAwait(false);
							}
							break;
						}
						// Unknown ids are ignored with no reply, so close frames are never echoed
						// back and forth.
						case TmbCommand.ChannelClose: {
							TmbChannel c;
							lock (syncObject) {
								if (channels.TryGetValue(frame.Channel, out c)) {
									channels.Remove(frame.Channel);
								}
							}
							if (c != null) {
								c.Close();
							}
							break;
						}
						case TmbCommand.ChannelContent: {
							// Content for an unknown channel is dropped. A push failure other than
							// disposal removes the channel and closes it locally.
							if (channels.TryGetValue(frame.Channel, out var c)) {
								try {
									await c.Stream.PushAsync(frame.Payload, 0, frame.Payload.Length).ConfigureAwait(false);
								} catch (ObjectDisposedException) {
									// Ignore, might have exceptions while sending details to endpoint
								} catch {
									lock (syncObject) {
										channels.Remove(frame.Channel);
									}
									c.Close();
								}
							}
							break;
						}
						case TmbCommand.Terminate: {
							await protocol.CloseAsync(cancellationToken).ConfigureAwait(false);
							break;
						}
						}
					}
				}
			} catch {
			} finally {
				// Runs whether the loop ended normally or by an exception swallowed above, closing
				// every channel still registered.
				lock (syncObject) {
					foreach (var c in channels) {
						c.Value.Close();
					}
				}
			}
		}

		/// <summary>
		/// Pairs an optional stream with a completion source. RunContinuationsAsynchronously keeps
		/// the waiter's continuation from running inline on the read loop.
		/// </summary>
		private sealed class LocalChannel {
			internal Stream stream;
			private readonly TaskCompletionSource<TmbChannel> completion = new TaskCompletionSource<TmbChannel>(null, TaskCreationOptions.RunContinuationsAsynchronously);

			internal Task<TmbChannel> Completed() {
				return completion.Task;
			}

			internal void Complete(TmbChannel channel) {
				// TrySetResult ignores any second completion.
				completion.TrySetResult(channel);
			}
		}
	}
}
