// Stand-in for the Plugin.LocalNotification package (the device's notifications), which is not served here.
// It keeps the scheduled requests, one per id, and tells whoever listens (the host) as each is scheduled.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.LocalNotification
{
    public enum NotificationCategoryType { None, Reminder, Email, Error }

    public class NotificationRequestSchedule
    {
        public DateTime? NotifyTime { get; set; }
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public NotificationCategoryType CategoryType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ReturningData { get; set; }
        public NotificationRequestSchedule Schedule { get; set; } = new NotificationRequestSchedule();
    }

    public class LocalNotificationCenter
    {
        public static LocalNotificationCenter Current { get; } = new LocalNotificationCenter();

        public Dictionary<int, NotificationRequest> Scheduled { get; } = new Dictionary<int, NotificationRequest>();

        public event Action<NotificationRequest> NotificationScheduled;

        public Task<bool> AreNotificationsEnabled() => Task.FromResult(true);

        public Task<bool> RequestNotificationPermission() => Task.FromResult(true);

        public Task<bool> Show(NotificationRequest request)
        {
            Scheduled[request.NotificationId] = request;
            NotificationScheduled?.Invoke(request);
            return Task.FromResult(true);
        }
    }
}
