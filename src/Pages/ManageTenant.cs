/*
 * Blazor page that adds, edits or clones a tenant and edits the tenant's settings for each config
 * store. The mode comes from the tenantId route value (edit) and the copyOf query value (clone);
 * when neither is set the page adds a new tenant. OnInitializedAsync loads the tenant, the config
 * stores, the settings grouped by store and the environment list, then sets isLoaded.
 * BuildRenderTree draws the form only after that flag is set. The form's bindings write straight
 * into the tenant and setting objects, and Save, SaveConfigStoreSetting and CloneTenant send those
 * objects to the services.
 */
#pragma warning disable 1591

namespace AlreLio.Pages
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Components.WebAssembly.Http;
    using Microsoft.JSInterop;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using AlreLio;
    using AlreLio.Models;
    using AlreLio.Services;
    using AlreLio.Services.Contracts;
    using AlreLio.Shared;
    using AlreLio.Pages;

    /// <summary>
    /// Blazor routing gives the literal "/tenants/add" template priority over the "{tenantId?}"
    /// template, so that URL reaches the page with tenantId null, which is add mode.
    /// </summary>
    [Authorize]
    [Route("/tenants/add")]
    [Route("/tenants/{tenantId?}")]
    public class ManageTenant : ComponentBase
    {
        /// <summary>
        /// When set, this must be a Guid string, because OnInitializedAsync and Save pass it to
        /// Guid.Parse, which throws FormatException on any other text.
        /// </summary>
        [Parameter]
        public string? tenantId { get; set; }

        /// <summary>
        /// Bound from the query string, for example "/tenants?copyOf=&lt;guid&gt;". A non-blank
        /// value switches the page into clone mode and hides the plain Save button.
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery(Name = "copyOf")]
        public string? copyOfTenantId { get; set; }

        [CascadingParameter]
        public MainLayout? Layout { get; set; }

        private Tenant? tenant { get; set; }

        /// <summary>
        /// Maps each config store Id to the settings whose ConfigStoreId matches it. This map feeds
        /// the tabs, the config save and the clone request.
        /// </summary>
        private Dictionary<Guid, IEnumerable<TenantConfigStoreSetting>>? tenantConfigStoresSettings { get; set; }

        /// <summary>
        /// Flat list of settings as fetched for one tenant. It is the source that every value in
        /// tenantConfigStoresSettings filters.
        /// </summary>
        private IEnumerable<TenantConfigStoreSetting>? tenantConfigStoreSettings { get; set; }

        private IEnumerable<HarmonyEnvironment>? harmonyEnvironments { get; set; }

        private IEnumerable<ConfigStore>? configStores { get; set; }

        /// <summary>
        /// Gates rendering of the form. It becomes true only at the end of OnInitializedAsync, once
        /// all data has been loaded.
        /// </summary>
        private bool isLoaded = false;

        /// <summary>
        /// Set only by OnTabChanged. ManageConfig does nothing while it is null.
        /// </summary>
        private Tab? selectedTab;

        private string? AppConfigLabel;

        #nullable disable warnings

        /// <summary>
        /// The framework sets injected properties before OnInitializedAsync runs, which is why
        /// nullable warnings are switched off around them.
        /// </summary>
        [Inject] private LoadingSpinnerService loadingSpinnerService { get; set; }

        [Inject] private PageNavigationService pageNavigationService { get; set; }

        [Inject] private PageHeaderTitleService pageTitleService { get; set; }

        [Inject] private ToastService toastService { get; set; }

        [Inject] private IConfigStoresService configStoresService { get; set; }

        [Inject] private ITenantConfigStoresSettingsService tenantConfigStoreSettingService { get; set; }

        [Inject] private ITenantsService tenantsService { get; set; }

        [Inject] private IHarmonyEnvironmentsService harmonyEnvironmentsService { get; set; }

        [Inject] private NavigationManager uriHelper { get; set; }

        #nullable enable warnings

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Manage Tenant")));
            builder.CloseComponent();

            // Until loading finishes, and while tenant is null, only the title and the spinner
            // render.
            if (isLoaded && tenant != null)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "container container-override");
                builder.AddAttribute(5, "style", "padding: 1px;");

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "form-group");
                builder.AddMarkupContent(8, "<label for=\"name\">Name</label>\n                ");
                builder.OpenElement(9, "input");
                builder.AddAttribute(10, "type", "text");
                builder.AddAttribute(11, "class", "form-control");
                builder.AddAttribute(12, "id", "name");
                builder.AddAttribute(13, "aria-describedby", "nameHelp");
                builder.AddAttribute(14, "placeholder", "Enter Tenant Name");
                builder.AddAttribute(15, "value", BindConverter.FormatValue(tenant.Name));
                // The binder writes the new text into tenant.Name when the input fires onchange,
                // which happens on blur or Enter, not on each keystroke.
                builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => tenant!.Name = value, tenant.Name));
                // Marks "value" as the attribute this onchange handler updates, so the renderer
                // keeps the DOM value and the bound property in step.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n                <small id=\"nameHelp\" class=\"form-text text-muted\">Harmony Tenant Name.</small>");
                builder.CloseElement();
                builder.AddMarkupContent(18, "\n            <div style=\"height:10px\">&nbsp;</div>\n            ");

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "form-group");
                builder.AddMarkupContent(21, "<label for=\"systemName\">System Name</label>\n                ");
                builder.OpenElement(22, "input");
                builder.AddAttribute(23, "type", "text");
                // Read-only display. SystemName is filled by OnNameChange, not by the user.
                builder.AddAttribute(24, "value", tenant.SystemName);
                builder.AddAttribute(25, "disabled");
                builder.AddAttribute(26, "class", "form-control");
                builder.AddAttribute(27, "id", "resourceGroupName");
                builder.AddAttribute(28, "aria-describedby", "systemNameHelp");
                builder.AddAttribute(29, "placeholder", "System Name");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n                <small id=\"systemNameHelp\" class=\"form-text text-muted\">System Name for Tenant.</small>");
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n            <div style=\"height:10px\">&nbsp;</div>\n            ");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "form-group");
                builder.AddMarkupContent(34, "<label for=\"environment\">Environment</label>\n                ");
                builder.OpenComponent<Dropdown<string>>(35);
                builder.AddAttribute(36, "OnSelected", EventCallback.Factory.Create<string>(this, OnSelected));
                builder.AddAttribute(37, "InitialTip", (RenderFragment)(tip => tip.AddContent(38, "Select Environment")));
                builder.AddAttribute(39, "ChildContent", (RenderFragment)RenderEnvironmentItems);
                builder.CloseComponent();
                builder.CloseElement();

                // The last-modified line appears only in edit mode, because add and clone use a
                // fresh Tenant whose user name and date are empty strings.
                if (!string.IsNullOrWhiteSpace(tenantId))
                {
                    RenderLastModified(builder, "Last modified by:", tenant.LastModifiedByUser.UserName, "Last modified on:", tenant.LastModifiedOn);
                }

                // Outside clone mode this Save button writes the tenant itself. Config settings
                // have their own Save button further down.
                if (string.IsNullOrWhiteSpace(copyOfTenantId))
                {
                    builder.AddMarkupContent(40, "<div style=\"height:25px\">&nbsp;</div>\n                ");
                    builder.OpenElement(41, "div");
                    RenderButton(builder, "Save", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                    builder.CloseElement();
                }

                // Config-store tabs appear in edit and clone modes only. In add mode the tenant
                // has no settings yet.
                if (!string.IsNullOrWhiteSpace(tenantId) || !string.IsNullOrWhiteSpace(copyOfTenantId))
                {
                    if (configStores != null && configStores.Any())
                    {
                        builder.AddMarkupContent(42, "<hr>\n                    <div style=\"height:10px\">&nbsp;</div>\n                    ");
                        builder.OpenComponent<Tabs>(43);
                        builder.AddAttribute(44, "OnTabChanged", EventCallback.Factory.Create<Tab>(this, OnTabChanged));
                        builder.AddAttribute(45, "ChildContent", (RenderFragment)RenderConfigStoreTabs);
                        builder.CloseComponent();
                        builder.AddMarkupContent(46, "\n                    <div style=\"height:25px\">&nbsp;</div>");

                        builder.OpenElement(47, "div");
                        // Edit mode gets Manage Configurations and a settings Save button. Clone
                        // mode gets a single Clone button that submits the tenant and its settings
                        // together.
                        if (string.IsNullOrWhiteSpace(copyOfTenantId))
                        {
                            RenderButton(builder, "Manage Configurations", EventCallback.Factory.Create<MouseEventArgs>(this, ManageConfig));
                            builder.AddMarkupContent(48, "\n                            ");
                            RenderButton(builder, "Save", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfigStoreSetting));
                        }
                        else
                        {
                            RenderButton(builder, "Clone", EventCallback.Factory.Create<MouseEventArgs>(this, CloneTenant));
                        }
                        builder.CloseElement();

                        builder.AddMarkupContent(49, "<div style=\"height:10px\">&nbsp;</div>");
                    }
                }

                builder.CloseElement();
            }

            // Rendered outside the isLoaded gate, so the spinner component is present during
            // loading as well as afterwards.
            builder.OpenComponent<LoadingSpinner>(50);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one dropdown item per environment. The item value is the environment Id as a
        /// string, which OnSelected parses back into a Guid.
        /// </summary>
        private void RenderEnvironmentItems(RenderTreeBuilder builder)
        {
            if (harmonyEnvironments == null)
            {
                return;
            }

            foreach (HarmonyEnvironment harmonyEnv in harmonyEnvironments)
            {
                // Pre-selects the entry that matches the tenant's current EnvironmentId. A new
                // tenant's default Guid matches none of them.
                bool isSelected = tenant!.EnvironmentId == harmonyEnv.Id;
                // The nickname is shown only when it differs from the name, ignoring case. For
                // example, Name "Prod" with NickName "prod" shows "Prod", while NickName
                // "Production" shows "Prod, Production".
                bool showNickName = harmonyEnv.Name.ToLower() != harmonyEnv.NickName.ToLower();

                builder.OpenComponent<DropdownListItem<string>>(0);
                builder.AddAttribute(1, "Selected", isSelected);
                builder.AddAttribute(2, "Item", harmonyEnv.Id.ToString());
                builder.AddAttribute(3, "ChildContent", (RenderFragment<string>)(context => item =>
                {
                    item.AddContent(4, harmonyEnv.Name);
                    if (showNickName)
                    {
                        item.AddContent(5, ", ");
                        item.AddContent(6, harmonyEnv.NickName);
                    }
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Adds a tab for each store that has at least one setting. If the map is empty, for
        /// example because the settings fetch returned null, it writes one "no value." paragraph
        /// per store instead.
        /// </summary>
        private void RenderConfigStoreTabs(RenderTreeBuilder builder)
        {
            if (configStores == null)
            {
                return;
            }

            foreach (ConfigStore store in configStores)
            {
                if (tenantConfigStoresSettings != null && tenantConfigStoresSettings.Count > 0)
                {
                    // The lookup uses the store Id. PrepareTenantData adds one key for every store
                    // in configStores, the same collection this loop walks.
                    IEnumerable<TenantConfigStoreSetting> storeSettings = tenantConfigStoresSettings[store.Id];
                    // The Where filter never returns null, so a store with no matching settings is
                    // skipped by the Any check rather than the null check.
                    if (storeSettings != null && storeSettings.Any())
                    {
                        builder.OpenComponent<Tab>(0);
                        builder.AddAttribute(1, "Text", store.DisplayName);
                        builder.AddAttribute(2, "TabObject", (object)storeSettings);
                        builder.AddAttribute(3, "Value", store.Id.ToString());
                        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => RenderStoreSettings(content, store, storeSettings)));
                        builder.CloseComponent();
                    }
                }
                else
                {
                    builder.AddMarkupContent(5, "<p>\n                                    no value.\n                                </p>");
                }
            }
        }

        /// <summary>
        /// Renders one labelled text input per setting. Each input binds directly to that setting's
        /// Value, so edits go into the objects that the save and clone methods later read.
        /// </summary>
        private void RenderStoreSettings(RenderTreeBuilder builder, ConfigStore store, IEnumerable<TenantConfigStoreSetting> storeSettings)
        {
            foreach (TenantConfigStoreSetting storeSetting in storeSettings)
            {
                // The setting Id serves as the input id and as the prefix of its help element's
                // id. This keeps the label "for" and aria-describedby links unique across
                // settings.
                string settingId = storeSetting.Id.ToString();

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "form-group");
                builder.OpenElement(2, "label");
                builder.AddAttribute(3, "for", settingId);
                builder.AddContent(4, storeSetting.Name);
                builder.CloseElement();
                builder.AddMarkupContent(5, "\n                                                ");
                builder.OpenElement(6, "input");
                builder.AddAttribute(7, "type", "text");
                builder.AddAttribute(8, "class", "form-control");
                builder.AddAttribute(9, "id", settingId);
                builder.AddAttribute(10, "aria-describedby", settingId + "Help");
                builder.AddAttribute(11, "placeholder", "Enter " + storeSetting.Name);
                builder.AddAttribute(12, "value", BindConverter.FormatValue(storeSetting.Value));
                builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, value => storeSetting.Value = value, storeSetting.Value));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(14, "\n                                                ");
                builder.OpenElement(15, "small");
                builder.AddAttribute(16, "id", settingId + "Help");
                builder.AddAttribute(17, "class", "form-text text-muted");
                builder.AddContent(18, store.Name + " " + storeSetting.Name);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                // In edit mode, the last-modified details come from the final setting in this
                // store's sequence. The Any check in RenderConfigStoreTabs ensures that sequence
                // is not empty here.
                TenantConfigStoreSetting lastSetting = storeSettings.Last();
                RenderLastModified(builder, "Last modified by: ", lastSetting.LastModifiedByUser.UserName, "Last modified on:  ", lastSetting.LastModifiedOn);
            }
        }

        /// <summary>
        /// Renders a right-aligned "by | on" line. Both values go through AddContent, so they are
        /// HTML-encoded, while the two labels are inserted as raw markup.
        /// </summary>
        private static void RenderLastModified(RenderTreeBuilder builder, string byLabel, string? byValue, string onLabel, string? onValue)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-content-end");
            builder.AddMarkupContent(2, $"<label>{byLabel}</label>");
            builder.OpenElement(3, "label");
            builder.AddContent(4, "\u00A0");
            builder.AddContent(5, byValue);
            builder.CloseElement();
            builder.AddMarkupContent(6, "&nbsp; | &nbsp;\n                    ");
            builder.AddMarkupContent(7, $"<label>{onLabel}</label>");
            builder.OpenElement(8, "label");
            builder.AddContent(9, "\u00A0");
            builder.AddContent(10, onValue);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shared button markup. The caller's EventCallback is attached to onclick, and the caller
        /// opens and closes the surrounding element.
        /// </summary>
        private static void RenderButton(RenderTreeBuilder builder, string text, EventCallback<MouseEventArgs> onClick)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn btn-primary rounded-pill");
            builder.AddAttribute(3, "onclick", onClick);
            builder.AddMarkupContent(4, $"\n                        {text}\n                    ");
            builder.CloseElement();
        }

        /// <summary>
        /// Order matters here. The spinner and the back-navigation hook are set first, then the
        /// tenant data per mode, then the environments, and only then isLoaded, which lets
        /// BuildRenderTree draw the form.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            loadingSpinnerService.Show();

            pageNavigationService.EnabledNavigations = NavigationType.Back;
            // Routes the shared navigation bar's Back action to NavigateBack on this page.
            pageNavigationService.Navigate = new EventCallback<NavigationType>(this, NavigateBack);

            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                pageTitleService.SetTitleText("Manage Tenant");
                // Edit mode loads the tenant together with setting values, because withValue is
                // true.
                await PrepareTenantData(Guid.Parse(tenantId), true);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(copyOfTenantId))
                {
                    // Clone mode loads the source tenant with withValue set to false. The source's
                    // stores and settings stay in the maps that the clone form uses.
                    await PrepareTenantData(Guid.Parse(copyOfTenantId), withValue: false);
                    if (tenant == null)
                    {
                        // If the source tenant is not found, initialization stops here. isLoaded
                        // stays false and the spinner is never hidden, so the form does not
                        // render.
                        return;
                    }
                    // The source tenant is used only for this title. The tenant field is then
                    // replaced below with an empty Tenant, so the clone form starts blank apart
                    // from the copied settings.
                    pageTitleService.SetTitleText($"Clone {tenant.Name} - {tenant.EnvironmentName} as");
                }
                else
                {
                    pageTitleService.SetTitleText("Add Tenant");
                }
                tenant = new Tenant
                {
                    EnvironmentName = string.Empty,
                    LastModifiedByUser = new User { UserName = string.Empty },
                    LastModifiedOn = string.Empty,
                    Name = string.Empty,
                };
                // Subscribes the new empty tenant so that a name change looks up its system name.
                tenant.NameChanged += OnNameChange;
            }

            harmonyEnvironments = await harmonyEnvironmentsService.ListHarmonyEnvironmentsAsync();

            loadingSpinnerService.Hide();
            isLoaded = true;
        }

        /// <summary>
        /// Handles the tenant's NameChanged event, with e as the new name. It asks the service for
        /// a matching system name and keeps the old SystemName when the reply is null or blank.
        /// Because the event arrives from outside Blazor's own event dispatch, the re-render goes
        /// through InvokeAsync.
        /// </summary>
        private async void OnNameChange(object? sender, string e)
        {
            Tenant? senderAsTenant = sender as Tenant;
            if(senderAsTenant != null)
            {
                string? sysName = await tenantsService.GetTenantSysName(e);
                if(!string.IsNullOrWhiteSpace(sysName))
                {
                    senderAsTenant.SystemName = sysName;
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Fills the tenant, the store list and the settings map for the given Id. The caller
        /// decides through withValue whether setting values are fetched.
        /// </summary>
        private async Task PrepareTenantData(Guid aTenantId, bool withValue)
        {
            tenant = await tenantsService.GetTenantAsync(aTenantId);
            if(tenant != null)
            {
                tenant.NameChanged += OnNameChange;
            }

            configStores = await configStoresService.ListConfigStoresAsync();
            if (configStores != null)
            {
                // A new map is built on each call. It stays empty if the settings fetch returns
                // null, which RenderConfigStoreTabs then shows as "no value.".
                tenantConfigStoresSettings = new Dictionary<Guid, IEnumerable<TenantConfigStoreSetting>>();
                tenantConfigStoreSettings = await tenantConfigStoreSettingService.ListTenantConfigStoreSettingsAsync(aTenantId, withValue);

                foreach (ConfigStore configStore in configStores)
                {
                    if (tenantConfigStoreSettings != null)
                    {
                        // Each value is a deferred LINQ Where query, so every render, save or
                        // clone re-filters the fetched sequence by ConfigStoreId. For example,
                        // with stores A and B and settings [a1, b1, a2], A maps to [a1, a2] and B
                        // maps to [b1].
                        tenantConfigStoresSettings.Add(configStore.Id,
                            tenantConfigStoreSettings.Where(
                                setting => setting.ConfigStoreId == configStore.Id));
                    }
                }
            }
        }

        /// <summary>
        /// Adds the tenant when there is no tenantId and then returns to the list. With a tenantId
        /// it updates the tenant and stays on the page with a toast.
        /// </summary>
        private async Task Save()
        {
            if(tenant == null)
            {
                return;
            }

            if(string.IsNullOrWhiteSpace(tenantId))
            {
                loadingSpinnerService.Show();

                await tenantsService.AddTenantAsync(tenant);

                loadingSpinnerService.Hide();
                await NavigateBack(NavigationType.Back);
            }
            else
            {
                loadingSpinnerService.Show();

                await tenantsService.UpdateTenantAsync(Guid.Parse(tenantId), tenant);

                loadingSpinnerService.Hide();
                toastService.ShowToast("Saved successfully.", ToastLevel.Success);
            }
        }

        /// <summary>
        /// Only the Back type navigates. The two false arguments mean no forced reload and no
        /// replacement of the current history entry.
        /// </summary>
        private Task NavigateBack(NavigationType type)
        {
            if (type == NavigationType.Back)
            {
                uriHelper.NavigateTo("/tenants", false, false);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The selection is the string form of an environment Id. When it parses, the tenant gets
        /// both that Id and, if the list has loaded, the matching environment name.
        /// </summary>
        private void OnSelected(string selection)
        {
            if (tenant == null)
            {
                return;
            }

            Guid selectedEnvId;
            if (Guid.TryParse(selection, out selectedEnvId))
            {
                if (harmonyEnvironments != null)
                {
                    HarmonyEnvironment? selectedEnv = harmonyEnvironments.FirstOrDefault(he => he.Id == selectedEnvId);
                    tenant.EnvironmentName = selectedEnv!.Name;
                }
                tenant.EnvironmentId = selectedEnvId;
            }
        }

        private void OnTabChanged(Tab tab)
        {
            selectedTab = tab;
        }

        /// <summary>
        /// Sends one update per store key, one after another. Each update carries the name and
        /// value of every setting in that store, stamped with the current UTC time formatted by the
        /// current culture.
        /// </summary>
        private async Task SaveConfigStoreSetting()
        {
            if (tenant == null)
            {
                return;
            }

            if (tenantConfigStoresSettings != null)
            {
                loadingSpinnerService.Show();

                foreach (Guid configStoreId in tenantConfigStoresSettings.Keys)
                {
                    IEnumerable<TenantConfigStoreSetting>? settings = tenantConfigStoresSettings[configStoreId];
                    // Values in the map come from Where and are never null, so an update is sent
                    // for every store key, including stores with an empty settings list.
                    if (settings != null)
                    {
                        TenantConfigStoreSettingInput tenantConfigStoreSetting = new TenantConfigStoreSettingInput
                        {
                            ConfigStoreId = configStoreId,
                            TenantId = tenant.Id,
                            LastModifiedByUser = new User { UserName = string.Empty },
                            LastModifiedOn = DateTime.UtcNow.ToString(),
                            ConfigStoreSettings = new List<ConfigStoreSettingItem>(),
                        };

                        foreach (TenantConfigStoreSetting setting in settings)
                        {
                            string? val = setting.Value;
                            tenantConfigStoreSetting.ConfigStoreSettings.Add(new ConfigStoreSettingItem
                            {
                                Name = setting.Name,
                                Value = val
                            });
                        }

                        await tenantConfigStoreSettingService.UpdateTenantConfigStoreSettingAsync(tenant.Id, configStoreId, tenantConfigStoreSetting);
                    }
                }

                loadingSpinnerService.Hide();

                toastService.ShowToast("Config store settings saved successfully.", ToastLevel.Success);
            }
        }

        /// <summary>
        /// Requires clone mode, a tenant and a settings map. It builds one CloneTenantInput from
        /// the form fields plus every store's current setting values, then submits it and returns
        /// to the tenant list.
        /// </summary>
        private async Task CloneTenant()
        {
            if (tenant == null || string.IsNullOrWhiteSpace(copyOfTenantId) || tenantConfigStoresSettings == null)
            {
                return;
            }

            loadingSpinnerService.Show();

            // SourceTenantId and Id are both set to the copyOf value. That Id is also written into
            // every settings entry and used as the CloneTenantAsync route argument.
            CloneTenantInput cloneTenantInput = new(tenant.SystemName)
            {
                EnvironmentName = tenant.EnvironmentName,
                LastModifiedByUser = tenant.LastModifiedByUser,
                LastModifiedOn = tenant.LastModifiedOn,
                SourceTenantId = Guid.Parse(copyOfTenantId),
                Id = Guid.Parse(copyOfTenantId),
                Name = tenant.Name,
                Active = true,
                EnvironmentId = tenant.EnvironmentId,
                TenantConfigStoreSettings = new List<TenantConfigStoreSettingInput>()
            };

            foreach (Guid configStoreId in tenantConfigStoresSettings.Keys)
            {
                IEnumerable<TenantConfigStoreSetting>? settings = tenantConfigStoresSettings[configStoreId];
                if (settings != null)
                {
                    TenantConfigStoreSettingInput? tenantConfigStoreSetting = new TenantConfigStoreSettingInput
                    {
                        ConfigStoreId = configStoreId,
                        TenantId = cloneTenantInput.Id,
                        LastModifiedByUser = new User { UserName = string.Empty },
                        LastModifiedOn = DateTime.UtcNow.ToString(),
                        ConfigStoreSettings = new List<ConfigStoreSettingItem>(),
                    };
                    foreach (TenantConfigStoreSetting setting in settings)
                    {
                        string? val = setting.Value;
                        tenantConfigStoreSetting.ConfigStoreSettings.Add(new ConfigStoreSettingItem
                        {
                            Name = setting.Name,
                            Value = val
                        });
                    }
                    // Stores are added in the map's key order, each with its settings in the order
                    // they were fetched.
                    cloneTenantInput.TenantConfigStoreSettings.Add(tenantConfigStoreSetting);
                }
            }

            await tenantsService.CloneTenantAsync(cloneTenantInput.Id, cloneTenantInput);

            loadingSpinnerService.Hide();

            toastService.ShowToast("Cloned successfully.", ToastLevel.Success);

            await NavigateBack(NavigationType.Back);
        }

        /// <summary>
        /// Goes to the configuration page for the currently selected tab's store, using the tab
        /// Value that RenderConfigStoreTabs set to the store Id. It does nothing until a tab change
        /// has been received.
        /// </summary>
        private void ManageConfig()
        {
            if (selectedTab != null)
            {
                string urlPath = $"/tenants/{tenantId}/configstores/{selectedTab.Value}/{AppConfigLabel}";
                uriHelper.NavigateTo(urlPath, false, false);
            }
        }
    }
}
