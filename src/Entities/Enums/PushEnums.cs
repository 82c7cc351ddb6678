/*
 * Enumerations for push notification settings, each of which Json.NET writes as a string through
 * StringEnumConverter rather than as a number. In every enum except AwsSnsPlatform, each member
 * carries an EnumMember value, and that value, not the member name, is the text written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace VelnoFen.Worker.Entities.Enums;

/// <summary>
/// There are no EnumMember values here, so member names such as APNS_SANDBOX are written as they
/// are.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum AwsSnsPlatform
{
    GCM,
    APNS,
    APNS_SANDBOX
}

/// <summary>
/// Written in lower case, so HIGH serializes as "high".
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum NotificationPriority
{
    [EnumMember(Value = "min")]
    MIN,
    [EnumMember(Value = "low")]
    LOW,
    [EnumMember(Value = "default")]
    DEFAULT,
    [EnumMember(Value = "high")]
    HIGH,
    [EnumMember(Value = "max")]
    MAX
}

[JsonConverter(typeof(StringEnumConverter))]
public enum DeliveryPriority
{
    [EnumMember(Value = "normal")]
    NORMAL,
    [EnumMember(Value = "high")]
    HIGH
}

/// <summary>
/// The written strings are hyphenated lower case and differ from the member names. Renaming a
/// member therefore leaves its JSON unchanged, but editing a Value changes it.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ChannelType
{
    [EnumMember(Value = "hazard-alerts")]
    HAZARD_ALERTS,
    [EnumMember(Value = "interaction")]
    INTERACTION,
    [EnumMember(Value = "default")]
    DEFAULT,
    [EnumMember(Value = "notif-sound-notify")]
    NOTIF_SOUND_NOTIFY,
    [EnumMember(Value = "notif-sound-alert-1")]
    NOTIF_SOUND_ALERT_1,
    [EnumMember(Value = "notif-sound-alert-2")]
    NOTIF_SOUND_ALERT_2,
    [EnumMember(Value = "notif-sound-alert-3")]
    NOTIF_SOUND_ALERT_3,
    [EnumMember(Value = "notif-sound-soft-alert")]
    NOTIF_SOUND_SOFT_ALERT,
    [EnumMember(Value = "notif-sound-level-up")]
    NOTIF_SOUND_LEVEL_UP,
    [EnumMember(Value = "notif-sound-echo-alert")]
    NOTIF_SOUND_ECHO_ALERT,
    [EnumMember(Value = "notif-sound-attention")]
    NOTIF_SOUND_ATTENTION,
    [EnumMember(Value = "notif-sound-twinkle")]
    NOTIF_SOUND_TWNIKLE
}

/// <summary>
/// Each value matches its member name exactly, so the written text equals the name.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ApnsCategoryType
{
    [EnumMember(Value = "HAZARD_ACTION")]
    HAZARD_ACTION,
    [EnumMember(Value = "CHAT_REPLY")]
    CHAT_REPLY,
    [EnumMember(Value = "RICH_MEDIA_ACTION")]
    RICH_MEDIA_ACTION,
    [EnumMember(Value = "DEFAULT")]
    DEFAULT
}

/// <summary>
/// Each color is written as its hex string, so RED serializes as "#FF0000".
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum NotificationVisibilityColor
{
    [EnumMember(Value = "#FF0000")]
    RED,
    [EnumMember(Value = "#0000FF")]
    BLUE,
    [EnumMember(Value = "#00FF00")]
    GREEN
}

/// <summary>
/// Each member is written as a .wav file name, for example SOFT_ALERT as "soft_alert.wav".
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum SoundType
{
    [EnumMember(Value = "default.wav")]
    DEFAULT,
    [EnumMember(Value = "notify.wav")]
    NOTIFY,
    [EnumMember(Value = "attention.wav")]
    ATTENTION,
    [EnumMember(Value = "soft_alert.wav")]
    SOFT_ALERT,
    [EnumMember(Value = "alert_1.wav")]
    ALERT_1,
    [EnumMember(Value = "alert_2.wav")]
    ALERT_2,
    [EnumMember(Value = "alert_3.wav")]
    ALERT_3,
    [EnumMember(Value = "level_up.wav")]
    LEVEL_UP,
    [EnumMember(Value = "echo_alert.wav")]
    ECHO_ALERT,
    [EnumMember(Value = "twinkle.wav")]
    TWINKLE
}
