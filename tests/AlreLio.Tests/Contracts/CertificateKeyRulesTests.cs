using AlreLio.Shared.Keys;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Custody = AlreLio.Shared.Persistence.Catalogue.CertificateKeyCustodyKind;
using Source = AlreLio.Shared.Persistence.Catalogue.CertificateKeySourceKind;
using Tier = AlreLio.Shared.Keys.AgentKeyCustodyKind;

namespace AlreLio.Tests.Contracts;

/// <summary>How catalogue and policy key requirements merge and what agent tiers satisfy them.</summary>
public sealed class CertificateKeyRulesTests
{
    [Theory]
    [InlineData(Custody.Either, Custody.Either, Custody.TpmPreferred)]
    [InlineData(Custody.Either, Custody.SoftwareSealed, Custody.SoftwareSealed)]
    [InlineData(Custody.TpmWrappedDisk, Custody.Either, Custody.TpmWrappedDisk)]
    [InlineData(Custody.SoftwareSealed, Custody.TpmRequired, Custody.TpmRequired)]
    [InlineData(Custody.TpmPreferred, Custody.TpmWrappedDisk, Custody.TpmPreferred)]
    [InlineData(Custody.TpmWrappedDisk, Custody.SoftwareSealed, Custody.TpmWrappedDisk)]
    public void The_stricter_key_custody_wins(Custody catalogue, Custody policy, Custody effective)
    {
        Assert.Equal(effective, CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(catalogue, policy));
    }

    [Theory]
    [InlineData(Custody.TpmRequired, true, false, Tier.Tpm)]
    [InlineData(Custody.TpmRequired, false, true, null)]
    [InlineData(Custody.TpmWrappedDisk, false, true, Tier.TpmWrappedDisk)]
    [InlineData(Custody.TpmWrappedDisk, false, false, null)]
    [InlineData(Custody.SoftwareSealed, false, false, Tier.SoftwareSealed)]
    [InlineData(Custody.SoftwareSealed, true, false, Tier.TpmWrappedDisk)]
    [InlineData(Custody.TpmPreferred, true, true, null)]
    public void The_agent_tier_follows_the_requirement_and_its_tpm(Custody requirement, bool pkcs11, bool seal, Tier? tier)
    {
        Assert.Equal(tier, CertificateKeyCustodyResolution.ResolveAgentTierForRequirement(requirement, pkcs11, seal));
    }

    [Theory]
    [InlineData(Tier.SoftwareSealed, Custody.TpmRequired, false)]
    [InlineData(Tier.TpmWrappedDisk, Custody.TpmRequired, false)]
    [InlineData(Tier.Tpm, Custody.TpmRequired, true)]
    [InlineData(Tier.SoftwareSealed, Custody.TpmWrappedDisk, false)]
    [InlineData(Tier.Tpm, Custody.TpmWrappedDisk, true)]
    [InlineData(Tier.SoftwareSealed, Custody.TpmPreferred, true)]
    public void An_agent_tier_satisfies_only_as_strict_a_requirement(Tier tier, Custody requirement, bool satisfied)
    {
        Assert.Equal(satisfied, CertificateKeyCustodyResolution.AgentTierSatisfiesRequirement(tier, requirement));
    }

    [Theory]
    [InlineData(Custody.TpmRequired, CertificateKeyAlgorithmKind.ECDSAP256, false)]
    [InlineData(Custody.TpmRequired, CertificateKeyAlgorithmKind.Either, true)]
    [InlineData(Custody.TpmRequired, CertificateKeyAlgorithmKind.RSA2048, true)]
    [InlineData(Custody.TpmWrappedDisk, CertificateKeyAlgorithmKind.RSA4096, true)]
    public void A_client_csr_under_tpm_required_needs_an_algorithm_the_tpm_holds(Custody requirement, CertificateKeyAlgorithmKind algorithm, bool satisfied)
    {
        Assert.Equal(satisfied, CertificateKeyCustodyResolution.ClientSuppliedIssueSatisfiesKeyCustody(requirement, algorithm));
    }

    [Theory]
    [InlineData(Source.Either, Source.ClientSupplied, Source.ClientSupplied)]
    [InlineData(Source.ServerGenerated, Source.ClientSupplied, Source.ServerGenerated)]
    [InlineData(Source.Either, Source.Either, Source.Either)]
    public void The_catalogue_key_source_wins_when_set(Source catalogue, Source policy, Source effective)
    {
        Assert.Equal(effective, CertificateKeySourceResolution.ResolveEffectiveKeySource(catalogue, policy));
    }

    [Fact]
    public void Material_matches_only_its_own_key_source()
    {
        Assert.True(CertificateKeySourceResolution.MaterialMatchesEffectiveKeySource(Source.ClientSupplied, Source.Either));
        Assert.False(CertificateKeySourceResolution.MaterialMatchesEffectiveKeySource(Source.ClientSupplied, Source.ServerGenerated));
        Assert.False(CertificateKeySourceResolution.MaterialMatchesEffectiveKeySource(Source.ServerGenerated, Source.ClientSupplied));
    }

    [Theory]
    [InlineData(Source.ClientSupplied, " PrivKey ", true)]
    [InlineData(Source.ClientSupplied, "pem-bundle", true)]
    [InlineData(Source.ClientSupplied, "fullchain", false)]
    [InlineData(Source.ServerGenerated, "privkey", false)]
    [InlineData(Source.Either, "concat", false)]
    public void A_client_supplied_key_is_never_downloaded(Source source, string downloadType, bool denied)
    {
        Assert.Equal(denied, CertificatePrivateKeyRetention.DeniesPrivateKeyDownload(source, downloadType));
    }

    [Fact]
    public void The_server_keeps_and_renews_only_keys_it_generated()
    {
        Assert.True(CertificatePrivateKeyRetention.ServerRetainsPrivateKey(Source.ServerGenerated, hasIssuedCertificate: true));
        Assert.False(CertificatePrivateKeyRetention.ServerRetainsPrivateKey(Source.ServerGenerated, hasIssuedCertificate: false));
        Assert.False(CertificatePrivateKeyRetention.ServerRetainsPrivateKey(Source.ClientSupplied, hasIssuedCertificate: true));
        Assert.True(CertificatePrivateKeyRetention.AllowsServerSideRenewal(Source.ServerGenerated));
        Assert.False(CertificatePrivateKeyRetention.AllowsServerSideRenewal(Source.Either));
        Assert.True(CertificatePrivateKeyRetention.IsClientSuppliedIssuance("-----BEGIN CERTIFICATE REQUEST-----"));
        Assert.False(CertificatePrivateKeyRetention.IsClientSuppliedIssuance("-----BEGIN CERTIFICATE REQUEST-----", "-----BEGIN PRIVATE KEY-----"));
    }
}
