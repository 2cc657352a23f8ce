namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Product associations the product step reads.
/// </summary>
public static class PrestashopChildNodeNames
{
    public const string Images = "images";
    public const string Attachments = "attachments";
}
