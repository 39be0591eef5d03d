/*
 * String constants naming the states that a CA order can be in.
 */
namespace AlreLio.Shared.CaHttp;

public static class CaOrderStatus
{
  public const string Pending = "pending";
  public const string Processing = "processing";
  public const string Issued = "issued";
  public const string Failed = "failed";
}
