namespace AlreLio.DNS.Push;

/// <summary>
/// Result of one transactional push attempt to the upstream TSIG provider.
/// </summary>
/// <param name="Ok">True only when the provider acknowledged the zone update.</param>
/// <param name="ErrorMessage">
/// Safe archival text: provider exit status, validation detail, or timeout notice.
/// Never include TSIG private key bytes.
/// </param>
public readonly record struct DNSRecordPushResult(bool Ok, string? ErrorMessage);
