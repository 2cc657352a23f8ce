/*
 * Holds only const strings, so their values are copied into the code that uses them at compile
 * time. The nested classes keep the PrestaShop field names apart from the English texts written
 * into nopCommerce.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Names an imported order is built from: PrestaShop fields of orders, order lines and addresses,
/// note texts, and the names of the custom values stored with the order.
/// </summary>
public static class OrderNames
{
    /// <summary>
    /// PrestaShop side.
    /// </summary>
    public static class PS
    {
        /// <summary>
        /// PrestaShop fields.
        /// </summary>
        public static class COL
        {
            #region Orders

            public const string ID_ADDRESS_INVOICE = "id_address_invoice";
            public const string ID_ADDRESS_DELIVERY = "id_address_delivery";
            public const string ID_CART = "id_cart";
            public const string ID_LANG = "id_lang";
            public const string REFERENCE = "reference";
            /// <summary>
            /// REFERENCE and ORDER_REFERENCE are different field names, so each reads a separate
            /// JSON property.
            /// </summary>
            public const string ORDER_REFERENCE = "order_reference";
            public const string PAYMENT = "payment";
            public const string GIFT = "gift";
            public const string GIFT_MESSAGE = "gift_message";
            public const string RECYCLABLE = "recyclable";
            public const string CONVERSION_RATE = "conversion_rate";
            public const string CARRIER_TAX_RATE = "carrier_tax_rate";
            /// <summary>
            /// The totals without a tax suffix are separate fields from their _TAX_INCL and
            /// _TAX_EXCL siblings, and each constant reads only its own field.
            /// </summary>
            public const string TOTAL_PAID = "total_paid";
            public const string TOTAL_PAID_TAX_INCL = "total_paid_tax_incl";
            public const string TOTAL_PAID_TAX_EXCL = "total_paid_tax_excl";
            public const string TOTAL_PRODUCTS = "total_products";
            public const string TOTAL_PRODUCTS_WT = "total_products_wt";
            public const string TOTAL_DISCOUNTS = "total_discounts";
            public const string TOTAL_DISCOUNTS_TAX_INCL = "total_discounts_tax_incl";
            public const string TOTAL_DISCOUNTS_TAX_EXCL = "total_discounts_tax_excl";
            public const string TOTAL_SHIPPING = "total_shipping";
            public const string TOTAL_SHIPPING_TAX_INCL = "total_shipping_tax_incl";
            public const string TOTAL_SHIPPING_TAX_EXCL = "total_shipping_tax_excl";
            public const string TOTAL_WRAPPING_TAX_INCL = "total_wrapping_tax_incl";
            public const string TOTAL_WRAPPING_TAX_EXCL = "total_wrapping_tax_excl";
            /// <summary>
            /// This is the same field name that GetOrderStatus and SetStatusesAsync read as a
            /// literal; changing this constant does not change those reads.
            /// </summary>
            public const string DATE_ADD = "date_add";

            #endregion

            #region Order lines

            public const string PRODUCT_QUANTITY = "product_quantity";
            /// <summary>
            /// PrestashopField.ProductPriceTtc holds the same text as UNIT_PRICE_TAX_INCL.
            /// </summary>
            public const string UNIT_PRICE_TAX_INCL = "unit_price_tax_incl";
            public const string TOTAL_PRICE_TAX_INCL = "total_price_tax_incl";
            public const string TOTAL_PRICE_TAX_EXCL = "total_price_tax_excl";

            #endregion

            #region Customers and addresses

            public const string ID_DEFAULT_GROUP = "id_default_group";
            public const string VAT_NUMBER = "vat_number";

            #endregion
        }

        /// <summary>
        /// Texts of the checkout notes of an order.
        /// </summary>
        public static class Notes
        {
            /// <summary>
            /// These are display texts, not fields; Notes.GIFT_MESSAGE and COL.GIFT_MESSAGE share a
            /// name but hold different values.
            /// </summary>
            public const string GIFT_MESSAGE = "Gift wrapping";
            public const string RECYCLABLE = "Recycled packaging";
        }
    }

    /// <summary>
    /// Names of the custom values stored with an imported order.
    /// </summary>
    public static class Migration
    {
        /// <summary>
        /// Each value is a readable label with spaces rather than a PrestaShop field name.
        /// </summary>
        public const string PRESTASHOP_ORDER_REFERENCE = "PrestaShop order reference";
        public const string PRESTASHOP_ORDER_ID = "PrestaShop order id";
        public const string PRESTASHOP_PAYMENT_REFERENCE = "PrestaShop payment reference";
        public const string ORIGINAL_PAYMENT_METHOD = "PrestaShop payment method";
        public const string ORIGINAL_SHIPPING_METHOD = "PrestaShop shipping method";
        public const string PRESTASHOP_CART_ID = "PrestaShop cart id";
        /// <summary>
        /// PRESTASHOP_REF and PRESTASHOP_PAYMENT_REFERENCE hold different texts, so they name two
        /// separate values.
        /// </summary>
        public const string PRESTASHOP_REF = "PrestaShop order payment reference";
    }
}
