// Stand-in for nopCommerce (Nop.Services.Messages): notifications for the admin, kept in TempData
// for the request that shows them (the current one, or the next one after a redirect).
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>One notification; Encode false means the message is HTML.</summary>
public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; }
}

/// <summary>
/// This stub has only the three message methods; nopCommerce also offers a general notification by
/// type and an error notification built from an exception.
/// </summary>
public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);
    void ErrorNotification(string message, bool encode = true);
    void WarningNotification(string message, bool encode = true);
}

public class NotificationService : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    private void Add(NotifyType type, string message, bool encode)
    {
        var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
        var notifications = tempData.Peek(TempDataKey) is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json)
            : new List<NotifyData>();
        notifications.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[TempDataKey] = JsonSerializer.Serialize(notifications);
    }

    public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

    public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

    public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
}

public static class NotificationTempDataExtensions
{
    /// <summary>Takes the notifications for display (they are gone after this request).</summary>
    public static IList<NotifyData> GetNotifications(this ITempDataDictionary tempData) =>
        tempData[NotificationService.TempDataKey] is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json)
            : new List<NotifyData>();
}
