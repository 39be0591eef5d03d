/*
 * Declares create, update, delete and dynamic-membership refresh operations for agent groups. The
 * refresh operations return an integer result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface IAgentGroupMutationService
{
  Task<AgentGroupEntity> AddAsync(
    string name,
    string description,
    AgentGroupKind groupKind,
    AgentGroupConditionMode conditionMode,
    IReadOnlyList<AgentGroupConditionInput> conditions,
    IReadOnlyList<Guid> manualAgentIds,
    CancellationToken ct = default);

  /// <summary>
  /// In UpdateAsync the group kind and condition mode are nullable, while the conditions and manual
  /// agent ids stay plain lists. In AddAsync every one of these arguments is required.
  /// </summary>
  Task<AgentGroupEntity> UpdateAsync(
    Guid id,
    string name,
    string description,
    AgentGroupKind? groupKind,
    AgentGroupConditionMode? conditionMode,
    IReadOnlyList<AgentGroupConditionInput> conditions,
    IReadOnlyList<Guid> manualAgentIds,
    CancellationToken ct = default);

  Task DeleteAsync(Guid id, CancellationToken ct = default);

  Task<int> RefreshDynamicGroupAsync(Guid groupId, CancellationToken ct = default);

  Task<int> RefreshAllDynamicGroupsAsync(CancellationToken ct = default);

  /// <summary>
  /// RefreshAllDynamicGroups is the synchronous counterpart of RefreshAllDynamicGroupsAsync, with
  /// the same token parameter and int result.
  /// </summary>
  int RefreshAllDynamicGroups(CancellationToken ct = default);
}
