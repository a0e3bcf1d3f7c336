/*
 * Sends push notifications by reading device tokens from the main database and passing one
 * notification per returned row to a named PushNotifications channel. Approval alerts read
 * DeviceTokensWithBadges_Approvals and go out on the "default" channel; whether args holds a
 * nonzero SubjectID picks the procedure's @Type. Alerts for parent inbox messages and corrected
 * assignments go out on the "parent" channel, with a multi-line body built from student details in
 * each row. SendPushNotificationToParent then writes back how many device rows it read. Each
 * method opens and closes its own connection, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.ServiceModel.Activation;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        #region AddSubject

        /// <summary>
        /// Tells approvers that message ID is waiting for approval, sending one notification per
        /// row the procedure returns. Unlike SendPushNotificationToInspector, it sets no Badge.
        /// </summary>
        public void sendPushApprovalNotification(int ID, Dictionary<string, object> args)
        {
            using (SqlConnection conn = Utils.getConnection(CONN_MAIN))
            {
                conn.Open();
                string sp = "DeviceTokensWithBadges_Approvals";
                SqlCommand cmd = new SqlCommand(sp, conn);
                // A CommandTimeout of 0 lets SqlCommand wait with no time limit.
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ID", ID));
                int subjectid = jsonObj.jsonObj.getInt(args, "SubjectID", 0);

                // A SubjectID that is missing or 0 selects "Announcement", and any other value
                // selects "SubjectMessage". For example, args holding SubjectID 12 sends @Type
                // "SubjectMessage".
                if (subjectid == 0)
                {
                    cmd.Parameters.Add(new SqlParameter("@Type", "Announcement"));
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter("@Type", "SubjectMessage"));
                }

                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    PushNotification not = new PushNotification();
                    not.Title = "New Message to Approve";
                    not.Message = jsonObj.jsonObj.getString(args, "Message", "");
                    // The payload carries the type and the message ID so the receiving app can
                    // tell what the alert refers to.
                    not.Data = new Dictionary<string, object>
                    {
                        { "Type", "Message" },
                        { "ID", ID }
                    };

                    PushDevice dev = new PushDevice();
                    // Platform and Token come from the current row, with an empty string passed to
                    // getString as the fallback.
                    dev.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform", ""));
                    dev.Token = jsonObj.jsonObj.getString(reader, "Token", "");
                    // Each row leads to its own send call. If a send throws, the loop ends, the
                    // remaining rows get nothing, and the using block still disposes the
                    // connection.
                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(not, dev, "default");
                }

                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Sends inbox notifications for message res to parent devices, counts the rows read, and
        /// stores that count through web_Update_MessageData.
        /// </summary>
        public void SendPushNotificationToParent(int res, Dictionary<string, object> args)
        {
            // Counts every row read, not confirmed deliveries.
            int CorrectCount = 0;
            // The connection is not in a using block, so the finally block disposes it. If
            // anything throws, the device count update is skipped.
            SqlConnection connPush = Utils.getConnection(CONN_MAIN);
            try
            {
                connPush.Open();

                SqlCommand cmdPush = new SqlCommand("web_Generate_PushParents", connPush);
                cmdPush.Parameters.Add(new SqlParameter("@MessageID", res));
                cmdPush.CommandType = CommandType.StoredProcedure;
                SqlDataReader readerPush = cmdPush.ExecuteReader();
                // When there are no rows, CorrectCount stays 0 and the count update below still
                // runs and records 0.
                if (readerPush.HasRows == true)
                {
                    while (readerPush.Read())
                    {
                        CorrectCount = CorrectCount + 1;
                        int InboxBadge = jsonObj.jsonObj.getInt(readerPush, "InboxBadge", 0);
                        int AnnouncementsBadge = jsonObj.jsonObj.getInt(readerPush, "AnnouncementsBadge", 0);

                        PushNotification not = new PushNotification();
                        // The caller's Message becomes the title, and the body is built from the
                        // row.
                        not.Title = jsonObj.jsonObj.getString(args, "Message", "");
                        not.Message = "";
                        // Each detail line is added only when its column is non-empty. For
                        // example, StudentName "A", an empty SchoolName and ClassName "5" give
                        // "Student: A", then "Class: 5", each ending in a newline. After that
                        // comes an empty line, then the Description.
                        if (jsonObj.jsonObj.getString(readerPush, "StudentName", "") != "") not.Message = not.Message + "Student: " + jsonObj.jsonObj.getString(readerPush, "StudentName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "SchoolName", "") != "") not.Message = not.Message + "School: " + jsonObj.jsonObj.getString(readerPush, "SchoolName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "StageName", "") != "") not.Message = not.Message + "Key Stage: " + jsonObj.jsonObj.getString(readerPush, "StageName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "ClassName", "") != "") not.Message = not.Message + "Class: " + jsonObj.jsonObj.getString(readerPush, "ClassName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "SectionName", "") != "") not.Message = not.Message + "Section: " + jsonObj.jsonObj.getString(readerPush, "SectionName", "") + Environment.NewLine;

                        not.Message = not.Message + Environment.NewLine + jsonObj.jsonObj.getString(args, "Description", "");
                        // The badge is the sum of both counts. For example, InboxBadge 3 and
                        // AnnouncementsBadge 2 give a badge of 5.
                        not.Badge = InboxBadge + AnnouncementsBadge;
                        // The same message id goes under three keys so the app can read it under
                        // any of them.
                        not.Data = new Dictionary<string, object>
                        {
                            { "NotificationID", res },
                            { "MessageID", res },
                            { "ID", res },
                            { "Type", "Inbox" }
                        };

                        PushDevice dev = new PushDevice();
                        dev.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", ""));
                        dev.Token = jsonObj.jsonObj.getString(readerPush, "Token", "");
                        PushNotifications.GetInstance("parent").SendPushNotificationToDevice(not, dev, "parent");
                    }
                }
                // Without MARS, SqlClient allows only one open reader per connection, so the
                // reader must close before the update command runs on the same connection.
                readerPush.Close();

                SqlCommand cmdDevices = new SqlCommand("web_Update_MessageData", connPush);
                cmdDevices.CommandType = CommandType.StoredProcedure;
                cmdDevices.Parameters.Add(new SqlParameter("@MessageID", res));
                cmdDevices.Parameters.Add(new SqlParameter("@DeviceCount", CorrectCount));
                // The scalar result is ignored; ExecuteScalar only runs the procedure.
                cmdDevices.ExecuteScalar();
                connPush.Close();
            }
            finally
            {
                if (connPush != null)
                {
                    connPush.Dispose();
                }
            }
        }

        /// <summary>
        /// Same approval flow as sendPushApprovalNotification, except that each notification also
        /// gets a badge count from the row.
        /// </summary>
        public void SendPushNotificationToInspector(int res, Dictionary<string, object> args)
        {
            using (SqlConnection conn = Utils.getConnection(CONN_MAIN))
            {
                conn.Open();
                string sp = "DeviceTokensWithBadges_Approvals";
                SqlCommand cmd = new SqlCommand(sp, conn);
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ID", res));
                int subjectid = jsonObj.jsonObj.getInt(args, "SubjectID", 0);

                if (subjectid == 0)
                {
                    cmd.Parameters.Add(new SqlParameter("@Type", "Announcement"));
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter("@Type", "SubjectMessage"));
                }

                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    PushNotification not = new PushNotification();
                    not.Title = "New Message to Approve";
                    not.Message = jsonObj.jsonObj.getString(args, "Message", "");
                    // The badge comes from the procedure's Badge column, and is 0 when getInt
                    // falls back to its default.
                    not.Badge = jsonObj.jsonObj.getInt(reader, "Badge", 0);
                    not.Data = new Dictionary<string, object>
                    {

                        { "Type", "Message" },
                        { "ID", res },
                    };

                    PushDevice dev = new PushDevice();
                    dev.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform", ""));
                    dev.Token = jsonObj.jsonObj.getString(reader, "Token", "");
                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(not, dev, "default");
                }

                reader.Close();
                conn.Close();
            }
        }

        #endregion

        #region Push Notification Assignment
        /// <summary>
        /// Tells parents and students that an assignment was corrected. It reaches devices linked
        /// to the student by either FatherID or StudentID.
        /// </summary>
        public void SendPushNotification_Assignment(Dictionary<string, object> Args)
        {
            using (SqlConnection connNotification = Utils.getConnection(CONN_MAIN))
            {
                connNotification.Open();
                // DISTINCT drops duplicate rows when a token matches through both join conditions
                // or through several student rows with the same selected values. A missing
                // StudentID in Args is sent as 0.
                string queryNotifications = @"
                                        SELECT DISTINCT DT.Token,DT.Platform,S.StudentName ,S.ClassName ,S.SectionName FROM DeviceTokens DT INNER JOIN web_vwStudents S ON DT.FatherID = S.FatherID 
                                        OR DT.StudentID = S.StudentID WHERE S.StudentID =@StudentID";
                SqlCommand cmdNotifications = new SqlCommand(queryNotifications, connNotification);
                cmdNotifications.CommandTimeout = 0;
                cmdNotifications.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Args, "StudentID", 0)));

                SqlDataReader readerNotifications = cmdNotifications.ExecuteReader();

                while (readerNotifications.Read())
                {
                    PushNotification not = new PushNotification();
                    not.Title = "Assignment Corrected";
                    not.Message = "Assignment (" + jsonObj.jsonObj.getString(Args, "Title", "") + ") has been corrected";
                    not.Data = new Dictionary<string, object>
                                    {
                                        { "Type", "Assignment" },
                                        { "ID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0) }
                                    };

                    PushDevice dev = new PushDevice();
                    // Adds the student and class from the row, and the subject from Args, below
                    // the corrected-assignment line.
                    not.Message = not.Message + Environment.NewLine + "Student : " + jsonObj.jsonObj.getString(readerNotifications, "StudentName", "") + Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName", "") + Environment.NewLine + "Subject: " + jsonObj.jsonObj.getString(Args, "SubjectName", "");
                    dev.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                    dev.Token = jsonObj.jsonObj.getString(readerNotifications, "Token", "");
                    // Uses the "parent" channel, as SendPushNotificationToParent does, rather than
                    // the "default" channel used for approvals.
                    PushNotifications.GetInstance("parent").SendPushNotificationToDevice(not, dev, "parent");
                }

                readerNotifications.Close();
                connNotification.Close();
            }
        }
        #endregion
    }
}
