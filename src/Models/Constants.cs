/*
 * Shared string constants naming the infrastructure config store and the setting that carries its
 * label.
 */
namespace AlreLio.Models
{
    /// <summary>
    /// https://github.com/Azure/AppConfiguration/blob/main/docs/REST/kv.md
    /// </summary>
    public static class Constants
    {
        public const string InfrastructureConfigStoreName = "AppConfiguration";
        public const string InfrastructureLabelConfigSettingName = "Label";
    }
}
