/*
 * Lookup result that exposes the redirect kind as the typed RedirectKind enum.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services
{
    public class RedirectMatch
    {
        public int RedirectId { get; set; }
        /// <summary>
        /// Starts null despite null!, which only silences nullable warnings.
        /// </summary>
        public string TargetUrl { get; set; } = null!;
        public int StatusCode { get; set; }
        public RedirectKind Kind { get; set; }
    }
}
