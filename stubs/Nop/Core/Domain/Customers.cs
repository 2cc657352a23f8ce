// Stand-in for nopCommerce (Nop.Core.Domain.Customers).
using Nop.Core.Configuration;
using Nop.Core.Domain.Tax;

namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string SystemName { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public int RegisteredInStoreId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastActivityDateUtc { get; set; }
    public string AdminComment { get; set; }
    public bool MustChangePassword { get; set; }
    public int? LanguageId { get; set; }
    public string Gender { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string Company { get; set; }
    public string Phone { get; set; }
    public string StreetAddress { get; set; }
    public string StreetAddress2 { get; set; }
    public string City { get; set; }
    public string ZipPostalCode { get; set; }
    public int CountryId { get; set; }
    public int StateProvinceId { get; set; }
    public string VatNumber { get; set; }
    public int VatNumberStatusId { get; set; }
    public int? TaxDisplayTypeId { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }

    public TaxDisplayType? TaxDisplayType
    {
        get => (TaxDisplayType?)TaxDisplayTypeId;
        set => TaxDisplayTypeId = (int?)value;
    }

    public VatNumberStatus VatNumberStatus
    {
        get => (VatNumberStatus)VatNumberStatusId;
        set => VatNumberStatusId = (int)value;
    }
}

public class CustomerRole : BaseEntity
{
    public string Name { get; set; }
    public string SystemName { get; set; }
    public bool Active { get; set; }
    public bool IsSystemRole { get; set; }
    public bool FreeShipping { get; set; }
    public bool TaxExempt { get; set; }
    public bool OverrideTaxDisplayType { get; set; }
    public int DefaultTaxDisplayTypeId { get; set; }
}

public class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int CustomerRoleId { get; set; }
}

/// <summary>Links an address to the customer who owns it.</summary>
public class CustomerAddressMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int AddressId { get; set; }
}

/// <summary>A customer's password, one row each time it is set.</summary>
public class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }
    public string Password { get; set; }
    public int PasswordFormatId { get; set; }
    public string PasswordSalt { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public PasswordFormat PasswordFormat
    {
        get => (PasswordFormat)PasswordFormatId;
        set => PasswordFormatId = (int)value;
    }
}

/// <summary>How a password is stored.</summary>
public enum PasswordFormat
{
    Clear = 0,
    Hashed = 1,
    Encrypted = 2
}

/// <summary>
/// The initializers below give Hashed and SHA512 even when no setting is stored. nopCommerce's
/// class has no initializers and takes these values from stored settings.
/// </summary>
public class CustomerSettings : ISettings
{
    public bool UsernamesEnabled { get; set; }
    public PasswordFormat DefaultPasswordFormat { get; set; } = PasswordFormat.Hashed;
    public string HashedPasswordFormat { get; set; } = "SHA512";
}

public static class NopCustomerDefaults
{
    public static string AdministratorsRoleName => "Administrators";
    public static string RegisteredRoleName => "Registered";
    public static string GuestsRoleName => "Guests";
}
