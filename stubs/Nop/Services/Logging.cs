// Stand-in for nopCommerce (Nop.Services.Logging): the system log, stored in the database.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Services.Logging
{
    using Nop.Core.Domain.Logging;

    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// Every method here ignores the customer argument, unlike nopCommerce, whose logger also
        /// stores the customer, IP address and page URL with the entry.
        /// </summary>
        private Task InsertAsync(int level, string message, Exception exception) =>
            _logRepository.InsertAsync(new Log
            {
                LogLevelId = level,
                ShortMessage = message,
                FullMessage = exception?.ToString(),
                CreatedOnUtc = DateTime.UtcNow
            });

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(20, message, exception);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(30, message, exception);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(40, message, exception);
    }
}
