using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence;

/// <summary>Paged result of a alrelio task listing.</summary>
public sealed record AlreLioTaskListPage(
    IReadOnlyList<AlreLioTaskEntity> Items,
    int TotalCount,
    int PageIndex,
    int PageSize);
