using Microsoft.AspNetCore.Builder;

namespace AlreLio.Hosting;

internal static class AlreLioHostContentRoot
{
    /// <summary>
    /// Prefer content root beside the executable so <c>wwwroot</c> is found when the process cwd differs
    /// (e.g. services). Falls back to cwd-based layout for IDE/dotnet run from repo.
    /// </summary>
    internal static WebApplicationBuilder CreateBuilder(string[] args)
    {
        // The executable's directory is used when a wwwroot folder sits beside it. Otherwise the
        // default builder resolves the content root from the working directory.
        var baseDirectory = AppContext.BaseDirectory;
        var webRoot = Path.Combine(baseDirectory, "wwwroot");
        if (!Directory.Exists(webRoot))
        {
            return WebApplication.CreateBuilder(args);
        }

        return WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = baseDirectory,
            WebRootPath = webRoot
        });
    }
}
