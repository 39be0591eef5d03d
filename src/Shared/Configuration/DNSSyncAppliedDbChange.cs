/*
 * The database effect of a sync on one record: none, added, soft-deleted or updated.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(DNSSyncAppliedDbChangeJsonConverter))]
public enum DNSSyncAppliedDbChange
{
  None = 0,
  RecordAdded = 1,
  RecordSoftDeleted = 2,
  RecordUpdated = 3,
}
