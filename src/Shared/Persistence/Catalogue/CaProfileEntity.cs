/*
 * Names a CA profile and owns its collection of backends, which starts empty. DeletedAt is
 * nullable.
 */
using System.Collections.Generic;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CaProfileEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ICollection<CaProfileBackendEntity> Backends { get; set; } = new List<CaProfileBackendEntity>();
    public DateTime? DeletedAt { get; set; }
}
