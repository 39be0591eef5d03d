/*
 * Builds relative paths for the certificate-order HTTP contract; order ids are URI-escaped, so the
 * id "a/b" becomes the single segment "a%2Fb".
 */
namespace AlreLio.Shared.CaHttp;

/// <summary>Routes for the AlreLio → CA issuance HTTP contract.</summary>
public static class CaHttpRoutes
{
    public const string CertificateOrders = "/v1/certificate-orders";

    public static string CertificateOrder(string orderId)
        => $"{CertificateOrders}/{Uri.EscapeDataString(orderId)}";

    public static string CertificateOrderCertificate(string orderId)
        => $"{CertificateOrders}/{Uri.EscapeDataString(orderId)}/certificate";
}
