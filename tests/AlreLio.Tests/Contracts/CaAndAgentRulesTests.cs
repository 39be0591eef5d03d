using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Tests.Contracts;

/// <summary>The CA provider's capabilities, what a request needs of them, and the agent's displayed state.</summary>
public sealed class CaAndAgentRulesTests
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(false, false, null, AgentConnectivityStatus.New)]
    [InlineData(false, true, 0, AgentConnectivityStatus.SetupFailed)]
    [InlineData(true, true, null, AgentConnectivityStatus.Enrolled)]
    [InlineData(true, false, 300, AgentConnectivityStatus.Running)]
    [InlineData(true, false, 301, AgentConnectivityStatus.NoHeartbeat)]
    [InlineData(true, false, -60, AgentConnectivityStatus.Running)]
    public void The_agent_connectivity_comes_from_credential_and_heartbeat(bool credential, bool setupFailed, int? secondsSinceSeen, string status)
    {
        DateTime? lastSeen = secondsSinceSeen is { } s ? Now.AddSeconds(-s) : null;

        Assert.Equal(status, AgentConnectivityStatus.Resolve(credential, setupFailed, lastSeen, TimeSpan.FromMinutes(5), Now));
    }

    [Theory]
    [InlineData(null, true, true, false)]
    [InlineData("{}", true, true, false)]
    [InlineData("{\"supportsWildcard\":false,\"supportsEv\":true}", false, true, true)]
    [InlineData("{\"supportsEcc\":null}", true, true, false)]
    [InlineData("{\"supportsWildcard\":\"no\"}", true, true, false)]
    [InlineData("not json", true, true, false)]
    public void Stored_capabilities_are_merged_over_the_kind_defaults(string? json, bool wildcard, bool ecc, bool ev)
    {
        var caps = CaProviderCapabilities.Parse(json, CaProviderKind.AcmeNative);

        Assert.Equal((wildcard, ecc, ev, true), (caps.SupportsWildcard, caps.SupportsEcc, caps.SupportsEv, caps.SupportsAcme));
        var again = CaProviderCapabilities.Parse(caps.ToJson(), CaProviderKind.AcmeNative);
        Assert.Equal(caps.ToJson(), again.ToJson());
    }

    [Fact]
    public void A_request_needs_wildcard_and_ecc_from_its_names_and_csr()
    {
        var (ecCsr, _) = TlsCsrGenerator.Generate("a.example.com", ["a.example.com"], CertificateKeyAlgorithmKind.ECDSAP256,
            new ClientCsrSubjectOptions { CommonName = "a.example.com" });
        var (rsaCsr, _) = TlsCsrGenerator.Generate("a.example.com", ["a.example.com"], CertificateKeyAlgorithmKind.RSA2048,
            new ClientCsrSubjectOptions { CommonName = "a.example.com" });

        var wildcardEc = IssuanceRequirementsBuilder.Build("a.example.com", [" *.a.example.com ", " "], ecCsr, requiresEv: true);
        var plainRsa = IssuanceRequirementsBuilder.Build("a.example.com", ["b.example.com"], rsaCsr);

        Assert.Equal((true, true, true), (wildcardEc.RequiresWildcard, wildcardEc.RequiresEcc, wildcardEc.RequiresEv));
        Assert.Equal((false, false), (plainRsa.RequiresWildcard, plainRsa.RequiresEcc));
        Assert.False(IssuanceRequirementsBuilder.Build("*.a.example.com", [], "").RequiresEcc);
        Assert.Throws<ArgumentException>(() => IssuanceRequirementsBuilder.Build(" ", [], rsaCsr));

        var acme = CaProviderCapabilities.ForKind(CaProviderKind.AcmeNative);
        Assert.False(CertificateAuthorityCapabilitySupport.Supports(wildcardEc, acme));
        Assert.True(CertificateAuthorityCapabilitySupport.Supports(plainRsa, acme));
        Assert.Equal("The selected CA profile does not support extended validation certificates.",
            CertificateAuthorityCapabilitySupport.DescribeUnsupported(wildcardEc, acme));
    }
}
