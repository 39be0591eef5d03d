/*
 * Mutable data holder for one certificate: its DNS names, expiry fields and the file paths of its
 * certificate, key and chain PEMs. Nothing here computes or checks them.
 */
namespace AlreLio.Shared.Contracts;

public class CertificateInfo {
  public List<string> DNSNames { get; set; } = [];
  public string PrimaryDNSName { get; set; } = string.Empty;
  public DateTime ExpiryDate { get; set; }
  public string CertificatePath { get; set; } = string.Empty;
  public string PrivateKeyPath { get; set; } = string.Empty;
  public string ChainPath { get; set; } = string.Empty;
  public string FullChainPath { get; set; } = string.Empty;
  public bool IsExpiringSoon { get; set; }
  public int DaysUntilExpiry { get; set; }
}
