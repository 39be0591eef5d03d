using System;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Persistence;

/// <summary>Payload for <c>DNSProviderLinkTask</c>.</summary>
public sealed record DNSProviderLinkTaskPayload(string DNSName, Guid ProviderId);

/// <summary>Payload for <c>DNSProviderUpdateTask</c>.</summary>
public sealed record DNSProviderUpdateTaskPayload(Guid ProviderId, UpdateDNSProviderRequest Body);

/// <summary>Payload for tasks that target a single DNS provider by id.</summary>
public sealed record IdDNSProviderTaskPayload(Guid IdDNSProvider);

/// <summary>Payload for <c>DNSProviderCreateTask</c>.</summary>
public sealed record DNSProviderCreateTaskPayload(Guid ProviderId, string ProviderType, string Name);

/// <summary>ResultPayload of <c>domain.create</c> and <c>domain.update</c>.</summary>
public sealed record DomainTaskDNSNameEmailPayload(string DNSName, string? Email);

/// <summary>ResultPayload of <c>domain.delete</c>.</summary>
public sealed record DomainTaskDNSNamePayload(string DNSName);

/// <summary>ResultPayload for a successfully rolled-back task.</summary>
public sealed record TaskRollbackResultPayload(string OriginalTaskId, string UndoneTaskType);
