/*
 * Apt release channel an agent follows: stable or testing.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public enum AgentAptReleaseChannel
{
    Stable = 0,
    Testing = 1,
}
