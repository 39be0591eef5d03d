/*
 * Declares the result of starting a mesh path trace (source agent, target agent and task id) and
 * an exception type that carries only a message.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed record StartAtlasMeshPathTraceResult(
    Guid IdSourceAgent,
    Guid IdTargetAgent,
    Guid TaskId);

public sealed class AtlasMeshPathTraceTaskConflictException : Exception
{
    public AtlasMeshPathTraceTaskConflictException(string message) : base(message)
    {
    }
}
