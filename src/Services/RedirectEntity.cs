/*
 * Names the item a redirect points to, by entity name and numeric id.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services
{
    public class RedirectEntity
    {
        public string EntityName { get; set; } = null!;
        public int EntityId { get; set; }
    }
}
