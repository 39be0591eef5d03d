/*
 * Renders a page listing all tenants, with buttons to add a tenant and to edit or clone each
 * listed one. OnInitializedAsync shows the shared loading spinner, turns off shared page
 * navigation, loads the tenants through the tenants service, sets the header title, hides the
 * spinner, then sets isLoaded. BuildRenderTree draws only the page title and the spinner component
 * until isLoaded is true, and then adds the table. Every button click navigates through
 * NavigationManager, so the page never calls the service to change data.
 */
using AlreLio.Models;
using AlreLio.Services;
using AlreLio.Services.Contracts;
using AlreLio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace AlreLio.Pages
{
    [Authorize]
    [Route("/tenants")]
    public class Tenants : ComponentBase
    {
        /// <summary>
        /// Added with no value to every element this component renders, including inside the raw
        /// markup strings, so every element carries the same attribute.
        /// </summary>
        private const string ScopeAttribute = "b-odzmvimkvf";

        [Inject]
        LoadingSpinnerService loadingSpinnerService { get; set; }
        [Inject]
        PageNavigationService pageNavigationService { get; set; }
        [Inject]
        NavigationManager UriHelper { get; set; }
        [Inject]
        private PageHeaderTitleService pageHeaderTitleService { get; set; }
        [Inject]
        ITenantsService tenantService { get; set; }

        /// <summary>
        /// Stays null until the service call returns, and is also null when that call redirects for
        /// a missing access token; the table body then shows the empty-state row.
        /// </summary>
        IEnumerable<Tenant> tenants;
        /// <summary>
        /// Set only at the end of OnInitializedAsync, after tenants has been assigned.
        /// </summary>
        bool isLoaded = false;

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diffing can match frames to source
        /// positions between renders; the header uses 10–28, the body 30–70, and the spinner 100.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tenants")));
            builder.CloseComponent();

            // Before loading finishes, no table is emitted at all, so the spinner is the only
            // visible content below the title.
            if (isLoaded)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "container container-override");
                builder.AddAttribute(5, "style", "padding: 1px;");
                builder.AddAttribute(6, ScopeAttribute);

                builder.OpenElement(7, "table");
                builder.AddAttribute(8, "class", "table table-striped table-bordered");
                builder.AddAttribute(9, ScopeAttribute);

                // Header and body must be written between opening the table and the two closing
                // calls below, because each CloseElement closes the most recently opened element.
                RenderTableHeader(builder);
                RenderTableBody(builder);

                builder.CloseElement();
                builder.CloseElement();
            }

            // Emitted on every render pass, outside the isLoaded check, so its own display state
            // decides whether it shows.
            builder.OpenComponent<LoadingSpinner>(100);
            builder.CloseComponent();
        }

        void RenderTableHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "thead");
            builder.AddAttribute(11, ScopeAttribute);
            builder.OpenElement(12, "tr");
            builder.AddAttribute(13, ScopeAttribute);

            builder.AddMarkupContent(14, $"<th {ScopeAttribute}>Name</th>");
            builder.AddMarkupContent(15, $"<th {ScopeAttribute}>System Name</th>");
            builder.AddMarkupContent(16, $"<th {ScopeAttribute}>Environment</th>");
            builder.AddMarkupContent(17, $"<th {ScopeAttribute}>Last Modified By</th>");
            builder.AddMarkupContent(18, $"<th {ScopeAttribute}>Last Modified On</th>");

            // The Actions header cell holds both its label and the Add button, which is why it is
            // opened manually instead of as markup.
            builder.OpenElement(19, "th");
            builder.AddAttribute(20, "style", "width:144px");
            builder.AddAttribute(21, ScopeAttribute);
            builder.AddContent(22, "Actions");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "btn btn-primary rounded-pill");
            // Passing null makes NavigateToManageTenant go to the add route.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create(this, () => NavigateToManageTenant(null)));
            builder.AddAttribute(27, ScopeAttribute);
            builder.AddContent(28, "Add");
            builder.CloseElement();

            // Closes the th, then the tr, then the thead, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        void RenderTableBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(30, "tbody");
            builder.AddAttribute(31, ScopeAttribute);

            // Count() walks the sequence once before the foreach walks it again.
            if (tenants != null && tenants.Count() > 0)
            {
                // Each row reuses sequence numbers 32–67; the per-iteration model variable gives
                // every row's lambdas their own tenant.
                foreach (var model in tenants)
                {
                    builder.OpenElement(32, "tr");
                    builder.AddAttribute(33, ScopeAttribute);

                    builder.OpenElement(34, "td");
                    builder.AddAttribute(35, ScopeAttribute);
                    builder.AddContent(36, model.Name);
                    builder.CloseElement();

                    builder.OpenElement(37, "td");
                    builder.AddAttribute(38, ScopeAttribute);
                    builder.AddContent(39, model.SystemName);
                    builder.CloseElement();

                    builder.OpenElement(40, "td");
                    builder.AddAttribute(41, ScopeAttribute);
                    builder.AddContent(42, model.EnvironmentName);
                    builder.CloseElement();

                    builder.OpenElement(43, "td");
                    builder.AddAttribute(44, ScopeAttribute);
                    builder.AddContent(45, model.LastModifiedByUser.UserName);
                    builder.CloseElement();

                    builder.OpenElement(46, "td");
                    builder.AddAttribute(47, ScopeAttribute);
                    builder.AddContent(48, model.LastModifiedOn);
                    builder.CloseElement();

                    builder.OpenElement(49, "td");
                    builder.AddAttribute(50, "style", "text-align:center;");
                    builder.AddAttribute(51, ScopeAttribute);

                    builder.OpenElement(52, "a");
                    builder.AddAttribute(53, "href", "#");
                    // Stops the browser from following the "#" link, so only the Blazor handler
                    // runs.
                    builder.AddEventPreventDefaultAttribute(54, "onclick", true);
                    builder.AddAttribute(55, "class", "btn btn-primary rounded-pill");
                    // Keeps the click from bubbling to enclosing elements.
                    builder.AddEventStopPropagationAttribute(56, "onclick", true);
                    // Edit goes to "/tenants/{id}"; for example, an id of "1f…" navigates to
                    // "/tenants/1f…".
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create(this, () => NavigateToManageTenant(model.Id.ToString())));
                    builder.AddAttribute(58, ScopeAttribute);
                    builder.AddContent(59, "Edit");
                    builder.CloseElement();

                    builder.OpenElement(60, "a");
                    builder.AddAttribute(61, "href", "#");
                    builder.AddEventPreventDefaultAttribute(62, "onclick", true);
                    builder.AddAttribute(63, "class", "btn btn-primary rounded-pill");
                    builder.AddEventStopPropagationAttribute(64, "onclick", true);
                    // Clone goes to the add route with the source id as a query value.
                    builder.AddAttribute(65, "onclick", EventCallback.Factory.Create(this, () => NavigateToManageTenantForClone(model.Id.ToString())));
                    builder.AddAttribute(66, ScopeAttribute);
                    builder.AddContent(67, "Clone");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // One row spans all six columns, covering both a null list and an empty list.
                builder.AddMarkupContent(70, $"<tr {ScopeAttribute}><td colspan=\"6\" {ScopeAttribute}>No records available.</td></tr>");
            }

            builder.CloseElement();
        }

        protected async override Task OnInitializedAsync()
        {
            this.loadingSpinnerService.Show();
            // Written to a shared service, so it affects any component that reads
            // EnabledNavigations.
            this.pageNavigationService.EnabledNavigations = NavigationType.None;

            // The awaited call yields here; Blazor renders once with isLoaded false, so only the
            // spinner is visible.
            tenants = await this.tenantService.ListTenantsAsync();

            this.pageHeaderTitleService.SetTitleText("Tenants");
            
            this.loadingSpinnerService.Hide();

            // The render after OnInitializedAsync completes picks this up and draws the table.
            isLoaded = true;
        }

        void NavigateToManageTenant(string tenantId)
        {
            // Null becomes "/tenants/add"; any id gives "/tenants/{id}".
            this.UriHelper.NavigateTo($"/tenants/{tenantId ?? "add"}");
        }

        void NavigateToManageTenantForClone(string copyOfTenantId)
        {
            // For id "abc", this navigates to "/tenants/add?copyOf=abc".
            this.UriHelper.NavigateTo($"/tenants/add?copyOf={copyOfTenantId}");
        }
    }
}
