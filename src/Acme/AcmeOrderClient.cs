/*
 * Issues and revokes certificates against an ACME server per RFC 8555. IssueAsync hands off to
 * IssueWithRetryAsync, which runs IssueOnceAsync up to four times and backs off on 429 and 503
 * responses. Each attempt loads the account key, makes sure the account exists, orders the
 * binding's names, completes the DNS-01 challenges, finalizes with the caller's CSR or a fresh
 * one, downloads the chain and passes it to the certificate writer. RevokeAsync repeats the
 * account steps and then revokes one PEM certificate. Apart from the missing-binding check, both
 * public methods report failures as outcome objects instead of throwing.
 */
using System.Net;
using AlreLio.Acme.Protocol;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme;

/// <summary>
/// Native ACME RFC 8555 certificate issuance client.
/// </summary>
public sealed class AcmeOrderClient : IAcmeOrderClient
{
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly AcmeAccountKeyStore _accountKeys;
	private readonly AcmeDNS01ChallengeHandler _dns01;
	private readonly AcmeCertificateWriter _materialWriter;
	private readonly ILogger<AcmeOrderClient> _logger;

	/// <summary>
	/// Counts total attempts including the first, so a 429 or 503 response is retried at most three
	/// times.
	/// </summary>
	private const int MaxAcmeRetries = 4;

	public AcmeOrderClient(
		IHttpClientFactory httpClientFactory,
		AcmeAccountKeyStore accountKeys,
		AcmeDNS01ChallengeHandler dns01,
		AcmeCertificateWriter materialWriter,
		ILogger<AcmeOrderClient> logger)
	{
		_httpClientFactory = httpClientFactory;
		_accountKeys = accountKeys;
		_dns01 = dns01;
		_materialWriter = materialWriter;
		_logger = logger;
	}

	public async Task<AcmeOrderOutcome> IssueAsync(AcmeOrderIssueRequest request, CancellationToken cancellationToken = default)
	{
		// Checked outside the try, so a missing binding throws ArgumentException instead of
		// becoming a Fail outcome.
		if (request.Binding is null)
			throw new ArgumentException("Binding is required.", nameof(request));

		EffectiveTlsCertificate binding = request.Binding;
		// Computed once from the request's CSR and key PEM, then passed unchanged to the
		// certificate writer on every attempt.
		bool clientSupplied = CertificatePrivateKeyRetention.IsClientSuppliedIssuance(request.CsrPem, request.PrivateKeyPem);

		_logger.LogInformation(
			"Starting native ACME issuance for {PrimaryDNSName} (staging={Staging}, clientSuppliedCsr={ClientSupplied}).",
			binding.PrimaryDNSName,
			request.UseStaging,
			clientSupplied);

		try
		{
			return await IssueWithRetryAsync(request, clientSupplied, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Native ACME issuance failed for {PrimaryDNSName}.", binding.PrimaryDNSName);
			// Any exception ends up here, including a rethrown 429 or 503 on the last attempt and
			// a cancellation during a backoff delay.
			return AcmeOrderOutcome.Fail(AcmeIssuanceFailureFormatter.Format(ex));
		}
	}

	public async Task<AcmeRevokeCertificateOutcome> RevokeAsync(
		AcmeRevokeCertificateRequest request,
		CancellationToken cancellationToken = default)
	{
		// Checked before the try, so a blank PEM fails with a fixed message without touching the
		// account store or the network.
		if (string.IsNullOrWhiteSpace(request.CertificatePem))
			return AcmeRevokeCertificateOutcome.Fail("Certificate PEM is required for revocation.");

		try
		{
			Uri directoryUri = AcmeWellKnownDirectories.Resolve(request.UseStaging);
			(AcmeAccountKey accountKey, string? accountUrl) = await _accountKeys
				.LoadOrCreateAsync(request.UseStaging, cancellationToken)
				.ConfigureAwait(false);

			using (accountKey)
			using (HttpClient http = _httpClientFactory.CreateClient("alrelio-acme"))
			{
				var protocol = new AcmeProtocolClient(http, accountKey, directoryUri, _logger);
				if (!string.IsNullOrWhiteSpace(accountUrl))
					protocol.SetAccountUrl(accountUrl!);

				// Revocation passes request.Email as given, while issuance first runs the email
				// through AcmeContactEmail.Resolve.
				await protocol.EnsureAccountAsync(request.Email, cancellationToken).ConfigureAwait(false);
				// Saves the account URL only when the protocol client holds one that differs
				// ordinally from the stored one: a first registration or a changed URL is written,
				// and an unchanged URL causes no write.
				if (!string.IsNullOrWhiteSpace(protocol.AccountUrl) &&
				    !string.Equals(protocol.AccountUrl, accountUrl, StringComparison.Ordinal))
				{
					await _accountKeys.SaveAccountUrlAsync(request.UseStaging, protocol.AccountUrl!, cancellationToken)
						.ConfigureAwait(false);
				}

				using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(
					request.CertificatePem.AsSpan());
				// Only the DER bytes of the parsed certificate are sent, with the optional reason
				// code; revocation is not retried.
				await protocol.RevokeCertificateAsync(cert.RawData, request.Reason, cancellationToken).ConfigureAwait(false);
			}

			_logger.LogInformation("ACME revokeCert succeeded (staging={Staging}).", request.UseStaging);
			return AcmeRevokeCertificateOutcome.Ok();
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "ACME revokeCert failed.");
			return AcmeRevokeCertificateOutcome.Fail(AcmeIssuanceFailureFormatter.Format(ex));
		}
	}

	private async Task<AcmeOrderOutcome> IssueWithRetryAsync(
		AcmeOrderIssueRequest request,
		bool clientSupplied,
		CancellationToken cancellationToken)
	{
		// The delay doubles after each backoff, so waits of 2 s, 4 s and 8 s come before attempts
		// 2, 3 and 4. The 5-minute value applies only once the delay has reached 2 minutes, which
		// four attempts never reach.
		var delay = TimeSpan.FromSeconds(2);
		for (int attempt = 1; attempt <= MaxAcmeRetries; attempt++)
		{
			try
			{
				// A false result from the writer becomes a failure at once and is not retried;
				// only 429 and 503 AcmeRequestExceptions go round the loop.
				if (await IssueOnceAsync(request, clientSupplied, cancellationToken).ConfigureAwait(false))
					return AcmeOrderOutcome.Ok();

				return AcmeOrderOutcome.Fail("ACME issuance did not produce certificate material.");
			}
			catch (AcmeRequestException ex) when (ex.StatusCode == (int)HttpStatusCode.TooManyRequests)
			{
				// On the last attempt the exception propagates to IssueAsync, which formats it
				// into the failure message.
				if (attempt >= MaxAcmeRetries)
					throw;

				_logger.LogWarning(
					"ACME rate limited on attempt {Attempt}/{Max}; retrying after {Delay}.",
					attempt,
					MaxAcmeRetries,
					delay);
				// A cancellation here throws out of the loop and becomes a Fail outcome in
				// IssueAsync.
				await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
				delay = delay < TimeSpan.FromMinutes(2)
					? delay.Add(delay)
					: TimeSpan.FromMinutes(5);
			}
			catch (AcmeRequestException ex) when (ex.StatusCode == (int)HttpStatusCode.ServiceUnavailable)
			{
				if (attempt >= MaxAcmeRetries)
					throw;

				_logger.LogWarning(
					"ACME service unavailable on attempt {Attempt}/{Max}; retrying after {Delay}.",
					attempt,
					MaxAcmeRetries,
					delay);
				await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
				// Shares the delay variable with the 429 branch, so a mix of 429 and 503 responses
				// still follows one doubling sequence.
				delay = delay < TimeSpan.FromMinutes(2) ? delay.Add(delay) : TimeSpan.FromMinutes(5);
			}
		}

		return AcmeOrderOutcome.Fail("ACME issuance did not produce certificate material after retries.");
	}

	private async Task<bool> IssueOnceAsync(
		AcmeOrderIssueRequest request,
		bool clientSupplied,
		CancellationToken cancellationToken)
	{
		EffectiveTlsCertificate binding = request.Binding;
		// Every attempt starts over with a reloaded key, a new HttpClient and protocol client, and
		// a new order. Only an account URL saved along the way carries into the next attempt.
		Uri directoryUri = AcmeWellKnownDirectories.Resolve(request.UseStaging);
		(AcmeAccountKey accountKey, string? accountUrl) = await _accountKeys
			.LoadOrCreateAsync(request.UseStaging, cancellationToken)
			.ConfigureAwait(false);

		// The key and the HttpClient are disposed when the attempt ends, including when it throws.
		using (accountKey)
		using (HttpClient http = _httpClientFactory.CreateClient("alrelio-acme"))
		{
			var protocol = new AcmeProtocolClient(http, accountKey, directoryUri, _logger);
			if (!string.IsNullOrWhiteSpace(accountUrl))
				protocol.SetAccountUrl(accountUrl!);

			// The request's email takes precedence over the binding's email, and the resolver also
			// receives the binding itself.
			string contactEmail = AcmeContactEmail.Resolve(request.Email ?? binding.Email, binding);
			await protocol.EnsureAccountAsync(contactEmail, cancellationToken).ConfigureAwait(false);
			if (!string.IsNullOrWhiteSpace(protocol.AccountUrl) &&
			    !string.Equals(protocol.AccountUrl, accountUrl, StringComparison.Ordinal))
			{
				await _accountKeys.SaveAccountUrlAsync(request.UseStaging, protocol.AccountUrl!, cancellationToken)
					.ConfigureAwait(false);
			}

			var identifiers = CollectIdentifiers(binding.PrimaryDNSName, binding.SubjectAlternativeNames);
			AcmeOrderHandle orderHandle = await protocol.CreateOrderAsync(identifiers, cancellationToken).ConfigureAwait(false);
			// The challenges must be completed before finalizing. The handler gets the order, the
			// binding's parent DNS domain and the request's callback settings.
			await _dns01.CompleteDNS01ChallengesAsync(
				protocol,
				accountKey,
				orderHandle.Order,
				binding.ParentDNSDomainName,
				request.DNSChallengeCallback,
				cancellationToken).ConfigureAwait(false);

			byte[] csrDer;
			string privateKeyPem;
			// With a caller CSR, its private key PEM is taken as given. Otherwise a new key and
			// CSR are made on every attempt, so a retry yields a different key.
			if (!string.IsNullOrWhiteSpace(request.CsrPem))
			{
				csrDer = AcmeCsrHelper.DecodePem(request.CsrPem!);
				privateKeyPem = request.PrivateKeyPem!;
			}
			else
			{
				(csrDer, privateKeyPem) = AcmeCsrHelper.CreateSigningRequest(
					binding.PrimaryDNSName,
					binding.SubjectAlternativeNames);
			}

			// The finalize URL comes from the order as first created; it is not fetched again.
			string finalizeUrl = orderHandle.Order.Finalize
				?? throw new InvalidOperationException("ACME order is missing a finalize URL.");

			await protocol.FinalizeOrderAsync(finalizeUrl, csrDer, cancellationToken).ConfigureAwait(false);
			await protocol.WaitForOrderReadyAsync(orderHandle.OrderUrl, cancellationToken).ConfigureAwait(false);

			// The order is fetched again after waiting because the certificate URL is read from
			// the updated order, not from the original handle.
			AcmeOrderResponse completed = await protocol.GetOrderAsync(orderHandle.OrderUrl, cancellationToken)
				.ConfigureAwait(false);
			string certificateUrl = completed.Certificate
				?? throw new InvalidOperationException("ACME order did not provide a certificate URL.");

			string chainPem = await protocol.DownloadCertificatePemAsync(certificateUrl, cancellationToken)
				.ConfigureAwait(false);
			AcmeCertificateBundle bundle = AcmeCertificateBundle.ParsePemChain(chainPem);

			// The writer's boolean decides success. It receives the parsed chain, the key PEM and
			// the client-supplied flag, keyed by request id and primary name.
			return _materialWriter.Write(
				request.RequestId,
				binding.PrimaryDNSName,
				bundle,
				privateKeyPem,
				clientSupplied);
		}
	}

	private static List<string> CollectIdentifiers(string primary, IEnumerable<string> sans)
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { primary.Trim() };
		foreach (string san in sans)
		{
			if (!string.IsNullOrWhiteSpace(san))
				set.Add(san.Trim());
		}

		return set.ToList();
	}

	private static bool IsTransient(AcmeRequestException ex) =>
		ex.StatusCode is (int)HttpStatusCode.TooManyRequests or (int)HttpStatusCode.ServiceUnavailable;
}
