/*
 * Starts the PrestaShop process once for the whole class and gives each test a fresh TestHost,
 * imports the process's customer data into it, and checks the resulting nopCommerce rows.
 * CustomerFixture finds the built PrestaShop project by walking up from the test output folder. It
 * reads that project's shop.json so tests can compare against the same rows the process serves,
 * and it waits until /api answers. Each test calls ImportAsync, which saves the store URL, the key
 * and any test-specific setting, then runs the chosen steps. The helpers then reach imported
 * entities through MigrationMap rows keyed by PrestaShop ids such as customers/2.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// One PrestaShop stand-in (stubs/Prestashop, built beside the tests) as a process for the customer tests; each
/// test imports into a new database.
/// </summary>
public sealed class CustomerFixture : IAsyncLifetime
{
    /// <summary>
    /// Kept so that DisposeAsync can kill the process tree started in InitializeAsync.
    /// </summary>
    private Process _process;

    public string BaseUrl { get; private set; }
    public JsonObject Data { get; private set; }
    /// <summary>
    /// Read from shop.json on every access; it fails if InitializeAsync has not run yet.
    /// </summary>
    public string Key => Data["key"]!.GetValue<string>();

    /// <summary>
    /// Returns the rows of one resource in shop.json as objects, for example Rows("customers"). A
    /// resource name the file lacks ends in a NullReferenceException, because the null-forgiving
    /// operators do not guard against it.
    /// </summary>
    public IList<JsonObject> Rows(string resource) => Data["resources"]![resource]!.AsArray().Select(row => row!.AsObject()).ToList();

    public async Task InitializeAsync()
    {
        // tests/bin/<configuration>/<framework>/ -> stubs/Prestashop/bin/<configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Walks up from the output folder until it finds a directory that holds stubs/Prestashop.
        // If no ancestor has one, root becomes null and the next FullName access throws.
        var root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "Prestashop")))
            root = root.Parent;
        // Reuses the last two folder names of the test output, the configuration and the target
        // framework. The PrestaShop build must therefore exist with the same pair, for example
        // bin/Debug/<framework>.
        var directory = Path.Combine(root.FullName, "stubs", "Prestashop", "bin", output.Parent!.Name, output.Name);
        Data = JsonNode.Parse(File.ReadAllText(Path.Combine(directory, "shop.json")))!.AsObject();
        BaseUrl = $"http://127.0.0.1:{TestHost.FreePort()}";

        // UseShellExecute must be false for standard output to be redirected.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in new[] { "PrestashopStandIn.dll", "--urls", BaseUrl, "--Logging:LogLevel:Default", "Warning" })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start);
        // The handler discards every line. Reading the output asynchronously keeps the redirected
        // pipe from filling up and blocking the child process.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();

        using var http = new HttpClient();
        // Polls /api until any HTTP response arrives, without checking its status. Connection
        // failures are retried every 100 ms while attempt is below 100, about ten seconds in all.
        // On attempt 100 the filter no longer matches and the exception propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetAsync(BaseUrl + "/api");
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public async Task DisposeAsync()
    {
        // Kills the whole process tree and waits for it to exit before releasing the handle.
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}

/// <summary>
/// xUnit shares one CustomerFixture across these tests, so the PrestaShop data is shared. Each test
/// starts its own TestHost, so no two tests share a database.
/// </summary>
public class CustomerTests(CustomerFixture fixture) : IClassFixture<CustomerFixture>
{
    /// <summary>Runs an import of the steps with the install settings changed by <paramref name="configure"/>.</summary>
    private async Task<MigrationRun> ImportAsync(TestHost host, Action<PrestashopMigrationSettings> configure, params MigrationStepType[] steps)
    {
        // Settings are loaded, changed and saved inside a scope, so the run reads the saved
        // values. configure may be null, which leaves the defaults apart from the URL and key.
        var settings = await host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.StoreUrl = fixture.BaseUrl + "/";
            settings.WebserviceKey = fixture.Key;
            configure?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
            return settings;
        });

        // ToOptionsJson turns the saved settings object into the options the run is created with.
        return await host.RunAsync(steps, settings.StoreUrl, MigrationSettingsService.ToOptionsJson(settings));
    }

    /// <summary>
    /// Returns null when no map has the id and throws if two maps share it. Ids take the form
    /// resource/number, such as groups/4.
    /// </summary>
    private static async Task<MigrationMap> MapAsync(TestHost host, string prestashopId) =>
        (await host.RowsAsync<MigrationMap>()).SingleOrDefault(map => map.PrestashopId == prestashopId);

    private static async Task<Customer> CustomerAsync(TestHost host, int psId)
    {
        // Throws if the map is missing, because map is then null, or if no customer has the mapped
        // id.
        var map = await MapAsync(host, $"customers/{psId}");
        return (await host.RowsAsync<Customer>()).Single(customer => customer.Id == map.NopEntityId);
    }

    /// <summary>
    /// Finds every entity carrying a generic attribute with the given key and joins it to maps on
    /// the nop id. The Customer filter then drops maps of other entity types that happen to share
    /// that id. The ids are sorted as strings, so customers/10 sorts before customers/2, matching
    /// the order the expected arrays are built in.
    /// </summary>
    private static async Task<string[]> AttributesAsync(TestHost host, string key) =>
        (await host.RowsAsync<GenericAttribute>()).Where(attribute => attribute.Key == key)
            .Join(await host.RowsAsync<MigrationMap>(), attribute => attribute.EntityId, map => map.NopEntityId, (_, map) => map)
            .Where(map => map.NopEntityName == nameof(Customer)).Select(map => map.PrestashopId).OrderBy(id => id).ToArray();

    [Fact]
    public async Task CustomerGroupsBecomeRolesAndTheDefaultGroupMapsOntoRegistered()
    {
        await using var host = await TestHost.StartAsync();

        // Only the CustomerGroups step runs, with default settings.
        var run = await ImportAsync(host, null, MigrationStepType.CustomerGroups);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var roles = await host.RowsAsync<CustomerRole>();
        // The role's system name is the plugin prefix followed by the PrestaShop group id, here 4.
        var wholesale = roles.Single(role => role.SystemName == PrestashopMigrationDefaults.GroupRoleSystemNamePrefix + "4");
        Assert.Equal("Wholesale", wholesale.Name);
        Assert.Equal((int)TaxDisplayType.ExcludingTax, wholesale.DefaultTaxDisplayTypeId);
        var customerGroup = await MapAsync(host, "groups/3");
        // Group 3 is mapped onto the existing Registered role rather than a new one, so
        // CreatedByPlugin is false.
        Assert.Equal((nameof(CustomerRole), false), (customerGroup.NopEntityName, customerGroup.CreatedByPlugin));
        Assert.Equal(roles.Single(role => role.SystemName == NopCustomerDefaults.RegisteredRoleName).Id, customerGroup.NopEntityId);
        // Group 4 maps onto the role the import created, so CreatedByPlugin is true.
        Assert.Equal((wholesale.Id, true), ((await MapAsync(host, "groups/4")).NopEntityId, (await MapAsync(host, "groups/4")).CreatedByPlugin));
        // the unidentified and guest groups are not roles
        Assert.Null(await MapAsync(host, "groups/1"));
        Assert.Null(await MapAsync(host, "groups/2"));
    }

    [Fact]
    public async Task CustomersAreImportedWithAddressesRolesAndNewsletterAndAnInvalidEmailIsReplaced()
    {
        await using var host = await TestHost.StartAsync();

        var run = await ImportAsync(host, null, MigrationStepType.CustomerGroups, MigrationStepType.Customers);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // Only customers not flagged deleted in shop.json are expected. On the nop side the count
        // takes non-system customers whose id is above 1.
        var shopCustomers = fixture.Rows("customers").Where(row => row["deleted"]!.ToString() == "0").ToList();
        var customers = (await host.RowsAsync<Customer>()).Where(customer => !customer.IsSystemAccount).ToList();
        Assert.Equal(shopCustomers.Count, customers.Count(customer => customer.Id > 1));

        var roleMappings = await host.RowsAsync<CustomerCustomerRoleMapping>();
        var roles = await host.RowsAsync<CustomerRole>();
        // Local function that returns the system names of a customer's roles, sorted so the
        // expected arrays can be written in a fixed order.
        string[] RolesOf(Customer customer) => roleMappings.Where(mapping => mapping.CustomerId == customer.Id)
            .Join(roles, mapping => mapping.CustomerRoleId, role => role.Id, (_, role) => role.SystemName).OrderBy(name => name).ToArray();
        var addressMappings = await host.RowsAsync<CustomerAddressMapping>();

        var marie = await CustomerAsync(host, 2);
        Assert.Equal(("marie.dupont@example.fr", "FR12123456789"), (marie.Email, marie.VatNumber));
        // Customer 2 is expected to hold the group-4 role and Registered, and nothing else.
        Assert.Equal(new[] { PrestashopMigrationDefaults.GroupRoleSystemNamePrefix + "4", NopCustomerDefaults.RegisteredRoleName }, RolesOf(marie));
        // her deleted address is left out
        Assert.Single(addressMappings, mapping => mapping.CustomerId == marie.Id);
        var john = await CustomerAsync(host, 1);
        // Customer 1 keeps both addresses, and its billing address is the one mapped from
        // addresses/1.
        Assert.Equal(2, addressMappings.Count(mapping => mapping.CustomerId == john.Id));
        Assert.Equal((await MapAsync(host, "addresses/1")).NopEntityId, john.BillingAddressId);
        // Lucas ordered as a guest: he stays a guest, without a password
        var lucas = await CustomerAsync(host, 3);
        // A guest keeps only the Guests role and gets no password row.
        Assert.Equal(new[] { NopCustomerDefaults.GuestsRoleName }, RolesOf(lucas));
        Assert.DoesNotContain(await host.RowsAsync<CustomerPassword>(), password => password.CustomerId == lucas.Id);

        var subscriptions = await host.RowsAsync<NewsLetterSubscription>();
        Assert.Equal(new[] { "emma.rossi@example.it", "john.smith@example.com" }, subscriptions.Select(subscription => subscription.Email).OrderBy(email => email));
        // The newsletter flag is read back from each customer's map, so it is stored whether or
        // not a subscription row exists. Customer 1 is true and customer 2 is false.
        Assert.True(CustomerMigrator.ReadNewsletterFlag(await MapAsync(host, "customers/1")));
        Assert.False(CustomerMigrator.ReadNewsletterFlag(await MapAsync(host, "customers/2")));

        var paul = await CustomerAsync(host, 6);
        // The replacement address is customer-<PrestaShop id>@ the placeholder domain. The
        // original address appears only in a Warning log keyed customers/6.
        Assert.Equal("customer-6@" + PrestashopMigrationDefaults.PlaceholderEmailDomain, paul.Email);
        Assert.Contains(await host.RowsAsync<MigrationLog>(), log => log.PrestashopId == "customers/6" && log.LogLevel == MigrationLogLevel.Warning
            && log.Message.Contains("Invalid email 'paul.durand@@example'"));
    }

    [Fact]
    public async Task AnAddressThePreExistingCustomerAlreadyHasStaysHis()
    {
        await using var host = await TestHost.StartAsync();
        // The first import creates customer 1 and its addresses together with their maps.
        await ImportAsync(host, null, MigrationStepType.Customers);
        // John and his addresses were in the store before the import: no map of them
        await host.WithScopeAsync(async provider =>
        {
            var maps = provider.GetRequiredService<IRepository<MigrationMap>>();
            // Removing these maps makes customer 1 and all addresses look as if they were in the
            // store before any import. The entities themselves stay.
            await maps.DeleteAsync(maps.Table.Where(map => map.PrestashopId == "customers/1" || map.PrestashopId.StartsWith("addresses/")).ToList());
            return 0;
        });

        // The second import must find and reuse the existing address instead of mapping it as new.
        await ImportAsync(host, null, MigrationStepType.Customers);

        var address = await MapAsync(host, "addresses/1");
        // addresses/1 now maps onto customer 1's existing billing address, with CreatedByPlugin
        // false.
        Assert.Equal(((await CustomerAsync(host, 1)).BillingAddressId, false), (address.NopEntityId, address.CreatedByPlugin));
    }

    [Fact]
    public async Task AllowInvalidEmailsKeepsTheInvalidEmail()
    {
        await using var host = await TestHost.StartAsync();

        // With AllowInvalidEmails set, the malformed address is stored unchanged, with no
        // placeholder.
        await ImportAsync(host, settings => settings.AllowInvalidEmails = true, MigrationStepType.Customers);

        Assert.Equal("paul.durand@@example", (await CustomerAsync(host, 6)).Email);
    }

    [Theory]
    [InlineData(PasswordMode.FixedPasswordFromSetting)]
    [InlineData(PasswordMode.RandomPasswordNoEmail)]
    public async Task PasswordsAreSetAsThePasswordModeSays(PasswordMode mode)
    {
        await using var host = await TestHost.StartAsync();

        await ImportAsync(host, settings =>
        {
            settings.PasswordMode = mode;
            // FixedPassword is set for both modes; only FixedPasswordFromSetting is expected to
            // use it.
            settings.FixedPassword = "Fixed-Secret-1";
        }, MigrationStepType.Customers);

        var john = await CustomerAsync(host, 1);
        var password = (await host.RowsAsync<CustomerPassword>()).Single(item => item.CustomerId == john.Id);
        // Hashes the fixed password with the stored salt and SHA512. Equality with the stored hash
        // shows whether that password was the one set.
        var hash = await host.WithScopeAsync(provider =>
            Task.FromResult(provider.GetRequiredService<IEncryptionService>().CreatePasswordHash("Fixed-Secret-1", password.PasswordSalt, "SHA512")));
        Assert.Equal(PasswordFormat.Hashed, password.PasswordFormat);
        Assert.Equal(mode == PasswordMode.FixedPasswordFromSetting, hash == password.Password);
        // Every mode except the fixed one must force a password change.
        Assert.Equal(mode != PasswordMode.FixedPasswordFromSetting, john.MustChangePassword);
        // Neither mode queues a password recovery.
        Assert.Empty(await AttributesAsync(host, PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute));
    }

    [Fact]
    public async Task PasswordRecoveryIsQueuedForCustomersWithOrdersAndSentInBatches()
    {
        await using var host = await TestHost.StartAsync();

        await ImportAsync(host, settings => settings.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery, MigrationStepType.Customers);

        // The expected set is every customer with an order in shop.json, minus guests, as sorted
        // distinct ids.
        var guests = fixture.Rows("customers").Where(row => row["is_guest"]!.ToString() == "1").Select(row => "customers/" + row["id"]).ToList();
        var withOrders = fixture.Rows("orders").Select(order => "customers/" + order["id_customer"]).Except(guests).Distinct().OrderBy(id => id).ToArray();
        Assert.Equal(withOrders, await AttributesAsync(host, PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute));

        // Each call runs in its own scope and passes a batch size. The tests expect it to return
        // how many recoveries it sent.
        Task<int> SendAsync(int batchSize) => host.WithScopeAsync(provider => provider.GetRequiredService<PasswordRecoveryService>().SendPendingAsync(batchSize));
        // A batch of 2 sends two recoveries, queues two emails and leaves the rest pending.
        Assert.Equal(2, await SendAsync(2));
        Assert.Equal(2, (await host.RowsAsync<QueuedEmail>()).Count);
        Assert.Equal(withOrders.Length - 2, (await AttributesAsync(host, PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute)).Length);

        // A batch of 100 sends all the remaining recoveries, and every pending attribute is
        // replaced by a sent one.
        Assert.Equal(withOrders.Length - 2, await SendAsync(100));
        Assert.Equal(withOrders, await AttributesAsync(host, PrestashopMigrationDefaults.PasswordRecoverySentAttribute));
        Assert.Empty(await AttributesAsync(host, PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute));
        // id[10..] strips the ten characters of "customers/". The queued emails must go to exactly
        // these customers' addresses.
        Assert.Equal((await Task.WhenAll(withOrders.Select(id => CustomerAsync(host, int.Parse(id[10..]))))).Select(customer => customer.Email).OrderBy(email => email),
            (await host.RowsAsync<QueuedEmail>()).Select(email => email.To).OrderBy(email => email));
    }
}
