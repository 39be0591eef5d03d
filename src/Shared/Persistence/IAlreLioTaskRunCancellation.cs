/*
 * Cancellation keyed by task id: register for a token, request cancellation, and release.
 */
using System;
using System.Threading;

namespace AlreLio.Shared.Persistence;

public interface IAlreLioTaskRunCancellation
{
    CancellationToken Register(Guid taskId);

    bool RequestCancel(Guid taskId);

    void Release(Guid taskId);
}
