/*
 * Delivery channels with explicit numbers; no member uses the value 2.
 */
namespace VelnoFen.Worker.Entities.Enums
{
    public enum NotificationChannel
    {
        Email = 0,
        Sms = 1,
        Whatsapp = 3,
        Push = 4,
    }
}
