/*
 * A category adds nothing to WorkspaceLabel; the constructor passes parent and data through.
 */
using Galdezo.Agent.DAL;

namespace Galdezo.Agent.BLL
{
    public sealed class WorkspaceCategory : WorkspaceLabel
    {
        internal WorkspaceCategory(Workspace parent, DAL.WorkspaceCategory entity)
            : base(parent, entity)
        {
        }
    }
}
