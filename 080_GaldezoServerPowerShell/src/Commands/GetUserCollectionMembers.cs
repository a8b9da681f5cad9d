using System.Management.Automation;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="description">Get user collection members.</para>
    /// <para type="description">Retrieve user collection members via a user collection object from the pipeline.</para>
    /// <para type="description">Returns the retrieved user collection member objects to the pipeline.</para>
    /// </summary>
    /// <example>
    /// <para>Retrieve the members of a user collection based on its ID</para>
    /// <code>Get-GaldezoUserCollection 36b538fa-0b50-4e8a-b318-34b971c8f709 | Get-GaldezoUserCollectionMembers</code>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "GaldezoUserCollectionMembers"), OutputType("Device")]
    public class GetUserCollectionMembers : BaseCmdlet
    {

        /// <summary>
        /// <para type="description">The user collection object.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "UserCollection", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.UserCollection[] UserCollection { get; set; }

        /// <summary>
        /// Retrieves all the user collection members per parameter set and writes them to the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Get all for each user collection
            foreach (Types.UserCollection entry in UserCollection)
            {
                WriteObject(entry.GetData().Members.List(), true);
            }
        }
    }
}
