using AlreLio.Shared.Persistence.Cloud;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Cloud;

public sealed partial class CloudHostMutationService {
	/// <summary>
	/// Hosts that are not soft-deleted, each with the display fields of its agent. The credential
	/// test is the one EnsureAgentEligibleAsync applies, judged against one instant for all rows.
	/// </summary>
	private static IQueryable<CloudHostListItem> QueryItems(AlreLioDbContext db) {
		DateTime utcNow = DateTime.UtcNow;
		return db.CloudHosts.AsNoTracking()
			.Where(h => h.DeletedAt == null)
			.Join(db.Agents.AsNoTracking(), h => h.IdAgent, a => a.Id, (h, a) => new CloudHostListItem {
				Host = h,
				AgentName = a.Name,
				AgentLastSeenAtUtc = a.LastSeenAtUtc,
				AgentLastSeenIp = a.LastSeenIp,
				AgentHasActiveCredential = db.AgentCredentials.Any(cr =>
					cr.IdAgent == a.Id
					&& cr.RevokedAtUtc == null
					&& cr.SupersededAtUtc == null
					&& cr.DeletedAt == null
					&& cr.NotAfterUtc > utcNow)
			});
	}
}
