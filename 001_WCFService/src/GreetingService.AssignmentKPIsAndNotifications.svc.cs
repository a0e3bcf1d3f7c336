/*
 * Handles service endpoints that read per-subject-group totals, list student submissions for an
 * assignment, save grades, seen flags, subject units and announcements, and send Android push
 * messages. The endpoints share one path: check the session, parse the JSON argument string into a
 * dictionary, run a stored procedure on the CONN_MAIN connection, map its rows or scalar result
 * into a Response, and return that Response through Utils.json. Any exception is passed to
 * Utils.handleException with a fixed code. Saving a corrected grade and saving an announcement
 * also start a background thread that reads device tokens and sends pushes. Those threads catch
 * their own exceptions, so none of their failures reach the returned Response.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Data.SqlClient;
using System.IO;
using WCF.Service.jsonObj;
using CrystalDecisions.CrystalReports.Engine;
using System.Net.Mail;
using System.Data;
using AdvancedStringBuilder;
using CrystalDecisions.Shared;
using GemBox.Document;
using GemBox.Pdf;
using RestSharp;
using System.Threading;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Net.Mime;
using System.Web;
using System.Xml.Serialization;
using System.Web.UI;
using System.Text;
using Google.Apis.Auth.OAuth2;
using FirebaseAdmin;
using System.Runtime.Serialization.Json;
using System.Web.Configuration;
using System.Media;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using FirebaseAdmin.Messaging;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {

        /// <summary>
        /// Returns one entry per row of web_Get_TeacherAssignmentsKpis, holding the subject group's
        /// codes, names, image and assignment counts. Arg is a JSON object whose TeacherID,
        /// IsCoordinator, Status and UserID fields become the procedure's parameters.
        /// </summary>
        public Stream web_getAssignmentsKPIS (string Arg) 
        {
            Response resp = new Response();
            // A failed session check returns straight away with the session error filled in by
            // Utils.handleSessionError, before any argument parsing or database work.
            if (!authentication.AuthenticateUser("")) 
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            // These are declared outside the try so the finally block can pass them to
            // Utils.disposeSQL even when an exception is thrown before some of them are assigned;
            // any of them can still be null at that point.
            Dictionary<string, object> Assignment = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                #region Parameters
                // An Arg that cannot be parsed throws inside the try, so the caller gets the
                // 3-gen-005074 error response instead of a row list.
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion

                List<Object> Assignments = new List<Object>();

                // The using block disposes the connection, and the finally call disposes it again
                // along with the command and reader, so a throw from any step still releases all
                // three.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Get_TeacherAssignmentsKpis", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Sets a 60-second limit. A slower procedure throws a timeout exception, which
                    // is reported through handleException.
                    cmd.CommandTimeout = 60;
                    // Each missing field falls back to its default: 0 for the three integer
                    // parameters and an empty string for UserID, which goes to the procedure as a
                    // string rather than a number.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Args,"TeacherID",0)));
                    cmd.Parameters.Add(new SqlParameter("@IsCoordinator", jsonObj.jsonObj.getInt (Args,"IsCoordinator",0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(Args,"Status",0)));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(Args, "UserID", "")));

                    reader = cmd.ExecuteReader();
                    while (reader.Read()) 
                    {
                        // A new dictionary is made for each row. Reusing a single one would make
                        // every list entry point to the same object, and all of them would show
                        // the last row.
                        Assignment = new Dictionary<string, object>();
                        Assignment["SubjectGroupID"] = jsonObj.jsonObj.getInt(reader, "SubjectGroupID", 0);
                        Assignment["SubjectGroupCode"] = jsonObj.jsonObj.getString(reader, "SubjectGroupCode", "");                     
                        // The output key and the column name differ: the SubjectGroupName column
                        // is sent as SubjectGroupAName, next to the E and alias variants. Clients
                        // read the output keys, so renaming one here changes the response format.
                        Assignment["SubjectGroupAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupName", "");
                        Assignment["SubjectGroupEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupEName", "");
                        Assignment["SubjectGroupAliasAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasAName", "");
                        Assignment["SubjectGroupAliasEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasEName", "");
                        // The SubjectGroupImage column is sent under the shorter key SubjectImage.
                        Assignment["SubjectImage"] = jsonObj.jsonObj.getString(reader, "SubjectGroupImage", "");
                        Assignment["TotalAssignments"] = jsonObj.jsonObj.getInt(reader, "TotalAssignments", 0);
                        // NotSeen is read as a bool here. The submissions endpoint below reads a
                        // NotSeen column as an int.
                        Assignment["NotSeen"] = jsonObj.jsonObj.getBool(reader, "NotSeen", false);
                        Assignment["TotalApprovedAssignments"] = jsonObj.jsonObj.getInt(reader, "TotalApprovedAssignments", 0);
                        Assignment["TotalUnApprovedAssignments"] = jsonObj.jsonObj.getInt(reader, "TotalUnApprovedAssignments", 0);

                        Assignments.Add(Assignment);
                    }

                    // The reader is closed before the connection. A connection with an open reader
                    // cannot run another command, and closing the reader first ends the result set
                    // cleanly.
                    reader.Close();
                    conn.Close();

                    // When the procedure returns no rows, Result is an empty list, not null, so
                    // the client always gets an array.
                    resp.Result = Assignments;
                }

            }
            catch (Exception ex) {
                // This error code is shared by the three KPI endpoints and the submissions list,
                // so the code alone does not show which of them failed.
                Utils.handleException(ex, "3-gen-005074", resp);
            } finally {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Works the same way as the assignments KPI endpoint but calls web_Get_TeacherQuizzesKpis
        /// and returns quiz totals per subject group. It does not return a NotSeen flag.
        /// </summary>
        public Stream web_getQuizzesKPIS(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            Dictionary<string, object> Quiz = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion

                List<Object> Quizzes = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Get_TeacherQuizzesKpis", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@IsCoordinator", jsonObj.jsonObj.getInt(Args, "IsCoordinator", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(Args, "Status", 0)));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(Args, "UserID", "")));
                    // A CommandTimeout of 0 lets ADO.NET wait without limit, unlike the 60 seconds
                    // used by the assignments endpoint, so a slow quiz query holds the request
                    // thread until the procedure finishes.
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Quiz = new Dictionary<string, object>();
                        // Apart from the column names for the totals, the keys and their column
                        // sources match the assignments KPI mapping.
                        Quiz["SubjectGroupID"] = jsonObj.jsonObj.getInt(reader, "SubjectGroupID", 0);
                        Quiz["SubjectGroupCode"] = jsonObj.jsonObj.getString(reader, "SubjectGroupCode", "");
                        Quiz["SubjectGroupAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupName", "");
                        Quiz["SubjectGroupEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupEName", "");
                        Quiz["SubjectGroupAliasAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasAName", "");
                        Quiz["SubjectGroupAliasEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasEName", "");
                        Quiz["SubjectImage"] = jsonObj.jsonObj.getString(reader, "SubjectGroupImage", "");
                        Quiz["TotalQuizzes"] = jsonObj.jsonObj.getInt(reader, "TotalQuizzes", 0);
                        Quiz["TotalApprovedQuizzes"] = jsonObj.jsonObj.getInt(reader, "TotalApprovedQuizzes", 0);
                        Quiz["TotalUnApprovedQuizzes"] = jsonObj.jsonObj.getInt(reader, "TotalUnApprovedQuizzes", 0);

                        Quizzes.Add(Quiz);
                    }

                    reader.Close();
                    conn.Close();

                    resp.Result = Quizzes;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Lists the students tied to one assignment, with each student's last upload date, grade,
        /// attachment count and checked and seen markers. Only AssignmentID is read from Arg, and
        /// it defaults to 0 when missing.
        /// </summary>
        public Stream web_GetStudents_SubmitAssignments(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            
            Dictionary<string, object> @object = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            
            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion
                
                List<Object> Assignments = new List<Object>();
                
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    
                    // The procedure name is spelled web_GetStudents_SubmitAssigments, which
                    // differs from the method name. It has to match the name stored in the
                    // database exactly.
                    cmd = new SqlCommand("web_GetStudents_SubmitAssigments", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
                    
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        @object = new Dictionary<string, object>();
                        @object["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        @object["StudentCode"] = jsonObj.jsonObj.getString(reader, "StudentCode", "");
                        @object["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        @object["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentEName", "");
                        @object["StudentEFamily"] = jsonObj.jsonObj.getString(reader, "StudentEFamily", "");
                        @object["StdPicture"] = jsonObj.jsonObj.getString(reader, "StdPicture", "");
                        // The LastUploadDate column is sent as a string under the key Date,
                        // whatever its SQL type.
                        @object["Date"] = jsonObj.jsonObj.getString(reader, "LastUploadDate", "");
                        // Grade is read as a float with 0 as the fallback, so a missing grade and
                        // a real grade of zero look the same to the client.
                        @object["Grade"] = jsonObj.jsonObj.getFloat(reader, "Grade", 0);
                        // The Total column is copied into every row as _total, so each entry
                        // carries the same kind of overall count next to its own data.
                        @object["_total"] = jsonObj.jsonObj.getInt(reader, "Total", 0);
                        @object["NoOfAttachments"] = jsonObj.jsonObj.getInt(reader, "NoOfAttachments", 0);
                        @object["IsCheckedFromTeacher"] = jsonObj.jsonObj.getBool(reader, "IsCheckedFromTeacher", false);
                        // Unlike the KPI endpoints, NotSeen is read as an int here, so it reaches
                        // the client as a number rather than true or false.
                        @object["NotSeen"] = jsonObj.jsonObj.getInt(reader, "NotSeen", 0);

                        Assignments.Add(@object);
                    }

                    // Only the reader is closed here. The connection is closed when the using
                    // block disposes it and again through disposeSQL.
                    reader.Close();

                    resp.Result = Assignments;
                }
                
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            
            return Utils.json(resp);
        }

        /// <summary>
        /// Saves a student's grade for an assignment through web_SaveStudent_AssignmentsGrade and
        /// returns the procedure's scalar result. When Arg has Corrected true and the system
        /// parameter EnableAssignmentNotifications is on, it also starts a thread that pushes grade
        /// messages to the student's parents' devices, the assignment teacher's devices and the
        /// admin devices. The response is built without waiting for that thread.
        /// </summary>
        public Stream web_saveStudent_AssignmentsGrade(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            // These three are assigned only inside the background thread's delegate. The finally
            // block below does not dispose them; the using block inside the thread owns
            // connNotification.
            SqlConnection connNotification = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;

            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveStudent_AssignmentsGrade", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Args, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
                    // strParams is passed through as one string. Its layout is decided by the
                    // stored procedure, not by this method.
                    cmd.Parameters.Add(new SqlParameter("@strParams", jsonObj.jsonObj.getString(Args, "strParams", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The connection is opened after the command is fully built. The order has no
                    // effect on the parameters, but the scalar call below needs an open
                    // connection.
                    conn.Open();

                    // The scalar is turned into a string and parsed. A null scalar or non-numeric
                    // text throws, and the exception is reported as 3-gen-005065.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());

                    // Values below 1 count as failure: the number goes into ErrorNumber and Result
                    // holds a fixed message. Values of 1 or more count as success and go back in
                    // Result.
                    if (result < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = result;
                        resp.Result = "Could not save assignments grades ";
                        conn.Close();
                    }
                    else
                    {
                        resp.Result = result;
                        // Notifications are considered only when the caller marks the grade as
                        // corrected; otherwise the method returns once the save has succeeded.
                        if(jsonObj.jsonObj.getBool(Args, "Corrected", false))
                        {
                            // The flag is read from the shared SystemParameters instance, so
                            // turning EnableAssignmentNotifications off stops every grade push
                            // without changing this endpoint.
                            var parameters = SystemParameters.GetInstance().GetSystemParameters();
                            if (jsonObj.jsonObj.getBool(parameters, "EnableAssignmentNotifications", false))
                            {
                                try
                                {
                                    // The delegate captures Args and the outer notification
                                    // variables, so it reads the same StudentID and AssignmentID
                                    // as the save. It runs after this request thread has moved on.
                                    Thread t = new Thread(delegate ()
                                    {
                                        try
                                        {
                                        // The thread opens its own connection, which does not
                                        // depend on the request's conn closed just after the
                                        // thread starts.
                                        using (connNotification = Utils.getConnection(CONN_MAIN))
                                        {
                                            cmdNotifications = new SqlCommand();


                                            // A three-part UNION. Part one gives parent device
                                            // tokens (role 0) linked to the student through
                                            // SchoolFathers_Students. Part two gives the
                                            // assignment teacher's device tokens (role 1). Part
                                            // three gives every admin device token (role 2), with
                                            // zero grade fields and empty title and subject. Rows
                                            // with an empty token are left out of the first two
                                            // parts. UNION also removes rows that are exact
                                            // duplicates.
                                            string query = "SELECT DISTINCT(TammemDeviceTokens.DeviceToken), TammemDeviceTokens.InboxBadge as InboxBadge, " +
                                                "StudentGrades.Approved as GradeApproved, StudentGrades.Grade, DailyAssignments.Title, " +
                                                "TblLUsers.UserID, TblLUsers.UserRoleID, SubjectGroups.SubjectGroupName FROM StudentGrades " +
                                                "INNER JOIN Students ON StudentGrades.StudentID= Students.StudentID AND StudentGrades.AssignmentID = @AssignmentID AND StudentGrades.StudentID = @StudentID " +
                                                "INNER JOIN DailyAssignments ON Students.ClassID = DailyAssignments.ClassID " +
                                                "INNER JOIN SubjectGroups ON DailyAssignments.SubjectGroupID = SubjectGroups.SubjectGroupID " +
                                                "INNER JOIN SchoolFathers_Students ON SchoolFathers_Students.StudentID = Students.StudentID  " +
                                                "INNER JOIN TammemDeviceTokens ON TammemDeviceTokens.UserID = SchoolFathers_Students.FatherID  " +
                                                "INNER JOIN TblLUsers ON TblLUsers.FatherID = SchoolFathers_Students.FatherID " +
                                                "WHERE DailyAssignments.AssignmentID = @AssignmentID AND StudentGrades.StudentID = @StudentID AND  TblLUsers.UserRoleID = 0 AND NOT TammemDeviceTokens.DeviceToken = '' " +
                                                "UNION " +
                                                "SELECT DISTINCT(TeacherDeviceTokens.DeviceToken), TeacherDeviceTokens.InboxBadge as InboxBadge, " +
                                                "StudentGrades.Approved as GradeApproved, StudentGrades.Grade, DailyAssignments.Title, " +
                                                "TblLUsers.UserID, TblLUsers.UserRoleID, SubjectGroups.SubjectGroupName FROM StudentGrades " +
                                                "INNER JOIN Students ON StudentGrades.StudentID= Students.StudentID AND StudentGrades.AssignmentID = @AssignmentID AND Students.StudentID = @StudentID " +
                                                "INNER JOIN DailyAssignments ON Students.ClassID = DailyAssignments.ClassID " +
                                                "INNER JOIN SubjectGroups ON DailyAssignments.SubjectGroupID = SubjectGroups.SubjectGroupID " +
                                                "INNER JOIN TblLUsers ON TblLUsers.UserID = DailyAssignments.TeacherID " +
                                                "INNER JOIN TeacherDeviceTokens ON TeacherDeviceTokens.UserID = TblLUsers.TeacherID " +
                                                "WHERE DailyAssignments.AssignmentID = @AssignmentID AND StudentGrades.StudentID = @StudentID AND TblLUsers.UserRoleID = 1 AND NOT TeacherDeviceTokens.DeviceToken = '' " +
                                                "UNION " +
                                                "SELECT DISTINCT(Admin_DeviceTokens.DeviceToken), Admin_DeviceTokens.InboxBadge as InboxBadge, 0 as GradeApproved, 0 as Grade, '' as Title, " +
                                                "TblLUsers.UserID, TblLUsers.UserRoleID, '' as SubjectGroupName FROM TblLUsers " +
                                                "INNER JOIN Admin_DeviceTokens ON Admin_DeviceTokens.UserID = TblLUsers.AdminID " +
                                                "WHERE TblLUsers.UserRoleID = 2";


                                            cmdNotifications.CommandText = query;
                                            cmdNotifications.CommandType = CommandType.Text;
                                            cmdNotifications.Connection = connNotification;
                                            connNotification.Open();

                                            // The parameters are added after Open but before
                                            // ExecuteReader, which is when they are sent, so the
                                            // order of these steps does not matter.
                                            cmdNotifications.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Args, "StudentID", 0)));
                                            cmdNotifications.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
                                            readerNotifications = cmdNotifications.ExecuteReader();

                                            // Keys are built as userId & deviceToken and map to
                                            // the badge number to send. Parents and teachers are
                                            // kept in separate maps because each group gets its
                                            // own payload and send calls.
                                            Dictionary<string, int> parentTokens = new Dictionary<string, int>();
                                            Dictionary<string, int> teacherTokens = new Dictionary<string, int>();
                                            // These hold values from the last non-admin row read,
                                            // not from each row, so all parent and teacher
                                            // messages share one gradeApproved value and one
                                            // title.
                                            int gradeApproved = 0;
                                            int previewApproved = 0;
                                            int posting = 0; 
                                            int rework = 0; 
                                            string title = "";
                                            string tokensString = "";
                                            string finalTokenString = "";
                                            // Starts as Homework. Only admin rows overwrite it,
                                            // and the later parent and teacher texts use whatever
                                            // value it holds when the loop ends.
                                            string SubjectGroupName = "Homework";
                                            int userId = 0;

                                            AndroidMessageData messageData;
                                            // json is shared across the whole thread. The admin
                                            // branch sets it, and later blocks check it for null
                                            // before building their own fallback text.
                                            Newtonsoft.Json.Linq.JContainer json = null;

                                            while (readerNotifications.Read())
                                            {

                                                string deviceToken = jsonObj.jsonObj.getString(readerNotifications, "DeviceToken", "");
                                                // An empty token is skipped even though the query
                                                // already filters most of them out, because the
                                                // admin part of the query has no such filter.
                                                if (!string.IsNullOrEmpty(deviceToken))
                                                {
                                                    int role = jsonObj.jsonObj.getInt(readerNotifications, "UserRoleID", 0);
                                                    userId = jsonObj.jsonObj.getInt(readerNotifications, "UserID", 0);
                                                    if (role == 0)
                                                    {
                                                        // A UserID of 0 is also what getInt returns as its
                                                        // default, so such rows are left out of the parent
                                                        // map.
                                                        if (userId != 0)
                                                        {
                                                            // The first row for a user and token pair stores
                                                            // that row's InboxBadge; each repeat adds one. For
                                                            // example, rows for UserID 12 with token t1 and
                                                            // InboxBadge 4 give key 12&t1 the value 4, and a
                                                            // second such row raises it to 5.
                                                            if (parentTokens.Count == 0 || !parentTokens.ContainsKey(userId + "&" + deviceToken))
                                                                parentTokens[userId + "&" + deviceToken] = jsonObj.jsonObj.getInt(readerNotifications, "InboxBadge", 0);
                                                            else
                                                                parentTokens[userId + "&" + deviceToken]++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (role == 1)
                                                        {
                                                            if (userId != 0)
                                                            {
                                                                // Teacher tokens follow the same
                                                                // first-row-then-increment badge rule as parent
                                                                // tokens, keyed the same way.
                                                                if (teacherTokens.Count == 0 || !teacherTokens.ContainsKey(userId + "&" + deviceToken))
                                                                    teacherTokens[userId + "&" + deviceToken] = jsonObj.jsonObj.getInt(readerNotifications, "InboxBadge", 0);
                                                                else
                                                                    teacherTokens[userId + "&" + deviceToken]++;
                                                            }


                                                        }
                                                        else
                                                        {
                                                            // Admin rows are not collected. Each one triggers
                                                            // its own push straight away, so an admin with
                                                            // several tokens gets one push per token.
                                                            if (role == 2)
                                                            {
                                                                // Assigning the shared SubjectGroupName here also
                                                                // changes the subject text used later for parents
                                                                // and teachers.
                                                                SubjectGroupName = jsonObj.jsonObj.getString(readerNotifications, "SubjectGroupName", "Homework");
                                                                // JavaScriptStringEncode escapes quotes, backslashes
                                                                // and control characters, so a subject or title with
                                                                // a quote in it still gives a valid JSON literal.
                                                                // The text follows the pattern subject + "
                                                                // assignment uploaded", and the row's InboxBadge is
                                                                // added as a number.
                                                                string jsonString = "{\"Aname\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment uploaded\""
                                                                + ", \"Ename\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment uploaded\"" +
                                                                ", \"Amessage\": \"" + HttpUtility.JavaScriptStringEncode(jsonObj.jsonObj.getString(readerNotifications, "Title", "Homework")) + "\"" +
                                                                ", \"Emessage\": \"" + HttpUtility.JavaScriptStringEncode(jsonObj.jsonObj.getString(readerNotifications, "Title", "Homework")) + "\"" +
                                                                ", \"InboxBadge\": " + jsonObj.jsonObj.getInt(readerNotifications, "InboxBadge", 0) + "}";
                                                                // DeserializeObject gives a JObject for an object
                                                                // literal, and the cast to JContainer works because
                                                                // JObject is one. From here on json is not null,
                                                                // which affects the null checks in the parent and
                                                                // teacher blocks.
                                                                json = (Newtonsoft.Json.Linq.JContainer)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                                                                messageData = new AndroidMessageData
                                                                {
                                                                    Data = json
                                                                };
                                                                // Uses notification type 5 for admin pushes. The
                                                                // single-user wrapper sends it as a non-silent push
                                                                // titled from Ename.
                                                                SendAndroidNotificationSingleUser(messageData, deviceToken, 5);
                                                            }
                                                        }
                                                    }
                                                    // Admin rows carry zeroed grade fields and an empty
                                                    // title, so they are kept from overwriting the grade
                                                    // state used by the parent and teacher messages.
                                                    if (role != 2)
                                                    {
                                                    gradeApproved = jsonObj.jsonObj.getInt(readerNotifications, "GradeApproved", 0);
                                                    // previewApproved, posting and rework are read from
                                                    // columns the query does not select, so their values
                                                    // depend only on what getInt returns for a missing
                                                    // column.
                                                    previewApproved = jsonObj.jsonObj.getInt(readerNotifications, "previewApproved", 0);
                                                    posting = jsonObj.jsonObj.getInt(readerNotifications, "posting", 0);
                                                    rework = jsonObj.jsonObj.getInt(readerNotifications, "rework", 0);
                                                    title = jsonObj.jsonObj.getString(readerNotifications, "Title", "Homework");
                                                    }
                                                }
                                            }
                                            // The reader must be closed before the MobileDaily
                                            // insert further down runs a new command on the same
                                            // connection.
                                            readerNotifications.Close();

                                            readerNotifications = null;

                                            // The whole parent payload, the pushes and the
                                            // MobileDaily insert are skipped when the query gave
                                            // no usable parent token.
                                            if (parentTokens.Count > 0)
                                            {
                                                Dictionary<string, object> notification = new Dictionary<string, object>();
                                                Dictionary<string, object> CommandB = new Dictionary<string, object>();
                                                Dictionary<string, object> NotificationData = new Dictionary<string, object>();
                                                Dictionary<string, object> Mail = new Dictionary<string, object>();
                                                Dictionary<string, object> MobileDaily = new Dictionary<string, object>();

                                                // Three structures are built from the same hData:
                                                // notification, which is later serialized as
                                                // NotificationJson, CommandB, which embeds
                                                // notification as its Body, and NotificationData,
                                                // the outer payload that travels with each push.
                                                notification["type"] = "Notification";
                                                Dictionary<string, object> hDataNotification = new Dictionary<string, object>();
                                                hDataNotification["route"] = "Notification";
                                                hDataNotification["ItemID"] = 0;
                                                hDataNotification["SubjectGroupID"] = 0;
                                                hDataNotification["TeacherRemark"] = "";
                                                hDataNotification["ViewID"] = 0;
                                                hDataNotification["ViewName"] = "";
                                                hDataNotification["TeacherRemarkApproveDate"] = "";
                                                hDataNotification["DailyTeacherMainID"] = 0;
                                                // AssignmentID is the only hData field taken from
                                                // the request; every other field holds a fixed empty
                                                // or zero value.
                                                hDataNotification["AssignmentID"] = jsonObj.jsonObj.getInt(Args, "AssignmentID", 0);
                                                hDataNotification["SubmitDate"] = "";
                                                hDataNotification["ApproveDate"] = "";

                                                notification["hData"] = hDataNotification;

                                                notification["AppMessageType"] = 0;
                                                notification["AppMessageTypeDesc"] = "";
                                                notification["Aname"] = "";
                                                notification["Ename"] = "";
                                                notification["Ahref"] = "";
                                                // FatherID, Teacherid and ClassID are fixed numbers
                                                // in this dictionary, not values read from the query
                                                // or from Args.
                                                notification["FatherID"] = 1;
                                                notification["Teacherid"] = 714;
                                                notification["ClassID"] = 45;
                                                notification["classUnitID"] = 0;
                                                notification["studentid"] = 0;
                                                notification["MessageType"] = 0;
                                                notification["ClassUnitName"] = "";
                                                notification["StudentName"] = "";
                                                notification["templateid"] = 0;
                                                notification["img_url"] = "";
                                                notification["teacherPicture"] = "";
                                                notification["hCode"] = 0;
                                                notification["id"] = 0;
                                                notification["Email"] = "";
                                                notification["Title"] = title;
                                                notification["CreateDate"] = "";
                                                notification["isAnnouncement"] = false;

                                                // CommandB is a separate envelope with a showAlert
                                                // action and detailsAssignment type. It is
                                                // serialized on its own below and stored in
                                                // NotificationData as a JSON string, not as a nested
                                                // object.
                                                CommandB["$class"] = "web.dl.CommandB";
                                                CommandB["context"] = "user";
                                                CommandB["action"] = "showAlert";
                                                CommandB["type"] = "detailsAssignment";
                                                CommandB["messageType"] = 1;
                                                CommandB["titleID"] = "Homework";
                                                CommandB["titleEN"] = "Homework";
                                                CommandB["titleFR"] = "devoirs";
                                                CommandB["subject"] = SubjectGroupName;
                                                CommandB["hData"] = new Object();
                                                CommandB["teacherName"] = "";
                                                CommandB["teacherName_ar"] = "";
                                                CommandB["teacherName_en"] = "";
                                                CommandB["picture"] = "";
                                                CommandB["remark"] = "";
                                                // The timestamp is formatted with the local time and
                                                // the hh pattern. The MobileDaily insert further
                                                // down uses HH for its date.
                                                CommandB["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss");
                                                CommandB["dob"] = "";
                                                CommandB["orderType"] = "";
                                                CommandB["ClassUnitID"] = "45";
                                                CommandB["StudentID"] = jsonObj.jsonObj.getInt(Args, "StudentID", 0);
                                                // notification becomes the Body. CommandB is
                                                // serialized just below, before Requests and
                                                // TextareaFields are added to notification, so what
                                                // the serializer writes depends only on
                                                // notification's contents at that moment.
                                                CommandB["Body"] = notification;

                                                // DataContractJsonSerializer writes ModelCommandB to
                                                // a memory stream, and the bytes are read back as
                                                // UTF-8 to give the JSON text.
                                                DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(ModelCommandB));
                                                string jsonCommandB = "";
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    jsonSerializer.WriteObject(ms, new ModelCommandB(CommandB));
                                                    jsonCommandB = Encoding.UTF8.GetString(ms.ToArray());
                                                }

                                                NotificationData["action"] = "AssignmentNotification";
                                                // CommandB goes in as a string, so a client reading
                                                // NotificationData has to parse this field a second
                                                // time.
                                                NotificationData["CommandB"] = jsonCommandB;

                                                NotificationData["type"] = "Notification";
                                                NotificationData["hData"] = hDataNotification;

                                                // AppMessageType is 1 when the last non-admin row's
                                                // grade was approved, otherwise 0. The same
                                                // gradeApproved value later chooses between the
                                                // graded and corrected texts and between the two
                                                // sets of send calls.
                                                NotificationData["AppMessageType"] = (gradeApproved == 1) ? 1 : 0;
                                                NotificationData["AppMessageTypeDesc"] = "";
                                                NotificationData["Aname"] = "";
                                                NotificationData["Ename"] = "";
                                                NotificationData["Amessage"] = "";
                                                NotificationData["Emessage"] = "";
                                                NotificationData["Ahref"] = "";
                                                NotificationData["FatherID"] = 1;
                                                NotificationData["Teacherid"] = 0;
                                                NotificationData["ClassID"] = 45;
                                                NotificationData["classUnitID"] = 0;
                                                NotificationData["studentid"] = 0;
                                                NotificationData["MessageType"] = 0;
                                                NotificationData["ClassUnitName"] = "";
                                                NotificationData["StudentName"] = "";
                                                NotificationData["templateid"] = 0;
                                                NotificationData["img_url"] = "";
                                                NotificationData["date"] = "";
                                                NotificationData["teacherPicture"] = "";
                                                NotificationData["TimeToRead"] = 0;
                                                NotificationData["hCode"] = 0;
                                                NotificationData["id"] = 0;
                                                NotificationData["Email"] = "";
                                                NotificationData["Title"] = title;
                                                NotificationData["CreateDate"] = DateTime.Now;
                                                NotificationData["isAnnouncement"] = false;


                                                // StudentID and AssignmentID come from the request
                                                // Args, not from the query rows, so they match the
                                                // grade that was just saved.
                                                NotificationData["StudentID"] = jsonObj.jsonObj.getInt(Args, "StudentID", 0); ;
                                                NotificationData["AssignmentID"] = jsonObj.jsonObj.getInt(Args, "AssignmentID", 0);
                                                NotificationData["SubmitDate"] = "";
                                                NotificationData["ApproveDate"] = "";

                                                Mail["from"] = "";
                                                // Both branches of these conditionals give the same
                                                // value, so gradeApproved does not change the Mail
                                                // block.
                                                Mail["to"] = (gradeApproved == 1) ? "" : "";
                                                Mail["cc"] = "";
                                                Mail["bcc"] = "";
                                                Mail["subject"] = "";
                                                Mail["body"] = "";
                                                Mail["template"] = (gradeApproved == 1) ? "reportCardNotifyAboutNewGrade" : "reportCardNotifyAboutNewGrade";
                                                Mail["html"] = (gradeApproved == 1) ? false : false;
                                                // Mail is added to NotificationData only inside the
                                                // serialization block below, just before the write,
                                                // so it is part of jsonData.
                                                Mail["year"] = DateTime.Now.Year.ToString();

                                                MobileDaily["text"] = "";
                                                // messageType and type follow gradeApproved: an
                                                // approved grade gives modify and
                                                // modifyGradeAssignment, any other value gives new
                                                // and newGradeAssignment.
                                                MobileDaily["messageType"] = (gradeApproved == 1) ? "modify" : "new";
                                                MobileDaily["senderPicture"] = "";
                                                MobileDaily["hCode"] = 0;
                                                MobileDaily["subject"] = "";
                                                MobileDaily["noSound"] = false;
                                                // senderName is a fixed placeholder string that is
                                                // passed through as it stands.
                                                MobileDaily["senderName"] = "<:@AppName?code=mt>";
                                                MobileDaily["type"] = (gradeApproved == 1) ? "modifyGradeAssignment" : "newGradeAssignment";
                                                MobileDaily["isAnnouncement"] = false;
                                                MobileDaily["author"] = new Object();

                                                // type, hData and Ahref already hold these values,
                                                // so these lines leave notification unchanged before
                                                // it is serialized.
                                                notification["type"] = "Notification";
                                                notification["hData"] = hDataNotification;
                                                notification["Ahref"] = "";

                                                Dictionary<string, object> Requests = new Dictionary<string, object>();
                                                // approve holds a single space while dismiss and
                                                // postpone are empty.
                                                Requests["approve"] = " ";
                                                Requests["dismiss"] = "";
                                                Requests["postpone"] = "";
                                                notification["Requests"] = Requests;

                                                notification["TextareaFields"] = new List<Object>();

                                                // notification is serialized now that Requests and
                                                // TextareaFields have been added, so
                                                // NotificationJson includes them.
                                                DataContractJsonSerializer serializer1 = new DataContractJsonSerializer(typeof(ModelNotification));
                                                string json2 = "";
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    serializer1.WriteObject(ms, new ModelNotification(notification));
                                                    json2 = Encoding.UTF8.GetString(ms.ToArray());
                                                }
                                                NotificationData["MobileDaily"] = MobileDaily;
                                                NotificationData["NotificationJson"] = json2;
                                                NotificationData["notify"] = true;
                                                NotificationData["TextareaFields"] = new List<Object>();
                                                NotificationData["AllowComments"] = false;

                                                // NotificationData is serialized last, after
                                                // MobileDaily, NotificationJson and Mail have been
                                                // added. jsonData is the string sent with every
                                                // parent push and stored in MobileDaily.
                                                DataContractJsonSerializer jsonSerializerData = new DataContractJsonSerializer(typeof(ModelNotificationData));
                                                String jsonData = "";
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    NotificationData["Mail"] = Mail;
                                                    jsonSerializerData.WriteObject(ms, new ModelNotificationData(NotificationData));
                                                    jsonData = Encoding.UTF8.GetString(ms.ToArray());
                                                }

                                                // What this loop leaves behind for the send step is
                                                // finalTokenString, the comma-joined list of parent
                                                // tokens. json is given badge values on each pass
                                                // and is then replaced before the send.
                                                foreach (string key in parentTokens.Keys)
                                                {
                                                    // The token is the part after the first ampersand
                                                    // and up to the next one, if any. A token with an
                                                    // ampersand inside it would be cut at that point.
                                                    string deviceToken = key.Split('&')[1];

                                                    int InboxBadge = 0;
                                                    int BadgeB = 0;
                                                    // Every key in the loop comes from parentTokens, so
                                                    // this check always succeeds and InboxBadge is the
                                                    // collected count.
                                                    if (parentTokens.ContainsKey(key))
                                                        InboxBadge = parentTokens[key];

                                                    // json is null only when no admin row was read. In
                                                    // that case a graded text is built once, from the
                                                    // shared subject and title, and later passes reuse
                                                    // it.
                                                    if (json == null)
                                                    {
                                                        string jsonString = "{\"Aname\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment graded\""
                                                            + ", \"Ename\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment graded\"" +
                                                            ", \"Amessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\"" +
                                                            ", \"Emessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\"" +
                                                            ", \"InboxBadge\": " + InboxBadge +
                                                            ", \"BadgeB\": " + BadgeB + "}";
                                                        json = (Newtonsoft.Json.Linq.JContainer)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                                                    }

                                                    // Setting properties through dynamic writes
                                                    // InboxBadge and BadgeB into the shared JObject.
                                                    // Each pass overwrites them, so after the loop they
                                                    // hold the last key's values.
                                                    dynamic newData = json;
                                                    newData.InboxBadge = InboxBadge;
                                                    newData.BadgeB = BadgeB;
                                                    messageData = new AndroidMessageData
                                                    {
                                                        Data = json,
                                                        NotificationData = jsonData
                                                    };

                                                    // Tokens are joined with commas, and the send helper
                                                    // splits them the same way, so three parent tokens
                                                    // give three separate sends per call.
                                                    if (finalTokenString.Length > 0)
                                                        finalTokenString = finalTokenString + "," + deviceToken;
                                                    else
                                                        finalTokenString = deviceToken;
                                                }
                                                if (finalTokenString.Length > 0)
                                                {
                                                    string isAbsence = "false";


                                                    // Builds the message text for all parents. With
                                                    // SubjectGroupName Math and gradeApproved 1 the name
                                                    // is Math assignment graded and POSTING is 0. With
                                                    // any other gradeApproved it reads Math assignment
                                                    // corrected and POSTING is 1. InboxBadge and BadgeB
                                                    // are fixed at 0, so these pushes carry badge 0 and
                                                    // not the per-user counts collected above.
                                                    string jsonString = "{\"Aname\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment " + (gradeApproved == 1 ? "graded" : "corrected") + "\""
                                                           + ", \"Ename\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment " + (gradeApproved == 1 ? "graded" : "corrected") + "\"" +
                                                           ", \"Amessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\"" +
                                                           ", \"Emessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\""
                                                            + ", \"Teacherid\": " + 0
                                                            + ", \"StudentID\": " + jsonObj.jsonObj.getInt(Args, "StudentID", 0)
                                                           + ", \"POSTING\": " + (gradeApproved == 1 ? 0 : 1)
                                                           + ", \"REWORK\": " + 0
                                                           + ", \"InboxBadge\": " + 0
                                                           + ", \"BadgeB\": " + 0
                                                       + ", \"isAbsence\":" + isAbsence
                                                        + ", \"EMergncyLog\": 0"
                                                        + ", \"messageType\": 1" + " }";

                                                    json = (Newtonsoft.Json.Linq.JContainer)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                                                    AndroidMessageData messagesAllData = new AndroidMessageData
                                                    {
                                                        Data = json,
                                                        NotificationData = jsonData
                                                    };
                                                    // An approved grade gives one titled push of type 10
                                                    // and one non-silent push of type 3. Any other value
                                                    // gives two silent pushes of types 10 and 2. Each
                                                    // call goes to every token in finalTokenString.
                                                    if (gradeApproved == 1)
                                                    {
                                                        // Uses the fixed title Assignment corrected in place
                                                        // of the Ename text built above.
                                                        SendAndroidNotificationMultipleUsersAssignment(messagesAllData, finalTokenString, 10, "Assignment corrected");
                                                        SendAndroidNotificationMultipleUsers(messagesAllData, finalTokenString, 3, false);
                                                    }
                                                    else
                                                    {
                                                        SendAndroidNotificationMultipleUsers(messagesAllData, finalTokenString, 10, true);
                                                        SendAndroidNotificationMultipleUsers(messagesAllData, finalTokenString, 2, true);
                                                    }

                                                }


                                                // Uses the 24-hour HH pattern. The date is placed
                                                // straight into the SQL text, while the payload
                                                // itself is sent as a parameter.
                                                var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                                                SqlCommand cmdNotificationsMobile = new SqlCommand();
                                                // The VALUES list is positional, so it depends on
                                                // the MobileDaily column order. The jsonData string
                                                // goes into the first column and the other six
                                                // values are fixed.
                                                string query1 = "INSERT INTO MobileDaily VALUES (@Msg,'True','modify',0,'" + date + "',0,0)";
                                                cmdNotificationsMobile.Parameters.Add(new SqlParameter("@Msg", jsonData));

                                                cmdNotificationsMobile.CommandText = query1;
                                                cmdNotificationsMobile.CommandType = CommandType.Text;
                                                cmdNotificationsMobile.Connection = connNotification;
                                                // Runs on connNotification, which is still open
                                                // inside the using block. This is why the reader had
                                                // to be closed first.
                                                cmdNotificationsMobile.ExecuteNonQuery();

                                            }

                                            // parentTokens is set to null here, after the parent
                                            // block, so the teacher block below reads only
                                            // teacherTokens.
                                            parentTokens = null;

                                            // The teacher payload copies the parent one with these
                                            // differences: there is no CommandB envelope,
                                            // Teacherid in notification is 0, CreateDate is the
                                            // current time, and the MobileDaily subject depends on
                                            // gradeApproved.
                                            if (teacherTokens.Count > 0)
                                            {
                                                Dictionary<string, object> notification = new Dictionary<string, object>();
                                                Dictionary<string, object> NotificationData = new Dictionary<string, object>();
                                                Dictionary<string, object> Mail = new Dictionary<string, object>();
                                                Dictionary<string, object> MobileDaily = new Dictionary<string, object>();

                                                notification["type"] = "Notification";
                                                Dictionary<string, object> hDataNotification = new Dictionary<string, object>();
                                                hDataNotification["route"] = "Notification";
                                                hDataNotification["ItemID"] = 0;
                                                hDataNotification["SubjectGroupID"] = 0;
                                                hDataNotification["TeacherRemark"] = "";
                                                hDataNotification["ViewID"] = 0;
                                                hDataNotification["ViewName"] = "";
                                                hDataNotification["TeacherRemarkApproveDate"] = "";
                                                hDataNotification["DailyTeacherMainID"] = 0;
                                                hDataNotification["AssignmentID"] = jsonObj.jsonObj.getInt(Args, "AssignmentID", 0);
                                                hDataNotification["SubmitDate"] = "";
                                                hDataNotification["ApproveDate"] = "";

                                                notification["hData"] = hDataNotification;

                                                notification["AppMessageType"] = 0;
                                                notification["AppMessageTypeDesc"] = "";
                                                notification["Aname"] = "";
                                                notification["Ename"] = "";
                                                notification["Ahref"] = "";
                                                notification["FatherID"] = 1;
                                                notification["Teacherid"] = 0;
                                                notification["ClassID"] = 45;
                                                notification["classUnitID"] = 0;
                                                notification["studentid"] = 0;
                                                notification["MessageType"] = 0;
                                                notification["ClassUnitName"] = "";
                                                notification["StudentName"] = "";
                                                notification["templateid"] = 0;
                                                notification["img_url"] = "";
                                                notification["teacherPicture"] = "";
                                                notification["hCode"] = 0;
                                                notification["id"] = 0;
                                                notification["Email"] = "";
                                                notification["Title"] = title;
                                                // Here CreateDate is a DateTime, not the empty
                                                // string used for parents, so
                                                // DataContractJsonSerializer writes it in its own
                                                // date format.
                                                notification["CreateDate"] = DateTime.Now;
                                                notification["isAnnouncement"] = false;


                                                // No CommandB field is set, so jsonDataTeacher
                                                // differs from the parent jsonData in that key as
                                                // well as in the MobileDaily subject.
                                                NotificationData["action"] = "AssignmentNotification";

                                                NotificationData["type"] = "Notification";
                                                NotificationData["hData"] = hDataNotification;

                                                NotificationData["AppMessageType"] = (gradeApproved == 1) ? 1 : 0;
                                                NotificationData["AppMessageTypeDesc"] = "";
                                                NotificationData["Aname"] = "";
                                                NotificationData["Ename"] = "";
                                                NotificationData["Amessage"] = "";
                                                NotificationData["Emessage"] = "";
                                                NotificationData["Ahref"] = "";
                                                NotificationData["FatherID"] = 1;
                                                NotificationData["Teacherid"] = 0;
                                                NotificationData["ClassID"] = 45;
                                                NotificationData["classUnitID"] = 0;
                                                NotificationData["studentid"] = 0;
                                                NotificationData["MessageType"] = 0;
                                                NotificationData["ClassUnitName"] = "";
                                                NotificationData["StudentName"] = "";
                                                NotificationData["templateid"] = 0;
                                                NotificationData["img_url"] = "";
                                                NotificationData["date"] = "";
                                                NotificationData["teacherPicture"] = "";
                                                NotificationData["TimeToRead"] = 0;
                                                NotificationData["hCode"] = 0;
                                                NotificationData["id"] = 0;
                                                NotificationData["Email"] = "";
                                                NotificationData["Title"] = title;
                                                NotificationData["CreateDate"] = DateTime.Now;
                                                NotificationData["isAnnouncement"] = false;


                                                NotificationData["StudentID"] = jsonObj.jsonObj.getInt(Args, "StudentID", 0); ;
                                                NotificationData["AssignmentID"] = jsonObj.jsonObj.getInt(Args, "AssignmentID", 0);
                                                NotificationData["SubmitDate"] = "";
                                                NotificationData["ApproveDate"] = "";

                                                Mail["from"] = "";
                                                Mail["to"] = (gradeApproved == 1) ? "" : "";
                                                Mail["cc"] = "";
                                                Mail["bcc"] = "";
                                                Mail["subject"] = "";
                                                Mail["body"] = "";
                                                Mail["template"] = (gradeApproved == 1) ? "reportCardNotifyAboutNewGrade" : "reportCardNotifyAboutNewGrade";
                                                Mail["html"] = (gradeApproved == 1) ? false : false;
                                                Mail["year"] = DateTime.Now.Year.ToString();

                                                MobileDaily["text"] = "";
                                                MobileDaily["messageType"] = (gradeApproved == 1) ? "modify" : "new";
                                                MobileDaily["senderPicture"] = "";
                                                MobileDaily["hCode"] = 0;
                                                // Picks one of two fixed subject texts: the first
                                                // when the grade is approved, the second otherwise.
                                                MobileDaily["subject"] = (gradeApproved == 1) ? "تعديل علامة في واجب" : "تم وضع علامة في واجب";
                                                MobileDaily["noSound"] = false;
                                                MobileDaily["senderName"] = "<:@AppName?code=mt>";
                                                MobileDaily["type"] = (gradeApproved == 1) ? "modifyGradeAssignment" : "newGradeAssignment";
                                                MobileDaily["isAnnouncement"] = false;
                                                MobileDaily["author"] = new Object();

                                                notification["type"] = "Notification";
                                                notification["hData"] = hDataNotification;
                                                notification["Ahref"] = "";

                                                Dictionary<string, object> Requests = new Dictionary<string, object>();
                                                Requests["approve"] = " ";
                                                Requests["dismiss"] = "";
                                                Requests["postpone"] = "";
                                                notification["Requests"] = Requests;

                                                notification["TextareaFields"] = new List<Object>();

                                                DataContractJsonSerializer serializer1 = new DataContractJsonSerializer(typeof(ModelNotification));
                                                string jsonTeacher = "";
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    serializer1.WriteObject(ms, new ModelNotification(notification));
                                                    jsonTeacher = Encoding.UTF8.GetString(ms.ToArray());
                                                }
                                                NotificationData["MobileDaily"] = MobileDaily;
                                                NotificationData["NotificationJson"] = jsonTeacher;
                                                NotificationData["notify"] = true;
                                                NotificationData["TextareaFields"] = new List<Object>();
                                                NotificationData["AllowComments"] = false;

                                                // Mail is added just before the write, as in the
                                                // parent block, so jsonDataTeacher includes it.
                                                DataContractJsonSerializer jsonSerializerData = new DataContractJsonSerializer(typeof(ModelNotificationData));
                                                String jsonDataTeacher = "";
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    NotificationData["Mail"] = Mail;
                                                    jsonSerializerData.WriteObject(ms, new ModelNotificationData(NotificationData));
                                                    jsonDataTeacher = Encoding.UTF8.GetString(ms.ToArray());
                                                }

                                                // Like the parent loop, the lasting result is
                                                // tokensString. tokensString is declared for the
                                                // whole thread and only this loop adds to it, so it
                                                // holds teacher tokens only.
                                                foreach (string key in teacherTokens.Keys)
                                                {
                                                    string deviceToken = key.Split('&')[1];

                                                    int InboxBadge = 0;
                                                    int BadgeB = 0;
                                                    if (teacherTokens.ContainsKey(key))
                                                        InboxBadge = teacherTokens[key];

                                                    // By this point json is usually already set by an
                                                    // admin row or by the parent send step, so this
                                                    // fallback runs only when neither happened.
                                                    if (json == null)
                                                    {
                                                        string jsonString = "{\"Aname\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment graded\""
                                                            + ", \"Ename\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment graded\"" +
                                                            ", \"Amessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\"" +
                                                            ", \"Emessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\"" +
                                                            ", \"InboxBadge\": " + InboxBadge +
                                                            ", \"BadgeB\": " + BadgeB + "}";
                                                        json = (Newtonsoft.Json.Linq.JContainer)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                                                    }

                                                    dynamic newData = json;
                                                    newData.InboxBadge = InboxBadge;
                                                    newData.BadgeB = BadgeB;
                                                    messageData = new AndroidMessageData
                                                    {
                                                        Data = json,
                                                        NotificationData = jsonDataTeacher
                                                    };

                                                    if (tokensString.Length > 0)
                                                        tokensString = tokensString + "," + deviceToken;
                                                    else
                                                        tokensString = deviceToken;
                                                }
                                                if (tokensString.Length > 0)
                                                {
                                                    string isAbsence = "false";


                                                    // Same text as the parent message: graded or
                                                    // corrected by gradeApproved, POSTING 0 or 1, badges
                                                    // 0.
                                                    string jsonString = "{\"Aname\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment " + (gradeApproved == 1 ? "graded" : "corrected") + "\""
                                                           + ", \"Ename\": \"" + HttpUtility.JavaScriptStringEncode(SubjectGroupName) + " assignment " + (gradeApproved == 1 ? "graded" : "corrected") + "\"" +
                                                           ", \"Amessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\"" +
                                                           ", \"Emessage\": \"" + HttpUtility.JavaScriptStringEncode(title) + "\""
                                                            + ", \"Teacherid\": " + 0
                                                            + ", \"StudentID\": " + jsonObj.jsonObj.getInt(Args, "StudentID", 0)
                                                           + ", \"POSTING\": " + (gradeApproved == 1 ? 0 : 1)
                                                           + ", \"REWORK\": " + 0
                                                           + ", \"InboxBadge\": " + 0
                                                           + ", \"BadgeB\": " + 0
                                                       + ", \"isAbsence\":" + isAbsence
                                                        + ", \"EMergncyLog\": 0"
                                                        + ", \"messageType\": 1" + " }";

                                                    json = (Newtonsoft.Json.Linq.JContainer)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                                                    AndroidMessageData messagesAllData = new AndroidMessageData
                                                    {
                                                        Data = json,
                                                        NotificationData = jsonDataTeacher
                                                    };
                                                    // Teachers get a single non-silent push of type 20,
                                                    // titled Assignment corrected, whatever the value of
                                                    // gradeApproved.
                                                    SendAndroidNotificationMultipleUsersAssignment(messagesAllData, tokensString, 20, "Assignment corrected");

                                               }
                                                teacherTokens = null;
                                            }

                                        }
                                        }
                                        catch (Exception) { }
                                    });
                                    // The thread is started and not joined. The request goes on to
                                    // build its response while the queries and pushes are still
                                    // running.
                                    t.Start();
                                } catch (Exception ex) { }
                                // Closes the request's connection only on the notification path.
                                // On the other success paths the using block and disposeSQL
                                // release it.
                                conn.Close();
                            }


                            
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Any failure in the save or in starting the thread lands here. Failures inside
                // the thread never do.
                Utils.handleException(ex, "3-gen-005065", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Marks one student's assignment as seen through web_updateSeenAssignment and returns the
        /// procedure's scalar result.
        /// </summary>
        public Stream web_updateSeenAssignment(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            
            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion
                
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    
                    cmd = new SqlCommand("web_updateSeenAssignment", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    // StudentID and AssignmentID default to 0 when missing and are passed on
                    // unchanged. The procedure decides what a 0 means.
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Args, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    
                    // The scalar is parsed as text. A null or non-numeric scalar throws and is
                    // reported as 3-gen-005090.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    
                    // Unlike the grade save, a failure puts the raw number in both ErrorNumber and
                    // Result, not a message.
                    if (result < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = result;
                        resp.Result = result;
                    }
                    else 
                    {
                        resp.Result = result;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005090", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            
            return Utils.json(resp);
        }

        /// <summary>
        /// Returns unread assignments for a teacher, filtered by Status and SubjectGroupID. Every
        /// column the procedure returns is copied under its own name, so this response's shape
        /// follows the procedure's result set.
        /// </summary>
        public Stream web_Get_TeacherNotSeenAssignments(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            
            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion
                
                List<Object> Assignments = new List<Object>();
                Dictionary<string, object> @object = null;

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    
                    cmd = new SqlCommand("web_Get_TeacherNotSeenAssignments", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(Args, "Status", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectGroupID", jsonObj.jsonObj.getInt(Args, "SubjectGroupID", 0)));

                    reader = cmd.ExecuteReader();
                    while (reader.Read()) 
                    {
                        @object = new Dictionary<string, object>();
                        // Walks every column by index. Adding or renaming a column in the
                        // procedure changes the JSON keys with no change here.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // GetValue returns raw values, so a SQL NULL arrives as DBNull.Value,
                            // not null. If two columns share a name, the later one overwrites the
                            // earlier.
                            @object[reader.GetName(i)] = reader.GetValue(i);
                        }

                        Assignments.Add(@object);
                    }

                    reader.Close();
                    conn.Close();

                    resp.Result = Assignments;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005091", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            
            return Utils.json(resp);
        }

        /// <summary>
        /// Saves subject units by handing the SubjectUnitsDetails string to
        /// web_saveSubjectUnitsDelimited along with the current user, and returns the procedure's
        /// scalar.
        /// </summary>
        public Stream web_saveSubjectUnits(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            
            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion
                
                
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_saveSubjectUnitsDelimited", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The whole details string goes through as one parameter. Splitting it up is
                    // left to the stored procedure.
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(Args, "SubjectUnitsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    
                    // A null or non-numeric scalar throws here and is reported under 3-gen-005065,
                    // the same code as the grade save.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    
                    // Values below 1 are failures: ErrorNumber holds the number and Result a fixed
                    // message. Values of 1 or more are returned as they are.
                    if (result < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = result;
                        resp.Result = "Could not save Subject Units";
                    }
                    else
                    {
                        resp.Result = result;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005065", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Works the same way as the assignments and quizzes KPI endpoints but calls
        /// web_Get_TeacherResourcesKpis and returns one TotalResources count per subject group.
        /// </summary>
        public Stream web_getResourcesKPIS(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            Dictionary<string, object> Resource = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion

                List<Object> Resources = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Get_TeacherResourcesKpis", conn);
                    // No CommandTimeout is set, so the ADO.NET default applies, which differs from
                    // the 60 and 0 used by the other KPI endpoints.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@IsCoordinator", jsonObj.jsonObj.getInt(Args, "IsCoordinator", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(Args, "Status", 0)));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(Args, "UserID", "")));

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Resource = new Dictionary<string, object>();
                        Resource["SubjectGroupID"] = jsonObj.jsonObj.getInt(reader, "SubjectGroupID", 0);
                        Resource["SubjectGroupCode"] = jsonObj.jsonObj.getString(reader, "SubjectGroupCode", "");
                        Resource["SubjectGroupAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupName", "");
                        Resource["SubjectGroupEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupEName", "");
                        Resource["SubjectGroupAliasAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasAName", "");
                        Resource["SubjectGroupAliasEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasEName", "");
                        Resource["SubjectImage"] = jsonObj.jsonObj.getString(reader, "SubjectGroupImage", "");
                        Resource["TotalResources"] = jsonObj.jsonObj.getInt(reader, "TotalResources", 0);

                        Resources.Add(Resource);
                    }

                    reader.Close();
                    conn.Close();

                    resp.Result = Resources;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Optionally saves an image, then, only when IsAnnouncement is 1, stores the notification
        /// with Save_Notification, raises the announcement badge on device tokens and pushes the
        /// message to each device in a background thread. With any other IsAnnouncement value the
        /// method returns after the image step.
        /// </summary>
        public Stream web_saveAnnouncement(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                #region Parameters
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                #endregion

                // ImageURL is read here only to test whether it is empty. The save call below
                // reads it from Args again.
                string imageURL = jsonObj.jsonObj.getString(Args, "ImageURL","");

                var imageRelativepath = "";

                if(!string.IsNullOrEmpty(imageURL))
                {
                    // The file name is the current local time written as 18 digits, from year down
                    // to ten-thousandths of a second, with .png added.
                    var fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") +  ".png";

                    // The relative path is what the database stores. The full paths below are
                    // where the files are written.
                    imageRelativepath = "/PushPhotos/" +  fileName;

                    var photZFullPath = Path.Combine(Utils.getWCFPath("PushPhotos"), fileName);
                    // The thumbnail goes into a thumbnails subfolder of the same PushPhotos folder
                    // and has the same file name.
                    var thumbnailFullPath = Path.Combine(Utils.getWCFPath("PushPhotos"), "thumbnails",  fileName);

                    // The text of the ImageURL argument is passed as the image content together
                    // with both target paths.
                    if(!Utils.SaveByteArrayAsImage(photZFullPath, thumbnailFullPath, jsonObj.jsonObj.getString(Args, "ImageURL","")))
                    {
                        // A failed image save only sets Error. The method carries on, so the
                        // announcement can still be saved with imageRelativepath pointing to a
                        // file that was not written.
                        resp.Error = true;
                    }
                }

                // Only the exact value 1 runs the save and push; 0, a missing field or any other
                // number skips it.
                int announ = jsonObj.jsonObj.getInt(Args, "IsAnnouncement", 0);

                if (announ == 1)
                {
                    using (conn = Utils.getConnection(CONN_MAIN))
                    {
                        cmd = new SqlCommand("Save_Notification", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(Args, "Message", "")));
                        cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(Args, "Description", "")));
                        cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(Args, "DescriptionToHtml", "")));
                        cmd.Parameters.Add(new SqlParameter("@ImageURL", imageRelativepath));
                        // IsPrivate is read as an int for the procedure and as a bool for the
                        // device filter below, so both readings of the field have to agree.
                        cmd.Parameters.Add(new SqlParameter("@isPrivate", jsonObj.jsonObj.getInt(Args, "IsPrivate", 0)));

                        conn.Open();
                        
                        // res is the procedure's scalar. A value of 1 or more is taken as success,
                        // returned in Result and used as the NotificationID in each push.
                        int res = int.Parse(cmd.ExecuteScalar().ToString());
                        
                        conn.Close();
                        
                        // After an earlier image failure, a successful save here still leaves
                        // Error set to true while Result holds res.
                        if (res < 1)
                        {
                            resp.Error = true;
                            resp.ErrorNumber = res;
                            resp.Result = "Could not save Announcement";
                        }
                        else
                        {
                            resp.Result = res;

                            // Uses a second connection because conn is closed just above, and the
                            // badge update runs on the request thread before the push thread
                            // starts.
                            using (SqlConnection connPush = Utils.getConnection(CONN_MAIN))
                            {
                                connPush.Open();

                                SqlCommand cmdPush = new SqlCommand();

                                // Raises AnnouncementsBadge by one on every DeviceTokens row, or
                                // only on rows with FatherID above 0 when IsPrivate is true.
                                string query = "UPDATE DeviceTokens SET AnnouncementsBadge = AnnouncementsBadge + 1";
                                if (jsonObj.jsonObj.getBool(Args, "IsPrivate", false))
                                {
                                    query += " WHERE FatherID > 0";
                                }

                                cmdPush.CommandText = query;
                                cmdPush.Connection = connPush;

                                // The update finishes before the thread starts, so every badge the
                                // thread reads already includes this increment.
                                cmdPush.ExecuteNonQuery();

                                try
                                {
                                    // The thread runs after the request has returned. Any
                                    // exception, such as a failed query or push, is caught inside
                                    // it and dropped.
                                    Thread t = new Thread(delegate ()
                                    {
                                        try
                                        {
                                        // Opens its own connection because connPush is closed just
                                        // after the thread starts.
                                        using (SqlConnection connThread = Utils.getConnection(CONN_MAIN))
                                        {
                                            connThread.Open();

                                            // cmdPush and query are outer variables captured by
                                            // the delegate. They are reassigned here, not declared
                                            // again, and the outer code no longer uses them after
                                            // the thread starts.
                                            cmdPush = new SqlCommand();

                                            // Applies the same IsPrivate filter as the badge
                                            // update, so the devices whose badge was raised are
                                            // the ones that get the push.
                                            query = "SELECT * FROM DeviceTokens";
                                            if (jsonObj.jsonObj.getBool(Args, "IsPrivate", false))
                                            {
                                                query += " WHERE FatherID > 0";
                                            }

                                            cmdPush.CommandText = query;
                                            cmdPush.Connection = connThread;

                                            SqlDataReader readerPush = cmdPush.ExecuteReader();

                                            while (readerPush.Read())
                                            {
                                                int InboxBadge = jsonObj.jsonObj.getInt(readerPush, "InboxBadge", 0);
                                                int AnnouncementsBadge = jsonObj.jsonObj.getInt(readerPush, "AnnouncementsBadge", 0);
                                                // The badge shown is the sum of both counters. For
                                                // example, InboxBadge 2 and AnnouncementsBadge 4
                                                // after the increment give a badge of 6.
                                                int BadgeNo = InboxBadge + AnnouncementsBadge;

                                                PushNotification notification = new PushNotification();
                                                notification.Title = jsonObj.jsonObj.getString(Args, "Message", "");
                                                notification.Message = jsonObj.jsonObj.getString(Args, "Description", "");
                                                notification.Badge = BadgeNo;
                                                // announ is always 1 inside this branch, so
                                                // NotificationID is always res and
                                                // isNotificationOnly is always false. isPrivate is
                                                // true whatever the IsPrivate argument says.
                                                notification.Data = new Dictionary<string, object>
                                                {
                                                    { "NotificationID", (announ == 1) ? res : 0 },
                                                    { "isPrivate", true },
                                                    { "isNotificationOnly", !((announ == 1) ? true : false)}
                                                };

                                                PushDevice device = new PushDevice();
                                                // Unlike the Android helpers below, each device's
                                                // platform comes from its own row through
                                                // PushDevice.GetPlatform, and the token from the
                                                // Token column.
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "platform", ""));
                                                device.Token = jsonObj.jsonObj.getString(readerPush, "Token", "");

                                                // One push is sent per row, in order, on this
                                                // thread, so a large DeviceTokens table keeps the
                                                // thread busy until every row has been sent.
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                                            }

                                            readerPush.Close();
                                        }
                                        }
                                        catch (Exception) { }

                                    });
                                    // Started and not joined. connPush is closed and the response
                                    // returned while pushes may still be going out.
                                    t.Start();
                                }
                                catch (Exception ex) { }

                                connPush.Close();
                            }
                        }
                    }
                }

                
            }
            catch (Exception ex)
            {
                // Reports failures in the image save, the announcement save or the badge update.
                // Failures inside the push thread never reach this handler.
                Utils.handleException(ex, "3-gen-005066", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Sends messageData as an Android push to each device token of the comma-separated list, through
        /// PushNotifications: its Data gives the title (Ename), the text (Emessage) and the badge (InboxBadge)
        /// and, with NotificationData and the notification type, the payload that the app reads.
        /// </summary>
        private void SendAndroidNotificationMultipleUsers(AndroidMessageData messageData, string deviceTokens, int notificationType, bool silent, string title = null)
        {
            // Copies the JSON object into a new dictionary before adding keys, so the extra keys
            // go into the copy and the shared JObject is left as it was.
            Dictionary<string, object> data = messageData.Data.ToObject<Dictionary<string, object>>();
            data["NotificationType"] = notificationType;
            // NotificationData is the pre-serialized payload string, and it is carried as one
            // string field inside the push data.
            data["NotificationData"] = messageData.NotificationData;

            PushNotification notification = new PushNotification();
            notification.Silent = silent;
            // An explicit title wins over the Ename text. The grade pushes rely on this to send
            // Assignment corrected while Ename still holds the graded or corrected wording.
            notification.Title = title ?? jsonObj.jsonObj.getString(data, "Ename", "");
            notification.Message = jsonObj.jsonObj.getString(data, "Emessage", "");
            // The badge comes from the message's InboxBadge field, so the all-parents and
            // all-teachers messages, which set it to 0, show badge 0.
            notification.Badge = jsonObj.jsonObj.getInt(data, "InboxBadge", 0);
            notification.Data = data;

            // Each comma-separated token gets its own send with the same notification object. An
            // empty deviceTokens string splits into one empty token, so a single send is still
            // attempted.
            foreach (string token in deviceTokens.Split(','))
            {
                PushDevice device = new PushDevice();
                // The platform is always set to Android here, whatever device the token belongs
                // to.
                device.Platform = PLATFORMS.ANDROID;
                device.Token = token;
                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
            }
        }

        /// <summary>
        /// Wraps the single token as a one-item list and sends it non-silent, with no title
        /// override, so the title comes from Ename.
        /// </summary>
        private void SendAndroidNotificationSingleUser(AndroidMessageData messageData, string deviceToken, int notificationType)
        {
            SendAndroidNotificationMultipleUsers(messageData, deviceToken, notificationType, false);
        }

        /// <summary>
        /// Sends a non-silent push to every token in the list, using the given title in place of
        /// Ename.
        /// </summary>
        private void SendAndroidNotificationMultipleUsersAssignment(AndroidMessageData messageData, string deviceTokens, int notificationType, string title)
        {
            SendAndroidNotificationMultipleUsers(messageData, deviceTokens, notificationType, false, title);
        }
    }

}
