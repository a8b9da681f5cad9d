/*
 * Package kinds with sparse explicit numbers, grouped in the 0s, 100s and 200s.
 */
namespace Galdezo.API.Server.V2
{
  public enum PackageType
  {
    Install = 0,
    Launch = 1,
    Web = 2,
    RemoteControl = 4,
    AgentUpdate = 101,
    Deployment = 102,
    PersonalWeb = 201,
    PersonalLaunch = 202,
  }
}
