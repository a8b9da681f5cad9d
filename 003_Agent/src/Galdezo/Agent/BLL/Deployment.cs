using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.Shared;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using DeploymentInfo = Galdezo.API.ServerAgent.V1.Deployment;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Instruktion für das Ausführen einer Anwendungsverteilung.
    /// </summary>
    public sealed class Deployment: Entity<Guid>
    {
        private readonly Zone zone;
        private readonly Guid id;
        private readonly string name;
        private readonly string? description;
        private readonly ExecuteContextStage stage;
        private bool enabled;

        #region Attribute

        /// <summary>
        /// Bezeichner der Anwendungsverteilung.
        /// </summary>
        public override Guid ID
        {
            get { return id; }
        }

        /// <summary>
        /// Anzeigename der Anwendungsverteilung.
        /// </summary>
        [RestProperty()]
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Anzeigebeschreibung der Anwendungsverteilung.
        /// </summary>
        [RestProperty()]
        public string? Description
        {
            get { return description; }
        }

        /// <summary>
        /// Ausführungsstadium.
        /// </summary>
        [RestProperty()]
        public ExecuteContextStage Stage
        {
            get { return stage; }
        }

        /// <summary>
        /// Ist die Anwendungsverteilung aktiviert und treffen ihre Filter zu?
        /// </summary>
        [RestProperty()]
        public bool Enabled
        {
            get { return enabled; }
            private set { enabled = value; }
        }

        /// <inheritdoc/>
        public override Entity Parent
        {
            get { return zone; }
        }

        #endregion
        #region Konstruktoren

        internal Deployment(Zone zone, DeploymentInfo info)
        {
            this.zone = zone;
            this.id = info.ID;
            this.name = info.Name;
            this.description = info.Description;
            this.stage = (ExecuteContextStage)info.Stage;
        }

        #endregion
        #region Autorisierung

        /// <inheritdoc/>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            switch (action)
            {
                case "Prepare":
                case "Export":
                    return false;

                default:
                    return base.IsAuthorized(environment, action);
            }
        }

        #endregion
        #region Allgemein

        internal void UpdateEnabled(ExecuteContext context)
        {
            var package2 = Find<Zone>()?.PackageSet.Get(this.ID);
            var snapshot = package2?.Snapshots.FindSnapshotForStage(context, this.Stage);

            this.Enabled = (package2?.Enabled == true) && (snapshot?.Filters.Matches(context) ?? false);
        }

        /// <summary>
        /// Führt die Anwendungsverteilung direkt auf dem Zone-Agent aus.
        /// </summary>
        /// <param name="context">Sitzungs-Token der Umgebung.</param>
        /// <param name="variables">
        /// Die Variablen der Umgebung oder <c>null</c>, 
        /// wenn die des Zone-Agents verwendet werden sollen.
        /// </param>
        /// <param name="resume">Soll eine Fortsetzung einer abgebrochenen Aufgabe anhand ihrer Id <b>versucht</b> werden?</param>
        /// <param name="wait">
        /// <c>true</c>, wenn der Aufruf erst nach vollständiger Ausführung der Anwendungsverteilung zurückkehren soll;
        /// andernfalls <c>false</c>, wenn der Aufruf sofort zurückkehren soll.
        /// </param>
        public DeploymentStart Execute(EnvironmentContextToken context, VariableSet? variables, bool resume = false, bool wait = false)
        {
            var ctx = new ExecuteContext(context);

            return StartDeployment(ctx, variables, resume, wait);
        }

        internal DeploymentStart StartDeployment(ExecuteContext context, VariableSet? variables, bool resume = false, bool wait = false)
        {
            var pkg = zone.PackageSet.Get(this.ID);
            var ver = pkg?.Snapshots.FindSnapshotForStage(context, this.Stage);

            if (ver == null)
            {
                throw new AgentException($"Kein passendes Update gefunden.");
            }

            var task = new DeploymentStart(context, pkg!, ver!, variables!, this.Stage, resume);

            zone.Deployments.RegisterAndStart(task, wait);

            return task;
        }

        /// <summary>
        /// Führt eine Anwendungsverteilung anstelle des Zone-Agents aus.
        /// </summary>
        /// <param name="request">Rest-Anfrage-Kontext, dessen Sitzung verwendet wird.</param>
        /// <param name="variables">
        /// Die Variablen der Umgebung oder <c>null</c>, 
        /// wenn die des Zone-Agents verwendet werden sollen.
        /// </param>
        /// <param name="resume">Soll eine Fortsetzung einer abgebrochenen Aufgabe anhand ihrer Id versucht werden?</param>
        [RestOperation(Type = RestOperationKind.Action)]
        public DeploymentStart Install(RestRequestContext request, Dictionary<string, string?>? variables = null, bool resume = false)
        {
            var session = request.Session as EnvironmentContextToken;

            var context = new ExecuteContext(session);

            return StartDeployment(context, new VariableSet(variables), resume);
        }

        #endregion
    }
}
