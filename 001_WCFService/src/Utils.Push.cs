/*
 * Sends pushes to sets of devices chosen by SQL: each public method builds a PushNotification and
 * a query, and sendToDevices runs that query on the main connection and sends every returned row
 * as its own device through the default PushNotifications instance with the Firebase environment
 * from SystemParameters. Rows give Token and Platform, and InboxBadge becomes the badge of that
 * row's push. Send results and error text are appended to the log string passed in, and errors
 * also go to NotificationLog.txt.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    /// <summary>The push members of Utils: they send through PushNotifications (WCF/PushNotifications.cs).</summary>
    public static partial class Utils
    {
        /// <summary>
        /// Parameters are added under their keys, so each key must carry the @ prefix the query
        /// uses; an exception stops the loop, sends made before it stand, and its message is
        /// appended to log.
        /// </summary>
        private static void sendToDevices(string query, Dictionary<string, object> parameters, PushNotification notification, ref string log)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                using (conn = getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand(query, conn);
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        cmd.Parameters.Add(new SqlParameter(parameter.Key, parameter.Value));
                    }
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // One notification object is reused: the badge is overwritten before each
                        // send, so each device gets its own row's InboxBadge.
                        notification.Badge = reader.getInt("InboxBadge", 0);
                        PushDevice device = new PushDevice();
                        device.Platform = PushDevice.GetPlatform(reader.getString("Platform", ""));
                        device.Token = reader.getString("Token", "");
                        log += PushNotifications.GetInstance().SendPushNotificationToDevice(notification, device, SystemParameters.GetInstance().getFirebaseEnv()) + Environment.NewLine;
                    }
                }
            }
            catch (Exception ex)
            {
                log += ex.Message;
                writeToNotificationLog("Sending notification error: " + ex.Message);
            }
            finally
            {
                disposeSQL(conn, cmd, reader);
            }
        }

        /// <summary>Pushes a saved message (Message, Description of d) to the parents' devices; log gets the results.</summary>
        public static void sendMessageNotificationFirebase(Dictionary<string, object> d, string log)
        {
            PushNotification notification = new PushNotification();
            notification.Title = d.getString("Message", "");
            notification.Message = d.getString("Description", "");
            notification.Data = new Dictionary<string, object>() { { "Type", "Message" } };
            // Every DeviceTokens row with a FatherID above 0 gets the push, so the message reaches
            // all registered parent devices.
            sendToDevices("SELECT * FROM DeviceTokens WHERE FatherID > 0", new Dictionary<string, object>(), notification, ref log);
        }

        /// <summary>Tells the teachers' devices that a message (Message of d) waits for approval.</summary>
        public static void sendMessageNotificationTeacherFirebase(Dictionary<string, object> d, string log)
        {
            PushNotification notification = new PushNotification();
            notification.Title = "New Message to Approve";
            notification.Message = d.getString("Message", "");
            notification.Data = new Dictionary<string, object>() { { "Type", "Message" } };
            // The query aliases DeviceToken as Token and supplies '' as Platform so the rows fit
            // the reader in sendToDevices; rows with an empty token are left out.
            sendToDevices("SELECT DeviceToken AS Token, InboxBadge, '' AS Platform FROM TeacherDeviceTokens WHERE NOT DeviceToken = ''",
                new Dictionary<string, object>(), notification, ref log);
        }

        /// <summary>Pushes a notification to the devices of each student ID in userIDs; firebaseMessage gets the results.</summary>
        public static void sendUsersNotification(List<string> userIDs, string title, string description, string imageURL, string webURL,
            string applicationURL, string priority, string trackID, string trackType, Dictionary<string, string> customData, out string firebaseMessage)
        {
            firebaseMessage = "";
            PushNotification notification = new PushNotification();
            notification.Title = title;
            notification.Message = description;
            notification.Image = imageURL;
            notification.Data = new Dictionary<string, object>() {
                { "WebURL", webURL }, { "ApplicationURL", applicationURL }, { "Priority", priority }, { "TrackID", trackID }, { "TrackType", trackType } };
            // customData is applied after the built-in keys, so a custom "Priority" replaces the
            // priority argument.
            foreach (KeyValuePair<string, string> pair in customData)
            {
                notification.Data[pair.Key] = pair.Value;
            }
            foreach (string userID in userIDs)
            {
                // One query runs per ID, all sharing the notification and appending to
                // firebaseMessage; an empty userIDs sends nothing and leaves it "".
                sendToDevices("SELECT * FROM DeviceTokens WHERE StudentID = @StudentID", new Dictionary<string, object>() { { "@StudentID", userID } }, notification, ref firebaseMessage);
            }
        }
    }
}
