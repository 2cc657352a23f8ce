/*
 * Stored redirect record linking a target address to an item by name and id.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services
{
    public class RedirectEntry
    {
        public int Id { get; set; }
        public string TargetUrl { get; set; } = null!;
        public int StatusCode { get; set; }
        public string NopEntityName { get; set; } = null!;
        public int NopEntityId { get; set; }
        /// <summary>
        /// Kept as a raw number, unlike the typed RedirectMatch.Kind.
        /// </summary>
        public int KindId { get; set; }
    }
}
