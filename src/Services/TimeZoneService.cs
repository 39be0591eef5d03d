/*
 * Calls the global JavaScript function "blazorGetTimezoneOffset" and returns its result as an int.
 */
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace AlreLio.Services
{
    public sealed class TimeZoneService
    {
        private readonly IJSRuntime _jsRuntime;

        public TimeZoneService(IJSRuntime jsRuntime)
        {
            this._jsRuntime = jsRuntime;
        }

        public async ValueTask<int> GetLocalTimeZoneValue()
        {
            return await _jsRuntime.InvokeAsync<int>("blazorGetTimezoneOffset");
        }
    }
}
