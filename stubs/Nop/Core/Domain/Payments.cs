// Stand-in for nopCommerce (Nop.Core.Domain.Payments).
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 10,
    Paid = 30,
    PartiallyRefunded = 35,
    Refunded = 40,
    Voided = 50
}
