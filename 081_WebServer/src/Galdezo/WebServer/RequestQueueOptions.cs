using System;

namespace Galdezo.WebServer
{
    /// <summary>
    ///   Settings of the http.sys request queue, applied when the listener starts (Windows only).
    /// </summary>
    public sealed class RequestQueueOptions
    {
        /// <summary>Whether the queue takes requests.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>How many requests may wait in the queue.</summary>
        public int Depth { get; set; } = 1000;

        /// <summary>Whether http.sys answers 503 when the queue is full, rather than dropping the connection.</summary>
        public bool RespondWith503 { get; set; }

        /// <summary>How long a request may wait in the queue; zero keeps the system default.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.Zero;
    }
}
