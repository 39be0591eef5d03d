/*
 * Contract that lists the available environments asynchronously.
 */
using AlreLio.Models;

namespace AlreLio.Services.Contracts;

public interface IHarmonyEnvironmentsService
{
    Task<IEnumerable<HarmonyEnvironment>> ListHarmonyEnvironmentsAsync();
}
