/*
 * A Blazor page for adding or editing one key in a config store, with its markup built by hand in
 * BuildRenderTree. OnInitializedAsync either fetches the store's keys and picks the one matching
 * configKeyId, or starts a blank key, then sets isLoaded so the form appears. The inputs write
 * straight into the configKey field. Save then calls the add or update service method depending on
 * whether configKeyId is set, and returns to the config key list.
 */
using AlreLio.Models;
using AlreLio.Services;
using AlreLio.Services.Contracts;
using AlreLio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AlreLio.Pages
{
    /// <summary>
    /// On the "add" route no configKeyId is bound, so it stays null and the page runs in add mode
    /// throughout.
    /// </summary>
    [Authorize]
    [Route("/configkeys/configstore/{configStoreId}/key/{configKeyId?}")]
    [Route("/configkeys/configstore/{configStoreId}/key/add")]
    public class ManageInfrastructureConfigKey : ComponentBase
    {
        /// <summary>
        /// A null or blank value selects add mode in the heading, initialisation and Save; any
        /// other value must be a GUID string, because Guid.Parse throws FormatException otherwise.
        /// </summary>
        [Parameter] public string? configKeyId { get; set; }
        [Parameter] public required string configStoreId { get; set; }
        [Inject]
        private LoadingSpinnerService loadingSpinnerService { get; set; }

        [Inject]
        private IConfigStoresService configStoresService { get; set; }

        [Inject]
        private IHarmonyEnvironmentsService harmonyEnvironmentsService { get; set; }
        [Inject]
        private NavigationManager uriHelper { get; set; }

        /// <summary>
        /// Shared by the render tree, the input binders and Save; it stays null in edit mode when
        /// no key in the store has the requested id.
        /// </summary>
        private ConfigKey configKey { get; set; }
        /// <summary>
        /// Keeps the form hidden until OnInitializedAsync has finished setting configKey.
        /// </summary>
        private bool isLoaded;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Manage Config Key")));
            builder.CloseComponent();

            // When the key was not found, only the title and the spinner render, so there is no
            // form and no way to save.
            if (isLoaded && configKey != null)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "container container-override");
                builder.AddAttribute(5, "style", "padding: 1px;");

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "d-flex justify-content-between");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "fs-2 mb-3");
                builder.AddMarkupContent(10, "<span class=\"oi oi-key\" aria-hidden=\"true\"></span>\n                    ");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "style", "font-size:28px");
                // The heading follows the same null-or-blank test that Save uses to choose between
                // add and update.
                if (string.IsNullOrWhiteSpace(configKeyId))
                {
                    builder.AddContent(13, "  Add Config Key");
                }
                else
                {
                    builder.AddContent(14, "  Edit Config Key");
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "form-group");
                builder.AddMarkupContent(18, "<label for=\"name\">Config Key Name</label>\n                ");
                builder.OpenElement(19, "input");
                builder.AddAttribute(20, "type", "text");
                builder.AddAttribute(21, "class", "form-control");
                builder.AddAttribute(22, "id", "name");
                builder.AddAttribute(23, "aria-describedby", "nameHelp");
                builder.AddAttribute(24, "placeholder", "Enter Config Key Name");
                // The value is formatted from the current name on each render, and the binder
                // below writes edits back into configKey.Name on change.
                builder.AddAttribute(25, "value", BindConverter.FormatValue(configKey.Name));
                builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder<string>(this, value => configKey.Name = value, configKey.Name));
                // Tells the renderer that the change handler updates "value", so its copy of the
                // attribute stays in step with what the user typed.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(28, "<small id=\"nameHelp\" class=\"form-text text-muted\">Infrastructure Config Key Name</small>");
                builder.CloseElement();

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "form-group");
                builder.AddMarkupContent(32, "<label for=\"secret\">Secret ?</label>\n                ");
                builder.OpenElement(33, "input");
                builder.AddAttribute(34, "type", "checkbox");
                builder.AddAttribute(35, "id", "secret");
                builder.AddAttribute(36, "placeholder", "Is Secret ?");
                // Same two-way binding pattern as the name box, applied to the checkbox's checked
                // state.
                builder.AddAttribute(37, "checked", BindConverter.FormatValue(configKey.IsSecret));
                builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value => configKey.IsSecret = value, configKey.IsSecret));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(40, "<div style=\"height:25px\">&nbsp;</div>\n            ");

                builder.OpenElement(41, "div");
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "class", "btn btn-primary rounded-pill");
                // Save is async, and the event callback awaits it before re-rendering.
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                builder.AddMarkupContent(46, "\n                    Save\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n                ");
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "class", "btn btn-primary rounded-pill");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToInfraConfigKeys));
                builder.AddMarkupContent(52, "\n                    Cancel\n                ");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Rendered on every pass so that Show and Hide calls on loadingSpinnerService have a
            // visible target.
            builder.OpenComponent<LoadingSpinner>(53);
            builder.CloseComponent();
        }

        protected async override Task OnInitializedAsync()
        {
            // Shown before any await, so it covers the whole load in both modes.
            loadingSpinnerService.Show();

            if (!string.IsNullOrWhiteSpace(configKeyId))
            {
                // The service lists a store's keys but fetches no single key, so the full list is
                // loaded and filtered here.
                var configKeys = await configStoresService.ListConfigStoreKeysAsync(Guid.Parse(configStoreId));
                if (configKeys != null)
                {
                    // FirstOrDefault leaves configKey null when no id matches, which suppresses
                    // the form.
                    configKey = configKeys.FirstOrDefault(ck => ck.Id == Guid.Parse(configKeyId));

                }
            }
            else
            {
                // A new key starts with empty strings and an empty user instead of nulls, so
                // binding and the later service call see non-null values.
                configKey = new ConfigKey { LastModifiedByUser = new User { UserName = string.Empty }, LastModifiedOn = string.Empty, Name = string.Empty };
            }

            loadingSpinnerService.Hide();
            // Set last, so the render that follows this method's completion shows the form.
            isLoaded = true;
        }

        private async Task Save()
        {
            loadingSpinnerService.Show();
            if (!string.IsNullOrWhiteSpace(configKeyId))
            {
                // A null key or a blank name skips the service call, but the page still navigates
                // away afterwards, so the input is dropped without notice.
                if (configKey != null && !string.IsNullOrWhiteSpace(configKey.Name))
                {
                    await configStoresService.UpdateConfigStoreKeyAsync(Guid.Parse(configStoreId), Guid.Parse(configKeyId), configKey);
                }
            }
            else
            {
                if (configKey != null && !string.IsNullOrWhiteSpace(configKey.Name))
                {
                    await configStoresService.AddConfigStoreKeyAsync(Guid.Parse(configStoreId), configKey);
                }
            }
            // Reached whether or not a service call ran, so the spinner is hidden before leaving.
            loadingSpinnerService.Hide();
            NavigateToInfraConfigKeys();
        }
        private void NavigateToInfraConfigKeys()
        {
            // Both Save and Cancel end here, returning to the config key list without the store
            // id.
            uriHelper.NavigateTo("/configkeys");
        }

    }
}
