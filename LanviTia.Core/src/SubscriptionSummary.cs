/*
 * Builds three display strings from an account and an optional device listing: a status label, a
 * device-usage line and an expiry line shown in the given zone with ru-RU formatting. The device
 * count is shown only when the listing agrees with the account. Otherwise only the limit is shown.
 */
namespace LanviTia.Core;

public sealed record SubscriptionSummary(string Status, string Devices, string Expiry)
{
    public static SubscriptionSummary Create(ServiceAccount account, ServiceDevices? devices, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(zone);
        // An approved account is expired when its stored expiry is at or before now. A null expiry
        // never expires.
        var expired = account.Status == "approved" && account.ExpiresAt is { } stored && stored <= now;
        var status = account.Status switch
        {
            "pending" => "Подписка не оформлена",
            "rejected" => "Доступ отклонён",
            "revoked" => "Доступ отозван",
            "approved" => expired ? "Срок подписки истёк" : "Подписка активна",
            _ => "Статус неизвестен"
        };
        var expiry = account.Status == "approved"
            ? account.ExpiresAt is { } instant
                ? TimeZoneInfo.ConvertTime(instant, zone).ToString("d MMMM yyyy, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " (местное время)"
                : "Бессрочно"
            : "Не указано";
        // Numeric status the device listing must carry for this account status. Unknown statuses
        // map to -1, which never matches a real listing.
        var expectedStatus = account.Status switch { "pending" => 0, "approved" => 1, "rejected" => 2, "revoked" => 3, _ => -1 };
        // Status, limit and expiry must all match the account, and exactly five slots must exist.
        // A slot counts only with both DeviceId and PublicKey set. For example, two such slots
        // with a limit of 3 give "2 из 3".
        var devicesText = devices is not null && devices.Status == expectedStatus &&
            devices.DeviceLimit == account.DeviceLimit && devices.ExpiresAt == account.ExpiresAt && devices.Slots.Count == 5
            ? $"{devices.Slots.Count(slot => !string.IsNullOrEmpty(slot.DeviceId) && !string.IsNullOrEmpty(slot.PublicKey))} из {account.DeviceLimit}"
            : $"Не удалось проверить · лимит {account.DeviceLimit}";
        return new SubscriptionSummary(status, devicesText, expiry);
    }
}
