// Stand-in for FirebaseAdmin and FirebaseAdmin.Messaging (Firebase Cloud Messaging), which no
// registry serves here. It has only what PushNotifications uses and reaches no service: sending a
// message that names a token or a topic returns, as a sent message does, an id of its own:
// "projects/<app name>/messages/<new id>".
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin
{
    public class AppOptions
    {
        public GoogleCredential Credential { get; set; }
    }

    public class FirebaseApp
    {
        internal string Name { get; private set; }

        /// <summary>
        /// The options, and so the credential, are ignored, and the same name can be used again,
        /// unlike FirebaseAdmin, which throws when an app of that name already exists.
        /// </summary>
        public static FirebaseApp Create(AppOptions options, string name)
        {
            return new FirebaseApp { Name = name };
        }
    }
}

namespace FirebaseAdmin.Messaging
{
    public class FirebaseMessaging
    {
        FirebaseApp app;

        public static FirebaseMessaging GetMessaging(FirebaseApp app)
        {
            return new FirebaseMessaging { app = app };
        }

        public Task<string> SendAsync(Message message)
        {
            // Only a message with neither target is rejected, whereas FirebaseAdmin also rejects a
            // message that names both a token and a topic.
            if (string.IsNullOrEmpty(message.Token) && string.IsNullOrEmpty(message.Topic))
            {
                throw new ArgumentException("The message names no token and no topic to send it to");
            }
            return Task.FromResult("projects/" + app.Name + "/messages/" + Guid.NewGuid().ToString("N"));
        }
    }

    public class Message
    {
        public string Token { get; set; }
        public string Topic { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public AndroidConfig Android { get; set; }
        public ApnsConfig Apns { get; set; }
        public WebpushConfig Webpush { get; set; }
    }

    public class AndroidConfig
    {
        public string CollapseKey { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public AndroidNotification Notification { get; set; }
    }

    public class AndroidNotification
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Color { get; set; }
        public string Sound { get; set; }
    }

    public class ApnsConfig
    {
        public Aps Aps { get; set; }
        public IDictionary<string, object> CustomData { get; set; }
    }

    public class Aps
    {
        public ApsAlert Alert { get; set; }
        public int Badge { get; set; }
        public string Sound { get; set; }
        public string Category { get; set; }
        public IDictionary<string, object> CustomData { get; set; }
    }

    public class ApsAlert
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string LaunchImage { get; set; }
    }

    public class WebpushConfig
    {
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public object Notification { get; set; }
    }
}
