/*
 * Read-only query contracts over the agent catalogue. They list and find agents and their
 * credentials, and resolve an agent identity from a SHA-256 certificate thumbprint. They also list
 * groups and their members, and an agent's group and policy affiliations. PreviewDynamicAsync
 * takes a condition mode and a list of conditions and returns the member rows they select, without
 * a saved group id.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface IAgentCatalogueQuery
{
	Task<IReadOnlyList<AgentManagementRow>> ListAsync(CancellationToken ct = default);

	Task<AgentManagementRow?> FindAsync(Guid id, CancellationToken ct = default);

	Task<IReadOnlyList<AgentCredentialRow>> ListCredentialsAsync(Guid agentId, CancellationToken ct = default);
}

public interface IAgentCredentialLookup
{
	Task<AgentIdentity?> FindByThumbprintAsync(string thumbprintSha256, CancellationToken ct = default);
}

public interface IAgentGroupCatalogueQuery
{
	Task<IReadOnlyList<AgentGroupListRow>> ListAsync(CancellationToken ct = default);

	Task<AgentGroupDetailRow?> FindAsync(Guid id, CancellationToken ct = default);

	Task<IReadOnlyList<AgentGroupMemberRow>> ListMembersAsync(Guid groupId, CancellationToken ct = default);

	Task<IReadOnlyList<AgentGroupAffiliationRow>> ListGroupsForAgentAsync(Guid agentId, CancellationToken ct = default);

	Task<IReadOnlyList<AgentPolicyAffiliationRow>> ListPoliciesForAgentAsync(Guid agentId, CancellationToken ct = default);

	Task<IReadOnlyList<AgentGroupMemberRow>> PreviewDynamicAsync(
		AgentGroupConditionMode conditionMode,
		IReadOnlyList<AgentGroupConditionInput> conditions,
		CancellationToken ct = default);
}
