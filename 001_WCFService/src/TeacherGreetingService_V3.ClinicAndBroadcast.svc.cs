/*
 * Implements grade saving, submission counting, assignment status updates, clinic requests and
 * meeting broadcasts as web service methods that each take JSON text (or a multipart form field
 * named "params") and return a serialized Response stream. Each method parses its input with
 * Utils.parseObject, opens one connection from CONN_MAIN, runs one stored procedure or SQL
 * statement, and writes either a value or an error code into the Response. Read methods turn each
 * row into a dictionary keyed by column name, with DateTime values formatted as strings before
 * serialization. Every failure goes to Utils.handleException with a code string naming the method,
 * so the client receives an error Response rather than a fault. Saving a corrected grade can also
 * start a background thread that stores and pushes a notification after the response is on its
 * way.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using WCF.Service.jsonObj;
using System.IO;
using System.Net.Mail;
using Newtonsoft.Json;
using RestSharp;
using System.ServiceModel.Web;
using System.Web;
using System.Threading;
using GemBox.Document;
using AdvancedStringBuilder;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {

        /// <summary>
        /// Saves one student's grade for an assignment through web_SaveStudent_AssignmentsGrade,
        /// whose scalar result is a student-assignment ID. A result below 1 is returned as an error
        /// code. On success, the notification step runs only when the request has Corrected true
        /// and the system parameter EnableAssignmentNotifications is also true. The response does
        /// not wait for that notification.
        /// </summary>
        public Stream assignments_garnevoSaveAssignmentSubmissionGrade(string Arg)
        {
            Response r = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            // notification connection
            SqlConnection connNotification = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;
            try
            {
                // Missing keys fall back to the defaults given in each getter call: 0 for the two
                // IDs, an empty string for strParams and false for Corrected.
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveStudent_AssignmentsGrade", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Args, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
                    // strParams reaches the procedure as one opaque string; its format is decided
                    // by the procedure, not here.
                    cmd.Parameters.Add(new SqlParameter("@strParams", jsonObj.jsonObj.getString(Args, "strParams", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // Every save call in this file sends an empty string for CurrentComputer.
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();

                    // ExecuteScalar returns the first column of the first row. No row gives null,
                    // and ToString then throws NullReferenceException. A DBNull gives an empty
                    // string, which int.Parse rejects with FormatException. Both are caught below
                    // and reported under 3-asmnt-001010.
                    int studentAssignmentID = int.Parse(cmd.ExecuteScalar().ToString());
                    // Zero and negative values are both treated as failure codes. For example, a
                    // result of -2 yields Error true, ErrorNumber -2 and the fixed message as
                    // Result.
                    if (studentAssignmentID < 1)
                    {
                        r.Error = true;
                        r.ErrorNumber = studentAssignmentID;
                        r.Result = "Could not save assignments grades ";
                        conn.Close();
                    }
                    else
                    {
                        // The saved ID is placed in the response before the notification decision,
                        // so nothing in the notification path can change what the client receives.
                        r.Result = studentAssignmentID;

                        // send notification
                        bool Corrected = jsonObj.jsonObj.getBool(Args, "Corrected", false);
                        // When Corrected is absent it defaults to false. The grade is still saved,
                        // but no notification is sent.
                        if (Corrected)
                        {
                            // System parameters are fetched from the SystemParameters singleton on
                            // each call. A missing EnableAssignmentNotifications entry counts as
                            // false.
                            Dictionary<string, object> d_params = SystemParameters.GetInstance().GetSystemParameters();
                            bool enableAssignmentNotifications = jsonObj.jsonObj.getBool(d_params, "EnableAssignmentNotifications", false);
                            if (enableAssignmentNotifications)
                            {
                                try
                                {
                                    // The lambda captures studentAssignmentID, a local assigned
                                    // once before this point, so the thread works with the ID just
                                    // saved.
                                    Thread notificationThread = new Thread(() =>
                                    {
                                      // An unhandled exception on a plain Thread ends the whole
                                      // process in .NET. Catching everything here keeps
                                      // notification failures inside the thread. They are never
                                      // reported to the client.
                                      try
                                      {
                                        string Title = "";
                                        string Description = "";
                                        string imageURL = "";
                                        string webURL = "";
                                        string applicationURL = "";
                                        string priority = "";
                                        string trackID = "";
                                        string trackType = "";
                                        string notificationCustomData = "";
                                        // Recipients are looked up from the saved
                                        // student-assignment ID and come back as one
                                        // comma-separated string.
                                        string StudentsToSendIDs = Utils.getStudentUserIDs(studentAssignmentID, "A");

                                        string firebaseMessageOut = "";

                                        // save the message to the database
                                        Dictionary<string, string> customData = Utils.getCustomData(notificationCustomData);
                                        // The message is stored before the push is attempted. The
                                        // returned flag is not checked, so the push runs whether
                                        // or not the save succeeded.
                                        bool saved = Utils.saveUsersMessage(Title, Description, imageURL, webURL, applicationURL, priority, trackID, trackType, notificationCustomData, customData);
                                        // send notification
                                        List<string> UserID = StudentsToSendIDs.Split(',').ToList();
                                        // The push uses the same title, description, links,
                                        // priority, tracking fields and custom data that were just
                                        // stored, so the stored copy and the sent message match.
                                        Utils.sendUsersNotification(UserID, Title, Description, imageURL, webURL, applicationURL, priority, trackID, trackType, customData, out firebaseMessageOut);
                                      }
                                      catch (Exception) { }
                                    });
                                    // Start returns immediately, so this method goes on to build
                                    // and return the response while the thread is still working.
                                    notificationThread.Start();      
                                }
                                catch (Exception exc) { }
                                conn.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Each method passes its own code string, so a logged or returned error identifies
                // which endpoint failed.
                Utils.handleException(exc, "3-asmnt-001010", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            // Success and error paths both end here, so the client always gets a serialized
            // Response, whether the Result holds a value or an error.
            return Utils.json(r);
        }

        /// <summary>
        /// Returns the number of distinct students who still have the given assignment not done.
        /// </summary>
        public Stream assignments_garnevoGetAssignmentSubmissionCount(string Args)
        {
            Response r = new Response();
            List<object> list = new List<object>();
            Dictionary<string, object> item = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Dictionary<string, object> p = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // ISNULL makes rows with a NULL IsDone count as not done, and DISTINCT counts
                    // a student once however many rows they have. Example: student 4 has two open
                    // rows and student 9 has one row with IsDone 1, so the count is 1.
                    string qry = "SELECT COUNT (DISTINCT StudentID) FROM dbo.StudentAssignments WHERE AssignmentID = @AssignmentID AND ISNULL(IsDone, 0) = 0";
                    cmd = new SqlCommand(qry, conn);

                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(p, "AssignmentID", 0)));

                    // COUNT without GROUP BY always yields exactly one row. The scalar is
                    // therefore a number, and it is 0 when nothing matches.
                    int unSubmittedCount = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    r.Result = unSubmittedCount;
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-asmnt-001011", r);
            }
            finally
            {
                // This method never opens a reader, so null is passed in its place.
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// Updates Status, Cancelled or both on one Assignments row. Only the fields whose keys are
        /// present in the request are written.
        /// </summary>
        public Stream assignments_garnevoUpdateAssignmentStatus(string Args)
        {
            Response r = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            string errorMsg = "";
            try
            {
                Dictionary<string, object> p = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    List<string> updateFields = new List<string>();
                    // The key's presence, not its value, decides inclusion. A caller resets Status
                    // by sending 0 explicitly, while omitting the key leaves the column untouched.
                    if (p.ContainsKey("Status"))
                    {
                        errorMsg = "ID = " + jsonObj.jsonObj.getInt(p, "AssignmentID", 0) + ",Status=" + jsonObj.jsonObj.getInt(p, "Status", 0);
                        updateFields.Add("Status = @Status");
                        cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(p, "Status", 0)));
                    }
                    if (p.ContainsKey("Cancelled"))
                    {
                        errorMsg = "ID = " + jsonObj.jsonObj.getInt(p, "AssignmentID", 0) + ", Cancelled = " + jsonObj.jsonObj.getInt(p, "Cancelled", 0);
                        updateFields.Add("Cancelled = @Cancelled");
                        cmd.Parameters.Add(new SqlParameter("@Cancelled", jsonObj.jsonObj.getInt(p, "Cancelled", 0)));
                    }

                    // The SET list is built only from fixed column fragments, and the values
                    // travel as parameters. With both keys present it reads "Status =
                    // @Status,Cancelled = @Cancelled". Callers must send at least one of the two
                    // keys, because an empty SET list is rejected by SQL Server and ends in the
                    // 3-asmnt-001012 error path.
                    string qry = "UPDATE Assignments" +
                              " SET " + string.Join(",", updateFields) +
                                " WHERE ID = @AssignmentID";

                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(p, "AssignmentID", 0)));
                    cmd.Connection = conn;
                    cmd.CommandText = qry;

                    // ExecuteNonQuery returns the number of affected rows. An unknown AssignmentID
                    // gives 0, which becomes an error with ErrorNumber 0.
                    int result = cmd.ExecuteNonQuery();
                    if (result < 1)
                    {
                        r.Error = true;
                        r.ErrorNumber = result;
                        r.Result = "Could not update status";
                    }
                    else
                    {
                        r.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-asmnt-001012", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// update last time teacher got submission for this assignment
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public Stream assignments_garnevoUpdateSeenAssignment(string Args)
        {
            Response r = new Response();
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> p = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_updateSeenAssignment", conn);
                    // Sixty seconds doubles SqlCommand's default timeout of 30 seconds for this
                    // procedure.
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(p, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(p, "AssignmentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The same int.Parse rules on a null or DBNull scalar apply here as in the
                    // grade save, and both failures land in the catch.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (result < 1)
                    {
                        r.Error = true;
                        r.ErrorNumber = result;
                        // Result carries the raw number in both branches, so the client can read
                        // the code whether or not Error is set.
                        r.Result = result;
                    }
                    else
                    {
                        r.Result = result;
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-asmnt-001013", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Lists clinic visit rows that belong to the current user, newest first, optionally
        /// narrowed to one request.
        /// </summary>
        public Stream clinic_garnevoGetRequests(string args)
        {
            Response r = new Response();
            Dictionary<string, object> dItem = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                int userType = Utils.getCurrentGarnevoUserType();

                Dictionary<string, object> p = Utils.parseObject(args);
                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    string qry = "";

                    // An @ID of 0 switches the ID filter off. With RequestID absent, every visit
                    // of the user is returned. With RequestID 7, only row 7 is returned, and only
                    // if it belongs to the user.
                    qry = "SELECT * FROM garnevo_clc_vwVisits WHERE UserID = @UserID AND (ID = @ID OR @ID = 0) ORDER BY ID DESC";
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(p, "RequestID", 0)));

                    cmd.CommandText = qry;
                    cmd.Connection = conn;

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dItem = new Dictionary<string, object>();
                            // Each column becomes a dictionary entry under its column name.
                            // Non-DateTime values, DBNull included, pass to the serializer
                            // unchanged.
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var value = reader.GetValue(i);
                                // Comparing against DateTime.Now.GetType() is the same as testing
                                // for typeof(DateTime). Only DateTime values get the day-first,
                                // 24-hour text format.
                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    value = string.Format("{0:dd/MM/yyyy HH:mm:ss}", value);
                                }
                                dItem[reader.GetName(i)] = value;
                            }
                            list.Add(dItem);
                        }
                    }
                    else
                    {
                        r.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();
                    // Result ends up as the list of all rows read, which is empty when the view
                    // returned none.
                    r.Result = list;
                }
            }
            catch (ApplicationException appException)
            {
                Utils.handleException(appException, r);
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "1-clc-001001", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// Creates a clinic request for a student through garnevo_clcSaveRequest, recording the
        /// current user as its creator.
        /// </summary>
        public Stream clinic_garnevoSaveRequest(string args)
        {
            Response r = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                int userType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> p = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    string qry = "garnevo_clcSaveRequest";

                    cmd.CommandText = qry;
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(p, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    int result = int.Parse(cmd.ExecuteScalar().ToString());

                    conn.Close();

                    // Only negative values count as failure here, so a result of 0 is returned as
                    // success. This differs from the below-1 rule in the grade and seen-assignment
                    // methods.
                    if (result < 0)
                    {
                        r.Error = true;
                        r.ErrorNumber = result;
                        r.Result = "Could not save request";
                    }
                    else
                    {
                        r.Result = result;
                    }
                }
            }
            catch (ApplicationException appException)
            {
                Utils.handleException(appException, r);
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "1-clc-001002", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// gets class meetings to broadcast.
        /// </summary>
        /// <param name="args"> 
        /// {
        ///     "SemesterID":12,
        ///     "SchoolID":1,
        ///     "ClassID":6,
        ///     "SectionID":3,
        ///     "SubjectID":2
        /// } </param>
        /// <returns></returns>
        public Stream broadcast_garnevoGetClassMeetings(string args)
        {
            Response r = new Response();
            Dictionary<string, object> dItem = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                int userType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> p = Utils.parseObject(args);
                List<object> list = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    string qry = "";
                    // User type 1 reads the coordinator view, which has no teacher filter. Every
                    // other type reads the general view restricted to the TeacherID sent in the
                    // request. Both queries return only rows whose UserID is the current user.
                    if (userType.Equals(1))
                    {
                        // A row qualifies either by matching MeetingID exactly or by matching the
                        // whole subject, class, section, school and semester context. The
                        // IsDeleted check applies only to the context branch, so a meeting
                        // requested by ID is returned whatever its IsDeleted value.
                        qry = "SELECT * FROM garnevo_vwMeetingsBroadcast_Coordinator" +
                            " WHERE (ID = @MeetingID" +
                            " OR (SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND" +
                            " SchoolID = @SchoolID AND SemesterID = @SemesterID AND ISNULL(IsDeleted, 0) = 0" +
                            ")) AND UserID = @UserID" +
                            " ORDER BY PostDate DESC, ID DESC";
                    }
                    else
                    {
                        qry = "SELECT * FROM garnevo_vwMeetingsBroadcast" +
                            " WHERE (ID = @MeetingID" +
                            " OR (TeacherID = @TeacherID AND SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND" +
                            " SchoolID = @SchoolID AND SemesterID = @SemesterID AND ISNULL(IsDeleted, 0) = 0" +
                            ")) AND UserID = @UserID" +
                            " ORDER BY PostDate DESC, ID DESC";
                        // @TeacherID is added only on this branch because only this query text
                        // references it.
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(p, "TeacherID", 0)));
                    }
                    cmd.CommandText = qry;
                    cmd.Connection = conn;
                    // The parameters both queries share are added after the branch. Their order
                    // does not matter, since SqlClient binds text-command parameters by name.
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(p, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(p, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(p, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(p, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(p, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MeetingID", jsonObj.jsonObj.getInt(p, "MeetingID", 0)));

                    reader = cmd.ExecuteReader();

                    // The rows are converted the same way as in the clinic listing: each column
                    // goes in by name, and DateTime values become day-first text with a 24-hour
                    // time.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dItem = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var value = reader.GetValue(i);
                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    value = string.Format("{0:dd/MM/yyyy HH:mm:ss}", value);
                                }
                                dItem[reader.GetName(i)] = value;
                            }
                            list.Add(dItem);
                        }
                    }
                    else
                    {
                        r.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();
                    // As in the other listings, Result ends up holding the row list, which is
                    // empty when nothing matched.
                    r.Result = list;
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-brd-001001", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// gets meetings broadcast list which teacher can join in
        /// </summary>
        /// <param name="args"> 
        /// {
        ///     "TeacherID":32158
        ///     "SemesterID":13
        /// }</param>
        /// <returns></returns>
        public Stream broadcast_garnevoGetRunningClassMeetings(string args)
        {
            Response r = new Response();
            Dictionary<string, object> dItem = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> p = Utils.parseObject(args);
                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    // Only the Name column is returned. A meeting is listed when IsRunning is 1,
                    // it is not deleted and it is not scheduled for the future, with NULL flags
                    // read as 0. Missing TeacherID or SemesterID default to 0.
                    string qry = "SELECT Name" +
                        " FROM MeetingsBroadcast" +
                        " WHERE TeacherID = @TeacherID AND IsRunning = 1 AND SemesterID = @SemesterID" +
                        " AND ISNULL(IsDeleted,0) = 0 AND ISNULL(ScheduleToAssignInTheFuture,0) = 0";

                    cmd.CommandText = qry;
                    cmd.Connection = conn;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(p, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(p, "SemesterID", 0)));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dItem = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var value = reader.GetValue(i);
                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    value = string.Format("{0:dd/MM/yyyy HH:mm:ss}", value);
                                }
                                // Each list item ends up as a single-entry dictionary under the
                                // key Name.
                                dItem[reader.GetName(i)] = value;
                            }
                            list.Add(dItem);
                        }
                    }
                    else
                    {
                        r.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();
                    r.Result = list;
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-brd-001002", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// save meetings broadcast.
        /// use "multipart/form-data".
        /// </summary>
        /// <returns>
        /// the meetings broadcast ID.
        /// </returns>
        public Stream broadcast_garnevoSaveMeeting()
        {
            Response r = new Response();
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                // Input comes from the form field "params" because this endpoint receives
                // multipart/form-data. When that field is absent, "{}" parses to an empty
                // dictionary, and every parameter below takes its default.
                Dictionary<string, object> p = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_MeetingsBroadcast", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;

                    Dictionary<string, object> d_params = SystemParameters.GetInstance().GetSystemParameters();

                    // ID defaults to 0 when absent and is passed on unchanged. How 0 and other
                    // values are treated is up to web_Save_MeetingsBroadcast.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(p, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Name", jsonObj.jsonObj.getString(p, "Name", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(p, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(p, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(p, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(p, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(p, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AllowAllSections", jsonObj.jsonObj.getBool(p, "AllowAllSections", false)));
                    cmd.Parameters.Add(new SqlParameter("@CustomClasses", jsonObj.jsonObj.getBool(p, "CustomClasses", false)));
                    // Several JSON keys differ from their SQL parameter names:
                    // StrClassSectionDetails feeds @ClassSectionDetails, StrDetails feeds @Details
                    // and StrCustomStudentsDetails feeds @CustomStudentsDetails. Renaming either
                    // side breaks the mapping without any error, because the getter silently falls
                    // back to an empty string.
                    cmd.Parameters.Add(new SqlParameter("@ClassSectionDetails", jsonObj.jsonObj.getString(p, "StrClassSectionDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@CustomSections", jsonObj.jsonObj.getBool(p, "CustomSections", false)));
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(p, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(p, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(p, "SubjectID", 0)));

                    // MeetingID is read as a string here, unlike the integer IDs above, so
                    // non-numeric identifiers pass through unchanged.
                    cmd.Parameters.Add(new SqlParameter("@MeetingID", jsonObj.jsonObj.getString(p, "MeetingID", "")));
                    cmd.Parameters.Add(new SqlParameter("@InternalMeetingID", jsonObj.jsonObj.getString(p, "InternalMeetingID", "")));
                    cmd.Parameters.Add(new SqlParameter("@BroadcastURL", jsonObj.jsonObj.getString(p, "BroadcastURL", "")));
                    cmd.Parameters.Add(new SqlParameter("@CheckSUM", jsonObj.jsonObj.getString(p, "CheckSUM", "")));
                    cmd.Parameters.Add(new SqlParameter("@ModeratorPassword", jsonObj.jsonObj.getString(p, "ModeratorPassword", "")));
                    cmd.Parameters.Add(new SqlParameter("@AttendeePassword", jsonObj.jsonObj.getString(p, "AttendeePassword", "")));
                    cmd.Parameters.Add(new SqlParameter("@StreamingServerURL", jsonObj.jsonObj.getString(p, "StreamingServerURL", "")));
                    cmd.Parameters.Add(new SqlParameter("@MeetingsBroadcastSecretKey", jsonObj.jsonObj.getString(p, "MeetingsBroadcastSecretKey", "")));
                    cmd.Parameters.Add(new SqlParameter("@TypeID", jsonObj.jsonObj.getInt(p, "TypeID", 0)));
                    // UserID comes from the payload as text. It is separate from @CurrentUser,
                    // which always comes from Utils.getCurrentUser.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(p, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(p, "GenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(p, "ReligionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(p, "CustomStudents", false)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", jsonObj.jsonObj.getString(p, "StrCustomStudentsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", jsonObj.jsonObj.getString(p, "DeletedCustomStudents", "")));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", jsonObj.jsonObj.getBool(p, "ScheduleToAssignInTheFuture", false)));
                    // Only PostDate goes through Utils.getSQLDate. FromTime and ToTime reach the
                    // procedure as the raw strings the client sent.
                    cmd.Parameters.Add(new SqlParameter("@PostDate", Utils.getSQLDate(jsonObj.jsonObj.getString(p, "PostDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@FromTime", jsonObj.jsonObj.getString(p, "FromTime", "")));
                    cmd.Parameters.Add(new SqlParameter("@ToTime", jsonObj.jsonObj.getString(p, "ToTime", "")));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // A negative scalar is reported as a failure with that number as ErrorNumber.
                    // Zero or above is returned as the Result.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (result < 0)
                    {
                        r.Error = true;
                        r.ErrorNumber = result;
                        r.Result = "Failed to save meeting";
                    }
                    else
                    {
                        r.Result = result;
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-brd-001003", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// gets meeting activity log.
        /// </summary>
        /// <param name="args"> 
        /// {
        ///     "BroadcastID":32158
        ///     "SchoolID":1,
        ///     "ClassID":6,
        ///     "SectionID":3,
        ///     "SubjectID":32158
        /// </param>
        /// <returns></returns>
        public Stream broadcast_garnevoGetMeetingActivityLog(string args)
        {
            Response r = new Response();
            Dictionary<string, object> dItem = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> p = Utils.parseObject(args);
                List<object> list = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    string qry = "garnevo_getBroadcastMeetingsActivityLog";
                    cmd.CommandText = qry;
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // All five filters default to 0 when absent. The procedure decides how a 0
                    // filter is applied.
                    cmd.Parameters.Add(new SqlParameter("@BroadcastID", jsonObj.jsonObj.getInt(p, "BroadcastID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(p, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(p, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(p, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(p, "SubjectID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dItem = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var value = reader.GetValue(i);
                                // In this log, DateTime values keep only the time of day, so a
                                // value at 2:05 PM becomes "14:05:00". Any value in year 1900 is
                                // sent as "N/A" instead of a time.
                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    if (((DateTime)value).Year.Equals(1900))
                                    {
                                        value = "N/A";
                                    }
                                    else
                                    {
                                        value = string.Format("{0:HH:mm:ss}", value);
                                    }
                                }
                                dItem[reader.GetName(i)] = value;
                            }
                            list.Add(dItem);
                        }
                    }
                    else
                    {
                        r.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();
                    r.Result = list;
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-brd-001004", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// update meeting broadcast isRunning state if user exit meeting.
        /// use "multipart/form-data".
        /// </summary>
        /// <returns></returns>
        public Stream broadcast_garnevoEndMeeting()
        {
            Response r = new Response();
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                // This endpoint reads the multipart form field "params", as the meeting save does,
                // and treats a missing field as "{}".
                Dictionary<string, object> p = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_updateMeetingsBroadcastIsRunningOrHasRecordings", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@MeetingsBroadcastID", jsonObj.jsonObj.getInt(p, "MeetingsBroadcastID", 0)));
                    // IsRunning and HasRecordings both default to false, so a payload carrying
                    // only MeetingsBroadcastID sends false for both flags.
                    cmd.Parameters.Add(new SqlParameter("@IsRunning", jsonObj.jsonObj.getBool(p, "IsRunning", false)));
                    cmd.Parameters.Add(new SqlParameter("@HasRecordings", jsonObj.jsonObj.getBool(p, "HasRecordings", false)));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The scalar follows the same rule as the meeting save: negative numbers are
                    // failure codes, and zero or above is success.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (result < 0)
                    {
                        r.Error = true;
                        r.ErrorNumber = result;
                        r.Result = "Failed to update meeting";
                    }
                    else
                    {
                        r.Result = result;
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, "3-brd-001005", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(r);
        }

    }
}
