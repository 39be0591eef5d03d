/*
 * Registers the HTTP management API for certificate policies and their grants to agent groups,
 * under two route prefixes that both require a certificate licence. Each handler first checks a
 * read or write permission and returns the denial result early; otherwise it calls
 * ICertificatePolicyMutationService and maps the returned entity to a response record. String
 * fields from requests (actions, key source, key custody, key algorithm) are parsed into enums by
 * the private helpers below, and responses format them back into the same snake_case strings.
 * Service exceptions become status codes: ArgumentException gives 400, and
 * InvalidOperationException gives 404 on lookup, update and delete routes but 400 on create and
 * grant.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Api;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

internal static class CertificatePolicyManagementEndpoints
{
    /// <summary>
    /// The same local function maps the routes onto both groups, so any route added inside
    /// MapRoutes appears under both prefixes with identical permissions and behaviour.
    /// </summary>
    public static void MapCertificatePolicyManagementEndpoints(this WebApplication app)
    {
        // Canonical name (`/certificate-policy*`) plus the plural alias; both expose the same routes.
        var canonical = app.MapAlreLioApiGroup("/management/certificate-policy").RequireCertificateLicense();
        var legacy = app.MapAlreLioApiGroup("/management/certificate-policies").RequireCertificateLicense();

        MapRoutes(canonical);
        MapRoutes(legacy);

        // Reads need "certificate_policies.read" and every mutating route needs
        // "certificate_policies.write".
        void MapRoutes(IEndpointRouteBuilder group)
        {
            group.MapGet("/", async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CancellationToken ct) =>
                {
                    // Require returns a non-null result only when access is refused; the property
                    // pattern binds it and returns it before the service is touched.
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.read") is { } denied)
                        return denied;

                    var rows = await policies.ListAsync(ct).ConfigureAwait(false);
                    // The projection is deferred, so ToListItemResponse runs for each row while
                    // the response body is being serialised, not inside this lambda.
                    return Results.Ok(rows.Select(ToListItemResponse));
                })
                .WithSummary("List certificate policies");

            group.MapPost("/", async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CreateCertificatePolicyRequest body,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.write") is { } denied)
                        return denied;

                    try
                    {
                        // Create passes no description, enabled flag or priority, so those come
                        // from the service's defaults. The parse helpers run as arguments before
                        // AddAsync is called, so an unknown action or key source throws
                        // ArgumentException here and the service is never reached. A missing
                        // CsrSubjectDefaults block sends all six subject fields as null.
                        var created = await policies.AddAsync(
                                body.Name,
                                ParseAllowedActions(body.AllowedActions),
                                body.PrimaryDNSNameExact,
                                body.DNSNamePattern,
                                body.IdDNSDomain,
                                body.WildcardAllowed,
                                ParseKeySource(body.KeySource),
                                ParseKeyCustody(body.KeyCustody),
                                ParseKeyAlgorithm(body.KeyAlgorithm),
                                body.IdCaProfile,
                                body.CsrSubjectDefaults?.Organization,
                                body.CsrSubjectDefaults?.OrganizationalUnit,
                                body.CsrSubjectDefaults?.Locality,
                                body.CsrSubjectDefaults?.State,
                                body.CsrSubjectDefaults?.Country,
                                body.CsrSubjectDefaults?.CommonName,
                                ct)
                            .ConfigureAwait(false);
                        // The Location header always points at the singular prefix, even when the
                        // request arrived through the plural alias.
                        return Results.Created(AlreLioApiRoutes.Route($"/management/certificate-policy/{created.Id}"), ToResponse(created));
                    }
                    catch (ArgumentException ex)
                    {
                        // The message comes either from the local parsers or from the service and
                        // is passed through MapInvalidOperation, so both catch blocks return the
                        // same error shape.
                        return Results.BadRequest(new
                        {
                            error = ManagementApiErrors.MapInvalidOperation(ex.Message)
                        });
                    }
                    catch (InvalidOperationException ex)
                    {
                        // On create, an InvalidOperationException is treated as bad input (400),
                        // not as a missing resource.
                        return Results.BadRequest(new
                        {
                            error = ManagementApiErrors.MapInvalidOperation(ex.Message)
                        });
                    }
                })
                .WithSummary("Create a certificate policy");

            group.MapGet("/{id:guid}", async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.read") is { } denied)
                        return denied;

                    try
                    {
                        // Any InvalidOperationException from GetAsync is reported as 404, whatever
                        // its cause.
                        var policy = await policies.GetAsync(id, ct).ConfigureAwait(false);
                        return Results.Ok(ToResponse(policy));
                    }
                    catch (InvalidOperationException)
                    {
                        return Results.NotFound();
                    }
                })
                .WithSummary("Get a certificate policy");

            group.MapPut("/{id:guid}", async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    UpdateCertificatePolicyRequest body,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.write") is { } denied)
                        return denied;

                    try
                    {
                        // In an update, null means "leave unchanged". Each enum parser therefore
                        // runs only when its field was sent, so an omitted keySource stays null
                        // instead of becoming Either. An empty string is not null, though:
                        // "keySource": "" parses to Either and overwrites the stored value.
                        // Likewise "allowedActions": [] parses to None and clears every action.
                        // The final flag is true whenever a CsrSubjectDefaults block was sent. It
                        // lets the service tell an omitted block apart from one whose six fields
                        // are all null.
                        var updated = await policies.UpdateAsync(
                                id,
                                body.Name,
                                body.Description,
                                body.Enabled,
                                body.Priority,
                                body.AllowedActions is null ? null : ParseAllowedActions(body.AllowedActions),
                                body.PrimaryDNSNameExact,
                                body.DNSNamePattern,
                                body.IdDNSDomain,
                                body.WildcardAllowed,
                                body.KeySource is null ? null : ParseKeySource(body.KeySource),
                                body.KeyCustody is null ? null : ParseKeyCustody(body.KeyCustody),
                                body.KeyAlgorithm is null ? null : ParseKeyAlgorithm(body.KeyAlgorithm),
                                body.IdCaProfile,
                                body.ClearCaProfile,
                                body.ClearIdDNSDomain,
                                body.CsrSubjectDefaults?.Organization,
                                body.CsrSubjectDefaults?.OrganizationalUnit,
                                body.CsrSubjectDefaults?.Locality,
                                body.CsrSubjectDefaults?.State,
                                body.CsrSubjectDefaults?.Country,
                                body.CsrSubjectDefaults?.CommonName,
                                body.CsrSubjectDefaults is not null,
                                ct)
                            .ConfigureAwait(false);
                        return Results.Ok(ToResponse(updated));
                    }
                    catch (InvalidOperationException)
                    {
                        // Every InvalidOperationException from UpdateAsync maps to 404 here,
                        // whereas on create the same exception type maps to 400. The two catch
                        // clauses are unrelated types, so their order has no effect.
                        return Results.NotFound();
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new
                        {
                            error = ManagementApiErrors.MapInvalidOperation(ex.Message)
                        });
                    }
                })
                .WithSummary("Update a certificate policy");

            group.MapDelete("/{id:guid}", async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.write") is { } denied)
                        return denied;

                    try
                    {
                        // Success gives 204 with no body. An InvalidOperationException from
                        // DeleteAsync gives 404.
                        await policies.DeleteAsync(id, ct).ConfigureAwait(false);
                        return Results.NoContent();
                    }
                    catch (InvalidOperationException)
                    {
                        return Results.NotFound();
                    }
                })
                .WithSummary("Soft-delete a certificate policy");

            group.MapGet("/{id:guid}/grants", async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.read") is { } denied)
                        return denied;

                    try
                    {
                        var rows = await policies.ListGrantsAsync(id, ct).ConfigureAwait(false);
                        // Each grant's AgentGroup must be populated by ListGrantsAsync, because
                        // its name and kind are read during projection. The projection is deferred
                        // until serialisation, after this try block has exited.
                        return Results.Ok(rows.Select(g => new CertificatePolicyGrantResponse(
                            g.Id,
                            g.IdAgentGroup,
                            g.AgentGroup.Name,
                            PersistAgentGroupKind(g.AgentGroup.GroupKind),
                            g.CreatedAtUtc)));
                    }
                    catch (InvalidOperationException)
                    {
                        return Results.NotFound();
                    }
                })
                .WithSummary("List grants for a certificate policy");

            group.MapPost("/{id:guid}/grants", async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CreateCertificatePolicyGrantRequest body,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.write") is { } denied)
                        return denied;

                    try
                    {
                        // The empty id is rejected before any service call, with a fixed message
                        // that does not go through MapInvalidOperation.
                        if (body.AgentGroupId == Guid.Empty)
                        {
                            return Results.BadRequest(new { error = "Select an agent group." });
                        }

                        // GrantAsync takes the agent group id first and the policy id second, the
                        // reverse of the order in which they appear in the route.
                        await policies.GrantAsync(body.AgentGroupId, id, ct).ConfigureAwait(false);
                        return Results.NoContent();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Every failure from GrantAsync, including one caused by a policy id that
                        // matches nothing, becomes 400 here rather than 404.
                        return Results.BadRequest(new
                        {
                            error = ManagementApiErrors.MapInvalidOperation(ex.Message)
                        });
                    }
                })
                .WithSummary("Grant a certificate policy to an agent group");

            group.MapDelete("/{id:guid}/grants/{grantId:guid}", async (
                    Guid id,
                    Guid grantId,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    ICertificatePolicyMutationService policies,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "certificate_policies.write") is { } denied)
                        return denied;

                    try
                    {
                        // Unlike GrantAsync, RevokeGrantAsync takes the policy id first and then
                        // the grant id, matching the route order.
                        await policies.RevokeGrantAsync(id, grantId, ct).ConfigureAwait(false);
                        return Results.NoContent();
                    }
                    catch (InvalidOperationException)
                    {
                        return Results.NotFound();
                    }
                })
                .WithSummary("Revoke a policy grant");
        }
    }

    /// <summary>
    /// The full detail shape is used by create, get and update. The enum fields go through the
    /// Format helpers, which emit the strings that the matching Parse helpers accept.
    /// </summary>
    private static CertificatePolicyResponse ToResponse(CertificatePolicyEntity p) =>
        new(
            p.Id,
            p.Name,
            p.Description,
            p.Enabled,
            p.Priority,
            FormatAllowedActions(p.AllowedActions),
            p.PrimaryDNSNameExact,
            p.DNSNamePattern,
            p.IdDNSDomain,
            p.WildcardAllowed,
            FormatKeySource(p.KeySource),
            FormatKeyCustody(p.KeyCustody),
            FormatKeyAlgorithm(p.KeyAlgorithm),
            p.IdCaProfile,
            ToCsrSubjectDefaultsResponse(p));

    /// <summary>
    /// When FromPolicy returns null, the response's csrSubjectDefaults field is null instead of an
    /// object with six empty fields.
    /// </summary>
    private static CsrSubjectDefaultsResponse? ToCsrSubjectDefaultsResponse(CertificatePolicyEntity p)
    {
        var defaults = CsrSubjectDefaults.FromPolicy(p);
        return defaults is null
            ? null
            : new CsrSubjectDefaultsResponse(
                defaults.Organization,
                defaults.OrganizationalUnit,
                defaults.Locality,
                defaults.State,
                defaults.Country,
                defaults.CommonName);
    }

    /// <summary>
    /// The list shape is narrower than the detail shape: it leaves out Description,
    /// WildcardAllowed, KeyAlgorithm and the CSR subject defaults.
    /// </summary>
    private static CertificatePolicyListItemResponse ToListItemResponse(CertificatePolicyEntity p) =>
        new(
            p.Id,
            p.Name,
            p.Enabled,
            p.Priority,
            FormatAllowedActions(p.AllowedActions),
            p.PrimaryDNSNameExact,
            p.DNSNamePattern,
            p.IdDNSDomain,
            FormatKeySource(p.KeySource),
            FormatKeyCustody(p.KeyCustody),
            p.IdCaProfile);

    /// <summary>
    /// Flags are emitted in the fixed order download, issue, renew, whatever order the caller used.
    /// For example, Renew|Download gives ["download", "renew"] and None gives an empty array. Any
    /// bit outside these three flags is not reported.
    /// </summary>
    private static string[] FormatAllowedActions(CertificatePolicyActionKind actions)
    {
        // The capacity of 3 is the most entries this list can hold.
        var list = new List<string>(3);
        if (actions.HasFlag(CertificatePolicyActionKind.Download))
            list.Add("download");
        if (actions.HasFlag(CertificatePolicyActionKind.Issue))
            list.Add("issue");
        if (actions.HasFlag(CertificatePolicyActionKind.Renew))
            list.Add("renew");
        return list.ToArray();
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, and duplicates are harmless because each
    /// flag is OR-ed in. For example, [" Renew ", "issue", "issue"] yields Issue|Renew. A null or
    /// empty list yields None, and one unknown entry rejects the whole list.
    /// </summary>
    private static CertificatePolicyActionKind ParseAllowedActions(IReadOnlyList<string> actions)
    {
        if (actions is null || actions.Count == 0)
            return CertificatePolicyActionKind.None;

        var result = CertificatePolicyActionKind.None;
        foreach (var raw in actions)
        {
            switch (raw.Trim().ToLowerInvariant())
            {
                case "download":
                    result |= CertificatePolicyActionKind.Download;
                    break;
                case "issue":
                    result |= CertificatePolicyActionKind.Issue;
                    break;
                case "renew":
                    result |= CertificatePolicyActionKind.Renew;
                    break;
                default:
                    // This ArgumentException reaches the create and update handlers, which turn it
                    // into a 400 carrying this message.
                    throw new ArgumentException($"Unknown policy action: {raw}");
            }
        }

        return result;
    }

    /// <summary>
    /// Both the underscored and the run-together spellings are accepted, so "ServerGenerated" and
    /// "server_generated" parse alike. Null or whitespace means Either.
    /// </summary>
    private static CertificateKeySourceKind ParseKeySource(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return CertificateKeySourceKind.Either;

        return value.Trim().ToLowerInvariant() switch
        {
            "server_generated" or "servergenerated" => CertificateKeySourceKind.ServerGenerated,
            "client_supplied" or "clientsupplied" => CertificateKeySourceKind.ClientSupplied,
            "either" => CertificateKeySourceKind.Either,
            _ => throw new ArgumentException("keySource must be server_generated, client_supplied, or either.")
        };
    }

    /// <summary>
    /// Any value other than the two explicit kinds is reported as "either", matching the parser's
    /// default for blank input.
    /// </summary>
    private static string FormatKeySource(CertificateKeySourceKind value) =>
        value switch
        {
            CertificateKeySourceKind.ServerGenerated => "server_generated",
            CertificateKeySourceKind.ClientSupplied => "client_supplied",
            _ => "either"
        };

    /// <summary>
    /// Only the underscored spellings are accepted here; "tpmrequired" is rejected, unlike the key
    /// source parser, which also takes the run-together forms.
    /// </summary>
    private static CertificateKeyCustodyKind ParseKeyCustody(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return CertificateKeyCustodyKind.Either;

        return value.Trim().ToLowerInvariant() switch
        {
            "tpm_required" => CertificateKeyCustodyKind.TpmRequired,
            "tpm_preferred" => CertificateKeyCustodyKind.TpmPreferred,
            "tpm_wrapped_disk" => CertificateKeyCustodyKind.TpmWrappedDisk,
            "software_sealed" => CertificateKeyCustodyKind.SoftwareSealed,
            "either" => CertificateKeyCustodyKind.Either,
            _ => throw new ArgumentException(
                "keyCustody must be tpm_required, tpm_preferred, tpm_wrapped_disk, software_sealed, or either.")
        };
    }

    /// <summary>
    /// Either is emitted as "either", but an unlisted enum value falls back to "tpm_preferred", not
    /// "either".
    /// </summary>
    private static string FormatKeyCustody(CertificateKeyCustodyKind value) =>
        value switch
        {
            CertificateKeyCustodyKind.TpmRequired => "tpm_required",
            CertificateKeyCustodyKind.TpmPreferred => "tpm_preferred",
            CertificateKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
            CertificateKeyCustodyKind.SoftwareSealed => "software_sealed",
            CertificateKeyCustodyKind.Either => "either",
            _ => "tpm_preferred"
        };

    /// <summary>
    /// Blank input means Either; anything else goes through the strict parser, whose exceptions
    /// surface as 400 only where the caller catches them.
    /// </summary>
    private static CertificateKeyAlgorithmKind ParseKeyAlgorithm(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return CertificateKeyAlgorithmKind.Either;

        // The value is passed untrimmed and with its original case, so any normalisation is left
        // to ParseStrict.
        return CertificateKeyAlgorithmFormatting.ParseStrict(value);
    }

    /// <summary>
    /// Formatting goes through the same helper class that parses, so the output stays consistent
    /// with the strict parser.
    /// </summary>
    private static string FormatKeyAlgorithm(CertificateKeyAlgorithmKind value) =>
        CertificateKeyAlgorithmFormatting.ToSnakeCase(value);

    /// <summary>
    /// Every kind other than Dynamic is reported as "manual".
    /// </summary>
    private static string PersistAgentGroupKind(AgentGroupKind kind) =>
        kind == AgentGroupKind.Dynamic ? "dynamic" : "manual";
}
