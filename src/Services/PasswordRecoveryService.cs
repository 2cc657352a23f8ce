using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Sends the password recovery emails queued by the customer import: imported customers carrying the pending
/// password recovery attribute get the email, a batch at a time.
/// </summary>
public class PasswordRecoveryService
{
    #region Fields

    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILogger _logger;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IWorkflowMessageService _workflowMessageService;

    #endregion

    #region Ctor

    public PasswordRecoveryService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILogger logger,
        IRepository<GenericAttribute> genericAttributeRepository,
        IWorkflowMessageService workflowMessageService)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _logger = logger;
        _genericAttributeRepository = genericAttributeRepository;
        _workflowMessageService = workflowMessageService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Queues the password recovery email of the next customers waiting for one. Each customer handled loses the
    /// pending attribute and gets the sent attribute: the UTC time when the email was queued, or the reason why it
    /// could not be.
    /// </summary>
    /// <param name="batchSize">The maximum number of customers handled.</param>
    /// <returns>The number of emails queued.</returns>
    public virtual async Task<int> SendPendingAsync(int batchSize)
    {
        var pendingKey = PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute;
        var pending = await _genericAttributeRepository.Table
            .Where(attribute => attribute.KeyGroup == nameof(Customer) && attribute.Key == pendingKey)
            .OrderBy(attribute => attribute.Id)
            .Take(batchSize)
            .ToListAsync();

        var sent = 0;
        foreach (var attribute in pending)
        {
            var customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);
            if (customer != null)
            {
                string error;
                try
                {
                    error = customer.Deleted || !CommonHelper.IsValidEmail(customer.Email)
                        ? "The customer is deleted or has no valid email."
                        : (await _workflowMessageService.SendCustomerPasswordRecoveryMessageAsync(customer, customer.LanguageId ?? 0)).Any()
                            ? null
                            : "No email was queued.";
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                }

                if (error == null)
                    sent++;
                else
                    await _logger.WarningAsync($"{PrestashopMigrationDefaults.SystemName}: no password recovery email for customer {customer.Id}: {error}", customer: customer);

                await _genericAttributeService.SaveAttributeAsync(customer, PrestashopMigrationDefaults.PasswordRecoverySentAttribute,
                    error == null ? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) : "Failed: " + error);
            }

            await _genericAttributeRepository.DeleteAsync(attribute);
        }

        return sent;
    }

    #endregion
}
