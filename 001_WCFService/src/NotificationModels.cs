using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace WCF.Service
{
    /// <summary>
    /// An Android push message of the assignment notifications: Data holds the message's fields
    /// (Aname, Ename, Amessage, Emessage, InboxBadge, ...), NotificationData the JSON text of the
    /// ModelNotificationData that the app opens.
    /// </summary>
    public class AndroidMessageData
    {
        public JContainer Data { get; set; }
        public string NotificationData { get; set; } = "";
    }

    /// <summary>
    /// The notification that a push carries: DataContractJsonSerializer writes each key of the
    /// dictionary as a member of one JSON object (nested dictionaries as nested objects).
    /// </summary>
    [Serializable]
    [KnownType(typeof(ModelNotification)), KnownType(typeof(object[]))]
    public class ModelNotification : ISerializable
    {
        private readonly Dictionary<string, object> values;

        public ModelNotification(Dictionary<string, object> values) { this.values = values; }

        protected ModelNotification(SerializationInfo info, StreamingContext context)
        {
            values = new Dictionary<string, object>();
            foreach (SerializationEntry entry in info) values[entry.Name] = entry.Value;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (KeyValuePair<string, object> pair in values)
            {
                object value = pair.Value;
                if (value is Dictionary<string, object> dict) value = new ModelNotification(dict);
                else if (value is List<object> list) value = list.ToArray();
                info.AddValue(pair.Key, value);
            }
        }
    }

    /// <summary>The data of a notification (NotificationJson, MobileDaily, Mail, ...), written like ModelNotification.</summary>
    [Serializable]
    public class ModelNotificationData : ModelNotification
    {
        public ModelNotificationData(Dictionary<string, object> values) : base(values) { }
        protected ModelNotificationData(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>The app command (web.dl.CommandB) that shows a notification's Body, written like ModelNotification.</summary>
    [Serializable]
    public class ModelCommandB : ModelNotification
    {
        public ModelCommandB(Dictionary<string, object> values) : base(values) { }
        protected ModelCommandB(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
