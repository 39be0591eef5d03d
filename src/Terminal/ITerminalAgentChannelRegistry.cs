/*
 * Maps an agent id to its terminal channel. Unregister takes the channel as well as the id.
 */
namespace AlreLio.Terminal;

public interface ITerminalAgentChannelRegistry
{
    bool TryGet(Guid agentId, out TerminalAgentChannel channel);
    void Register(Guid agentId, TerminalAgentChannel channel);
    void Unregister(Guid agentId, TerminalAgentChannel channel);
    bool IsConnected(Guid agentId);
}
