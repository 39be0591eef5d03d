/*
 * A tenant record whose Name setter raises NameChanged only while Id is still Guid.Empty, so
 * listeners react to name edits on tenants that have no identifier yet. The parameterless
 * constructor starts SystemName as an empty string.
 */
using System.Text.RegularExpressions;

namespace AlreLio.Models;

public class Tenant
{
    public event EventHandler<string> NameChanged;

    public Tenant(string systemName)
    {
        this.SystemName = systemName;
    }

    public Tenant()
    {
        this.SystemName = string.Empty;
    }

    public Guid Id { get; set; }

    private Regex sysNameRgx = new Regex(@"[^a-zA-Z0-9]");

    private string name = string.Empty;
    public required string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            this.name = value;

            // Once Id is assigned, name changes update the field without raising the event.
            if (this.Id == Guid.Empty)
            {
                this.NameChanged?.Invoke(this, this.name);
            }
        }
    }

    public string SystemName { get; set; }
    public Guid EnvironmentId { get; set; }

    public required string EnvironmentName { get; set; }
    public bool Active { get; set; }

    public required User LastModifiedByUser { get; set; }
    public required string LastModifiedOn { get; set; }
}
