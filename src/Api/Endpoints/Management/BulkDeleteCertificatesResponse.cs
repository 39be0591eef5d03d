/*
 * Response record whose single DeletedCount value reports certificates deleted in bulk.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

public sealed record BulkDeleteCertificatesResponse(int DeletedCount);
