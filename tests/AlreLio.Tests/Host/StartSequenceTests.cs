/*
 * Tests how the host behaves during its start sequence. The first test wraps the licence
 * validation coordinator so that RevalidateAllAsync blocks until released. While it is blocked, a
 * management call gets 503 naming LicensingRevalidation, yet login already answers 200. After
 * release and readiness, the same management call gets 200. The second test checks that startup
 * leaves a completed licensing.revalidate task requested by system with a startup payload.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using AlreLio.Hosting;
using Aurora.Licensing.ClientSDK;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Host;

public sealed class StartSequenceTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task A_management_call_gets_503_until_the_start_is_ready_and_then_succeeds()
    {
        var held = new HeldRevalidation();
        // WithWebHostBuilder makes a separate host, so the held coordinator does not touch the
        // shared fixture. The real coordinator is still built and wrapped, so behaviour after
        // release is unchanged.
        using var host = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<IHubLicenseValidationCoordinator>(sp =>
                held.Wrap(new HubLicenseValidationCoordinator(sp.GetRequiredService<LicensingHubService>())))));
        using var client = host.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", HostTestSupport.ManagementToken);
        // Entered completes once the start calls RevalidateAllAsync, so the requests below are
        // known to meet a blocked start.
        await held.Entered.WaitAsync(TimeSpan.FromSeconds(30));

        var before = await client.GetAsync("/v1/api/management/task");
        var login = await client.PostAsync("/v1/api/auth/login", JsonContent.Create(new { token = HostTestSupport.ManagementToken }));
        // Release comes only after both early requests, so neither can see a finished start.
        held.Release();
        await host.Services.GetRequiredService<IStartupReadiness>().WaitUntilReadyAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var after = await client.GetAsync("/v1/api/management/task");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, before.StatusCode);
        Assert.Contains("\"LicensingRevalidation\"", await before.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Equal(HttpStatusCode.OK, after.StatusCode);
    }

    [Fact]
    public async Task The_start_records_its_licence_revalidation_as_a_task()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);

        var page = await (await client.GetAsync("/v1/api/management/task?taskType=licensing.revalidate")).JsonAsync();

        Assert.Contains(page.GetProperty("items").EnumerateArray(), t =>
            t.GetProperty("requestedBy").GetString() == "system"
            && t.GetProperty("status").GetString() == "completed"
            && t.GetProperty("payloadJson").GetString()!.Contains("\"startup\""));
    }

    /// <summary>Holds the start's licence revalidation until the test releases it.</summary>
    private sealed class HeldRevalidation
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline on the thread
        /// that calls TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource _entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _release = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task Entered => _entered.Task;

        /// <summary>
        /// TrySetResult makes a second Release harmless.
        /// </summary>
        public void Release() => _release.TrySetResult();

        public IHubLicenseValidationCoordinator Wrap(IHubLicenseValidationCoordinator inner) => new Coordinator(inner, this);

        private sealed class Coordinator(IHubLicenseValidationCoordinator inner, HeldRevalidation held) : IHubLicenseValidationCoordinator
        {
            /// <summary>
            /// Every member except RevalidateAllAsync passes straight through to the wrapped
            /// coordinator.
            /// </summary>
            public bool IsProductEnabled(string productSlug) => inner.IsProductEnabled(productSlug);

            public HubLicenseProductStatus GetProductStatus(string productSlug) => inner.GetProductStatus(productSlug);

            public IReadOnlyList<HubLicenseProductStatus> GetStatusSnapshot() => inner.GetStatusSnapshot();

            public IReadOnlyList<HubLicenseBindingStatus> GetBindingStatusSnapshot() => inner.GetBindingStatusSnapshot();

            public HubLicenseBindingStatus? GetBindingStatus(Guid idSubscription) => inner.GetBindingStatus(idSubscription);

            public async Task RevalidateAllAsync(CancellationToken cancellationToken = default)
            {
                // It signals first and then waits. Cancelling the caller's token still ends the
                // wait before Release.
                held._entered.TrySetResult();
                await held._release.Task.WaitAsync(cancellationToken);
                await inner.RevalidateAllAsync(cancellationToken);
            }
        }
    }
}
