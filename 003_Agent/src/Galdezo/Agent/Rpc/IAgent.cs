/*
 * RPC contract for the agent, holding one Ping call that takes an echo string.
 */
namespace Galdezo.Agent.Rpc {
	public interface IAgent {
		string Ping(string echo);
	}
}
