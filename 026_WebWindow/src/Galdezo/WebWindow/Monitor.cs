using System.Drawing;
namespace Galdezo.WebWindow
{
    #region Monitor
    /// <summary>
    /// A consttant structure containing the work area and monitor area.
    /// </summary>
    public readonly struct Monitor
    {
        /// <summary>
        /// The monitor area of the monitor.
        /// </summary>
        public readonly Rectangle MonitorArea;
        /// <summary>
        /// The work area of the monitor.
        /// </summary>
        public readonly Rectangle WorkArea;
        /// <summary>
        /// The main constructor.
        /// </summary>
        /// <param name="monitor">The monitor area.</param>
        /// <param name="work">The work area.</param>
        public Monitor(Rectangle monitor, Rectangle work)
        {
            MonitorArea = monitor;
            WorkArea = work;
        }
        /// <summary>
        /// The constructor used internally.
        /// </summary>
        /// <param name="monitor">The monitor area.</param>
        /// <param name="work">The work area.</param>
        internal Monitor(Bounds monitor, Bounds work) : this(new Rectangle(monitor.Left, monitor.Top, monitor.Right, monitor.Bottom), new Rectangle(work.Left, work.Top, work.Right, work.Bottom)) { }
        /// <summary>
        /// The constructor used internally.
        /// </summary>
        /// <param name="info">The monitor info area.</param>
        internal Monitor(WindowPlacement info) : this(info.NormalBounds, info.MaximizedBounds) { }
    }
    #endregion
}
