/*
 * Handles approval and deletion requests for messages, weekly plans, daily plans, assignments and
 * resources, and reports pending-approval counts for a teacher. Each public method follows the
 * same path: authenticate the session, parse the JSON argument string into a dictionary, run SQL
 * on a CONN_MAIN connection, fill a Response and serialize it to a stream with Utils.json. After a
 * successful update with Approved set to 1, the approve methods start a background thread. That
 * thread opens its own connection, reads one row per target device from a stored procedure and
 * sends one push notification per row. For plans, assignments and resources, a system parameter
 * must also enable notifications. The HTTP response is returned without waiting for that thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using WCF.Service.jsonObj;
using System.ServiceModel.Activation;
using System.Data;
using System.Runtime.Serialization.Json;
using System.Data.SqlClient;
using RestSharp;
using System.Security.Authentication;
using System.Web;
using System.Web.UI.WebControls;
using System.Security.Policy;
using Amazon.Runtime;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Deletes one message by ID and then removes its image file. The image path is read before
        /// the stored procedure runs, so it is still available once the procedure has done its
        /// work. A negative scalar from the procedure is treated as a failure code. Zero or a
        /// positive value is returned as Result.
        /// </summary>
        public Stream web_deleteMessage(string Args)
        {
            Response response = new Response();
            // Authentication comes before any parsing or database work. On failure, the session
            // error is written into the response and returned at once, so no SQL runs.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            // These are declared outside the try so the finally block can pass them to
            // Utils.disposeSQL whether or not an exception occurred. The reader is never assigned
            // in this method and stays null.
            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                using (dbConnection = Utils.getConnection(CONN_MAIN))
                {
                    string ImageURL = "";
                    // ISNULL turns a NULL column into an empty string, so a row with no image
                    // gives "" rather than DBNull.
                    SqlCommand cmdCheckImage = new SqlCommand("SELECT ISNULL(ImageURL, '') " +
                                "FROM  Messages WHERE ID = @ID", dbConnection);
                    cmdCheckImage.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    dbConnection.Open();
                    try
                    {
                        // If no row has this ID, ExecuteScalar returns null and ToString throws.
                        // The empty catch swallows that, ImageURL stays "", and no file deletion
                        // is attempted later.
                        ImageURL = cmdCheckImage.ExecuteScalar().ToString();
                    }
                    catch (Exception) { }
                    // The connection is closed here and reopened below for the stored procedure.
                    // The using block still disposes it at the end.
                    dbConnection.Close();

                    cmd = new SqlCommand("web_Delete_Messages", dbConnection);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The same ID key from args is read again, so the lookup and the delete always
                    // target the same row.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

					dbConnection.Open();
                    // The procedure's first column of the first row is parsed as an int. A null or
                    // non-numeric value throws and ends up in the outer catch with this method's
                    // error code.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
					dbConnection.Close();

                    // Only negative values count as failure. For example, -1 gives Error true,
                    // ErrorNumber -1 and the fixed text, while 0 is still reported as success with
                    // Result 0.
                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not delete message";
                    }
                    else
                    {
                        // The file is removed only after a non-negative result. Any IO failure is
                        // swallowed, so a successful database delete is still reported even if the
                        // file stays on disk.
                        try
                        {
                            if (!string.IsNullOrEmpty(ImageURL))
                            {
                                // ImageURL is converted by Utils.getWCFPath before File.Delete is
                                // called. Deletion is skipped when the lookup gave "".
                                File.Delete(Utils.getWCFPath(ImageURL));
                            }
                        }
                        catch (Exception) { }

                        response.Result = result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing, the int.Parse of the scalar, or SQL is reported
                // through Utils.handleException with this method's code.
                Utils.handleException(ex, "3-msg-001001", response);
            }
            finally
            {
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            // Success, failure and exception paths all return the serialized Response. The stream
            // is the method's only output.
            return Utils.json(response);
        }

        /// <summary>
        /// Sets the Approved flag of one WeeklyPlans row by ID. The affected-row count decides
        /// success. A notification is sent only when Approved is exactly 1 and
        /// EnableWeeklyPlanNotifications is true, so setting Approved to 0 updates the row without
        /// notifying anyone.
        /// </summary>
        public Stream web_approveWeeklyPlan(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            // This variable is captured and assigned by the background thread's lambda. The
            // finally block in this method does not pass it to disposeSQL.
            SqlCommand cmdNotifications = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (dbConnection = Utils.getConnection(CONN_MAIN))
                {
                    // One open connection serves the update. It is closed after the notification
                    // thread is started, not after that thread finishes.
                    dbConnection.Open();

                    cmd = new SqlCommand("UPDATE WeeklyPlans SET Approved = @Approved WHERE ID = @ID", dbConnection);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(args, "Approved")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    // ExecuteNonQuery returns the number of affected rows. The check result < 1
                    // treats an ID that matches no row (0 rows) as a failure and copies 0 into
                    // ErrorNumber.
                    int result = cmd.ExecuteNonQuery();
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not approve weekly plan";
                    }
                    else
                    {
                        response.Result = true;
                        // System parameters are read only after a successful update. Only the
                        // EnableWeeklyPlanNotifications flag is used from them.
                        var systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                        if (jsonObj.jsonObj.getInt(args, "Approved") == 1 && jsonObj.jsonObj.getBool(systemParameters, "EnableWeeklyPlanNotifications"))
                        {
                            // This outer try only covers creating and starting the thread. Errors
                            // inside the thread are handled within the lambda itself.
                            try
                            {
                                // The thread is started and never joined, so the response returns
                                // right after Start. The args dictionary is captured by the lambda
                                // and read later from that thread.
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    // Any exception inside the thread is swallowed here. A failed
                                    // query or send stops the remaining sends without any record.
                                    try
                                    {
                                    // The thread opens its own connection because the request's
                                    // connection is disposed when the outer using block ends,
                                    // which can happen before the thread uses it.
                                    using (SqlConnection dbConnectionNotifications = Utils.getConnection(CONN_MAIN))
                                    {
                                        dbConnectionNotifications.Open();
                                        {
                                            PushNotification notify = new PushNotification();
                                            notify.Title = "New Weekly Plan";
                                            notify.Message = "A new weekly plan has been added";
                                            // The payload carries a fixed NotificationID of 0
                                            // rather than the plan's ID.
                                            notify.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };
                                            string storedProcedureName = "web_DeviceTokensWithBadges";
                                            cmdNotifications = new SqlCommand(storedProcedureName, dbConnectionNotifications);
                                            // A CommandTimeout of 0 means no timeout. A slow
                                            // procedure keeps the background thread waiting rather
                                            // than failing.
                                            cmdNotifications.CommandTimeout = 0;
                                            cmdNotifications.CommandType = CommandType.StoredProcedure;
                                            // SchoolID, ClassID and SectionID come from the
                                            // request args, not from the updated row. The client
                                            // must send them together with ID and Approved.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID")));
                                            SqlDataReader readerNotifications = cmdNotifications.ExecuteReader();
                                            // baseMessage keeps the original text so that each
                                            // row's message is rebuilt from it. For example, the
                                            // second row produces the base text plus its own
                                            // School and Class lines, instead of adding them after
                                            // the first row's lines.
                                            string baseMessage = notify.Message;
                                            while (readerNotifications.Read())
                                            {
                                                // The same notify object is reused for every row.
                                                // Badge and Message are overwritten before each
                                                // send, while Title and Data stay fixed.
                                                notify.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge");
                                                notify.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName") + 
                                                    Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName");
                                                PushDevice device = new PushDevice();
                                                // The row's Platform string is mapped through
                                                // PushDevice.GetPlatform, and the Token column
                                                // identifies the device for the send.
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token"); ;
                                                // Notifications are sent one row at a time,
                                                // synchronously on this thread, through the
                                                // PushNotifications instance named "default".
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notify, device, "default");
                                            }
                                            // The reader is closed before the connection. If
                                            // anything above throws, neither line runs, and the
                                            // using block disposes the connection instead.
                                            readerNotifications.Close();
                                            dbConnectionNotifications.Close();
                                        }
                                    }
                                    }
                                    catch (Exception) { }
                                })).Start();
                            }
                            catch (Exception) { }
                        }
                    }
                    // This closes the request connection whether or not a thread was started. The
                    // thread works only on its own connection.
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures from parsing or the UPDATE are reported with this method's code.
                // Exceptions inside the thread never reach this catch.
                Utils.handleException(ex, "1-adm-001004", response);
            }
            finally
            {
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            return Utils.json(response);

        }

        /// <summary>
        /// Follows the same steps as web_approveWeeklyPlan but works on the DailyPlans table, with
        /// the EnableDailyPlanNotifications flag and daily-plan wording. Unlike the weekly version,
        /// errors inside the thread are written to the error log.
        /// </summary>
        public Stream web_approveDailyPlan(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            // Captured and assigned by the background lambda, like the command variable in the
            // weekly-plan method.
            SqlCommand cmdNotifications = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (dbConnection = Utils.getConnection(CONN_MAIN))
                {
                    dbConnection.Open();

                    // Only the ID identifies the row. The Approved value from args is written as
                    // given, so 0 can withdraw an earlier approval.
                    cmd = new SqlCommand("UPDATE DailyPlans SET Approved = @Approved WHERE ID = @ID", dbConnection);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(args, "Approved")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    int result = cmd.ExecuteNonQuery();
                    // An ID with no matching row gives 0 affected rows, and the method returns an
                    // error with ErrorNumber 0.
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not approve daily plan";
                    }
                    else
                    {
                        response.Result = true;
                        var systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                        // The notification is gated by both conditions: an Approved value of 2 or
                        // 0 never starts a thread, even when the flag is on.
                        if (jsonObj.jsonObj.getInt(args, "Approved") == 1 && jsonObj.jsonObj.getBool(systemParameters, "EnableDailyPlanNotifications"))
                        {
                            try
                            {
                                // The thread outlives the request. Its result is visible only
                                // through the error log, never through the response.
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    try
                                    {
                                    // A separate connection is needed because the request's
                                    // connection is disposed when its using block ends, possibly
                                    // while this thread is still running.
                                    using (SqlConnection dbConnectionNotifications = Utils.getConnection(CONN_MAIN))
                                    {
                                        dbConnectionNotifications.Open();
                                        {
                                            PushNotification notify = new PushNotification();
                                            notify.Title = "New Daily Plan";
                                            notify.Message = "A new daily plan has been added";
                                            notify.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };
                                            string storedProcedureName = "web_DeviceTokensWithBadges";
                                            // This uses the same web_DeviceTokensWithBadges
                                            // procedure and the same three filters as the
                                            // weekly-plan method.
                                            cmdNotifications = new SqlCommand(storedProcedureName, dbConnectionNotifications);
                                            cmdNotifications.CommandTimeout = 0;
                                            cmdNotifications.CommandType = CommandType.StoredProcedure;
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID")));
                                            SqlDataReader readerNotifications = cmdNotifications.ExecuteReader();
                                            // The base text is saved so each device row gets its
                                            // own School and Class lines appended to it, not to
                                            // the previous row's message.
                                            string baseMessage = notify.Message;
                                            while (readerNotifications.Read())
                                            {
                                                notify.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge");
                                                notify.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName") +
                                                    Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName");
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token"); ;
                                                // One device is sent to per row, in reader order,
                                                // before the next row is read.
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notify, device, "default");
                                            }
                                            readerNotifications.Close();
                                            dbConnectionNotifications.Close();
                                        }
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        // Only the exception message is logged, not the stack
                                        // trace. By this point the request has usually already
                                        // returned success.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                })).Start();
                            }
                            catch (Exception) { }
                        }
                    }
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                // Reports failures from the request thread only. Errors in the background thread
                // are handled by the inner catch.
                Utils.handleException(ex, "1-adm-001026", response);
            }
            finally
            {
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Approves an assignment and, when enabled, notifies devices chosen by
        /// web_DeviceTokensWithBadgesCustom. That procedure is filtered by school, class, section,
        /// subject, gender, religion, the item ID, a type code and a custom-students flag. The
        /// notification text includes the Title sent in args.
        /// </summary>
        public Stream web_approveAssignment(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            SqlCommand cmdNotifications = null;
            // The reader is declared at method level, so the lambda assigns this outer variable
            // instead of a local one.
            SqlDataReader readerNotifications = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (dbConnection = Utils.getConnection(CONN_MAIN))
                {
                    dbConnection.Open();

                    cmd = new SqlCommand("UPDATE Assignments SET Approved = @Approved WHERE ID = @ID", dbConnection);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(args, "Approved")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(args, "Title")));
                    // Success requires at least one affected row. The extra parameter added above
                    // does not change the count.
                    int result = cmd.ExecuteNonQuery();
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not approve assignment";
                    }
                    else
                    {
                        response.Result = true;
                        var systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                        // The EnableAssignmentNotifications system parameter gates this path
                        // together with Approved == 1.
                        if (jsonObj.jsonObj.getInt(args, "Approved") == 1 && jsonObj.jsonObj.getBool(systemParameters, "EnableAssignmentNotifications"))
                        {
                            try
                            {
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection dbConnectionNotifications = Utils.getConnection(CONN_MAIN))
                                    {
                                        dbConnectionNotifications.Open();
                                        {
                                            PushNotification notify = new PushNotification();
                                            notify.Title = "New Assignment";
                                            // The title is taken from the request, not from the
                                            // database, so the client must send it for the message
                                            // text to name the assignment.
                                            notify.Message = "A new assignment (" + jsonObj.jsonObj.getString(args, "Title") + ") has been added";
                                            notify.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };
                                            string storedProcedureName = "web_DeviceTokensWithBadgesCustom";
                                            cmdNotifications = new SqlCommand(storedProcedureName, dbConnectionNotifications);
                                            cmdNotifications.CommandTimeout = 0;
                                            cmdNotifications.CommandType = CommandType.StoredProcedure;
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(args, "SubjectID")));
                                            // GenderID has an explicit default of -1 when the key
                                            // is absent. The other ID filters use getInt without a
                                            // default.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(args, "GenderID", -1)));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(args, "ReligionID")));
                                            // ItemID passes the assignment's own ID to the
                                            // procedure, so it can consider which students the
                                            // item targets.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ItemID", jsonObj.jsonObj.getInt(args, "ID")));
                                            // TypeID is 2 here and 1 in web_approveResource. Along
                                            // with the notification wording and the gating flag,
                                            // it is the only difference between the two procedure
                                            // calls.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@TypeID", int.Parse("2")));
                                            // CustomStudents defaults to false when the key is
                                            // missing from args.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(args, "CustomStudents", false)));
                                            readerNotifications = cmdNotifications.ExecuteReader();
                                            // The base text already includes the assignment title.
                                            // Each row appends its School, Class and Subject lines
                                            // to that saved text.
                                            string baseMessage = notify.Message;
                                            while (readerNotifications.Read())
                                            {
                                                notify.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge");
                                                // Compared with the plan methods, this adds a
                                                // Subject line taken from the SubjectName column of
                                                // each row.
                                                notify.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName") +
                                                    Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName") + 
                                                    Environment.NewLine + "Subject: " + jsonObj.jsonObj.getString(readerNotifications, "SubjectName");
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token"); ;
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notify, device, "default");
                                            }
                                            readerNotifications.Close();
                                            dbConnectionNotifications.Close();
                                        }
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        // This logs the message of any exception thrown in the
                                        // thread, including failures of individual sends, which
                                        // also stop the remaining rows.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                })).Start();
                            }
                            catch (Exception) { }
                        }
                    }
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001005", response);
            }
            finally
            {
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Approves a resource using the same flow as web_approveAssignment. Here the gate is
        /// EnableResourceNotifications, the message is a fixed text without a title, and TypeID is
        /// 1.
        /// </summary>
        public Stream web_approveResource(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (dbConnection = Utils.getConnection(CONN_MAIN))
                {
                    dbConnection.Open();

                    // Only the Approved column of the Resources row with this ID changes.
                    cmd = new SqlCommand("UPDATE Resources SET Approved = @Approved WHERE ID = @ID", dbConnection);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(args, "Approved")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    int result = cmd.ExecuteNonQuery();
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not approve resource";
                    }
                    else
                    {
                        response.Result = true;

                        var systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                        // Both conditions must hold: Approved must be exactly 1 and the resource
                        // flag must be on in the system parameters.
                        if (jsonObj.jsonObj.getInt(args, "Approved") == 1 && jsonObj.jsonObj.getBool(systemParameters, "EnableResourceNotifications"))
                        {
                            try
                            {
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection dbConnectionNotifications = Utils.getConnection(CONN_MAIN))
                                    {
                                        dbConnectionNotifications.Open();
                                        {
                                            PushNotification notify = new PushNotification();
                                            notify.Title = "New Resource";
                                            notify.Message = "A new resource has been added";
                                            notify.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };
                                            // This uses the custom procedure with the same filter
                                            // set as assignments. Missing filter keys fall back to
                                            // getInt's defaults, except GenderID, which falls back
                                            // to -1.
                                            string storedProcedureName = "web_DeviceTokensWithBadgesCustom";
                                            cmdNotifications = new SqlCommand(storedProcedureName, dbConnectionNotifications);
                                            cmdNotifications.CommandTimeout = 0;
                                            cmdNotifications.CommandType = CommandType.StoredProcedure;
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(args, "SubjectID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(args, "GenderID", -1)));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(args, "ReligionID")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@ItemID", jsonObj.jsonObj.getInt(args, "ID")));
                                            // TypeID 1 is passed to the custom procedure for
                                            // resources.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@TypeID", int.Parse("1")));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(args, "CustomStudents", false)));
                                            readerNotifications = cmdNotifications.ExecuteReader();
                                            // Each device row rebuilds its message from this fixed
                                            // text plus its own School, Class and Subject lines.
                                            string baseMessage = notify.Message;
                                            while (readerNotifications.Read())
                                            {
                                                notify.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge");
                                                notify.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName") +
                                                    Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName") +
                                                    Environment.NewLine + "Subject: " + jsonObj.jsonObj.getString(readerNotifications, "SubjectName");
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token"); ;
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notify, device, "default");
                                            }
                                            readerNotifications.Close();
                                            dbConnectionNotifications.Close();
                                        }
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        // Exceptions inside the thread are logged by message only
                                        // and stop any sends still pending.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                })).Start();
                            }
                            catch (Exception) { }
                        }

                    }
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001006", response);
            }
            finally
            {
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Approves a message and, when Approved is 1, notifies parents' devices with no
        /// system-parameter gate. After the sends, it records how many device rows were processed
        /// through web_Update_MessageData.
        /// </summary>
        public Stream web_approveMessage(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            SqlDataReader readerNotifications = null;
            SqlCommand cmdNotifications = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (dbConnection = Utils.getConnection(CONN_MAIN))
                {
                    dbConnection.Open();

                    cmd = new SqlCommand("UPDATE Messages SET Approved = @Approved WHERE ID = @ID", dbConnection);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(args, "Approved")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID")));
                    // The affected-row count decides success just as in the other approve methods.
                    int res = cmd.ExecuteNonQuery();
                    if (res < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not approve message";
                    }
                    else
                    {
                        response.Result = true;
                        // Without braces, this if governs only the following try statement, so for
                        // any Approved value other than 1 no thread is started.
                        if (jsonObj.jsonObj.getInt(args, "Approved") == 1)
                        try
                        {
                            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                            {
                                // Any exception in the thread is swallowed. If a send throws, the
                                // remaining rows are skipped and the device-count update below
                                // never runs.
                                try
                                {
                                using (SqlConnection dbConnectionNotifications = Utils.getConnection(CONN_MAIN))
                                {
                                    dbConnectionNotifications.Open();
                                    {
                                        // web_Generate_PushParents is called with just the
                                        // MessageID. Each returned row describes one device, with
                                        // student, school, stage, class and section names and two
                                        // badge counts.
                                        cmdNotifications = new SqlCommand("web_Generate_PushParents", dbConnectionNotifications);
                                        cmdNotifications.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(args, "ID")));
                                        cmdNotifications.CommandType = CommandType.StoredProcedure;
                                        readerNotifications = cmdNotifications.ExecuteReader();
                                        // This counts the rows read. If HasRows is false, the
                                        // count stays 0 and 0 is still recorded below.
                                        int deviceCount = 0;
                                        if (readerNotifications.HasRows)
                                        {
                                            while (readerNotifications.Read())
                                            {
                                                deviceCount++;
                                                int InboxBadge = jsonObj.jsonObj.getInt(readerNotifications, "InboxBadge");
                                                int AnnouncementsBadge = jsonObj.jsonObj.getInt(readerNotifications, "AnnouncementsBadge");

                                                // A new notification is built for each row because
                                                // the body depends on that row's student and school
                                                // details.
                                                PushNotification notify = new PushNotification();
                                                notify.Title = jsonObj.jsonObj.getString(args, "Title");
                                                notify.Message = "";
                                                // Each label line is added only when its column is
                                                // non-empty. For example, StudentName "A",
                                                // SchoolName "", StageName "", ClassName "B" and
                                                // SectionName "" give "Student: A", then "Class: B",
                                                // then a blank line and the message body.
                                                if (jsonObj.jsonObj.getString(readerNotifications, "StudentName") != "")
                                                    notify.Message = notify.Message + "Student: " + jsonObj.jsonObj.getString(readerNotifications, "StudentName") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(readerNotifications, "SchoolName") != "")
                                                    notify.Message = notify.Message + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(readerNotifications, "StageName") != "")
                                                    notify.Message = notify.Message + "Key Stage: " + jsonObj.jsonObj.getString(readerNotifications, "StageName") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(readerNotifications, "ClassName") != "")
                                                    notify.Message = notify.Message + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(readerNotifications, "SectionName") != "")
                                                    notify.Message = notify.Message + "Section: " + jsonObj.jsonObj.getString(readerNotifications, "SectionName") + Environment.NewLine;
                                                // The message body from args always follows an extra
                                                // newline, even when no label lines were added.
                                                notify.Message = notify.Message + Environment.NewLine + jsonObj.jsonObj.getString(args, "Message");
                                                // The badge is the sum of the two counts. For
                                                // example, InboxBadge 2 and AnnouncementsBadge 3
                                                // send a badge of 5.
                                                notify.Badge = InboxBadge + AnnouncementsBadge;
                                                // NotificationID and MessageID both carry the
                                                // approved message's ID, unlike the plan methods,
                                                // which send 0.
                                                notify.Data = new Dictionary<string, object>() { { "NotificationID", jsonObj.jsonObj.getInt(args, "ID") }, { "MessageID", jsonObj.jsonObj.getInt(args, "ID") } };

                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token");
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notify, device, "default");
                                            }
                                        }
                                        // The reader is closed before the next command runs on the
                                        // same connection, since an open SqlDataReader normally
                                        // blocks other commands on that connection.
                                        readerNotifications.Close();
                                        // The variable is reassigned to a second command on the
                                        // same connection. The first command object is simply
                                        // replaced.
                                        cmdNotifications = new SqlCommand("web_Update_MessageData", dbConnectionNotifications);
                                        cmdNotifications.CommandType = CommandType.StoredProcedure;
                                        cmdNotifications.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(args, "ID")));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@DeviceCount", deviceCount));
                                        // ExecuteScalar is used only to run the procedure, and its
                                        // return value is ignored.
                                        cmdNotifications.ExecuteScalar();
                                        dbConnectionNotifications.Close();
                                    }
                                }
                                }
                                catch (Exception) { }
                            })).Start();

                        }
                        catch (Exception) { }
                    }
                    // This closes the request connection right after the thread starts. The count
                    // update happens later on the thread's own connection.
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001006", response);
            }
            finally
            {
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns approval badge counts for four item kinds, each obtained from getApprovalBadge
        /// with the same UserID and IsCoordinator values and a different kind key. No SQL objects
        /// are created directly in this method.
        /// </summary>
        public Stream web_teachers_getApprovalBadges(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            // The result dictionary becomes the Result object of the response when every count
            // parses.
            Dictionary<string, object> result = new Dictionary<string, object>();
            SqlConnection dbConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                // getApprovalBadge returns a string that int.Parse converts. A null or non-numeric
                // value throws, and the whole response becomes an error with no partial counts.
                result["Assignments"] = int.Parse(getApprovalBadge(jsonObj.jsonObj.getString(args, "UserID"), jsonObj.jsonObj.getBool(args, "IsCoordinator"), "Assignments"));
                result["WeeklyPlans"] = int.Parse(getApprovalBadge(jsonObj.jsonObj.getString(args, "UserID"), jsonObj.jsonObj.getBool(args, "IsCoordinator"), "WeeklyPlans"));
                result["DailyPlans"] = int.Parse(getApprovalBadge(jsonObj.jsonObj.getString(args, "UserID"), jsonObj.jsonObj.getBool(args, "IsCoordinator"), "DailyPlans"));
                result["Resources"] = int.Parse(getApprovalBadge(jsonObj.jsonObj.getString(args, "UserID"), jsonObj.jsonObj.getBool(args, "IsCoordinator"), "Resources"));
                // Messages is always reported as 0 without any query.
                result["Messages"] = 0;
                response.Result = result;
            }
            catch (Exception ex)
            {
                // Any exception from parsing args, getApprovalBadge or int.Parse is reported with
                // this method's code.
                Utils.handleException(ex, "1-tch-001003", response);
            }
            finally
            {
                // The three locals are still null here, since nothing in this method assigns them.
                Utils.disposeSQL(dbConnection, cmd, reader);
            }
            return Utils.json(response);
        }
    }
}
