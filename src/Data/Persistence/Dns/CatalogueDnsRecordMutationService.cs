/*
 * Stores and changes the DNS records of catalogued domains through Entity Framework Core. It
 * covers user-managed rows, rows copied from a provider's zone transfer, and JSON snapshots used
 * to roll changes back. Every public method works through a short-lived context from the factory
 * and finds the domain by a case-insensitive name. The restore path then finds the record by id
 * alone; all other paths match records only within that domain. Records are soft-deleted through
 * DeletedAt and later revived under the same id instead of being inserted again. User input passes
 * through NormalizeMutationInput and the single-SOA check before saving, while UpsertExternalAsync
 * reconciles a provider's full record list and copies its SOA serial into user SOA rows.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Holds no tracked state between calls; each method creates, uses and disposes its own context, so
/// entities returned to callers are detached snapshots.
/// </summary>
public sealed class CatalogueDNSRecordMutationService : ICatalogueDNSRecordMutationService
{
   /// <summary>
   /// Source of a fresh context per operation; nothing here is shared across calls except the
   /// database itself.
   /// </summary>
   private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

   public CatalogueDNSRecordMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
   {
      this._dbFactory = dbFactory;
   }

   public async Task<IReadOnlyList<DNSRecordEntity>> ListAsync(string DNSName, CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      // Both sides are lowered, so "Example.COM" and "example.com" find the same domain. An
      // unknown domain yields an empty list instead of an exception.
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         return [];

      // Only active rows are listed, and the four-key ordering keeps rows with equal names in a
      // fixed order by type, then priority, then content.
      return await db.DNSRecords.AsNoTracking()
          .Include(r => r.SourceProvider)
          .Where(r => r.IdDNSDomain == domain.Id && r.DeletedAt == null)
          .OrderBy(r => r.Name)
          .ThenBy(r => r.RecordType)
          .ThenBy(r => r.Priority)
          .ThenBy(r => r.Content)
          .ToListAsync(ct)
          .ConfigureAwait(false);
   }

   /// <summary>
   /// Returns null for an unknown domain, for an id that belongs to another domain, and for a
   /// soft-deleted record.
   /// </summary>
   public async Task<DNSRecordEntity?> FindAsync(string DNSName, Guid recordId, CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         return null;

      return await db.DNSRecords.AsNoTracking()
          .Include(r => r.SourceProvider)
          .FirstOrDefaultAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id && r.DeletedAt == null, ct)
          .ConfigureAwait(false);
   }

   /// <summary>
   /// Throws ArgumentException for invalid input or a second SOA, and InvalidOperationException for
   /// an unknown domain or an id that is already active.
   /// </summary>
   public async Task<DNSRecordEntity> AddAsync(string DNSName, CreateDNSRecordRequest request, Guid? recordId = null, CancellationToken ct = default)
   {
      // Validation runs before any database work, so bad input fails without opening a context.
      var normalized = NormalizeMutationInput(request.Name, request.RecordType, request.Content, request.Priority);
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

      // Resurrect soft-deleted row with the same stable id.
      var now = DateTime.UtcNow;
      // A caller-supplied id is kept so the same logical record can be recreated under a stable
      // id; without one a new id is generated and the resurrect branch is skipped.
      var resolvedId = recordId ?? Guid.NewGuid();
      if (recordId.HasValue)
      {
         var existing = await db.DNSRecords
             .FirstOrDefaultAsync(r => r.Id == resolvedId && r.IdDNSDomain == domain.Id, ct)
             .ConfigureAwait(false);
         // Only a live row with the same id in this domain counts as a conflict; a tombstoned one
         // is revived below.
         if (existing is not null && existing.DeletedAt is null)
            throw new InvalidOperationException("DNS record already exists.");
         if (existing is not null && existing.DeletedAt is not null)
         {
            // The revived row's own id is excluded from the SOA check, so its old SOA content
            // doesn't block itself.
            await EnsureSoaCanBeStoredAsync(db, domain.Id, normalized.RecordType, currentRecordId: existing.Id, ct).ConfigureAwait(false);
            existing.Name = normalized.Name;
            existing.RecordType = normalized.RecordType;
            existing.Content = normalized.Content;
            existing.Priority = normalized.Priority;
            existing.TtlSeconds = request.TtlSeconds;
            // Revival always makes the row user-managed and drops any provider link, even if it
            // was an external row when deleted. CreatedAt keeps its original value.
            existing.Origin = DNSRecordOrigin.User;
            existing.IdDNSProvider = null;
            existing.DeletedAt = null;
            existing.UpdatedAt = now;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // Clears the navigation so the returned entity shows no provider, in line with
            // IdDNSProvider now being null.
            existing.SourceProvider = null;
            return existing;
         }
      }

      // No row with the supplied id exists in this domain, or no id was supplied, so a fresh row
      // is inserted with resolvedId.
      await EnsureSoaCanBeStoredAsync(db, domain.Id, normalized.RecordType, currentRecordId: null, ct).ConfigureAwait(false);
      var entity = new DNSRecordEntity
      {
         Id = resolvedId,
         IdDNSDomain = domain.Id,
         Name = normalized.Name,
         RecordType = normalized.RecordType,
         Content = normalized.Content,
         Priority = normalized.Priority,
         TtlSeconds = request.TtlSeconds,
         Origin = DNSRecordOrigin.User,
         IdDNSProvider = null,
         CreatedAt = now,
         UpdatedAt = now,
      };

      db.DNSRecords.Add(entity);
      await db.SaveChangesAsync(ct).ConfigureAwait(false);
      entity.SourceProvider = null;
      return entity;
   }

   /// <summary>
   /// Changes only the content columns; Origin, IdDNSProvider and CreatedAt stay as they were.
   /// </summary>
   public async Task UpdateAsync(string DNSName, Guid recordId, UpdateDNSRecordRequest request, CancellationToken ct = default)
   {
      var normalized = NormalizeMutationInput(request.Name, request.RecordType, request.Content, request.Priority);
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

      var entity = await db.DNSRecords
          .FirstOrDefaultAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id, ct)
          .ConfigureAwait(false);

      // Soft-deleted rows are treated as missing, so an update can't silently revive a tombstone.
      if (entity is null || entity.DeletedAt is not null)
         throw new InvalidOperationException("DNS record was not found.");
      // Rows from a zone transfer must first go through PromoteExternalToUserManagedAsync before
      // they can be edited.
      if (entity.Origin == DNSRecordOrigin.External)
         throw new InvalidOperationException("External records from zone transfer cannot be edited.");

      // The record being updated is excluded, so editing an existing SOA passes while turning a
      // second record into an SOA throws.
      await EnsureSoaCanBeStoredAsync(db, domain.Id, normalized.RecordType, currentRecordId: entity.Id, ct).ConfigureAwait(false);
      entity.Name = normalized.Name;
      entity.RecordType = normalized.RecordType;
      entity.Content = normalized.Content;
      entity.Priority = normalized.Priority;
      entity.TtlSeconds = request.TtlSeconds;
      entity.UpdatedAt = DateTime.UtcNow;

      await db.SaveChangesAsync(ct).ConfigureAwait(false);
   }

   /// <summary>
   /// Turns an active external row into a user-managed one in place, keeping its id and content.
   /// </summary>
   public async Task<DNSRecordEntity?> PromoteExternalToUserManagedAsync(string DNSName, Guid recordId, CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

      var entity = await db.DNSRecords
          .FirstOrDefaultAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id, ct)
          .ConfigureAwait(false);

      if (entity is null || entity.DeletedAt is not null)
         throw new InvalidOperationException("DNS record was not found.");
      if (entity.Origin != DNSRecordOrigin.External)
         throw new InvalidOperationException("Only external records from zone transfer can be imported into the catalogue as user-managed rows.");

      // The provider id is captured before it is cleared, because it is needed below to create the
      // replacement external row.
      var observationProviderId = entity.IdDNSProvider;
      var now = DateTime.UtcNow;
      entity.Origin = DNSRecordOrigin.User;
      entity.IdDNSProvider = null;
      entity.UpdatedAt = now;
      // The promotion is saved first, in its own SaveChanges, before the optional external copy is
      // added.
      await db.SaveChangesAsync(ct).ConfigureAwait(false);

      if (observationProviderId is Guid pid)
      {
         var providerLinkCount = await db.DNSDomainProviderLinks.AsNoTracking()
             .CountAsync(l => l.IdDNSDomain == domain.Id, ct)
             .ConfigureAwait(false);
         // Only when exactly one provider is linked to the domain, an external twin with the same
         // content is added for it. That lets the next UpsertExternalAsync for that provider match
         // an existing external row instead of inserting one. With zero or several links no twin
         // is added.
         if (providerLinkCount == 1)
         {
            db.DNSRecords.Add(new DNSRecordEntity
            {
               Id = Guid.NewGuid(),
               IdDNSDomain = domain.Id,
               Name = entity.Name,
               RecordType = entity.RecordType,
               Content = entity.Content,
               Priority = entity.Priority,
               TtlSeconds = entity.TtlSeconds,
               Origin = DNSRecordOrigin.External,
               IdDNSProvider = pid,
               CreatedAt = now,
               UpdatedAt = now,
            });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
         }
      }

      entity.SourceProvider = null;
      return entity;
   }

   /// <summary>
   /// Soft delete: the row stays in the table with DeletedAt set, which lets AddAsync or the
   /// rollback restore revive it under the same id. The origin is not checked, so external rows can
   /// be deleted too.
   /// </summary>
   public async Task DeleteAsync(string DNSName, Guid recordId, CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

      var entity = await db.DNSRecords
          .FirstOrDefaultAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id, ct)
          .ConfigureAwait(false);
      if (entity is null)
         throw new InvalidOperationException("DNS record was not found.");

      entity.DeletedAt = DateTime.UtcNow;
      entity.UpdatedAt = DateTime.UtcNow;
      await db.SaveChangesAsync(ct).ConfigureAwait(false);
   }

   /// <summary>
   /// Quietly does nothing when the domain is unknown, the provider isn't linked to it, or the
   /// provider row is missing.
   /// </summary>
   public async Task SetExternalZoneSyncStatusAsync(string DNSName, Guid providerId, DNSProviderSyncStatus status, DateTime? lastSyncAttemptCompletedAtUtc = null, CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         return;

      var linked = await db.DNSDomainProviderLinks.AsNoTracking()
          .AnyAsync(l => l.IdDNSDomain == domain.Id && l.IdDNSProvider == providerId, ct)
          .ConfigureAwait(false);
      if (!linked)
         return;

      var row = await db.DNSProviders.FirstOrDefaultAsync(p => p.Id == providerId, ct).ConfigureAwait(false);
      if (row is null)
         return;

      row.ExternalSyncStatus = status;
      // The attempt time is written only when supplied; a null argument leaves the previous value.
      if (lastSyncAttemptCompletedAtUtc is DateTime at)
         row.LastSyncAttemptAtUtc = at;
      await db.SaveChangesAsync(ct).ConfigureAwait(false);
   }

   /// <summary>
   /// Returns false without writing anything when the domain, the domain-provider link or the
   /// provider row is missing. Otherwise it writes every change in one SaveChanges and returns
   /// true.
   /// </summary>
   public async Task<bool> UpsertExternalAsync(
       string DNSName,
       Guid providerId,
       IReadOnlyList<DNSRecord> records,
       CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

      var domain = await db.DNSDomains
          .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
          .ConfigureAwait(false);
      if (domain is null)
         return false;

      var linkExists = await db.DNSDomainProviderLinks.AsNoTracking().AnyAsync(l => l.IdDNSDomain == domain.Id && l.IdDNSProvider == providerId, ct).ConfigureAwait(false);
      if (!linkExists)
         return false;

      var providerRow = await db.DNSProviders.FirstOrDefaultAsync(p => p.Id == providerId, ct).ConfigureAwait(false);
      if (providerRow is null)
         return false;

      // Key on provider-agnostic record identity fields: name, record type, content, and priority.
      var incoming = records
          .Select(r =>
          {
             // Missing fields become empty strings, and entries whose trimmed name or normalized
             // type is empty are then filtered out before grouping.
             var name = (r.Name ?? string.Empty).Trim();
             var t = DNSZoneRecordClassifier.NormalizeType(r.Type ?? string.Empty);
             var content = (r.Content ?? string.Empty).Trim();
             var pri = r.Priority;
             // For MX records the codec may move a priority embedded in the content into the
             // priority field; other types only have their content normalized.
             if (t == "MX")
             {
                var (normalized, pv) = MxRecordPriorityCodec.ToStoredValue(content, pri);
                content = normalized;
                pri = pv;
             }
             else
             {
                content = DNSRdataNormalizer.NormalizeStoredContent(content, t);
             }

             return (Name: name, RecordType: t, Content: content, Priority: pri, TtlSeconds: r.TtlSeconds);
          })
          .Where(r => r.Name.Length > 0 && r.RecordType.Length > 0)
          .GroupBy(
              r => $"{r.Name.ToLowerInvariant()}\u001F{r.RecordType.ToLowerInvariant()}\u001F{r.Content}\u001F{r.Priority?.ToString() ?? string.Empty}",
              StringComparer.Ordinal)
          .Select(g =>
          {
             // Entries are grouped by lowered name, lowered type, exact content and priority,
             // joined by a control character so fields can't run together. Each group keeps its
             // first entry with the largest TTL; for example, two copies with TTL 300 and 3600
             // become one entry with 3600. This also prevents double inserts below, because rows
             // added in the loop aren't saved yet and the per-entry queries can't see them.
             var first = g.First();
             var maxTtl = g.Max(x => x.TtlSeconds);
             return (first.Name, first.RecordType, first.Content, first.Priority, TtlSeconds: maxTtl);
          })
          .ToList();

      // Only this provider's active external rows take part; user rows and other providers' rows
      // are never tombstoned here.
      var existing = await db.DNSRecords
          .Where(r => r.IdDNSDomain == domain!.Id && r.IdDNSProvider == providerId && r.Origin == DNSRecordOrigin.External && r.DeletedAt == null)
          .ToListAsync(ct)
          .ConfigureAwait(false);
      var now = DateTime.UtcNow;

      foreach (var row in existing)
      {
         // Name and type compare without case, while content and priority must match exactly, so a
         // changed MX priority tombstones the old row and adds a new one.
         var stillPresent = incoming.Any(i => string.Equals(i.Name, row.Name, StringComparison.OrdinalIgnoreCase)
             && string.Equals(i.RecordType, row.RecordType, StringComparison.OrdinalIgnoreCase)
             && string.Equals(i.Content, row.Content, StringComparison.Ordinal)
             && i.Priority == row.Priority);
         if (!stillPresent)
         {
            row.DeletedAt = now;
            row.UpdatedAt = now;
         }
      }

      // Each incoming entry updates a matching live row, else revives a matching tombstone, else
      // is inserted as a new external row.
      foreach (var inc in incoming)
      {
         var existingExternal = await db.DNSRecords
             .FirstOrDefaultAsync(r =>
                 r.IdDNSDomain == domain!.Id &&
                 r.IdDNSProvider == providerId &&
                 r.Origin == DNSRecordOrigin.External &&
                 r.Name.ToLower() == inc.Name.ToLower() &&
                 r.RecordType.ToLower() == inc.RecordType.ToLower() &&
                 r.Content == inc.Content &&
                 r.Priority == inc.Priority &&
                 r.DeletedAt == null,
                 ct)
             .ConfigureAwait(false);
         if (existingExternal is not null)
         {
            existingExternal.TtlSeconds = inc.TtlSeconds;
            existingExternal.Priority = inc.Priority;
            existingExternal.UpdatedAt = now;
            // Matching ignores type case, so the stored type is rewritten to the incoming
            // spelling, for example "mx" becomes "MX".
            if (!string.Equals(existingExternal.RecordType, inc.RecordType, StringComparison.Ordinal))
               existingExternal.RecordType = inc.RecordType;
            continue;
         }

         var tombstonedExternal = await db.DNSRecords
             .FirstOrDefaultAsync(r =>
                 r.IdDNSDomain == domain!.Id &&
                 r.IdDNSProvider == providerId &&
                 r.Origin == DNSRecordOrigin.External &&
                 r.Name.ToLower() == inc.Name.ToLower() &&
                 r.RecordType.ToLower() == inc.RecordType.ToLower() &&
                 r.Content == inc.Content &&
                 r.Priority == inc.Priority &&
                 r.DeletedAt != null,
                 ct)
             .ConfigureAwait(false);
         if (tombstonedExternal is not null)
         {
            // Reviving keeps the row's original id and CreatedAt instead of inserting a duplicate.
            tombstonedExternal.DeletedAt = null;
            tombstonedExternal.TtlSeconds = inc.TtlSeconds;
            tombstonedExternal.Priority = inc.Priority;
            tombstonedExternal.UpdatedAt = now;
            if (!string.Equals(tombstonedExternal.RecordType, inc.RecordType, StringComparison.Ordinal))
               tombstonedExternal.RecordType = inc.RecordType;
            continue;
         }

         db.DNSRecords.Add(new DNSRecordEntity
         {
            Id = Guid.NewGuid(),
            IdDNSDomain = domain.Id,
            Name = inc.Name,
            RecordType = inc.RecordType,
            Content = inc.Content,
            Priority = inc.Priority,
            TtlSeconds = inc.TtlSeconds,
            Origin = DNSRecordOrigin.External,
            IdDNSProvider = providerId,
            CreatedAt = now,
            UpdatedAt = now,
         });
      }

      // The first incoming SOA whose serial parses is used; if none parses, user SOA rows are left
      // untouched.
      var soaSerial = TryGetSoaSerialFromIncoming(incoming);
      if (soaSerial is long serialValue)
      {
         var userSoaRows = await db.DNSRecords
             .Where(r => r.IdDNSDomain == domain.Id &&
                         r.Origin == DNSRecordOrigin.User &&
                         r.DeletedAt == null &&
                         r.RecordType.ToLower() == "soa")
             .ToListAsync(ct)
             .ConfigureAwait(false);

         foreach (var row in userSoaRows)
         {
            // User rows whose content has no parsable serial at the located position are skipped.
            if (!TryReplaceSoaSerial(row.Content, serialValue, out var replaced))
               continue;

            // The row is rewritten only when the text actually changes. Rejoined tokens use single
            // spaces, so a layout difference alone counts as a change.
            if (string.Equals(replaced, row.Content, StringComparison.Ordinal))
               continue;

            row.Content = replaced;
            row.UpdatedAt = now;
         }
      }

      // Success metadata is set in the same SaveChanges as the record changes, so both are written
      // together.
      providerRow.LastSyncedAtUtc = now;
      providerRow.LastSyncAttemptAtUtc = now;
      providerRow.ExternalSyncStatus = DNSProviderSyncStatus.Succeeded;

      await db.SaveChangesAsync(ct).ConfigureAwait(false);
      return true;
   }

   /// <summary>JSON payload used to restore a soft-deleted record on pipeline failure.</summary>
   public async Task<string?> BuildDeleteRollbackPayloadJsonAsync(string DNSName, Guid recordId, CancellationToken ct = default)
   {
      // FindAsync skips soft-deleted rows, so null is returned for a record that is already
      // deleted or missing.
      var entity = await FindAsync(DNSName, recordId, ct).ConfigureAwait(false);
      if (entity is null)
         return null;

      var dto = ToRollbackDto(DNSName, entity);
      return JsonSerializer.Serialize(dto);
   }

   /// <summary>JSON payload with the <b>prior</b> column values (for update rollback).</summary>
   public async Task<string?> BuildUpdateRollbackPayloadJsonAsync(string DNSName, Guid recordId, CancellationToken ct = default)
   {
      // Captures the row as it is before the update runs; the snapshot has the same shape as the
      // delete payload.
      var entity = await FindAsync(DNSName, recordId, ct).ConfigureAwait(false);
      if (entity is null)
         return null;

      var dto = ToRollbackDto(DNSName, entity);
      return JsonSerializer.Serialize(dto);
   }

   public async Task RestoreDeletedRecordFromRollbackJsonAsync(string previousStateJson, CancellationToken ct = default)
   {
      // A JSON null literal deserializes to null and is turned into an exception here.
      var dto = JsonSerializer.Deserialize<DNSRecordRollbackDto>(previousStateJson)
          ?? throw new InvalidOperationException("Invalid DNS record rollback payload.");

      // Any origin text other than "user" in any casing, including an empty value, maps to
      // External.
      var origin = string.Equals(dto.Origin, "user", StringComparison.OrdinalIgnoreCase)
          ? DNSRecordOrigin.User
          : DNSRecordOrigin.External;

      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains
          .FirstOrDefaultAsync(d => d.DNSName.ToLower() == dto.DNSName.ToLower(), ct)
          .ConfigureAwait(false);
      if (domain is null)
         throw new InvalidOperationException($"Domain \"{dto.DNSName}\" was not found for record restore.");

      // The record is matched by id alone, so a row found in another domain is moved to the
      // payload's domain below.
      var existing = await db.DNSRecords.FirstOrDefaultAsync(r => r.Id == dto.Id, ct).ConfigureAwait(false);
      if (existing is null)
      {
         // Inserts the snapshot with its original id and timestamps, including its DeletedAt
         // value, which is null for snapshots made through FindAsync.
         db.DNSRecords.Add(new DNSRecordEntity
         {
            Id = dto.Id,
            IdDNSDomain = domain.Id,
            Name = dto.Name,
            RecordType = dto.RecordType,
            Content = dto.Content,
            Priority = dto.Priority,
            TtlSeconds = dto.TtlSeconds,
            Origin = origin,
            IdDNSProvider = dto.IdDNSProvider,
            CreatedAt = dto.CreatedAt,
            UpdatedAt = dto.UpdatedAt,
            DeletedAt = dto.DeletedAt,
         });
         await db.SaveChangesAsync(ct).ConfigureAwait(false);
         return;
      }

      // A row that is already active is left as it is, so a repeated restore has no effect.
      if (existing.DeletedAt is null)
         return;

      // Every column, CreatedAt and DeletedAt included, is reset from the snapshot.
      existing.IdDNSDomain = domain.Id;
      existing.Name = dto.Name;
      existing.RecordType = dto.RecordType;
      existing.Content = dto.Content;
      existing.Priority = dto.Priority;
      existing.TtlSeconds = dto.TtlSeconds;
      existing.Origin = origin;
      existing.IdDNSProvider = dto.IdDNSProvider;
      existing.CreatedAt = dto.CreatedAt;
      existing.UpdatedAt = dto.UpdatedAt;
      existing.DeletedAt = dto.DeletedAt;

      await db.SaveChangesAsync(ct).ConfigureAwait(false);
   }

   /// <summary>Apply full record shape after restoring a tombstone from an update rollback payload (clears <c>DeletedAt</c>).</summary>
   public async Task ApplyRecordStateAsync(
       string DNSName,
       Guid recordId,
       string name,
       string recordType,
       string content,
       int? priority,
       int? ttlSeconds,
       DNSRecordOrigin origin,
       Guid? sourceProviderId,
       CancellationToken ct = default)
   {
      await using var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
      var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
      if (domain is null)
         throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

      // The row is found whether or not it is soft-deleted, since this path is meant to revive a
      // tombstone.
      var entity = await db.DNSRecords.FirstOrDefaultAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id, ct).ConfigureAwait(false);
      if (entity is null)
         throw new InvalidOperationException("DNS record was not found.");

      // Values are only trimmed; no MX or type normalization and no SOA check is applied, so they
      // are stored as given.
      entity.Name = name.Trim();
      entity.RecordType = recordType.Trim();
      entity.Content = content.Trim();
      entity.Priority = priority;
      entity.TtlSeconds = ttlSeconds;
      entity.Origin = origin;
      entity.IdDNSProvider = sourceProviderId;
      entity.DeletedAt = null;
      entity.UpdatedAt = DateTime.UtcNow;

      await db.SaveChangesAsync(ct).ConfigureAwait(false);
   }

   /// <summary>
   /// Enforces at most one active non-external SOA per domain; external SOA rows from a provider
   /// are ignored in the count. Other record types return at once.
   /// </summary>
   private static async Task EnsureSoaCanBeStoredAsync(AlreLioDbContext db, Guid domainId, string recordType, Guid? currentRecordId, CancellationToken ct)
   {
      if (!string.Equals(recordType.Trim(), "SOA", StringComparison.OrdinalIgnoreCase))
         return;

      var soaExists = await db.DNSRecords
          .AsNoTracking()
          .AnyAsync(r =>
              r.IdDNSDomain == domainId &&
              r.DeletedAt == null &&
              r.Origin != DNSRecordOrigin.External &&
              r.RecordType.ToLower() == "soa" &&
              (currentRecordId == null || r.Id != currentRecordId.Value),
              ct)
          .ConfigureAwait(false);

      if (soaExists)
         throw new ArgumentException("A SOA record already exists for this domain.");
   }

   /// <summary>
   /// Scans the normalized incoming entries in order and returns the serial of the first SOA that
   /// parses, or null.
   /// </summary>
   private static long? TryGetSoaSerialFromIncoming(IReadOnlyList<(string Name, string RecordType, string Content, int? Priority, int TtlSeconds)> incoming)
   {
      foreach (var item in incoming)
      {
         if (!string.Equals(item.RecordType, "SOA", StringComparison.OrdinalIgnoreCase))
            continue;

         if (TryParseSoaSerial(item.Content, out var serial))
            return serial;
      }

      return null;
   }

   /// <summary>
   /// Replaces only a token that already parses as a long; otherwise it returns false with the
   /// content unchanged.
   /// </summary>
   private static bool TryReplaceSoaSerial(string? content, long serial, out string updatedContent)
   {
      updatedContent = content ?? string.Empty;
      var tokens = TokenizeSoaContent(updatedContent);
      if (!TryGetSoaSerialTokenIndex(tokens, out var serialTokenIndex))
         return false;

      if (!long.TryParse(tokens[serialTokenIndex], out _))
         return false;

      tokens[serialTokenIndex] = serial.ToString();
      // The rebuilt content is joined with single spaces, so standalone parentheses and line
      // breaks of the original text are gone.
      updatedContent = string.Join(' ', tokens);
      return true;
   }

   private static bool TryParseSoaSerial(string? content, out long serial)
   {
      // Serial stays 0 when parsing fails, so callers must use the return value and not the
      // number.
      serial = 0;
      var tokens = TokenizeSoaContent(content);
      if (!TryGetSoaSerialTokenIndex(tokens, out var serialTokenIndex))
         return false;

      return long.TryParse(tokens[serialTokenIndex], out serial);
   }

   /// <summary>
   /// Splits on any whitespace and removes standalone "(" and ")" tokens, so a multi-line zone-file
   /// SOA reads like a single line.
   /// </summary>
   private static string[] TokenizeSoaContent(string? content)
   {
      return (content ?? string.Empty)
          .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
          .Where(x => !string.Equals(x, "(", StringComparison.Ordinal) && !string.Equals(x, ")", StringComparison.Ordinal))
          .ToArray();
   }

   /// <summary>
   /// Finds the serial position in a tokenized SOA, either after an explicit SOA keyword or in bare
   /// rdata.
   /// </summary>
   private static bool TryGetSoaSerialTokenIndex(IReadOnlyList<string> tokens, out int serialTokenIndex)
   {
      serialTokenIndex = -1;
      if (tokens.Count == 0)
         return false;

      for (var i = 0; i < tokens.Count; i++)
      {
         if (!string.Equals(tokens[i], "SOA", StringComparison.OrdinalIgnoreCase))
            continue;

         // After the keyword come the primary server, the mailbox and then the serial, so for "@
         // IN SOA ns1. host. 5 3600 600 86400 300" the keyword is at index 2 and the serial "5" at
         // index 5.
         var candidateIndex = i + 3;
         if (candidateIndex < tokens.Count)
         {
            serialTokenIndex = candidateIndex;
            return true;
         }
      }

      // Reached when no keyword was found, or no keyword had three tokens after it. Bare rdata of
      // at least seven fields takes the third token; for "ns1. host. 5 3600 600 86400 300" that is
      // "5".
      if (tokens.Count >= 7)
      {
         serialTokenIndex = 2;
         return true;
      }

      return false;
   }

   /// <summary>
   /// Returns the trimmed name, the trimmed type as typed, the stored content and the priority;
   /// each required field that is empty after trimming raises ArgumentException.
   /// </summary>
   private static (string Name, string RecordType, string Content, int? Priority) NormalizeMutationInput(
       string? name,
       string? recordType,
       string? content,
       int? priority)
   {
      var n = (name ?? string.Empty).Trim();
      var rt = (recordType ?? string.Empty).Trim();
      var c = (content ?? string.Empty).Trim();

      if (n.Length == 0)
         throw new ArgumentException("Name is required.");
      if (rt.Length == 0)
         throw new ArgumentException("RecordType is required.");
      if (c.Length == 0)
         throw new ArgumentException("Content is required.");

      // The normalized type only chooses the content rules; the returned type keeps the caller's
      // spelling.
      var zoneType = DNSZoneRecordClassifier.NormalizeType(rt);
      if (zoneType != "MX")
      {
         c = DNSRdataNormalizer.NormalizeStoredContent(c, zoneType);
         // Priority is dropped for every type other than MX, whatever the caller sent.
         return (n, rt, c, null);
      }

      if (priority == null)
         throw new ArgumentException("Priority is required for MX records.");

      if (priority.Value < 0)
         throw new ArgumentException("Priority must be a non-negative integer.");

      string exchange;
      // If the content carries its own priority that the codec can read, it must equal Priority;
      // for example, a read value of 5 with Priority 10 throws.
      if (MxRecordPriorityCodec.TrySplitWireValue(c, out var embeddedPriority, out var hostPart))
      {
         if (embeddedPriority != priority.Value)
            throw new ArgumentException("MX content priority prefix does not match Priority field.");

         exchange = hostPart;
      }
      else
      {
         exchange = MxRecordPriorityCodec.NormalizeExchange(c);
      }

      if (exchange.Length == 0)
         throw new ArgumentException("Content is required.");

      // The stored content is always rebuilt from the priority and the exchange, so MX content
      // keeps the same form whether or not the caller embedded the priority.
      return (n, rt, MxRecordPriorityCodec.ComposeWireValue(priority.Value, exchange), priority.Value);
   }

   /// <summary>
   /// The arguments are positional, so their order must follow the DTO constructor, with Priority
   /// last; Origin is written as the text "user" or "external" that the restore method reads.
   /// </summary>
   private static DNSRecordRollbackDto ToRollbackDto(string DNSName, DNSRecordEntity e)
                  => new(
              DNSName,
              e.Id,
              e.IdDNSDomain,
              e.Name,
              e.RecordType,
              e.Content,
              e.TtlSeconds,
              e.Origin == DNSRecordOrigin.User ? "user" : "external",
              e.IdDNSProvider,
              e.CreatedAt,
              e.UpdatedAt,
              e.DeletedAt,
              e.Priority);
}
