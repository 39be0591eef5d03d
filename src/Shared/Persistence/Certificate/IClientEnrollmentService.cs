/*
 * Declares client enrollment with the same signature as
 * IAgentIdentityCredentialService.EnrollAsync.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public interface IClientEnrollmentService
{
  Task<ClientEnrollmentResult> EnrollAsync(ClientEnrollmentCommand command, CancellationToken ct = default);
}
