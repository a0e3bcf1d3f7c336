/*
 * Serves the approval side of the teacher greeting service: counting items that still await
 * approval for a user, and recording approval or rejection of assignments, resources and weekly
 * plans. Badge counts come from private helpers that choose a SQL count query by item type and
 * return the number as a string; the public mobile endpoint calls its helper once per category and
 * parses each result into an integer. Approve and reject endpoints parse the JSON Args, run a
 * parameterised UPDATE on a connection from Utils.getConnection(CONN_MAIN), and report the outcome
 * in a Response serialised by Utils.json. Approving a resource or weekly plan can also start a
 * background thread that looks up device tokens on its own connection and sends parent push
 * notifications without the request waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Threading;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {

        /// <summary>
        /// Returns the number of unapproved items of one type visible to userID, as a string.
        /// isCoordinator picks between coordinator views filtered by UserID and teacher queries
        /// filtered by Teacher_Rights; type must be one of Assignments, WeeklyPlans, Resources or
        /// DailyPlans. Any exception inside is caught and discarded, so the caller then receives an
        /// empty string rather than a number.
        /// </summary>
        private String getApprovalBadge(String userID, bool isCoordinator, String type)
        
        {

            Dictionary<String, Object> item = null;

            // Starts empty and keeps that value if the query fails, so callers that parse the
            // result must handle an empty string.
            String TotalBadge = "";

            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;

            try
            {

                // The using block disposes the connection when the method leaves it, including
                // when an exception jumps to the catch below.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    

                    // Stays empty when type matches none of the four names, and executing an empty
                    // command text throws, which the catch turns into an empty result.
                    String query = "";
                    

                    // Coordinators read views that already carry a UserID column; teachers are
                    // matched against their Teacher_Rights rows instead.
                    if (isCoordinator){

                        if (type.Equals("Assignments"))
                        {

                            // ISNULL(Approved, 0) = 0 treats both a null and a zero Approved value
                            // as pending.
                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM  web_vwAssignments_Coordinator  Where ISNULL(Approved, 0) =0  and UserID=@UserID";

                        }
                        else if (type.Equals("WeeklyPlans"))
                        {

                            // Plan views carry their own Rights column, so only rows where the
                            // user holds right '1' are counted.
                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwWeeklyPlans_Coordinators Where ISNULL(Approved, 0) =0  
                                  AND UserID=@UserID AND Rights='1'";

                        }
                        else if (type.Equals("Resources"))
                        {

                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge  FROM web_vwResources_Coordinator  Where ISNULL(Approved, 0) =0  and UserID=@UserID";

                        }
                        else if (type.Equals("DailyPlans"))
                        {

                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwDailyPlans_Coordinators Where ISNULL(Approved, 0) =0  
                                  AND UserID=@UserID AND Rights='1'";

                        }

                    }
                    else
                    {

                        // Teacher counts for assignments and resources test each of subject,
                        // section, class and school against Teacher_Rights separately.
                        if (type.Equals("Assignments"))
                        {

                            // Each IN clause is independent, so an item counts when every one of
                            // its four keys appears in some rights row of the user, not
                            // necessarily the same row. For example, rights rows (subject 5, class
                            // 1) and (subject 7, class 2) let an assignment with subject 5 and
                            // class 2 through.
                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwAssignments Where ISNULL(Approved, 0) =0 
                                AND SubjectID IN (SELECT DISTINCT SubjectMID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1') 
                                AND SectionID IN (SELECT DISTINCT MainSectionID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')
                                AND ClassID IN (SELECT DISTINCT ClassID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')
                                AND SchoolID IN (SELECT DISTINCT SchoolID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')";

                        }
                        else if (type.Equals("WeeklyPlans"))
                        {

                            // Teacher weekly and daily plans use dedicated views that are filtered
                            // like the coordinator ones, by UserID and Rights = '1'.
                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwWeeklyPlans_Teachers Where ISNULL(Approved, 0) =0  
                                  AND UserID=@UserID AND Rights='1'";

                        }
                        else if (type.Equals("DailyPlans"))
                        {

                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwDailyPlans_Teachers Where ISNULL(Approved, 0) =0  
                                  AND UserID=@UserID AND Rights='1'";

                        }
                        else if (type.Equals("Resources"))
                        {

                            // Same four independent rights checks as the assignment count, applied
                            // to the resources view.
                            query = @"SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwResources Where ISNULL(Approved, 0) =0 
                                AND SubjectID IN (SELECT DISTINCT SubjectMID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1') 
                                AND SectionID IN (SELECT DISTINCT MainSectionID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')
                                AND ClassID IN (SELECT DISTINCT ClassID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')
                                AND SchoolID IN (SELECT DISTINCT SchoolID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')";

                        } 

                    }

                    

                    conn.Open();

                    cmd = new SqlCommand(query, conn);

                    // The same @UserID parameter serves every occurrence in the query text,
                    // including all four subqueries of the teacher branches.
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));


                    reader = cmd.ExecuteReader();

                    // An aggregate COUNT without GROUP BY yields one row, so the else branch only
                    // runs if the reader comes back with no rows at all.
                    if (reader.HasRows)

                    {

                        // Keeps the value of the last row read; with a single aggregate row that
                        // is the count itself.
                        while (reader.Read())

                        {

                            item = new Dictionary<string, object>();

                            // Reads the column through the jsonObj helper with an empty string as
                            // its default.
                            TotalBadge = jsonObj.jsonObj.getString(reader, "TotalBadge", "");

                        }

                    }

                    else

                    {

                        TotalBadge = "0";

                    }

                    reader.Close();

                    conn.Close();

                }

            }

            catch (Exception)

            {



            }

            // Returns the count text, "0" when no row came back, or an empty string after a
            // swallowed exception.
            return TotalBadge;
            


        }

        /// <summary>
        /// Mobile endpoint returning pending-approval counts for the UserID in Args, as integers
        /// under the keys Assignments, WeeklyPlans, AdvancedWeeklyPlans, Resources and Messages.
        /// Each category runs its own query on its own connection through getMobileApprovalBadge,
        /// in the order listed.
        /// </summary>
        public Stream getMobileApprovalBadges(string Args)
        {

            Response res = new Response();

            Dictionary<String, Object> results = new Dictionary<String, Object>();

            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;

            try
            {

                // Args is JSON text; UserID is read from it afresh for each category and defaults
                // to an empty string when absent.
                Dictionary<String, Object> myargs = Utils.parseObject(Args);

                // int.Parse throws on the empty string that getMobileApprovalBadge returns after a
                // failed query, so one failing category sends the whole call to the catch and no
                // counts are returned.
                results["Assignments"] = int.Parse(getMobileApprovalBadge(jsonObj.jsonObj.getString(myargs, "UserID", ""), "Assignments"));

                results["WeeklyPlans"] = int.Parse(getMobileApprovalBadge(jsonObj.jsonObj.getString(myargs, "UserID", ""), "WeeklyPlans"));

                // Advanced weekly plans are counted apart from standard ones, which the
                // WeeklyPlans query limits to TypeID 0.
                results["AdvancedWeeklyPlans"] = int.Parse(getMobileApprovalBadge(jsonObj.jsonObj.getString(myargs, "UserID", ""), "AdvancedWeeklyPlans"));

                results["Resources"] = int.Parse(getMobileApprovalBadge(jsonObj.jsonObj.getString(myargs, "UserID", ""), "Resources"));

                // Messages uses a query that is always filtered by coordinator rights, as the
                // helper has no teacher branch.
                results["Messages"] = int.Parse(getMobileApprovalBadge(jsonObj.jsonObj.getString(myargs, "UserID", ""), "Messages"));


                // The dictionary is attached only after all five counts parsed successfully.
                res.Result = results;


            }
            catch (Exception ex)
            {

                // Utils.handleException receives the exception, an error code string and the
                // response to fill in.
                Utils.handleException(ex, "4-aprvl-000004", res);

            }

            finally
            {

                Utils.disposeSQL(conn, cmd, reader);

            }



            // The Response, successful or marked by handleException, is serialised by Utils.json
            // into the returned stream.
            return Utils.json(res);

        }

        /// <summary>
        /// Coordinator-only variant of getApprovalBadge used by the mobile endpoint. Recognised
        /// types are Assignments, WeeklyPlans, Resources, AdvancedWeeklyPlans and Messages; any
        /// other leaves the query empty, execution throws, and the swallowed exception yields an
        /// empty string.
        /// </summary>
        private String getMobileApprovalBadge(String userID, String type)

        {

            Dictionary<String, Object> item = null;

            String TotalBadge = "";

            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;

            try
            {

                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    String query = "";


                    if (type.Equals("Assignments"))
                    {

                        // COUNT(DISTINCT ID) counts an assignment once even when the view repeats
                        // it on several rows for the same user.
                        query = @"SELECT ISNULL(COUNT(DISTINCT ID),0) AS TotalBadge FROM  web_vwAssignments_Coordinator  Where ISNULL(Approved, 0) =0  and UserID=@UserID";

                    }
                    else if (type.Equals("WeeklyPlans"))
                    {

                        // TypeID = 0 restricts this count to standard plans so they are not also
                        // counted under AdvancedWeeklyPlans.
                        query = @"SELECT ISNULL(COUNT(DISTINCT ID),0) AS TotalBadge FROM web_vwWeeklyPlans_Coordinators Where ISNULL(Approved, 0) =0  
                                  AND UserID=@UserID AND Rights='1' AND TypeID = 0";

                    }
                    else if (type.Equals("Resources"))
                    {

                        // Resources are counted per distinct ID, like assignments.
                        query = @"SELECT ISNULL(COUNT(DISTINCT ID),0) AS TotalBadge  FROM web_vwResources_Coordinator Where ISNULL(Approved, 0) = 0  and UserID=@UserID";
                    }
                    else if (type.Equals("AdvancedWeeklyPlans"))
                    {

                        // Counts distinct WeeklyPlanID values, and only plans whose
                        // WeeklyPlanStatus is not 0 are included.
                        query = @"SELECT ISNULL(COUNT(DISTINCT WeeklyPlanID),0) AS TotalBadge FROM web_vwUnapprovedAdvancedWeeklyPlans 
                                    WHERE UserID = @UserID AND ISNULL(Approved, 0) = 0 AND WeeklyPlanStatus <> 0";

                    }
                    else if (type.Equals("Messages"))
                    {

                        // Counts pending, active messages from two sets merged by UNION:
                        // non-subject messages reached through their keystages and the
                        // coordinator's keystage rights, and messages whose subject is among the
                        // coordinator's SubjectMID rights. Because IsParentMessage = 1 makes both
                        // join conditions true, a parent message passes the first set whenever the
                        // user has any Coordinator_Rights row. UNION drops duplicate rows, so a
                        // message matched by both sets is counted once.
                        query = @"SELECT COUNT(*) AS TotalBadge
                                FROM (
                                    SELECT DISTINCT m.*, Teachers.Code AS TeacherCode, Teachers.Name AS TeacherName,
                                    sub.AName AS SubjectName
                                    FROM Messages m
                                    INNER JOIN MessagesKeystages mk
                                        ON (m.ID = mk.MessageID OR m.IsParentMessage = 1)
                                    INNER JOIN Coordinator_Rights t
                                        ON (mk.KeystageID = t.KeyStageID OR m.IsParentMessage = 1)
                                    LEFT OUTER JOIN Teachers ON m.TeacherID = Teachers.ID
                                    LEFT OUTER JOIN Subjects sub ON m.SubjectID = sub.ID
                                    WHERE m.IsActive = 1 
                                      AND t.UserID = @UserID
                                      AND ISNULL(m.Approved,0) = 0 
                                      AND m.IsSubjectMessage = 0

                                    UNION

                                    SELECT DISTINCT m.*, Teachers.Code AS TeacherCode, Teachers.Name AS TeacherName,
                                                    sub.AName AS SubjectName
                                    FROM Messages m
                                    INNER JOIN Coordinator_Rights t ON (m.SubjectID = t.SubjectMID)
                                    LEFT OUTER JOIN Teachers ON m.TeacherID = Teachers.ID
                                    LEFT OUTER JOIN Subjects sub ON m.SubjectID = sub.ID
                                    WHERE m.IsActive = 1 
                                      AND t.UserID = @UserID
                                      AND ISNULL(m.Approved,0) = 0
                                ) AS m";


                    }

                    // The connection opens only after the query text is chosen, so each category
                    // call holds a connection just for its own count.
                    conn.Open();

                    cmd = new SqlCommand(query, conn);

                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));


                    reader = cmd.ExecuteReader();

                    // With one aggregate row the else branch is reached only if no row is
                    // returned.
                    if (reader.HasRows)

                    {

                        while (reader.Read())

                        {

                            item = new Dictionary<string, object>();

                            // Unlike getApprovalBadge, the column is converted with ToString
                            // directly on the reader value.
                            TotalBadge = reader["TotalBadge"].ToString();

                        }

                    }

                    else

                    {

                        // Stands in when the reader has no rows, so the caller still gets a
                        // parseable number.
                        TotalBadge = "0";

                    }

                    reader.Close();

                    conn.Close();

                }

            }

            catch (Exception)

            {



            }

            // Returns the count text, "0" for no rows, or an empty string when the query could not
            // run.
            return TotalBadge;



        }

        /// <summary>
        /// Writes the Approved value and RejectionReason supplied in Args to the assignment with
        /// the given ID; Approved is taken from the caller rather than fixed here. Returns true on
        /// success, or an error response when no row was updated.
        /// </summary>
        public Stream web_rejectAssignment(string Args)

        {


            Response res = new Response();


            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;


            SqlCommand cmdClasses = null;

            SqlDataReader readerClasses = null;

            try

            {

                Dictionary<String, Object> myargs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    conn.Open();

                    // A single UPDATE by primary key; no other table is touched when an assignment
                    // is rejected.
                    cmd = new SqlCommand("UPDATE Assignments SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID", conn);

                    // Approved defaults to 0 and RejectionReason to an empty string when missing
                    // from Args.
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(myargs, "Approved", 0)));                  
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(myargs, "RejectionReason", "")));

                    // ID defaults to 0 when absent from Args.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(myargs, "ID", 0)));


                    // ExecuteNonQuery returns the number of rows the UPDATE changed, so r is 0
                    // when no assignment has this ID.
                    int r = cmd.ExecuteNonQuery();

                    // A zero count is reported as an error with that count as ErrorNumber, not as
                    // an exception.
                    if (r < 1)

                    {

                        res.Error = true;

                        res.ErrorNumber = r;
                        res.Result = "Could not Reject Assignment";
                    }
                    else
                    {


                        res.Result = true;



                    }

                    conn.Close();

                }

            }

            catch (Exception ex)

            {

                // Database or parsing exceptions are converted into an error response with this
                // code instead of propagating to the caller.
                Utils.handleException(ex, "4-aprvl-000004", res);

            }

            finally

            {

                Utils.disposeSQL(conn, cmdClasses, readerClasses);

                Utils.disposeSQL(conn, cmd, reader);



            }



            return Utils.json(res);


        }


        /// <summary>
        /// Sets Resources.Approved for the given ID from Args. When at least one row changes,
        /// Approved is 1 and the EnableResourceNotifications system parameter is true, a background
        /// thread pushes a New Resource notification to every device token the custom device-token
        /// procedure returns.
        /// </summary>
        public Stream web_approveResource(string Args)

        {

            Response res = new Response();

            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;

            //Notifications

            SqlCommand cmdNotifications = null;

            SqlDataReader readerNotifications = null;

            try

            {

                Dictionary<String, Object> myargs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    conn.Open();


                    // Only Approved changes here; RejectionReason is written by
                    // web_rejectResource.
                    cmd = new SqlCommand("UPDATE Resources SET Approved = @Approved WHERE ID = @ID", conn);

                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(myargs, "Approved", 0)));

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(myargs, "ID", 0)));


                    // r is the count of rows changed; notifications are considered only when it is
                    // at least 1.
                    int r = cmd.ExecuteNonQuery();

                    if (r < 1)

                    {

                        res.Error = true;

                        res.ErrorNumber = r;
                        res.Result = "Could not approve resource";
                    }
                    else
                    {


                        res.Result = true;

                        // System parameters are read only after a successful update, since
                        // notifications depend on both.
                        Dictionary<String, Object> systemParameters = SystemParameters.GetInstance().GetSystemParameters(); 

                        // Both conditions are required: Approved must be exactly 1, and a missing
                        // EnableResourceNotifications parameter counts as false.
                        if (jsonObj.jsonObj.getInt(myargs, "Approved", 0) == 1 && jsonObj.jsonObj.getBool(systemParameters, "EnableResourceNotifications", false))
                        {
                            try
                            {
                                // Started and not joined, so the response is returned while
                                // notifications are still being sent and their outcome never
                                // reaches the caller.
                                new Thread(delegate ()
                                {
                                    try
                                    {

                                    // The thread opens its own connection because the request's
                                    // conn is disposed when the outer using block ends, possibly
                                    // before the thread runs.
                                    using (SqlConnection notificationConn = Utils.getConnection(CONN_MAIN))

                                    {

                                        notificationConn.Open();

                                        String notificationQuery = "web_DeviceTokensWithBadgesCustom";

                                        cmdNotifications = new SqlCommand(notificationQuery, notificationConn);

                                        // A CommandTimeout of 0 lets the procedure run without a
                                        // time limit.
                                        cmdNotifications.CommandTimeout = 0;

                                        cmdNotifications.CommandType = CommandType.StoredProcedure;

                                        cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(myargs, "SchoolID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(myargs, "ClassID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(myargs, "SectionID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(myargs, "SubjectID", 0)));

                                        // GenderID defaults to -1 while the other filters default
                                        // to 0.
                                        cmdNotifications.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(myargs, "GenderID", -1)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(myargs, "ReligionID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@ItemID", jsonObj.jsonObj.getInt(myargs, "ID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@TypeID", Int32.Parse("1"))); //Resources Type Notifications                                       

                                        // CustomStudents is passed as a boolean, false when absent
                                        // from Args.
                                        cmdNotifications.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(myargs, "CustomStudents", false)));

                                        readerNotifications = cmdNotifications.ExecuteReader();

                                        // Each returned row describes one device, so a
                                        // notification is built and sent per row, with that row's
                                        // badge and school, class and subject names.
                                        while (readerNotifications.Read())
                                        {

                                            PushNotification notification = new PushNotification();
                                            notification.Title = "New Resource";
                                            // The Data payload carries the resource ID and Type
                                            // "Resource" alongside a NotificationID of 0.
                                            notification.Data = new Dictionary<String, object>() { { "NotificationID", 0 }, { "ID", jsonObj.jsonObj.getInt(myargs, "ID", 0) }, { "Type", "Resource" } };
                                            // Badge comes from the procedure's row for that
                                            // device, defaulting to 0.
                                            notification.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge", 0);
                                            notification.Message = "A new resource has been added" + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName", "") + Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName", "") + Environment.NewLine + "Subject: " + jsonObj.jsonObj.getString(readerNotifications, "SubjectName", "");

                                            PushDevice device = new PushDevice();

                                            // The Platform text from the row is turned into a
                                            // platform value by PushDevice.GetPlatform.
                                            device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                                            device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token", "");

                                            // Sends through the "parent" instance of
                                            // PushNotifications, one device per call.
                                            PushNotifications.GetInstance("parent").SendPushNotificationToDevice(notification, device, "parent");
                                        }

                                        readerNotifications.Close();
                                        notificationConn.Close();

                                    }

                                    }
                                    catch (Exception threadEx)
                                    {
                                        // Failures inside the thread are only written to the error
                                        // log by message, since the request has already returned.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                }).Start();

                            }

                            catch (Exception)
                            {

                            }
                        }

                    }

                    conn.Close();

                }

            }

            catch (Exception ex)

            {

                // Exceptions from the update or from starting the thread map to this error code;
                // errors raised later inside the thread do not.
                Utils.handleException(ex, "5-aprvl-000005", res);

            }

            finally

            {

                Utils.disposeSQL(conn, cmd, reader);

            }

            return Utils.json(res);

        }



        /// <summary>
        /// Writes Approved and RejectionReason from Args to the resource with the given ID and
        /// reports success, or an error when no row changed; no notification is sent.
        /// </summary>
        public Stream web_rejectResource(string Args)

        {


            Response res = new Response();


            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;


            SqlCommand cmdClasses = null;

            SqlDataReader readerClasses = null;

            try

            {

                Dictionary<String, Object> myargs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    conn.Open();

                    // Same shape as the assignment rejection, applied to the Resources table.
                    cmd = new SqlCommand("UPDATE Resources SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID", conn);

                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(myargs, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(myargs, "RejectionReason", "")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(myargs, "ID", 0)));


                    // r is 0 when no resource matches the ID, which leads to the error branch.
                    int r = cmd.ExecuteNonQuery();

                    if (r < 1)

                    {

                        res.Error = true;

                        res.ErrorNumber = r;

                        res.Result = "Could not approve resource";

                    }
                    else
                    {


                        res.Result = true;



                    }

                    conn.Close();

                }

            }

            catch (Exception ex)

            {

                // Exceptions become an error response with this code.
                Utils.handleException(ex, "6-aprvl-006006", res);

            }

            finally

            {

                Utils.disposeSQL(conn, cmdClasses, readerClasses);

                Utils.disposeSQL(conn, cmd, reader);



            }



            return Utils.json(res);


        }


        /// <summary>
        /// Approves or unapproves a standard weekly plan: it first writes a log entry through the
        /// AddToLog procedure, then sets Approved and Status on the plan. Approved equal to 1 gives
        /// log type PUBLISH and Status 0; any other value gives UNPUBLISH and Status 1. When the
        /// plan is approved and EnableWeeklyPlanNotifications is true, a background thread sends
        /// New Weekly Plan push notifications.
        /// </summary>
        public Stream web_approveWeeklyPlan(string Args)

        {


            Response res = new Response();

            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;

            //Notifications

            SqlCommand cmdNotifications = null;

            try

            {

                Dictionary<String, Object> myargs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    conn.Open();

                    //Log
                    int Approved = jsonObj.jsonObj.getInt(myargs, "Approved", 0);
                    // Status is the inverse of approval: Approved 1 gives logStatus 0, while
                    // Approved 0 or any other value keeps logStatus 1.
                    int logStatus = 1;
                    if(Approved.Equals(1))
                    {
                        logStatus = 0;
                    }                   

                    SqlCommand cmd2;

                    // The log is written before the UPDATE and on the same connection, so an entry
                    // is recorded even when the update then changes no row.
                    cmd2 = new SqlCommand("AddToLog");

                    cmd2.Connection = conn;

                    cmd2.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd2.Parameters.Add(new SqlParameter("@User", Utils.getCurrentUser()));

                    cmd2.Parameters.Add(new SqlParameter("@ComputerName", ""));

                    // Example: Approved 1 logs PUBLISH and later stores Status 0; Approved 0 logs
                    // UNPUBLISH and stores Status 1.
                    cmd2.Parameters.Add(new SqlParameter("@Type", logStatus == 0 ? "PUBLISH" : "UNPUBLISH"));

                    cmd2.Parameters.Add(new SqlParameter("@FileType", "WeeklyPlans"));

                    // The note combines the plan ID and the raw Approved value, e.g. ID 42 with
                    // Approved 1 gives "Publish PlanID (Standard) 42 set approved = 1".
                    cmd2.Parameters.Add(new SqlParameter("@Note", String.Format("Publish PlanID (Standard) {0} set approved = ", jsonObj.jsonObj.getInt(myargs, "ID", 0)) + Approved));

                    // An exception from the log call skips the plan update and goes to the catch.
                    cmd2.ExecuteNonQuery();

                    // ISNULL(TypeID, 0) = 0 limits the change to standard plans; for a plan with
                    // another TypeID no row changes and an error is returned, though the log entry
                    // stays.
                    cmd = new SqlCommand("UPDATE WeeklyPlans SET Approved = @Approved, Status = @Status WHERE ID = @ID AND ISNULL(TypeID, 0) = 0", conn);

                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(myargs, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", logStatus));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(myargs, "ID", 0)));

                    // r is the number of plans updated, 0 when the ID is missing or the plan is
                    // not standard.
                    int r = cmd.ExecuteNonQuery();

                    if (r < 1)
                    {

                        res.Error = true;

                        res.ErrorNumber = r;

                        res.Result = "Could not approve weekly plan";

                    }
                    else
                    {


                        res.Result = true;

                        Dictionary<String, Object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                        // Uses the Approved value parsed earlier; a missing
                        // EnableWeeklyPlanNotifications parameter counts as false.
                        if (Approved == 1 && jsonObj.jsonObj.getBool(systemParameters, "EnableWeeklyPlanNotifications", false))
                        {
                            try
                            {
                                // Runs detached like the resource notifications, using its own
                                // connection so the request's disposed connection is not needed.
                                new Thread(delegate ()
                                {
                                    try
                                    {

                                    using (SqlConnection notificationConn = Utils.getConnection(CONN_MAIN))

                                    {

                                        notificationConn.Open();

                                        // This procedure takes only school, class and section,
                                        // unlike the custom procedure used for resources.
                                        String notificationQuery = "web_DeviceTokensWithBadges";

                                        cmdNotifications = new SqlCommand(notificationQuery, notificationConn);

                                        cmdNotifications.CommandTimeout = 0;

                                        cmdNotifications.CommandType = CommandType.StoredProcedure;

                                        cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(myargs, "SchoolID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(myargs, "ClassID", 0)));

                                        cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(myargs, "SectionID", 0)));

                                        // Each row is one device to notify with its own badge
                                        // count.
                                        SqlDataReader readerNotifications = cmdNotifications.ExecuteReader();

                                        while (readerNotifications.Read())
                                        {
                                            PushNotification notification = new PushNotification();
                                            notification.Title = "New Weekly Plan";
                                            notification.Message = "A new weekly plan has been added";
                                            notification.Data = new Dictionary<String, object>() { { "NotificationID", 0 }, { "ID", jsonObj.jsonObj.getInt(myargs, "ID", 0) }, { "Type", "WeeklyPlan" } };
                                            notification.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge", 0);
                                            // Appends the school and class names from the row to
                                            // the fixed message text on separate lines.
                                            notification.Message += Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName", "") + Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName", "");

                                            PushDevice device = new PushDevice();

                                            device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                                            device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token", "");

                                            // Each device is sent through the "parent"
                                            // PushNotifications instance.
                                            PushNotifications.GetInstance("parent").SendPushNotificationToDevice(notification, device, "parent");
                                        }

                                        readerNotifications.Close();
                                        notificationConn.Close();

                                    }

                                    }
                                    catch (Exception threadEx)
                                    {
                                        // Thread failures are logged by message only and never
                                        // reach the response.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                }).Start();

                            }

                            catch (Exception)
                            {

                            }
                        }
                    }

                    conn.Close();

                }

            }

            catch (Exception ex)

            {

                // Exceptions from the log, the update or starting the thread become an error
                // response with this code.
                Utils.handleException(ex, "7-aprvl-000007", res);

            }

            finally

            {

                Utils.disposeSQL(conn, cmd, reader);

            }

            return Utils.json(res);

        }

        /// <summary>
        /// Writes Approved and RejectionReason from Args to the weekly plan with the given ID;
        /// unlike approval, there is no TypeID filter, no log entry and no notification.
        /// </summary>
        public Stream web_rejectWeeklyPlan(string Args)

        {


            Response res = new Response();


            SqlConnection conn = null;

            SqlDataReader reader = null;

            SqlCommand cmd = null;


            SqlCommand cmdClasses = null;

            SqlDataReader readerClasses = null;

            try

            {

                Dictionary<String, Object> myargs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    conn.Open();

                    // Matches by ID alone, so plans of any TypeID can be updated here.
                    cmd = new SqlCommand("UPDATE WeeklyPlans SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID", conn);

                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(myargs, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(myargs, "RejectionReason", "")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(myargs, "ID", 0)));


                    // r is 0 when no plan has this ID, which is reported as an error.
                    int r = cmd.ExecuteNonQuery();

                    if (r < 1)

                    {

                        res.Error = true;

                        res.ErrorNumber = r;

                        res.Result = "Could not Reject weekly plan";
                    }
                    else
                    {


                        res.Result = true;



                    }

                    conn.Close();

                }

            }

            catch (Exception ex)

            {

                // Exceptions become an error response with this code.
                Utils.handleException(ex, "8-aprvl-000008", res);

            }

            finally

            {

                Utils.disposeSQL(conn, cmdClasses, readerClasses);

                Utils.disposeSQL(conn, cmd, reader);



            }



            // Returns the serialised Response: true on success, or the error fields set above or
            // by handleException.
            return Utils.json(res);


        }

    }
}
