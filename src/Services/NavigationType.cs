/*
 * Two navigation choices, None or Back.
 */
namespace AlreLio.Services;

public enum NavigationType
{
    None,
    Back
}
