/*
 * Carries the settings for cloning a tenant: the source tenant's id and a list of tenant config
 * store settings.
 */
using System;
using System.Collections.Generic;

namespace AlreLio.Models
{
    public class CloneTenantInput : Tenant
    {
        public CloneTenantInput(string systemName) : base(systemName)
        {
        }

        public Guid SourceTenantId { get; set; }
        public List<TenantConfigStoreSettingInput> TenantConfigStoreSettings { get; set; }
    }
}
