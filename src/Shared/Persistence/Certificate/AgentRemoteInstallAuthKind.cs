/*
 * How a remote agent install authenticates: password or private key.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public enum AgentRemoteInstallAuthKind
{
    Password = 0,
    PrivateKey = 1,
}
