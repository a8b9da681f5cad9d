/*
 * Abstract response surface: derived classes supply the status, headers and output stream, while
 * ContentType, RedirectLocation and Redirect here map onto Headers. Two progress events use the
 * same lock-free handler registration as HttpRequest.
 */
using static Galdezo.Common.AsyncEvents;
using static Galdezo.Common.MonitorStream;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Galdezo.WebServer
{
	public abstract class HttpResponse
	{
		/// <summary>
		/// A plain flag that stays true until a caller sets it to false.
		/// </summary>
		private Boolean allowCompression = true;

		public abstract HttpStatusCode StatusCode { get; set; }
		/// <summary>
		/// The getter reports 0 while the setter throws, so an implementation that needs a real
		/// length must override both.
		/// </summary>
		public virtual Int64 ContentLength64 { get { return 0L; } set { throw new NotImplementedException(); } }
		public abstract WebHeaderCollection Headers { get; }
		public abstract Stream OutputStream { get; }
		public Boolean AllowCompression { get { return allowCompression; } set { allowCompression = value; } }
		public virtual Encoding ContentEncoding { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public String ContentType { get { return Headers.Get(StringTable.kn("", 59795)); } set { Headers.Set(StringTable.kn("", 61741), value); } }
		/// <summary>
		/// A null or empty value removes the header instead of writing an empty one.
		/// </summary>
		public String RedirectLocation { get { return Headers[StringTable.kn("", 62787)]; } set { if (String.IsNullOrEmpty(value)) Headers.Remove(StringTable.kn("", 63594)); else Headers.Set(StringTable.kn("", 63594), value); } }

		/// <summary>
		/// Indexer assignment replaces any existing value for name rather than appending to it.
		/// </summary>
		public virtual void AddHeader(String name, String value) => Headers[name] = value;
		public virtual void SetCookie(Cookie cookie) { throw new NotImplementedException(); }
		/// <summary>
		/// Sets the header first, then changes the status to Found (302); the body is left
		/// untouched.
		/// </summary>
		public void Redirect(String url) { Headers.Set(StringTable.kn("", 61255), url); StatusCode = HttpStatusCode.Found; }
		/// <summary>
		/// Uses the null-conditional operator, so a response without an output stream closes as a
		/// no-op.
		/// </summary>
		public virtual void Close() { OutputStream?.Close(); }
		public virtual event ProgressEventHandler WrittenProgressChanged
		{
			add
			{
				// Compare-and-swap registration that retries until no other thread has changed the
				// field between the read and the swap.
				ProgressEventHandler original, update;
				do
				{
					original = writtenProgressChanged;
					update = (ProgressEventHandler)Delegate.Combine(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref writtenProgressChanged, update, original)));
			}

			remove
			{
				ProgressEventHandler original, update;
				do
				{
					original = writtenProgressChanged;
					update = (ProgressEventHandler)Delegate.Remove(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref writtenProgressChanged, update, original)));
			}
		}

		public virtual event AsyncEventHandler<ProgressEventArgs> WrittenProgressChangedAsync
		{
			add
			{
				AsyncEventHandler<ProgressEventArgs> original, update;
				do
				{
					original = writtenProgressChangedAsync;
					update = (AsyncEventHandler<ProgressEventArgs>)Delegate.Combine(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref writtenProgressChangedAsync, update, original)));
			}
			remove
			{
				AsyncEventHandler<ProgressEventArgs> original, update;
				do
				{
					original = writtenProgressChangedAsync;
					update = (AsyncEventHandler<ProgressEventArgs>)Delegate.Remove(original, value);
				} while (!ReferenceEquals(original, Interlocked.CompareExchange(ref writtenProgressChangedAsync, update, original)));
			}
		}

		private AsyncEventHandler<ProgressEventArgs> writtenProgressChangedAsync;
		private ProgressEventHandler writtenProgressChanged;
	}
}
