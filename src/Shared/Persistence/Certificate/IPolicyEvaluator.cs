/*
 * Declares the certificate policy check for one client. EvaluateAsync decides a single action for
 * a requested subject, while the two List methods report which primary DNS names and which bundles
 * that client may download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Data.Persistence.Certificate;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Implemented by <see cref="PolicyEvaluator" />.</summary>
public interface IPolicyEvaluator
{
    /// <summary>
    /// action is a flags enum, so a caller can pass a combination such as Issue | Renew (2 | 4 =
    /// 6).
    /// </summary>
    Task<PolicyDecision> EvaluateAsync(Guid clientId, CertificatePolicyActionKind action, CertificateSubjectRequest subject, CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListDownloadablePrimaryDNSNamesAsync(Guid clientId, CancellationToken ct = default);
    Task<IReadOnlyList<DownloadableCertificateBundle>> ListDownloadableBundlesAsync(Guid clientId, CancellationToken ct = default);
}
