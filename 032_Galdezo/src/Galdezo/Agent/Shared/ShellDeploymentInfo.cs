/*
 * Mutable holder for a shell deployment's state: the collection of deployments, the current task
 * progress, the deployment configuration and the deployment mode. Deployments starts as an empty
 * list and can be replaced only during initialization.
 */
using System.Collections;
using static Galdezo.Agent.Config.Configuration;

namespace Galdezo.Agent.Shared;

public sealed class ShellDeploymentInfo
{
    private readonly ICollection<Deployment> deployments = new List<Deployment>();
    private TaskProgress current;
    private ConfigDeployment configuration;
    private DeploymentMode mode;
    public ICollection<Deployment> Deployments { get => deployments; init => deployments = value; }
    public TaskProgress Current { get => current; set => current = value; }
    public ConfigDeployment Configuration { get => configuration; set => configuration = value; }
    public DeploymentMode DeploymentMode { get => mode; set => mode = value; }
}
