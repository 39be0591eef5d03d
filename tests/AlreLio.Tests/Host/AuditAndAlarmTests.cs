/*
 * Tests the management audit and alarm endpoints on the shared test host. Audit records and alarms
 * are written directly through the host's own services or database, then read, paged and acted on
 * over HTTP. Each test keys its data to a fresh Guid and filters by it, so rows left by other
 * tests do not change the counts. An operator may resolve a domain registration alarm, but
 * resolving an agent alarm is refused with 409.
 */
using System.Net;
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Data;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Host;

public sealed class AuditAndAlarmTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    /// <summary>
    /// Each call creates a new context from the host's registered factory, and the caller owns and
    /// disposes it.
    /// </summary>
    private Task<AlreLioDbContext> DbAsync() =>
        factory.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync();

    [Fact]
    public async Task Audit_entries_of_a_management_change_are_listed_page_by_page_and_shown_in_detail()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var target = Guid.NewGuid().ToString();
        // The two records are one second apart, so the listing has a fixed newest-first order and
        // rollout comes before commit.
        var start = DateTime.UtcNow;
        await using (var db = await DbAsync())
        {
            var audit = factory.Services.GetRequiredService<IOperatorAuditLogger>();
            foreach (var (operation, at) in new[] { ("sync.apply.commit", start), ("sync.apply.rollout", start.AddSeconds(1)) })
            {
                // Both records are logged as admin, and the detail check later reads that back as
                // requestedByUserId.
                audit.AddRecord(db, new ManagementPrincipal("admin", "", true), operation,
                    new AuditTarget("dns_domain", target, "example.test"), "success", at, at, "{}", "{}");
            }

            // The records reach the database only at this save, which comes before the first HTTP
            // request.
            await db.SaveChangesAsync();
        }

        // pageSize=1 splits the two records into two pages. The first page holds the newer record
        // and a nextPageToken. The second holds the older record and a null token, which marks the
        // end.
        var first = await (await client.GetAsync($"/v1/api/management/audit?targetResourceId={target}&pageSize=1")).JsonAsync();
        // The token is escaped because it may hold characters that are not allowed raw in a query
        // string.
        var token = Uri.EscapeDataString(first.GetProperty("nextPageToken").GetString()!);
        var second = await (await client.GetAsync($"/v1/api/management/audit?targetResourceId={target}&pageSize=1&pageToken={token}")).JsonAsync();
        var newest = first.GetProperty("items")[0];
        var detail = await (await client.GetAsync($"/v1/api/management/audit/{newest.GetProperty("id").GetGuid()}")).JsonAsync();

        Assert.Equal("sync.apply.rollout", newest.GetProperty("operationType").GetString());
        Assert.Equal("sync.apply.commit", Assert.Single(second.GetProperty("items").EnumerateArray()).GetProperty("operationType").GetString());
        Assert.Equal(JsonValueKind.Null, second.GetProperty("nextPageToken").ValueKind);
        Assert.Equal("admin", detail.GetProperty("requestedByUserId").GetString());
    }

    [Fact]
    public async Task A_contacts_changed_alarm_is_listed_and_acknowledged()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var domainId = await SeedDomainRegistrationAsync();
        // The desired set holds one contacts_changed alarm for the seeded domain, whose current
        // contacts differ from its baseline. The listing below expects that alarm to be open.
        await factory.Services.GetRequiredService<IOperatorAlarmMutationService>().ReconcileAsync(new OperatorAlarmReconcileRequest(
            "dns_domain", domainId, "alarm.test", "domain_registration", [new OperatorAlarmDesired("contacts_changed", 2)]));

        // The open list can include alarms from other tests, so Single selects the one whose
        // resourceId is the seeded domain.
        var listed = (await (await client.GetAsync("/v1/api/management/alarm?sourceKind=domain_registration&statusKind=open")).JsonAsync())
            .EnumerateArray().Single(a => a.GetProperty("resourceId").GetGuid() == domainId);
        // Resolve answers 204 with no body, so only its status code is checked.
        var resolve = await client.PostAsync($"/v1/api/management/alarm/{listed.GetProperty("id").GetGuid()}/resolve", null);
        var after = await (await client.GetAsync($"/v1/api/management/alarm/{listed.GetProperty("id").GetGuid()}")).JsonAsync();

        Assert.True(listed.GetProperty("allowsOperatorResolve").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, resolve.StatusCode);
        Assert.Equal("resolved_operator", after.GetProperty("statusKind").GetString());
        Assert.Equal("admin", after.GetProperty("resolvedByUserId").GetString());
    }

    [Fact]
    public async Task An_alarm_the_operator_may_not_resolve_is_refused_with_409()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var resourceId = Guid.NewGuid();
        await factory.Services.GetRequiredService<IOperatorAlarmMutationService>().ReconcileAsync(new OperatorAlarmReconcileRequest(
            "agent", resourceId, "agent.test", "agent_operational", [new OperatorAlarmDesired("offline", 1)]));
        await using var db = await DbAsync();
        // ResourceId is a fresh Guid, so SingleAsync finds exactly this reconcile's alarm row.
        var alarmId = await db.OperatorAlarms.Where(a => a.ResourceId == resourceId).Select(a => a.Id).SingleAsync();

        var response = await client.PostAsync($"/v1/api/management/alarm/{alarmId}/resolve", null);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
    }

    private async Task<Guid> SeedDomainRegistrationAsync()
    {
        // The random name keeps this domain apart from other tests' domains in the shared
        // database.
        var domain = new DNSDomainEntity { Id = Guid.NewGuid(), DNSName = $"alarm-{Guid.NewGuid():N}.test" };
        await using var db = await DbAsync();
        db.DNSDomains.Add(domain);
        db.DomainRegistrationStates.Add(new DomainRegistrationStateEntity
        {
            Id = Guid.NewGuid(),
            IdDNSDomain = domain.Id,
            ContactsSnapshotJson = """{"registrant":{"email":"new@example.test"}}""",
            BaselineContactsSnapshotJson = """{"registrant":{"email":"old@example.test"}}""",
            CreatedAtUtc = DateTime.UtcNow,
        });
        await db.SaveChangesAsync();
        return domain.Id;
    }
}
