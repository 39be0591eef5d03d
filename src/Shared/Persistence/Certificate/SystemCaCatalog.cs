/*
 * Fixed catalogue of the built-in certificate authorities, Let's Encrypt production and staging,
 * each an ACME-native definition. Lookups use an ordinal, case-sensitive dictionary keyed by Kind.
 * TryGet trims input and rejects blanks, GetRequired throws listing every valid kind, and IsKnown
 * wraps TryGet.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class SystemCaCatalog
{
	public const string LetsEncryptProduction = "lets_encrypt_production";
	public const string LetsEncryptStaging = "lets_encrypt_staging";

	/// <summary>
	/// Keep this above ByKind: static fields initialize in text order, so moving it below would
	/// build ByKind from null.
	/// </summary>
	private static readonly IReadOnlyList<SystemCaDefinition> All =
	[
		new SystemCaDefinition(LetsEncryptProduction, "Let's Encrypt (production)", useStaging: false),
		new SystemCaDefinition(LetsEncryptStaging, "Let's Encrypt (staging)", useStaging: true)
	];

	/// <summary>
	/// ToDictionary throws on a duplicate Kind, which would fail the type initializer.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, SystemCaDefinition> ByKind =
		All.ToDictionary(d => d.Kind, StringComparer.Ordinal);

	public static IReadOnlyList<SystemCaDefinition> List() => All;

	public static bool TryGet(string? kind, out SystemCaDefinition? definition)
	{
		if (string.IsNullOrWhiteSpace(kind))
		{
			definition = null;
			return false;
		}

		// Only surrounding whitespace is forgiven: ' lets_encrypt_staging ' matches, but
		// 'LETS_ENCRYPT_STAGING' does not.
		return ByKind.TryGetValue(kind.Trim(), out definition);
	}

	public static SystemCaDefinition GetRequired(string kind)
	{
		if (!TryGet(kind, out var definition))
		{
			throw new ArgumentException(
				$"systemCaKind must be one of: {string.Join(", ", All.Select(d => d.Kind))}.",
				nameof(kind));
		}

		return definition!;
	}

	public static bool IsKnown(string? kind) => TryGet(kind, out _);
}

public sealed class SystemCaDefinition(string kind, string displayName, bool useStaging)
{
	public string Kind { get; } = kind;
	public string DisplayName { get; } = displayName;
	public bool UseStaging { get; } = useStaging;
	public CaProviderKind ProviderKind { get; } = CaProviderKind.AcmeNative;
	public CaProviderCapabilities Capabilities { get; } = CaProviderCapabilities.ForKind(CaProviderKind.AcmeNative);
}
