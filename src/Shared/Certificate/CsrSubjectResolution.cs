/*
 * Pairs resolved CSR subject fields with a source string and public key.
 */
namespace AlreLio.Shared.Certificate;

public sealed record CsrSubjectResolution(CsrSubjectFields Subject, string Source, CsrPublicKeyInfo PublicKey);
