/*
 * Declares nested records for the order migrator; PsOrderStatus holds the flags and UTC dates
 * derived from one PrestaShop order.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    protected partial record PreparedItem;

    /// <summary>
    /// Positional record, so its values are fixed once GetOrderStatus builds it.
    /// </summary>
    protected record PsOrderStatus(
        string    Name,
        bool      Cancelled,
        bool      Paid,
        bool      Shipped,
        bool      Delivered,
        bool      Chargeback,
        bool      RefundState,
        DateTime? PaidDateUtc,
        DateTime? ShippedDateUtc,
        DateTime? DeliveredDateUtc);
}
