/*
 * Deployment action entity: a typed step with a package, enable and ignore-errors flags, and a
 * read-only Position within its action set. Filters is read and written live through EntityFilters
 * on this path, and Move asks the server to reposition the action.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeploymentAction")]
	public class DeploymentAction : Entity<Guid>
	{
		[RestProperty]
		public DeploymentActionType Type { get; set; }

		[RestProperty]
		public Package Package { get; set; }

		[RestProperty]
		public bool Enabled { get; set; }

		/// <summary>
		/// Position has a protected setter, so callers change it through Move rather than by
		/// setting it and patching.
		/// </summary>
		[RestProperty]
		public int Position { get; protected set; }

		[RestProperty]
		public bool IgnoreErrors { get; set; }

		[RestProperty]
		public ActionSetType ActionSet { get; set; }

		public EntityFilter Filters
		{
			get
			{
				return new EntityFilters(client, path).Get();
			}
			set
			{
				if (value == null)
				{
					new EntityFilters(client, path).Delete();
				}
				else
				{
					new EntityFilters(client, path).Set(value, true);
				}
			}
		}

		public DeploymentAction() { }

		public DeploymentAction(Guid id) : base(id) { }

		public EntityFilter Set(EntityFilter entityFilter, HashSet<string> changes, bool replace = false)
		{
			return new EntityFilters(client, path).Set(entityFilter, replace);
		}

		public DeploymentAction Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public DeploymentAction Patch(DeploymentAction data, HashSet<string> changes)
		{
			return client.Patch<DeploymentAction>(path, data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}

		public void Move(int position)
		{
			// Sends the target position as the single "position" parameter to path + "/move". The
			// local Position value is not updated.
			client.Action(path + "/move", new Dictionary<string, object>() { { "position", position } });
		}
	}
}
