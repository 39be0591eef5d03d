/*
 * Severity levels for toast notifications, from Info up to Error.
 */
using System.Timers;

namespace AlreLio.Services
{
    public  enum ToastLevel
    {
        Info,
        Success,
        Warning,
        Error
    }
}
