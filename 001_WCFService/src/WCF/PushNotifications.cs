/*
 * Sends Firebase Cloud Messaging push notifications built from a PushNotification and addressed by
 * a PushDevice. GetInstance creates one named FirebaseApp per application name on first use, with
 * credentials from a JSON file under the Resources folder, and caches its FirebaseMessaging
 * client. The send methods later look that client up by the same name, so GetInstance must have
 * run for an appName before any send that uses it. SendPushNotificationToDevice builds a message
 * per platform, hands silent notifications to SendSilentPushNotificationToDevice, and follows each
 * Android send with a silent badge update. Sends block on the async call and return either the FCM
 * message id or an error text as a plain string.
 */
using System;
using System.Collections.Generic;
using WCF.Service;
using FirebaseAdmin.Messaging;

using Google.Apis.Auth.OAuth2;
using FirebaseAdmin;
using System.Web.Script.Serialization;

namespace WCF
{
    /// <summary>
    /// Delivery target: a platform and the FCM registration token to send to.
    /// </summary>
    public class PushDevice
    {
        public PLATFORMS Platform { get; set; }
        /// <summary>
        /// Compares case-insensitively against android, ios and web. Any other text yields UNKNOWN,
        /// and so does null, because its ToLower throws and the exception is swallowed.
        /// </summary>
        public static PLATFORMS GetPlatform(string platform)
        {
            try
            {
                if (platform.ToLower().Equals("android"))
                    return PLATFORMS.ANDROID;
                if (platform.ToLower().Equals("ios"))
                    return PLATFORMS.IOS;
                if (platform.ToLower().Equals("web"))
                    return PLATFORMS.WEB;
            }
            catch (Exception)
            { 
            }
            return PLATFORMS.UNKNOWN;
        }
        /// <summary>
        /// Defaults to empty, which the silent send rejects with a message instead of sending.
        /// </summary>
        public string Token { get; set; } = "";
    }

    public class PushNotification
    {
        public bool Silent { get; set; }
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public string Image { get; set; } = "";
        /// <summary>
        /// SendPushNotificationToDevice overwrites Icon before building any message, so this
        /// default never reaches sends made through that method.
        /// </summary>
        public string Icon { get; set; } = "fcm_push_icon";
        public bool UseDefaultSound { get; set; } = false;

        public string Color { get; set; } = "#FFFFFF";

        public string GroupKey { get; set; } = "";
        public int Badge { get; set; } = 0;

        /// <summary>
        /// Free-form payload, serialized to JSON into the data field named payload and also
        /// attached as APNs custom data.
        /// </summary>
        public Dictionary<string,object> Data { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A singleton pattern application
    /// </summary>
    public sealed class PushNotifications 
    {
        
        /// <summary>
        /// This property stores a set of instances related to different applications
        /// </summary>
        private static Dictionary<string, PushNotifications> instances = new Dictionary<string, PushNotifications>();
        /// <summary>
        /// FCM clients keyed by application name and filled together with instances. The send
        /// methods index it by their appName argument, not by the instance they are called on.
        /// </summary>
        private static Dictionary<string, FirebaseMessaging> messagingList = new Dictionary<string, FirebaseMessaging>();
        /// <summary>
        /// It gets the instance of this class. In case of the instance does not exist, it creates the new instance.
        /// </summary>
        /// <param name="appName">Name of application name. Different applications use different JSON files. Thus they connect to different FCM</param>
        /// <returns></returns>
        public static PushNotifications GetInstance(string appName = "default")
        {
            // Creation happens once per name, and later calls with the same name return the cached
            // instance.
            if (!instances.ContainsKey(appName))
            {
                // If the credential file is missing or unreadable, FromFile throws to the caller
                // before anything is cached for this name.
                FirebaseApp app = FirebaseApp.Create(new AppOptions
                {
                    Credential = GoogleCredential.FromFile(GetServiceAccountJSONFilePath(appName)).CreateScoped
                    (new[] { "https://www.googleapis.com/auth/firebase.messaging" })
                }, appName);

                messagingList[appName] = FirebaseMessaging.GetMessaging(app);
                instances[appName] = new PushNotifications();
            }
            return instances[appName];
        }

        /// <summary>
        /// Get path of FCM JSON file depending on application name
        /// </summary>
        /// <param name="appName">Name of application name. Different applications use different JSON files. Thus they connect to different FCM</param>
        /// <returns></returns>
        private static string GetServiceAccountJSONFilePath(string appName)
        {
            string resourceFile = "firebase-adminsdk.json";
            // Only parent has its own service-account file; every other name, including default,
            // uses firebase-adminsdk.json.
            switch (appName)
            {
                case "parent":
                    resourceFile = "firebase-adminsdk-parent.json";
                    break;
            }
            return getResourcePath(resourceFile);
        }

        private static string SerializePayload(Dictionary<string, object> payload)
        {
            // A null Data map serializes as {} instead of failing.
            if (payload == null) payload = new Dictionary<string, object>();
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raises the serializer's length limit so a large Data dictionary does not fail
            // serialization.
            js.MaxJsonLength = Int32.MaxValue;
            return js.Serialize(payload);
        }

        /// <summary>
        /// Builds the FCM data map, whose values must all be strings, hence the badge ToString and
        /// the whole Data map serialized into one JSON string under payload. Silent notifications
        /// carry only badge and payload. Others also carry title (LimitString 75), body and message
        /// (LimitString 150), image, icon, upper-cased color, sound and group_key.
        /// </summary>
        private static Dictionary<String, String> GetPayloadFromNotification(PushNotification pushNotification)
        {
            var info = new Dictionary<string, string>();

            if (!pushNotification.Silent)
            {
                info["title"] = Utils.LimitString(pushNotification.Title, 75);
                info["body"] = Utils.LimitString(pushNotification.Message, 150);
                info["message"] = Utils.LimitString(pushNotification.Message, 150);
                info["image"] = pushNotification.Image;
                info["icon"] = pushNotification.Icon;
                info["color"] = pushNotification.Color.ToUpper();
                info["sound"] = (pushNotification.UseDefaultSound ? "default" : "fcm_push_tone");
                info["group_key"] = pushNotification.GroupKey;
            }
            info["badge"] = pushNotification.Badge.ToString();
            info["payload"] = SerializePayload(pushNotification.Data);
            return info;
        }

        /// <summary>
        /// Flat variant that copies Data entries in as strings next to title and message, so a Data
        /// key named title or message replaces those; a null Data value throws on ToString.
        /// </summary>
        private static Dictionary<String, String> GetPayloadFromNotification_LEGACY(PushNotification pushNotification)
        {
            var info = new Dictionary<string, string>();
            info["title"] = Utils.LimitString(pushNotification.Title, 75);
            info["message"] = Utils.LimitString(pushNotification.Message, 150);

            foreach (string key in pushNotification.Data.Keys)
                info[key] = pushNotification.Data[key].ToString();
            
            return info;
        }

        /// <summary>
        /// Same map as the string variant, but with values typed as object.
        /// </summary>
        private static Dictionary<String, Object> GetPayloadFromNotification_LEGACY_IOS(PushNotification pushNotification)
        {
            var info = new Dictionary<string, object>();
            info["title"] = Utils.LimitString(pushNotification.Title, 75);
            info["message"] = Utils.LimitString(pushNotification.Message, 150);

            foreach (string key in pushNotification.Data.Keys)
                info[key] = pushNotification.Data[key].ToString();

            return info;
        }

        /// <summary>
        /// Send a push notification to a concrete device
        /// </summary>
        /// <param name="pushNotification">Push notification</param>
        /// <param name="pushDevice">Push device</param>
        /// <param name="appName">Name of application name. Different applications use different JSON files. Thus they connect to different FCM</param>
        /// <returns></returns>
        public string SendPushNotificationToDevice(PushNotification pushNotification, PushDevice pushDevice, string appName = "default")
        {
            // Changes the caller's notification object, so any later use of the same object sees
            // this icon.
            pushNotification.Icon = "/AppImages/Images/bySize/icon-128x128.png";
            // Built before the silent check; the silent path builds its own map and does not use
            // this one.
            var info = GetPayloadFromNotification(pushNotification);
            if (pushNotification.Silent)
            {
                return SendSilentPushNotificationToDevice(pushNotification, pushDevice, appName);
                
            }
            else
            {

                // The default message carries both an Android block and an APNs block plus
                // top-level data, so one message serves either platform. The Android sound name
                // ends in .mp3 and the iOS one in .caf.
                var message = new Message()
                {
                    Android = new AndroidConfig()
                    {
                        Notification = new AndroidNotification()
                        {
                            Title = Utils.LimitString(pushNotification.Title, 75),
                            Body = Utils.LimitString(pushNotification.Message, 150),
                            Color = pushNotification.Color,
                            Sound = (pushNotification.UseDefaultSound ? "default" : "fcm_push_tone.mp3"),
                        },
                        Data = info,
                        CollapseKey = pushNotification.GroupKey
                    }, //if platform was android
                    Apns = new ApnsConfig()
                    {
                        Aps = new Aps()
                        {
                            Alert = new ApsAlert()
                            {
                                Title = Utils.LimitString(pushNotification.Title, 75),
                                Body = Utils.LimitString(pushNotification.Message, 150),
                                LaunchImage = pushNotification.Image
                            },
                            Badge = pushNotification.Badge,
                            Sound = (pushNotification.UseDefaultSound ? "default" : "fcm_push_tone.caf"),
                            Category = pushNotification.GroupKey
                        },
                        CustomData = pushNotification.Data
                    }, //if platform was ios
                    Data = info
                };

                // Web devices get a replacement message with only data and Webpush data. The
                // *_text keys are added to the shared info map so the web client receives its
                // display fields as data.
                if(pushDevice != null && pushDevice.Platform.Equals(PLATFORMS.WEB))
                {
                    info["title_text"] = Utils.LimitString(pushNotification.Title, 75);
                    info["body_text"] = Utils.LimitString(pushNotification.Message, 150);
                    info["icon_text"] = pushNotification.Icon;
                    info["badge_text"] = pushNotification.Badge.ToString();

                    message = new Message()
                    {
                        Data = info,
                        Webpush = new WebpushConfig
                        {
                            Data = info,
                            Notification = null
                        }
                    };
                }

                //Because there is no device token, the notification will be sent to topic
                if (pushDevice == null)
                    message.Topic = "android";
                else
                    message.Token = pushDevice.Token;


                //Try to send notification
                try
                {
                    // Blocks until FCM answers. A missing messagingList entry for appName throws
                    // KeyNotFoundException here, and the catch below turns it into the returned
                    // text.
                    var messageId = messagingList[appName].SendAsync(message).GetAwaiter().GetResult();

                    //to send additional silent notification for Android 
                    if(pushDevice != null && pushDevice.Platform == PLATFORMS.ANDROID)
                    {
                        PushNotification silentNotification = new PushNotification();
                        silentNotification.Badge = pushNotification.Badge;
                        messageId = SendSilentPushNotificationToDevice(silentNotification, pushDevice, appName);
                    }

                    Utils.writeToNotificationLog("Sending notification result[success] " + messageId);
                    return messageId;
                }
                catch (Exception ex)
                {
                    Utils.writeToNotificationLog("Sending notification result[error] Platform (" + pushDevice?.Platform + "), Token (" + pushDevice?.Token + "): " + Environment.NewLine + ex.Message + Environment.NewLine);
                    // The caller gets the exception message in place of a message id, and both are
                    // plain strings.
                    return ex.Message;
                }
            }
        }

        public string SendSilentPushNotificationToDevice(PushNotification pushNotification, PushDevice pushDevice, string appName = "default")
        {
            // Runs before any null check on Token, so an Android device needs a non-null Token
            // here; tokens starting with APA are routed to the legacy method.
            if (pushDevice != null && pushDevice.Platform == PLATFORMS.ANDROID && pushDevice.Token.StartsWith("APA"))
            {
                //Legacy notification
                //don't use silent notification for android device with legacy notification
                return SendPushNotificationToDevice_LEGACY(pushNotification, pushDevice, appName);
            }
            // A null device skips this check and is sent to the topic below.
            if (pushDevice != null && string.IsNullOrEmpty(pushDevice.Token))
            {
                return "Token cannot be empty";
            }
            else
            {
                //additional properties to be passed with notification data
                var info = GetPayloadFromNotification(pushNotification);

                //forming the Message object
                Message message = new Message()
                {
                    Android = new AndroidConfig()
                    {
                        Data = info,
                    },
                    Apns = new ApnsConfig()
                    {
                        Aps = new Aps()
                        {
                            Badge = pushNotification.Badge,
                            CustomData = pushNotification.Data
                        },
                    }
                };

                // Web devices get a message with top-level data only.
                if (pushDevice != null && pushDevice.Platform.Equals(PLATFORMS.WEB))
                {
                    message = new Message()
                    {
                        Data = info
                    };
                }

                //Because there is no device, the notification will be sent to topic
                if (pushDevice == null)
                    message.Topic = "android";
                else
                    message.Token = pushDevice.Token;

                string messageId = "";
                //Try to send notification
                try
                {
                    messageId = messagingList[appName].SendAsync(message).GetAwaiter().GetResult();
                    // Both outcomes go to the error log, with success logging the message id.
                    Utils.writeToErrorLog(messageId, null);
                }
                catch (Exception ex)
                {
                    Utils.writeToErrorLog(ex.Message, null);
                    messageId = ex.Message;
                }
                return messageId;
            }
        }

        /// <summary>
        /// Send a push notification to a concrete device
        /// </summary>
        /// <param name="pushNotification">Push notification</param>
        /// <param name="pushDevice">Push device</param>
        /// <param name="appName">Name of application name. Different applications use different JSON files. Thus they connect to different FCM</param>
        /// <returns></returns>
        public string SendPushNotificationToDevice_LEGACY(PushNotification pushNotification, PushDevice pushDevice, string appName = "default")
        {

            // Sends nothing: returns Incorrect Token! for a null device, an empty string for an
            // empty or null token, and a fixed unavailability message otherwise.
            if (pushDevice == null)
            {
                return "Incorrect Token!";
            }
            else if (string.IsNullOrEmpty(pushDevice.Token))
            {
                return "";
            }
            else
            {
                return "Legacy notifications are not available!";
            }
        }

        /// <summary>
        /// To send a list of push notifications individually 
        /// </summary>
        /// <param name="pushNotification">Push notification</param>
        /// <param name="pushDevices">List of push devices</param>
        /// <param name="appName">Name of application name. Different applications use different JSON files. Thus they connect to different FCM</param>
        public void SendPushNotificationToDevices(PushNotification pushNotification, List<PushDevice> pushDevices, string appName = "default")
        {
            // Sends one at a time in list order and discards each result. FCM send errors are
            // caught inside the single-device call, so one failing token does not stop the rest. A
            // null entry is sent to the android topic, as SendPushNotificationToDevice does for a
            // null device.
            foreach (PushDevice pairTypeToken in pushDevices) {
                SendPushNotificationToDevice(pushNotification, pairTypeToken, appName);
            }
        }


        public void SendPushNotificationToDevices_LEGACY(PushNotification pushNotification, List<PushDevice> pushDevices, string appName = "default")
        {
            foreach (PushDevice pairTypeToken in pushDevices)
            {
                // Each call only returns a fixed text, so this loop delivers nothing.
                SendPushNotificationToDevice_LEGACY(pushNotification, pairTypeToken, appName);
            }
        }


        private static string getResourcePath(string resourceName)
        {
            // Service-account files are looked up in a Resources folder under the AppDomain base
            // directory.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory.ToString();
            return System.IO.Path.Combine(baseDirectory, "Resources", resourceName);
        }
    }
}
