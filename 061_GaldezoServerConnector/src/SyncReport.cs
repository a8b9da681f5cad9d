using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The severity of a synchronization step, from the lowest to the highest.
    /// </summary>
    public enum SyncSeverity
    {
        None,
        Info,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// One step of a <see cref="SyncReport"/>.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class SyncReportDetail
    {
        [JsonProperty]
        public EntityType Type { get; private set; }

        [JsonProperty]
        public SyncSeverity Severity { get; private set; }

        [JsonProperty]
        public string Message { get; private set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Details { get; private set; }

        private SyncReportDetail()
        {
        }

        public SyncReportDetail(EntityType type, SyncSeverity severity, string message, string details)
        {
            Type = type;
            Severity = severity;
            Message = message;
            Details = details;
        }
    }

    /// <summary>
    /// The report of pushing a package to a connector.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class SyncReport
    {
        /// <summary>
        /// Gets or sets the identifier of the package on the remote system, or null if it has none.
        /// </summary>
        [JsonProperty]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the highest severity of the report.
        /// </summary>
        [JsonProperty]
        public SyncSeverity Severity { get; set; }

        /// <summary>
        /// Gets the steps of the report.
        /// </summary>
        [JsonProperty]
        public List<SyncReportDetail> Details { get; private set; } = new List<SyncReportDetail>();

        /// <summary>
        /// Adds a step to the report and raises the report's severity to the step's.
        /// </summary>
        /// <param name="type">The type of the entity the step is about.</param>
        /// <param name="severity">The severity of the step.</param>
        /// <param name="message">The message.</param>
        /// <param name="details">The technical details: a text or an exception, or null.</param>
        public void AddDetails(EntityType type, SyncSeverity severity, string message, object details = null)
        {
            Details.Add(new SyncReportDetail(type, severity, message, (details as Exception)?.Message ?? details?.ToString()));

            if (severity > Severity)
                Severity = severity;
        }

        /// <summary>
        /// Adds the steps of another report and raises this report's severity to the other's.
        /// </summary>
        /// <param name="report">The other report.</param>
        public void AddReportDetails(SyncReport report)
        {
            Details.AddRange(report.Details);

            if (report.Severity > Severity)
                Severity = report.Severity;
        }
    }
}
