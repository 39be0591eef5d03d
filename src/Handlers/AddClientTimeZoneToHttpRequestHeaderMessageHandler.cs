/*
 * A delegating handler that awaits the time zone service before forwarding each outgoing request
 * and adds the returned value as an X-Timezone-Offset header.
 */
using AlreLio.Services;

namespace AlreLio.Handlers;

public class AddClientTimeZoneToHttpRequestHeaderMessageHandler : DelegatingHandler
{
    private readonly TimeZoneService timeZoneService;

    public AddClientTimeZoneToHttpRequestHeaderMessageHandler(TimeZoneService timeZoneService)
    {
        this.timeZoneService = timeZoneService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var timeZone = await this.timeZoneService.GetLocalTimeZoneValue();

        // The header is added on every send, so sending the same request again adds a further
        // value.
        request.Headers.Add("X-Timezone-Offset", timeZone.ToString());

        return await base.SendAsync(request, cancellationToken);
    }
}
