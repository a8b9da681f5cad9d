/*
 * Retrieves agents by ID or lists them, optionally narrowed by platform and format. IDs from all
 * pipeline records are gathered into a set. Postprocess then uses a direct Get for one ID and a
 * filtered List for several IDs; otherwise it returns a List either whole or filtered by the
 * Platform and Format sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Agent = Galdezo.Server.PowerShell.Types.Agent;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoAgent", DefaultParameterSetName = "None")]
    [OutputType(typeof(Agent))]
    public class GetAgent: BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }
        /// <summary>
        /// Platform and Format belong to every parameter set, but they are applied only when no IDs
        /// were collected; the empty default arrays mean no filtering.
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public AgentPlatform[] Platform { get; set; } = new AgentPlatform[0];
        [Parameter]
        [ValidateNotNullOrEmpty]
        public AgentFormat[] Format { get; set; } = new AgentFormat[0];
        private readonly HashSet<Guid> entIds = new HashSet<Guid>();
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
            {
                foreach (var id in ID)
                {
                    entIds.Add(id);
                }
            }
        }

        protected override void Postprocess(GaldezoContext context)
        {
            var res = new List<Object>(entIds.Count);
            switch (entIds.Count)
            {
                case 0:
                    if (Format.Length == 0 && Platform.Length == 0)
                    {
                    res.AddRange(context.Root.Agents.List());
                    break;
                    }
                    // With a platform or format filter, the zero-ID case jumps to default, skips
                    // the several-ID branch and reaches the filter loop.
                    goto default;
                case 1:
                    res.Add(context.Root.Agents.Get(entIds.First()));
                    break;
                default:
                    if(entIds.Count > 1)
                    {
                        foreach (var e in context.Root.Agents.List())
                        {
                            if (entIds.Contains(e.ID))
                            {
                                res.Add(e);
                            }
                        }
                        break;
                    }
                    if (Platform.Length > 0 || Format.Length > 0)
                    {
                        var plat = new HashSet<AgentPlatform>(Platform);
                        var form = new HashSet<AgentFormat>(Format);
                        foreach (var ag in context.Root.Agents.List())
                        {
                            // An empty set means no restriction on that property, so one -Platform
                            // value with no -Format returns every agent of that platform in any
                            // format.
                            if (plat.Count == 0 || plat.Contains(ag.Platform))
                            {
                                if (form.Count == 0 || form.Contains(ag.Format))
                                {
                                    res.Add(ag);
                                }
                            }
                        }
                        break;
                    }
                    break;
            }
            WriteObject(res, true);
        }
    }
}
