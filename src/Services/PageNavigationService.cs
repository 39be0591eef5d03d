using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace AlreLio.Services
{
    /// <summary>
    /// Service class used for initiating navigation events from child components to a host component
    /// </summary>
    public class PageNavigationService
    {
        /// <summary>
        /// A callback used to notify a parent component of a given navigation event
        /// </summary>
        public EventCallback<NavigationType> Navigate { get; set; }

        /// <summary>
        /// Determines which navigation controls are enabled for child components
        /// </summary>
        public NavigationType EnabledNavigations { get; set; }

        /// <summary>
        /// Invokes the <see cref="Navigate"/> callback with the given navigation type
        /// </summary>
        /// <param name="type">The <see cref="NavigationType"/> desired for navigation</param>
        public async Task BeginNavigation(NavigationType type)
        {
            // If no parent assigned Navigate, the default EventCallback does nothing.
            await this.Navigate.InvokeAsync(type);
        }
    }
}
