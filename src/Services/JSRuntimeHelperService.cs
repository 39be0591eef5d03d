/*
 * Calls a named global JavaScript function with no arguments through IJSRuntime, either reading
 * back its string result or ignoring any result.
 */
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace AlreLio.Services
{
    public class JSRuntimeHelperService
    {
        #region Constructor

        private readonly IJSRuntime _jsRuntime;

        public JSRuntimeHelperService(IJSRuntime jsRuntime)
        {
            this._jsRuntime = jsRuntime;
        }

        #endregion

        #region JS Runtime Invoke Methods

        public async ValueTask<string> InvokeReturnJs(string jsFuncName)
        {
            // The awaited result is passed through unchanged; JS errors surface as exceptions from
            // InvokeAsync.
            return await _jsRuntime.InvokeAsync<string>(jsFuncName); ;
        }
             
        public async Task InvokeVoidJs(string jsFuncName)
        {
            await _jsRuntime.InvokeVoidAsync(jsFuncName);
        }

        #endregion
    }
}
