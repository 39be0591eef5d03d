/*
 * CA provider families; native ACME is the only one defined.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public enum CaProviderKind
{
	AcmeNative = 0
}
