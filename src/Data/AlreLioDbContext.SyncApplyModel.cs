/*
 * Maps three tables in the EF Core model: an operator audit log, DNS sync apply runs, and the
 * per-record decisions inside each run. A run belongs to a DNS domain and can point to two tasks.
 * Its decisions hang off it and each names a provider and an optional provider operation. Audit
 * rows can point back to one run. Delete rules set how far a removal spreads: removing a domain
 * removes its runs and their decisions. Removing a run or task only clears the links that point to
 * it.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data
{
    public sealed partial class AlreLioDbContext : DbContext
    {
        /// <summary>
        /// Static and stateless: it only registers mappings on the given builder, so it can run
        /// once during model building without any context instance data.
        /// </summary>
        private static void ConfigureSyncApplyModel(ModelBuilder modelBuilder)
        {
            // Audit rows are indexed on CreatedAt alone and on three (column, CreatedAt) pairs, so
            // time-ordered listings can be filtered by operation, target or requesting user.
            modelBuilder.Entity<OperatorAuditLogEntity>(e =>
            {
                e.ToTable("operator_audit_log");
                e.HasKey(x => x.Id);
                e.Property(x => x.Id).HasColumnName("id");
                e.Property(x => x.RequestedByUserId).HasColumnName("requested_by_user_id").HasMaxLength(256).IsRequired();
                e.Property(x => x.CorrelationId).HasColumnName("correlation_id").HasMaxLength(64);
                e.Property(x => x.CreatedAt).HasColumnName("created_at");
                e.Property(x => x.CompletedAt).HasColumnName("completed_at");
                e.Property(x => x.OperationType).HasColumnName("operation_type").HasMaxLength(64).IsRequired();
                e.Property(x => x.TargetResourceType).HasColumnName("target_resource_type").HasMaxLength(64).IsRequired();
                e.Property(x => x.TargetResourceId).HasColumnName("target_resource_id").HasMaxLength(1024).IsRequired();
                e.Property(x => x.TargetResourceLabel).HasColumnName("target_resource_label").HasMaxLength(1024);
                e.Property(x => x.Outcome).HasColumnName("outcome").HasMaxLength(16).IsRequired();
                e.Property(x => x.FailureReason).HasColumnName("failure_reason").HasMaxLength(2048);
                // jsonb is a PostgreSQL column type, so these two summaries and the decision
                // pre-images below tie this model to a PostgreSQL provider.
                e.Property(x => x.RequestSummaryJson).HasColumnName("request_summary").HasColumnType("jsonb");
                e.Property(x => x.ResponseSummaryJson).HasColumnName("response_summary").HasColumnType("jsonb");
                e.Property(x => x.IdDNSSyncApply).HasColumnName("linked_apply_id");
                e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
                // WithMany() has no inverse collection, so a run does not expose its audit rows.
                // Deleting a run clears linked_apply_id, so the audit history outlives the run it
                // describes.
                e.HasOne(x => x.DNSSyncApply).WithMany().HasForeignKey(x => x.IdDNSSyncApply).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(x => x.CreatedAt);
                e.HasIndex(x => new { x.OperationType, x.CreatedAt });
                // CreatedAt comes last so a lookup such as type "zone", id "42" can seek on the
                // first two columns and read matching rows already in time order.
                e.HasIndex(x => new { x.TargetResourceType, x.TargetResourceId, x.CreatedAt });
                e.HasIndex(x => new { x.RequestedByUserId, x.CreatedAt });
            });

            modelBuilder.Entity<DNSSyncApplyEntity>(e =>
            {
                e.ToTable("dns_sync_apply");
                e.HasKey(x => x.Id);
                e.Property(x => x.Id).HasColumnName("id");
                e.Property(x => x.IdDNSDomain).HasColumnName("dns_domain_id");
                e.Property(x => x.RequestedByUserId).HasColumnName("requested_by_user_id").HasMaxLength(256).IsRequired();
                e.Property(x => x.CorrelationId).HasColumnName("correlation_id").HasMaxLength(64);
                e.Property(x => x.SnapshotId).HasColumnName("snapshot_id").HasMaxLength(128).IsRequired();
                // The converted State value must fit the 48-character column. A longer stored form
                // would be rejected by the database on save.
                e.Property(x => x.State).HasColumnName("state").HasMaxLength(48).IsRequired().HasConversion(SyncApplyStateConverter());
                e.Property(x => x.DecisionCountRequested).HasColumnName("decision_count_requested");
                e.Property(x => x.DecisionCountApplied).HasColumnName("decision_count_applied");
                e.Property(x => x.ProviderOpCount).HasColumnName("provider_op_count");
                e.Property(x => x.CreatedAt).HasColumnName("created_at");
                e.Property(x => x.ApplyStartedAt).HasColumnName("apply_started_at");
                e.Property(x => x.ApplyCommittedAt).HasColumnName("apply_committed_at");
                e.Property(x => x.CompletedAt).HasColumnName("completed_at");
                e.Property(x => x.FailureReason).HasColumnName("failure_reason").HasMaxLength(2048);
                e.Property(x => x.IdPredecessorDNSSyncApply).HasColumnName("predecessor_apply_id");
                e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
                e.Property(x => x.IdLinkedAlreLioTask).HasColumnName("linked_alrelio_task_id");
                e.Property(x => x.IdTrackingAlreLioTask).HasColumnName("tracking_alrelio_task_id");
                e.HasOne(x => x.DNSDomain).WithMany(z => z.SyncApplies).HasForeignKey(x => x.IdDNSDomain).OnDelete(DeleteBehavior.Cascade);
                // Two separate foreign keys point at tasks, one linked and one tracking. Each is
                // cleared independently when its task is deleted, leaving the run in place.
                e.HasOne(x => x.LinkedAlreLioTask).WithMany().HasForeignKey(x => x.IdLinkedAlreLioTask).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(x => x.TrackingAlreLioTask).WithMany().HasForeignKey(x => x.IdTrackingAlreLioTask).OnDelete(DeleteBehavior.SetNull);
                // Supports looking up a sync run from the alrelio task that tracks it.
                e.HasIndex(x => x.IdTrackingAlreLioTask);
                // Serves per-domain run history: equality on dns_domain_id, then range or ordering
                // on created_at.
                e.HasIndex(x => new { x.IdDNSDomain, x.CreatedAt });
            });

            modelBuilder.Entity<DNSSyncApplyDecisionEntity>(e =>
            {
                e.ToTable("dns_sync_apply_decision");
                e.HasKey(x => x.Id);
                e.Property(x => x.Id).HasColumnName("id");
                e.Property(x => x.IdDNSSyncApply).HasColumnName("dns_sync_apply_id");
                e.Property(x => x.IdDNSProvider).HasColumnName("dns_provider_id");
                e.Property(x => x.RrsetName).HasColumnName("rrset_name").HasMaxLength(512).IsRequired();
                e.Property(x => x.RrsetType).HasColumnName("rrset_type").HasMaxLength(32).IsRequired();
                e.Property(x => x.ValueContent).HasColumnName("value_content").HasMaxLength(4096).IsRequired();
                // Choice, ProviderOutcomeState and AppliedDbChange are each stored through a
                // converter into a length-capped required string column.
                e.Property(x => x.Choice).HasColumnName("choice").HasMaxLength(24).IsRequired().HasConversion(DNSSyncDecisionChoiceConverter());
                // These two jsonb columns hold the record as stored and as observed before the
                // decision was applied.
                e.Property(x => x.PreImageDbValueJson).HasColumnName("pre_image_db_value").HasColumnType("jsonb");
                e.Property(x => x.PreImageObservedValueJson).HasColumnName("pre_image_observed_value").HasColumnType("jsonb");
                e.Property(x => x.IdDNSZoneApplyOp).HasColumnName("provider_op_id");
                e.Property(x => x.ProviderOutcomeState).HasColumnName("provider_outcome_state").HasMaxLength(24).IsRequired().HasConversion(DNSSyncProviderOutcomeStateConverter());
                e.Property(x => x.ProviderOutcomeMessage).HasColumnName("provider_outcome_message").HasMaxLength(2048);
                e.Property(x => x.AppliedDbChange).HasColumnName("applied_db_change").HasMaxLength(32).IsRequired().HasConversion(DNSSyncAppliedDbChangeConverter());
                e.Property(x => x.IdDNSRecord).HasColumnName("affected_record_id");
                e.HasOne(x => x.DNSSyncApply).WithMany(a => a.Decisions).HasForeignKey(x => x.IdDNSSyncApply).OnDelete(DeleteBehavior.Cascade);
                // A hard delete of a provider removes its decisions; providers are retired by
                // setting DeletedAt, and the filter below hides their decisions.
                e.HasOne(x => x.DNSProvider).WithMany().HasForeignKey(x => x.IdDNSProvider).OnDelete(DeleteBehavior.Cascade);
                // Losing the provider operation clears provider_op_id but keeps the decision and
                // its recorded outcome.
                e.HasOne(x => x.ProviderOp).WithMany().HasForeignKey(x => x.IdDNSZoneApplyOp).OnDelete(DeleteBehavior.SetNull);
                // Backs loading a run's Decisions collection by dns_sync_apply_id.
                e.HasIndex(x => x.IdDNSSyncApply);
                // The filter joins through DNSProvider on every decisions query, including Include
                // of DNSSyncApply.Decisions. Rows under a retired provider only appear with
                // IgnoreQueryFilters. Counting visible decisions can therefore give less than
                // DecisionCountApplied.
                e.HasQueryFilter(x => x.DNSProvider.DeletedAt == null);
            });
        }
    }
}
