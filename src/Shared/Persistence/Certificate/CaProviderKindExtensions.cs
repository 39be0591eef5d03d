/*
 * Maps CA provider kinds to and from the strings kept in storage. Writing accepts only AcmeNative
 * and throws on any other value, while reading turns every string into AcmeNative, including
 * unrecognised ones.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class CaProviderKindExtensions
{
    public static string ToStorageValue(this CaProviderKind kind)
    {
        return kind switch
        {
            CaProviderKind.AcmeNative    => "acme_native",
            _                            => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown CA provider kind.")
        };
    }

    public static CaProviderKind FromStorageValue(string value)
    {
        // Example: "acme_certbot", an empty string and null all read back as AcmeNative, so
        // reading never fails but does not keep the stored spelling.
        return value switch
        {
            "acme_native"            => CaProviderKind.AcmeNative,
            "acme_certbot"           => CaProviderKind.AcmeNative,
            _                        => CaProviderKind.AcmeNative  // default to AcmeNative (only supported provider)
        };
    }
}
