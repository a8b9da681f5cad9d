using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    /// <summary>
    /// Counts work from 0 to <see cref="Total"/>. A <see cref="Span(long)"/> is a child that stands for
    /// a number of this progress' units and fills them as it advances.
    /// </summary>
    public class Progress
    {
        private readonly object sync = new object();
        private readonly List<(Progress child, long units)> spans = new List<(Progress, long)>();
        private long total;
        private long current;

        /// <summary>Raised with the changed progress as sender whenever it, or one of its spans, advances.</summary>
        public event EventHandler ProgressChanged;

        public Progress() : this(100)
        {
        }

        public Progress(long total)
        {
            this.total = total;
        }

        /// <summary>What is being done now.</summary>
        public string Action { get; set; }

        /// <summary>Whether the work is shown to the user.</summary>
        public bool Hidden { get; set; }

        public long Total
        {
            get => this.total;
            set { this.total = value; OnChanged(); }
        }

        public long Current => this.current;

        /// <summary>0 to 100, counting the filled share of each span.</summary>
        public double Percentage
        {
            get
            {
                if (this.total <= 0)
                    return 0;
                double done = this.current;
                lock (this.sync)
                    foreach (var span in this.spans)
                        done += span.units * span.child.Percentage / 100.0;
                return Math.Min(100.0, done * 100.0 / this.total);
            }
        }

        public void Increase(long count)
        {
            lock (this.sync)
                this.current = Math.Min(this.current + count, Math.Max(this.total, 0));
            OnChanged();
        }

        public void Increment() => Increase(1);

        /// <summary>Sets the progress to <paramref name="current"/> units, e.g. 0 to start over.</summary>
        public void Set(long current)
        {
            lock (this.sync)
            {
                this.spans.Clear();
                this.current = Math.Min(Math.Max(current, 0), Math.Max(this.total, 0));
            }
            OnChanged();
        }

        public void Complete()
        {
            lock (this.sync)
            {
                this.spans.Clear();
                this.current = this.total;
            }
            OnChanged();
        }

        /// <summary>A child progress standing for <paramref name="units"/> units of this one.</summary>
        public Progress Span(long units = 1)
        {
            Progress child = new Progress(100);
            child.ProgressChanged += (s, e) => OnChanged();
            lock (this.sync)
                this.spans.Add((child, units));
            return child;
        }

        private void OnChanged() => ProgressChanged?.Invoke(this, EventArgs.Empty);
    }
}
