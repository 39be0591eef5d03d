/*
 * Sends ACME requests for one account key to one directory. Every signed call goes through
 * PostAsync: it takes a nonce from GetNonceAsync, signs the body in SignRequest and turns any
 * refusal into AcmeRequestException. The directory is fetched once and cached in _directory, and
 * each response's Replay-Nonce is kept in _nonce for the next request. Both fields are read and
 * written without locking. EnsureAccountAsync or SetAccountUrl must come before every kid-signed
 * call. The public methods follow an order's steps: create it, read and trigger authorizations,
 * wait for them, finalize, wait for issuance, then download.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme.Protocol;

/// <summary>
/// RFC 8555 client for one account key and one directory: ES256 JWS requests with replay nonces,
/// account, order, authorization, challenge, finalize, download and revocation.
/// </summary>
public sealed class AcmeProtocolClient(HttpClient http, AcmeAccountKey accountKey, Uri directory, ILogger logger)
{
	private const string JoseContentType = "application/jose+json";
	/// <summary>
	/// PostAsync compares a problem's type exactly against this value to decide whether a rejection
	/// is retried.
	/// </summary>
	private const string BadNonceType = "urn:ietf:params:acme:error:badNonce";
	/// <summary>
	/// This counts attempts, not retries. With 3, a request is sent at most three times: badNonce
	/// on attempts 1 and 2 loops, and on attempt 3 it throws.
	/// </summary>
	private const int MaxBadNonceRetries = 3;
	/// <summary>
	/// DelayBeforeNextPollAsync uses these limits. A waiter stops once its next sleep would pass
	/// five minutes from its start, sleeps 2 s when the CA sends no Retry-After, and clamps every
	/// sleep to between 1 s and 30 s.
	/// </summary>
	private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);
	private static readonly TimeSpan MaxPollInterval = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Set after the first successful fetch and never refreshed for the life of the instance.
	/// </summary>
	private AcmeDirectoryResponse? _directory;
	/// <summary>
	/// Holds the nonce from the last response and is consumed once by GetNonceAsync. Null means the
	/// next request first needs a HEAD to newNonce.
	/// </summary>
	private string? _nonce;

	/// <summary>The account URL (JWS "kid"); null until an account is found or created.</summary>
	public string? AccountUrl { get; private set; }

	/// <summary>
	/// Lets a caller reuse a stored account URL, so kid-signed requests work and EnsureAccountAsync
	/// skips the newAccount round trip.
	/// </summary>
	public void SetAccountUrl(string accountUrl) => AccountUrl = accountUrl;

	/// <summary>
	/// Registers the account key (or finds the account it already has) unless an account URL is set.
	/// The terms of service are agreed on the operator's behalf.
	/// </summary>
	public async Task EnsureAccountAsync(string? email, CancellationToken cancellationToken)
	{
		// If an account URL is already known, from SetAccountUrl or an earlier call, this method
		// does nothing.
		if (!string.IsNullOrWhiteSpace(AccountUrl))
			return;

		AcmeDirectoryResponse dir = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);
		string payload = WriteJson(w =>
		{
			w.WriteBoolean("termsOfServiceAgreed", true);
			// A trimmed email becomes a single mailto contact. With no email the contact array is
			// left out entirely.
			if (!string.IsNullOrWhiteSpace(email))
			{
				w.WriteStartArray("contact");
				w.WriteStringValue("mailto:" + email.Trim());
				w.WriteEndArray();
			}
		});

		using HttpResponseMessage response = await PostAsync(Required(dir.NewAccount, "newAccount"), payload, useJwk: true, cancellationToken).ConfigureAwait(false);
		// This request is signed with the full public JWK, because no kid exists yet. The CA
		// answers with the account registered to this key.
		AcmeAccountResponse account = await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeAccountResponse, cancellationToken).ConfigureAwait(false);
		// Account status is compared case-insensitively, and any status other than valid throws
		// with the HTTP status code attached.
		if (!string.Equals(account.Status, "valid", StringComparison.OrdinalIgnoreCase))
			throw new AcmeRequestException($"ACME account status is '{account.Status}'.", (int)response.StatusCode);

		// The Location header, not the body, carries the account URL that every later request
		// sends as kid.
		AccountUrl = response.Headers.Location?.ToString()
			?? throw new AcmeRequestException("ACME newAccount response has no Location header.", (int)response.StatusCode);
		logger.LogInformation("ACME account {AccountUrl} ready (HTTP {StatusCode}).", AccountUrl, (int)response.StatusCode);
	}

	/// <summary>
	/// Each identifier becomes one dns-typed entry exactly as given, with no trimming or duplicate
	/// removal. The returned handle pairs the parsed order with its Location URL, which is needed
	/// for polling and re-reads.
	/// </summary>
	public async Task<AcmeOrderHandle> CreateOrderAsync(IReadOnlyList<string> identifiers, CancellationToken cancellationToken)
	{
		AcmeDirectoryResponse dir = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);
		string payload = WriteJson(w =>
		{
			w.WriteStartArray("identifiers");
			foreach (string identifier in identifiers)
			{
				w.WriteStartObject();
				w.WriteString("type", "dns");
				w.WriteString("value", identifier);
				w.WriteEndObject();
			}

			w.WriteEndArray();
		});

		using HttpResponseMessage response = await PostAsync(Required(dir.NewOrder, "newOrder"), payload, useJwk: false, cancellationToken).ConfigureAwait(false);
		AcmeOrderResponse order = await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeOrderResponse, cancellationToken).ConfigureAwait(false);
		string orderUrl = response.Headers.Location?.ToString()
			?? throw new AcmeRequestException("ACME newOrder response has no Location header.", (int)response.StatusCode);
		logger.LogInformation("ACME order {OrderUrl} created for {Identifiers} (status {Status}).", orderUrl, string.Join(", ", identifiers), order.Status);
		return new AcmeOrderHandle(orderUrl, order);
	}

	/// <summary>
	/// Reads one authorization with POST-as-GET. A non-success answer has already thrown inside
	/// PostAsync.
	/// </summary>
	public async Task<AcmeAuthorizationResponse> GetAuthorizationAsync(string authorizationUrl, CancellationToken cancellationToken)
	{
		using HttpResponseMessage response = await PostAsGetAsync(authorizationUrl, cancellationToken).ConfigureAwait(false);
		return await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeAuthorizationResponse, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Tells the CA the challenge is ready to be validated (an empty JSON object as payload).</summary>
	public async Task TriggerChallengeAsync(string challengeUrl, CancellationToken cancellationToken)
	{
		using HttpResponseMessage response = await PostAsync(challengeUrl, "{}", useJwk: false, cancellationToken).ConfigureAwait(false);
		// The response body is not read. Only success matters here, and a failure has already
		// thrown in PostAsync.
		logger.LogInformation("ACME challenge {ChallengeUrl} triggered.", challengeUrl);
	}

	/// <summary>
	/// Polls the authorization until it is valid; an invalid authorization throws with the CA's
	/// challenge error, and no decision within the poll timeout throws <see cref="TimeoutException"/>.
	/// </summary>
	public async Task WaitForAuthorizationValidAsync(string authorizationUrl, CancellationToken cancellationToken)
	{
		// The deadline is fixed before the first read, so time spent waiting on requests also
		// counts toward the five minutes.
		DateTimeOffset deadline = DateTimeOffset.UtcNow + PollTimeout;
		while (true)
		{
			using HttpResponseMessage response = await PostAsGetAsync(authorizationUrl, cancellationToken).ConfigureAwait(false);
			// The raw body is kept alongside the parsed object so that a failed authorization can
			// report the challenge error found in it.
			string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			AcmeAuthorizationResponse authorization = Deserialize(body, AcmeJsonSerializerContext.Default.AcmeAuthorizationResponse);
			// Status is compared case-sensitively here, unlike the account status. Any status
			// other than valid or pending, such as invalid, throws.
			switch (authorization.Status)
			{
				case "valid":
					return;
				case "pending":
					break;
				default:
					throw new AcmeRequestException(
						$"ACME authorization for {authorization.Identifier?.Value} is {authorization.Status}: {ChallengeErrorDetail(body)}");
			}

			// Sleeps for the CA's Retry-After, or the default interval, and throws
			// TimeoutException instead if that sleep would cross the deadline.
			await DelayBeforeNextPollAsync(response, deadline, $"ACME authorization {authorizationUrl}", cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>Submits the CSR (DER) to the order's finalize URL.</summary>
	public async Task<AcmeOrderResponse> FinalizeOrderAsync(string finalizeUrl, byte[] csrDer, CancellationToken cancellationToken)
	{
		// The CSR is sent as the base64url form of its DER bytes in a single csr member.
		string payload = WriteJson(w => w.WriteString("csr", AcmeBase64Url.Encode(csrDer)));
		using HttpResponseMessage response = await PostAsync(finalizeUrl, payload, useJwk: false, cancellationToken).ConfigureAwait(false);
		// Returns the order as the finalize response shows it. Issuance may still be processing,
		// which WaitForOrderReadyAsync covers.
		return await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeOrderResponse, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Polls a finalized order until it is valid (the certificate is issued); invalid throws, and
	/// no decision within the poll timeout throws <see cref="TimeoutException"/>.
	/// </summary>
	public async Task WaitForOrderReadyAsync(string orderUrl, CancellationToken cancellationToken)
	{
		// As with authorizations, the deadline starts before the first read.
		DateTimeOffset deadline = DateTimeOffset.UtcNow + PollTimeout;
		while (true)
		{
			using HttpResponseMessage response = await PostAsGetAsync(orderUrl, cancellationToken).ConfigureAwait(false);
			AcmeOrderResponse order = await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeOrderResponse, cancellationToken).ConfigureAwait(false);
			// Only valid ends the wait, and ready keeps polling. So this must follow
			// FinalizeOrderAsync, or an order left at ready runs into the timeout. Unknown
			// statuses throw.
			switch (order.Status)
			{
				case "valid":
					return;
				case "processing":
				case "ready":
				case "pending":
					break;
				default:
					throw new AcmeRequestException($"ACME order {orderUrl} is {order.Status}.");
			}

			await DelayBeforeNextPollAsync(response, deadline, $"ACME order {orderUrl}", cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// A single read without polling, returning whatever state the order has now.
	/// </summary>
	public async Task<AcmeOrderResponse> GetOrderAsync(string orderUrl, CancellationToken cancellationToken)
	{
		using HttpResponseMessage response = await PostAsGetAsync(orderUrl, cancellationToken).ConfigureAwait(false);
		return await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeOrderResponse, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Downloads the issued certificate with its chain as PEM.</summary>
	public async Task<string> DownloadCertificatePemAsync(string certificateUrl, CancellationToken cancellationToken)
	{
		using HttpResponseMessage response = await PostAsync(certificateUrl, "", useJwk: false, cancellationToken, "application/pem-certificate-chain").ConfigureAwait(false);
		// The body is returned as text without parsing. The Accept header sent above requests the
		// PEM chain form.
		return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Revokes a certificate (DER) with the account key; reason is an RFC 5280 reason code.</summary>
	public async Task RevokeCertificateAsync(byte[] certificateDer, int? reason, CancellationToken cancellationToken)
	{
		// The revokeCert request is signed with kid like the other calls, so an account URL must
		// be known even though the certificate is identified by its DER bytes.
		AcmeDirectoryResponse dir = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);
		string payload = WriteJson(w =>
		{
			w.WriteString("certificate", AcmeBase64Url.Encode(certificateDer));
			// A null reason leaves the member out rather than writing zero.
			if (reason is not null)
				w.WriteNumber("reason", reason.Value);
		});

		using HttpResponseMessage response = await PostAsync(Required(dir.RevokeCert, "revokeCert"), payload, useJwk: false, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Fetched with a plain unsigned GET. A failure throws before the cache is set, so the next
	/// call tries again.
	/// </summary>
	private async Task<AcmeDirectoryResponse> GetDirectoryAsync(CancellationToken cancellationToken)
	{
		if (_directory is not null)
			return _directory;

		using HttpResponseMessage response = await http.GetAsync(directory, cancellationToken).ConfigureAwait(false);
		await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
		_directory = await ReadJsonAsync(response, AcmeJsonSerializerContext.Default.AcmeDirectoryResponse, cancellationToken).ConfigureAwait(false);
		return _directory;
	}

	/// <summary>
	/// Prefers the nonce saved from the previous response and only sends a HEAD to newNonce when
	/// none is held.
	/// </summary>
	private async Task<string> GetNonceAsync(CancellationToken cancellationToken)
	{
		if (_nonce is not null)
		{
			// A nonce is good for one request only.
			string nonce = _nonce;
			_nonce = null;
			return nonce;
		}

		AcmeDirectoryResponse dir = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);
		using var request = new HttpRequestMessage(HttpMethod.Head, Required(dir.NewNonce, "newNonce"));
		using HttpResponseMessage response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
		await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
		// A nonce fetched this way goes straight to the caller and is never stored in _nonce.
		return TakeNonce(response) ?? throw new AcmeRequestException("ACME newNonce response has no Replay-Nonce header.", (int)response.StatusCode);
	}

	/// <summary>
	/// Takes the first Replay-Nonce value, or null. PostAsync stores that null too, which forces a
	/// HEAD before the next request.
	/// </summary>
	private static string? TakeNonce(HttpResponseMessage response) =>
		response.Headers.TryGetValues("Replay-Nonce", out IEnumerable<string>? values) ? values.FirstOrDefault() : null;

	/// <summary>
	/// The empty payload string is what SignRequest signs as an empty segment.
	/// </summary>
	private Task<HttpResponseMessage> PostAsGetAsync(string url, CancellationToken cancellationToken) =>
		PostAsync(url, "", useJwk: false, cancellationToken);

	/// <summary>
	/// Sends a signed request (an empty payload is POST-as-GET) and returns the successful response.
	/// A badNonce rejection is retried with the fresh nonce the CA sent along; any other error throws
	/// <see cref="AcmeRequestException"/>.
	/// </summary>
	private async Task<HttpResponseMessage> PostAsync(string url, string payload, bool useJwk, CancellationToken cancellationToken, string? accept = null)
	{
		// Each pass takes a new nonce and signs again, because the signature covers the nonce.
		for (int attempt = 1; ; attempt++)
		{
			string nonce = await GetNonceAsync(cancellationToken).ConfigureAwait(false);
			using var request = new HttpRequestMessage(HttpMethod.Post, url)
			{
				Content = new ByteArrayContent(SignRequest(url, nonce, payload, useJwk)),
			};
			// Exactly application/jose+json: CAs refuse a charset parameter.
			request.Content.Headers.ContentType = new MediaTypeHeaderValue(JoseContentType);
			if (accept is not null)
				request.Headers.Accept.ParseAdd(accept);

			// The nonce is saved before the status is checked, so an error answer, badNonce
			// included, still supplies the fresh nonce the retry uses.
			HttpResponseMessage response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
			_nonce = TakeNonce(response);
			// A successful response is returned undisposed: the caller owns it and reads its body.
			if (response.IsSuccessStatusCode)
				return response;

			// Error responses are disposed here once their body has been read.
			using (response)
			{
				string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
				AcmeProblemDetails? problem = TryParseProblem(body);
				// Only badNonce loops. Other problem types and bodies that cannot be parsed throw
				// at once.
				if (problem?.Type == BadNonceType && attempt < MaxBadNonceRetries)
				{
					logger.LogDebug("ACME badNonce for {Url}; retrying.", url);
					continue;
				}

				throw CreateException(response, problem, body);
			}
		}
	}

	private byte[] SignRequest(string url, string nonce, string payload, bool useJwk)
	{
		// Every request except newAccount names the account by kid, so a call made before the URL
		// is known fails here, before anything is posted.
		if (!useJwk && string.IsNullOrWhiteSpace(AccountUrl))
			throw new InvalidOperationException("ACME account URL is not known; call EnsureAccountAsync first.");

		// The protected header binds the nonce and the target URL, and carries either the
		// account's public JWK or its kid.
		string protectedHeader = WriteJson(w =>
		{
			w.WriteString("alg", "ES256");
			w.WriteString("nonce", nonce);
			w.WriteString("url", url);
			if (useJwk)
			{
				w.WritePropertyName("jwk");
				accountKey.PublicJwk.WriteTo(w);
			}
			else
			{
				w.WriteString("kid", AccountUrl);
			}
		});

		string protectedSegment = AcmeBase64Url.Encode(protectedHeader);
		// POST-as-GET signs an empty payload, not an encoded empty object.
		string payloadSegment = payload.Length == 0 ? "" : AcmeBase64Url.Encode(payload);
		// The account key signs the protected and payload segments. The result is a flattened JSON
		// object with three string members.
		string signature = AcmeBase64Url.Encode(accountKey.SignJwsPayload(protectedSegment, payloadSegment));
		return Encoding.UTF8.GetBytes(WriteJson(w =>
		{
			w.WriteString("protected", protectedSegment);
			w.WriteString("payload", payloadSegment);
			w.WriteString("signature", signature);
		}));
	}

	/// <summary>
	/// Retry-After in seconds wins, then a Retry-After date minus now, else 2 s. Example:
	/// Retry-After 120 becomes 30 s after clamping, and a date already past becomes 1 s.
	/// </summary>
	private static async Task DelayBeforeNextPollAsync(HttpResponseMessage response, DateTimeOffset deadline, string what, CancellationToken cancellationToken)
	{
		TimeSpan delay = response.Headers.RetryAfter?.Delta
			?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : DefaultPollInterval);
		delay = delay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : delay > MaxPollInterval ? MaxPollInterval : delay;
		// With 10 s left and a 30 s delay, this throws now rather than sleeping past the deadline.
		if (DateTimeOffset.UtcNow + delay > deadline)
			throw new TimeoutException($"{what} did not complete within {PollTimeout.TotalMinutes:0} minutes.");

		await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Used for the unsigned directory and newNonce requests, which bypass PostAsync's error
	/// handling.
	/// </summary>
	private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		if (response.IsSuccessStatusCode)
			return;

		string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		throw CreateException(response, TryParseProblem(body), body);
	}

	private static AcmeRequestException CreateException(HttpResponseMessage response, AcmeProblemDetails? problem, string body)
	{
		int status = (int)response.StatusCode;
		// The detail prefers the problem document, then the raw body, then the reason phrase. When
		// a problem type is known it is appended in parentheses.
		string detail = problem?.Detail
			?? (string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase ?? "" : body);
		string type = problem?.Type is { } t ? $" ({t})" : "";
		return new AcmeRequestException(
			$"ACME {response.RequestMessage?.RequestUri} returned HTTP {status}: {detail}{type}",
			status);
	}

	/// <summary>
	/// An empty or non-JSON body yields null instead of an exception, so the caller can still
	/// report the raw body.
	/// </summary>
	private static AcmeProblemDetails? TryParseProblem(string body)
	{
		try
		{
			return string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize(body, AcmeJsonSerializerContext.Default.AcmeProblemDetails);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>The error detail of the first failed challenge in an authorization body, if any.</summary>
	private static string ChallengeErrorDetail(string authorizationBody)
	{
		using JsonDocument doc = JsonDocument.Parse(authorizationBody);
		// Returns the first challenge that has an error with a detail member. A null detail gives
		// an empty string, and no such challenge gives the fixed text below.
		if (doc.RootElement.TryGetProperty("challenges", out JsonElement challenges) && challenges.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement challenge in challenges.EnumerateArray())
			{
				if (challenge.TryGetProperty("error", out JsonElement error) &&
				    error.TryGetProperty("detail", out JsonElement detail))
					return detail.GetString() ?? "";
			}
		}

		return "no challenge error reported";
	}

	private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
	{
		string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		return Deserialize(body, typeInfo);
	}

	/// <summary>
	/// A body that is the JSON literal null throws AcmeRequestException, while malformed JSON
	/// surfaces as JsonException.
	/// </summary>
	private static T Deserialize<T>(string body, JsonTypeInfo<T> typeInfo) =>
		JsonSerializer.Deserialize(body, typeInfo)
		?? throw new AcmeRequestException($"ACME response is not a {typeof(T).Name}.");

	/// <summary>
	/// A directory without the needed endpoint throws, naming the missing key.
	/// </summary>
	private static string Required(string? url, string name) =>
		url ?? throw new AcmeRequestException($"ACME directory has no {name} URL.");

	/// <summary>
	/// The writer is disposed before the stream is read, which flushes its buffered output into the
	/// stream.
	/// </summary>
	private static string WriteJson(Action<Utf8JsonWriter> writeMembers)
	{
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream))
		{
			writer.WriteStartObject();
			writeMembers(writer);
			writer.WriteEndObject();
		}

		return Encoding.UTF8.GetString(stream.ToArray());
	}
}
