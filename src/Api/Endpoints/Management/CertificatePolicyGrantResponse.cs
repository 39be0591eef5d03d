/*
 * Immutable record with value equality, holding one grant's id, its agent group and UTC creation
 * time.
 */
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Api.Endpoints.Management;

public sealed record CertificatePolicyGrantResponse(
    Guid Id,
    Guid AgentGroupId,
    string AgentGroupName,
    string AgentGroupKind,
    DateTime CreatedAtUtc);
