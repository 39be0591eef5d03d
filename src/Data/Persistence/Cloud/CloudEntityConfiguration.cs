/*
 * Maps the cloud host entity to the cloud_host table, with snake_case columns, a numeric provision
 * status column and an index on the agent id.
 */
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Cloud;

/// <summary>Maps <see cref="CloudHostEntity" /> to <c>cloud_host</c>.</summary>
internal static class CloudEntityConfiguration
{
    internal static void Apply(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CloudHostEntity>(e =>
        {
            e.ToTable("cloud_host");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.IdProvisioningAlreLioTask).HasColumnName("id_provisioning_alrelio_task");
            e.Property(x => x.Enabled).HasColumnName("enabled");
            // Stored by numeric value; rows that existed before provisioning was tracked read as
            // NotRequired through the column default.
            e.Property(x => x.ProvisionStatus)
                .HasColumnName("provision_status")
                .HasConversion<byte>()
                .HasDefaultValue(CloudHostProvisionStatus.NotProvisioned);
            e.Property(x => x.ProvisionedAtUtc).HasColumnName("provisioned_at_utc");
            // No length cap is set, so error text of any length can be stored.
            e.Property(x => x.ProvisionError).HasColumnName("provision_error");
            e.Property(x => x.ProvisionPlaybookId).HasColumnName("provision_playbook_id").HasMaxLength(64);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Not unique and not filtered, so one agent may have several host rows and
            // soft-deleted hosts stay in the index.
            e.HasIndex(x => x.IdAgent);
        });
    }
}
