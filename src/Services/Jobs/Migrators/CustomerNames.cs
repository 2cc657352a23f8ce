using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Names used by the customer step: PrestaShop fields and resources, map entity names and extra payload keys,
/// skip reasons and texts.
/// </summary>
public static class CustomerNames
{
    #region PrestaShop resources

    /// <summary>
    /// Webservice resources that give the staging and map key prefixes.
    /// </summary>
    public static class PrestashopEntityType
    {
        public const string Customer = PrestashopResources.Customers;
        public const string CustomerGroup = PrestashopResources.Groups;
    }

    public const string OrdersResource = PrestashopResources.Orders;

    /// <summary>Gets the fields read when probing which customers have orders.</summary>
    public const string OrdersDisplay = "[id,id_customer]";

    /// <summary>Gets what is not done when the orders cannot be read.</summary>
    public const string OrdersProbe = "password recovery emails for customers with orders";

    #endregion

    #region PrestaShop fields

    public const string Active = "active";
    public const string Alias = "alias";
    public const string Birthday = "birthday";
    public const string Company = "company";
    public const string DateAdd = "date_add";
    public const string DateUpd = "date_upd";
    public const string Deleted = "deleted";
    public const string DeletedJson = Deleted;
    public const string Dni = "dni";
    public const string EmailJson = "email";
    public const string FirstName = "firstname";
    public const string Groups = PrestashopResources.Groups;
    public const string Id_Customer = "id_customer";
    public const string Id_Gender = "id_gender";
    public const string Id_Lang = "id_lang";
    public const string IpRegistrationNewsletterJson = "ip_registration_newsletter";
    public const string IsGuest = "is_guest";
    public const string LastName = "lastname";
    public const string LastPasswdGenJson = "last_passwd_gen";
    public const string NewsletterDateAdd = "newsletter_date_add";
    public const string NewsletterDateAdd_Active = NewsletterDateAdd;
    public const string NewsletterJson = "newsletter";
    public const string Siret = "siret";
    public const string Note = "note";
    public const string OptinJson = "optin";
    public const string OrderCustomerId = Id_Customer;
    public const string ReferrerJson = "website";
    public const string SecureKeyJson = "secure_key";
    public const string VatNumber = "vat_number";
    public const string Vat_Number = VatNumber;

    /// <summary>
    /// PrestaShop fields, also the labels of the admin comment lines.
    /// </summary>
    public static class PrestashopJsonProperties
    {
        public const string DeletedJson = CustomerNames.DeletedJson;
        public const string Id_Default_Group_Customer = "id_default_group";
        public const string Inactive = "inactive";
        public const string IpRegistrationNewsletterJson = CustomerNames.IpRegistrationNewsletterJson;
        public const string IsGuest = CustomerNames.IsGuest;
        public const string SiretJson = Siret;
        public const string OptinJson = CustomerNames.OptinJson;
        public const string ReferrerJson = CustomerNames.ReferrerJson;
        public const string SecureKeyJson = CustomerNames.SecureKeyJson;
    }

    #endregion

    #region Values

    public const string True = "1";
    public const string Zero = "0";

    /// <summary>Gets the empty PrestaShop date.</summary>
    public const string ZeroDate = "0000-00-00 00:00:00";

    public const string GenderMale = "M";
    public const string GenderFemale = "F";

    /// <summary>Gets the local part prefix of a placeholder email: {prefix}{id}{suffix}{domain}.</summary>
    public const string PlaceholderPrefix = "customer-";
    public const string PlaceholderSuffix = "@";

    #endregion

    #region Map

    public const string TableName = nameof(Customer);
    public const string AddressTable = nameof(Address);

    /// <summary>Gets the extra payload key of a customer map telling that the customer had a guest account.</summary>
    public const string GuestJson = "guest";

    /// <summary>Gets the extra payload key of a customer map telling that the email is a placeholder.</summary>
    public const string EmailPlaceholderJson = "email_placeholder";

    /// <summary>Gets the extra payload key of a customer map telling that the import subscribed the customer to the newsletter.</summary>
    public const string NewsletterSubscribed = "NewsletterSubscribed";

    #endregion

    #region Texts

    public const string SkippedDeleted = "Customer deleted in PrestaShop.";
    public const string SkippedInactive = "Customer inactive in PrestaShop.";
    public const string SkippedGuest = "Guest account; guest customers are not imported.";
    public const string SkippedMatchesDeletedCustomer = "The email belongs to a deleted nopCommerce customer.";
    public const string SkippedMappedToDeletedCustomer = "Mapped to a deleted nopCommerce customer.";

    public const string WarnMissingCustomerGroupMapping =
        "Some PrestaShop customer groups of imported customers have no nopCommerce role; run the customer groups step first to assign them.";

    #endregion
}
