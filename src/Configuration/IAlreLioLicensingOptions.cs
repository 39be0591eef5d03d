/*
 * Exposes the current licensing options object to callers.
 */
namespace AlreLio.Configuration;

public interface IAlreLioLicensingOptions
{
    AlreLioLicensingOptions Current { get; }
}
