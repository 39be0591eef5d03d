/*
 * Turns the three product slug constants into readable names, either a short module label or a
 * full display label. A slug that matches none of them is returned unchanged.
 */
namespace AlreLio.Shared.Licensing;

public static class AlreLioProductSlugs
{
    public const string AlreLioDns = "alrelio-dns";
    public const string AlreLioCertificate = "alrelio-certificate";
    public const string AlreLioAtlas = "alrelio-atlas";

    /// <summary>
    /// For example, alrelio-dns gives DNS here but AlreLio DNS from DisplayLabel. Both methods
    /// share the same fallback for unknown slugs.
    /// </summary>
    public static string ModuleLabel(string productSlug) =>
        productSlug switch
        {
            AlreLioDns => "DNS",
            AlreLioCertificate => "Certificates",
            AlreLioAtlas => "Atlas",
            _ => productSlug
        };

    public static string DisplayLabel(string productSlug) =>
        productSlug switch
        {
            AlreLioDns => "AlreLio DNS",
            AlreLioCertificate => "AlreLio Certificate",
            AlreLioAtlas => "AlreLio Atlas",
            _ => productSlug
        };
}
