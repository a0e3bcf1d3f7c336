/*
 * Adds authenticated web endpoints that read and write student absence, section subject schedules,
 * teacher resource approval logs, a Google account user list and closing exams. Each public method
 * follows the same path: it authenticates the caller, parses the JSON argument into a dictionary,
 * runs parameterized SQL or a stored procedure on a CONN_MAIN connection, fills a Response and
 * returns it serialized by Utils.json. Failures inside the try become error responses through
 * Utils.handleException, each with its own code, and Utils.disposeSQL releases the connection,
 * command and reader in the finally. Saving absence can also start a separate thread that looks up
 * parents' device tokens and sends push notifications after the request has returned. The private
 * getApprovalBadge helper counts unapproved items of one type for a user and returns the count as
 * a string.
 */
using CrystalDecisions.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        #region Method

        #region web_saveTeacherResourcesApprovedLog
        /// <summary>
        /// Inserts one row into TeacherResourcesApprovedLog from the request's ResourceType,
        /// ResourceID, Description and Approved values. The server supplies IsRead, EntryUser and
        /// both timestamps. Result is true on success; otherwise the response carries the
        /// affected-row count as ErrorNumber.
        /// </summary>
        public Stream web_saveTeacherResourcesApprovedLog(string Args)
        {
            var ret = new Response();
            // A failed authentication returns a session error before any parsing or database work
            // is done.
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }

            // These are declared outside the try so that the finally can pass them to disposeSQL
            // even when an exception occurs part way through. The reader stays null here because
            // only ExecuteNonQuery runs.
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {

                // Parsing happens inside the try, so malformed JSON is reported through
                // handleException with this method's code.
                Dictionary<string, object> Parameters = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    String sql = "";

                    sql = "INSERT INTO TeacherResourcesApprovedLog(ResourceType, ResourceID, Date, Description,IsRead,EntryDate,EntryUser, Approved) " +
                                "VALUES(@ResourceType, @ResourceID, @Date, @Description,@IsRead,@EntryDate,@EntryUser,@Approved)";

                    cmd = new SqlCommand(sql, conn);

                    // Missing keys fall back to their defaults: ResourceType "", ResourceID 0 and
                    // Approved 0. A request without them still inserts a row that holds those
                    // values.
                    cmd.Parameters.Add(new SqlParameter("@ResourceType", jsonObj.jsonObj.getString(Parameters, "ResourceType", "")));
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(Parameters, "ResourceID", 0)));
                    // Date and EntryDate are both filled by getSQLDateTime("") rather than taken
                    // from the request, so the client cannot set either one.
                    cmd.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime("")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(Parameters, "Description", "")));
                    // New log entries are stored as unread, with IsRead set to 0.
                    cmd.Parameters.Add(new SqlParameter("@IsRead", int.Parse("0")));
                    cmd.Parameters.Add(new SqlParameter("@EntryUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDateTime("")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(Parameters, "Approved", 0)));

                    // ExecuteNonQuery returns the number of rows affected. A one-row INSERT gives
                    // 1, so res < 1 means nothing was written, and that count is returned as
                    // ErrorNumber.
                    int res = cmd.ExecuteNonQuery();
                    if (res < 1)
                    {
                        ret.Error = true;
                        ret.ErrorNumber = res;
                        ret.Result = "Could not save log file";
                    }
                    else
                        ret.Result = true;

                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                // Any exception, whether from parsing, the connection or the INSERT, becomes an
                // error response tagged "1-std-001002". A JSON stream is still returned.
                Utils.handleException(ex, "1-std-001002", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }
        #endregion

        private String getApprovalBadge(String userID, Boolean isCoordinator, string type)
        {
            Dictionary<string, object> res = null;
            String totalBage = "";
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // If type matches none of the four names, sql stays "" and executing it
                    // throws. A null type throws at Equals. In both cases the catch returns
                    // totalBage as "".
                    String sql = "";

                    if (isCoordinator)
                    {
                        if (type.Equals("Assignments"))
                        {
                            // The coordinator Assignments and Resources views are filtered only by
                            // UserID. The WeeklyPlans and DailyPlans views also require Rights =
                            // '1'.
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM  web_vwAssignments_Coordinator  " +
                                    "Where ISNULL(Approved, 0) =0  and UserID=@UserID";
                        }
                        else if (type.Equals("WeeklyPlans"))
                        {
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwWeeklyPlans_Coordinators Where ISNULL(Approved, 0) =0  " +
                                  "AND UserID=@UserID AND Rights='1'";
                        }
                        else if (type.Equals("Resources"))
                        {
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge  FROM web_vwResources_Coordinator  Where ISNULL(Approved, 0) =0  and UserID=@UserID";

                        }
                        else if (type.Equals("DailyPlans"))
                        {
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwDailyPlans_Coordinators Where ISNULL(Approved, 0) =0  " +
                                  "AND UserID=@UserID AND Rights='1'";
                        }
                    }
                    else
                    {

                        if (type.Equals("Assignments"))
                        {
                            // Each of the four IN lists is checked on its own against the user's
                            // Rights = '1' rows. An item therefore qualifies when its subject,
                            // section, class and school each appear in some rights row, not
                            // necessarily the same row. For example, rights rows (subject 5, class
                            // 1) and (subject 6, class 2) together also admit subject 5 in class
                            // 2.
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwAssignments Where ISNULL(Approved, 0) =0 " +
                                "AND SubjectID IN (SELECT DISTINCT SubjectMID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1') " +
                                "AND SectionID IN (SELECT DISTINCT MainSectionID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')" +
                                "AND ClassID IN (SELECT DISTINCT ClassID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')" +
                                "AND SchoolID IN (SELECT DISTINCT SchoolID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')";
                        }
                        else if (type.Equals("WeeklyPlans"))
                        {
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwWeeklyPlans_Teachers Where ISNULL(Approved, 0) =0  " +
                                "AND UserID=@UserID AND Rights='1'";
                        }
                        else if (type.Equals("DailyPlans"))
                        {
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwDailyPlans_Teachers Where ISNULL(Approved, 0) =0  " +
                                "AND UserID=@UserID AND Rights='1'";
                        }
                        else if (type.Equals("Resources"))
                        {
                            sql = "SELECT ISNULL(COUNT(ID),0) AS TotalBadge FROM web_vwResources Where ISNULL(Approved, 0) =0 " +
                                "AND SubjectID IN (SELECT DISTINCT SubjectMID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1') " +
                                "AND SectionID IN (SELECT DISTINCT MainSectionID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')" +
                                "AND ClassID IN (SELECT DISTINCT ClassID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')" +
                                "AND SchoolID IN (SELECT DISTINCT SchoolID FROM Teacher_Rights WHERE UserID = @UserID AND Rights = '1')";
                        }
                    }

                    // The connection is opened only after a query has been chosen, so the earlier
                    // branching does not hold an open connection.
                    conn.Open();
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));

                    reader = cmd.ExecuteReader();
                    // COUNT with no GROUP BY yields one row, so the loop normally reads TotalBadge
                    // once. The "0" branch covers a result with no rows.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            res = new Dictionary<string, object>();
                            // The count is read as a string and returned unchanged, with "" when
                            // the column value is absent.
                            totalBage = jsonObj.jsonObj.getString(reader, "TotalBadge", "");
                        }
                    }
                    else
                    {
                        totalBage = "0";
                    }
                    reader.Close();
                    conn.Close();

                }

            }
            catch (Exception ex)
            {
            }
            // If any exception was caught, this returns "" rather than "0", so callers can tell a
            // failed lookup from a zero count.
            return totalBage;

        }

        #region stdAbsence
        /// <summary>
        /// Lists the active students of one class, section and school for a user who holds Rights =
        /// 1 in that school, each with any absence recorded for the given term and date. Absence
        /// rows are pre-filtered by term and date in a derived table and LEFT JOINed, so students
        /// with no absence still appear, with chk 0 and ID 0. A student with an absence has chk 1
        /// and ID set to the absence row.
        /// </summary>
        public Stream web_getStudentsAbsence(string Parameters)
        {
            var ret = new Response();
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }
            Dictionary<string, object> o = Utils.parseObject(Parameters);
            SqlCommand cmd = null;
            List<object> res = new List<object>();
            Dictionary<string, object> r = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Students must be active, not graduated, have WhichYear other than 2, and
                    // have at least one Ikaf flag equal to 0. Teacher_Rights is joined only on
                    // SchoolID, so one qualifying rights row admits every student of that school.
                    // DISTINCT collapses the duplicates this produces: a user with three rights
                    // rows in the school would otherwise see each student three times.
                    String sql = "SELECT DISTINCT TOP (100) PERCENT s.ID AS StudentID, s.Name AS StudentName, s.ClassID, s.SectionID, s.SchoolID, " +
                            "s.WhichYear, s.RegYear, s.IsNotActive, s.IkafDate, s.IkafFirst, " +
                            "s.IkafSecond, s.IkafThird, s.IsGraduated, CASE WHEN d.ID > 0 THEN 1 ELSE 0 END AS chk,ISNULL(d.ID,0) AS ID," +
                            "d.AbsenceDate, ISNULL(d.ReasonID, 0) AS ReasonID, ISNULL(ar.Name, '') AS Reason, ISNULL(d.Notes, '') AS Notes, d.Term, d.Type, d.EntryUser, d.EntryDate, " +
                            "d.EditUser, d.EditDate, d.Bus, d.NoOfDays,r.Rights, r.UserID " +
                            "FROM dbo.Students AS s LEFT OUTER JOIN " +
                            "(SELECT ID, StudentID, AbsenceDate, ReasonID, Notes, Term, Type, EntryUser, EntryDate, EditUser, EditDate, Bus, NoOfDays " +
                            "FROM dbo.StudentAbsence " +
                            "WHERE (Term = @Term) AND (AbsenceDate = @AbsenceDate)) AS d ON d.StudentID = s.ID " +
                            "INNER JOIN dbo.Teacher_Rights as r ON s.SchoolID = r.SchoolID " +
                            "LEFT OUTER JOIN dbo.AbsenceReasons as ar ON d.ReasonID = ar.ID " +
                            "WHERE s.ClassID =  @ClassID AND s.SectionID = @SectionID AND s.SchoolID = @SchoolID and IsNotActive = 0 and " +
                            "(IkafFirst= 0 or IkafSecond= 0 or IkafThird= 0 ) and WhichYear <> 2 and IsGraduated = 0 " +
                            "and r.UserID =@UserID and r.Rights= 1 " +
                            "ORDER BY StudentName";

                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(o, "Term", 0)));
                    // A missing AbsenceDate falls back to "01/01/1900" before getSQLDate converts
                    // it, and only absences on exactly that date are joined.
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", Utils.getSQLDate(jsonObj.jsonObj.getString(o, "AbsenceDate", "01/01/1900"))));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
                    // The rights check uses the UserID sent in the request, not the session user,
                    // to decide which school's students are visible.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(o, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        r = new Dictionary<string, object>();
                        // StudentID, chk and ID cannot be NULL here because of s.ID, the CASE
                        // expression and ISNULL in the query. ReasonID, Reason and Notes are also
                        // wrapped in ISNULL, so these ToString and int.Parse calls do not meet
                        // DBNull.
                        r["StudentID"] = int.Parse(reader["StudentID"].ToString());
                        r["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        r["ReasonID"] = int.Parse(reader["ReasonID"].ToString());
                        r["Reason"] = reader["Reason"].ToString();
                        r["Notes"] = reader["Notes"].ToString();
                        r["chk"] = int.Parse(reader["chk"].ToString());
                        r["ID"] = int.Parse(reader["ID"].ToString());
                        // AbsenceDate is NULL for students without an absence row. getString then
                        // gives "", and that value is what getAppDate receives.
                        r["AbsenceDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(reader, "AbsenceDate", ""));
                        res.Add(r);
                    }
                    reader.Close();
                    conn.Close();
                }
                // An empty class produces an empty list as the Result, not an error.
                ret.Result = res;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-10004", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }

        /// <summary>
        /// Calls Save_StudentsAbsence with the term, the detail string and the deleted-items
        /// string. The first column of the first row is the status code. On success it collects the
        /// FatherIDs column from the returned rows. If that value is not empty and
        /// EnableAbsenceNotifications is on, it starts a thread that sends one push notification to
        /// each registered device of those fathers. The response does not wait for that thread.
        /// </summary>
        public Stream web_saveStudentsAbsence(string Arg)
        {
            var ret = new Response();
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            // These two are assigned only inside the notification thread; the finally's disposeSQL
            // receives only conn, cmd and reader.
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;
            try
            {

                Dictionary<string, object> o = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {


                    cmd = new SqlCommand("Save_StudentsAbsence", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(o, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(o, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(o, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    reader = cmd.ExecuteReader();
                    // When the procedure returns no row, strRes is null and int.Parse throws.
                    // handleException then reports the failure with code "2-sis-10003".
                    String strRes = reader.Read() ? reader[0].ToString() : null;
                    int res = int.Parse(strRes);
                    // A status below 1 is treated as failure and returned both as ErrorNumber and
                    // as Result.
                    if (res < 1)
                    {
                        ret.Error = true;
                        ret.ErrorNumber = res;
                        ret.Result = res;
                    }
                    else
                    {
                        //--------- Send notifications ---------
                        //Send notifications
                        String fatherIDs = "";
                        // A do-while is used because the first row was already read for the
                        // status; a plain while would skip that row's FatherIDs. Each later row
                        // overwrites the value, so only the last row's FatherIDs is kept. For
                        // example, rows with "1,2" and then "3" leave fatherIDs as "3".
                        do
                        {
                            fatherIDs = jsonObj.jsonObj.getString(reader, "FatherIDs", "");
                        }
                        while (reader.Read());
                        reader.Close();
                        // On success the client receives the FatherIDs string as Result, not the
                        // numeric status. That string may be "".
                        ret.Result = fatherIDs;
                        if (String.IsNullOrEmpty(fatherIDs) == false)
                        {
                            // System parameters are read only when there are father IDs. The
                            // notification switch defaults to false when the key is missing.
                            Dictionary<String, Object> par = SystemParameters.GetInstance().GetSystemParameters();
                            if (jsonObj.jsonObj.getBool(par, "EnableAbsenceNotifications", false))
                            {
                                // The thread runs after the request's connection has been
                                // disposed, so it opens its own connection and captures fatherIDs
                                // through the closure. All of its work sits inside a try, because
                                // an unhandled exception on a .NET worker thread ends the process.
                                // Errors are only written to the error log.
                                Thread threadNotifications = new Thread(delegate ()
                                {

                                    try
                                    {
                                    List<PushDevice> devices = new List<PushDevice>();
                                    using (SqlConnection connNotifications = Utils.getConnection(CONN_MAIN))
                                    {
                                        connNotifications.Open();
                                        cmdNotifications = new SqlCommand("", connNotifications);
                                        List<String> idParams = new List<String>();
                                        // Entries are split on commas, trimmed of spaces and
                                        // single quotes, and kept only if they parse as int. Each
                                        // kept entry is bound as @FatherID0, @FatherID1, and so
                                        // on. For example, "'12', 7,x" binds 12 and 7 and drops
                                        // "x".
                                        foreach (String id in fatherIDs.Split(','))
                                        {
                                            int fatherID;
                                            if (int.TryParse(id.Trim(' ', '\''), out fatherID))
                                            {
                                                idParams.Add("@FatherID" + idParams.Count);
                                                cmdNotifications.Parameters.Add(new SqlParameter(idParams[idParams.Count - 1], fatherID));
                                            }
                                        }
                                        // When no ID parsed, the query uses IN (NULL), which
                                        // matches no rows. The SQL stays valid and devices stays
                                        // empty.
                                        String sqlNotifications = "SELECT * FROM DeviceTokens WHERE FatherID IN (" + (idParams.Count > 0 ? String.Join(",", idParams) : "NULL") + ")";
                                        cmdNotifications.CommandText = sqlNotifications;
                                        readerNotifications = cmdNotifications.ExecuteReader();
                                        while (readerNotifications.Read())
                                        {
                                            PushDevice pd = new PushDevice();
                                            // The platform text is mapped through
                                            // PushDevice.GetPlatform, and the token is copied as
                                            // read.
                                            pd.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                                            pd.Token = jsonObj.jsonObj.getString(readerNotifications, "Token", "");
                                            devices.Add(pd);

                                        }
                                        // The reader and connection are closed before any sends,
                                        // so no database connection stays open during the network
                                        // calls.
                                        readerNotifications.Close();
                                        connNotifications.Close();

                                        try
                                        {

                                            // One notification with a fixed title and message and
                                            // an empty Data dictionary is reused for every device.
                                            PushNotification pn = new PushNotification();
                                            pn.Title = "New Absence";
                                            pn.Message = "A new absence has been reported";
                                            pn.Data = new Dictionary<String, Object>();


                                            // Each token is logged before its send through the
                                            // "default" push instance. An exception from any send
                                            // leaves this loop for the catch below, so devices
                                            // later in the list are not sent to.
                                            foreach (PushDevice d in devices)
                                            {
                                                Utils.writeToNotificationLog("Sending notification to " + d.Token);
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(pn, d, "default");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Utils.writeToErrorLog(ex.Message, null);
                                        }
                                    }
                                    }
                                    catch (Exception exNotifications)
                                    {
                                        Utils.writeToErrorLog(exNotifications.Message, null);
                                    }
                                });
                                threadNotifications.Start();
                            }
                        }
                        //--------------------------------------
                    }
                    conn.Close();

                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-10003", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }
        #endregion 

        #region web_saveSectionSubjectSchedule

        /// <summary>
        /// Calls web_Save_Section_Subject_Schedule with the teacher, the day number as a string,
        /// the detail string and the deleted-items string. The procedure's scalar result is the
        /// status, and values below 1 are reported as errors.
        /// </summary>
        public Stream web_saveSectionSubjectSchedule(string Arg)
        {
            var ret = new Response();
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {

                Dictionary<string, object> o = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Save_Section_Subject_Schedule", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(o, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DayNo", jsonObj.jsonObj.getString(o, "DayNo", "")));

                    // The request key is StrDetails, while the procedure parameter is @Details, so
                    // clients must send StrDetails.
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(o, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(o, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // If the procedure returns no value, ExecuteScalar gives null and ToString
                    // throws. A non-numeric value makes int.Parse throw. Either way
                    // handleException reports code "3-sisdef-50054".
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // Both branches put the status in Result; only Error and ErrorNumber tell the
                    // two cases apart.
                    if (res < 1)
                    {
                        ret.Error = true;
                        ret.ErrorNumber = res;
                        ret.Result = res;
                    }
                    else
                        ret.Result = res;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-sisdef-50054", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }

        /// <summary>
        /// Works the same way as the schedule save, but for the students of one
        /// SectionSubjectScheduleID, using web_Save_Section_Subject_Schedule_Students. It reports
        /// the same error code, so the code alone does not show which of the two saves failed.
        /// </summary>
        public Stream web_saveSectionSubjectScheduleStudents(string Arg)
        {
            var ret = new Response();
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {

                Dictionary<string, object> o = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Save_Section_Subject_Schedule_Students", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@SectionSubjectScheduleID", jsonObj.jsonObj.getInt(o, "SectionSubjectScheduleID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(o, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(o, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // As in the schedule save, a missing or non-numeric scalar throws and is
                    // reported through the catch below.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (res < 1)
                    {
                        ret.Error = true;
                        ret.ErrorNumber = res;
                        ret.Result = res;
                    }
                    else
                        ret.Result = res;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-sisdef-50054", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }

        #endregion

        #region Users List For Google Integration
        /// <summary>
        /// Runs the stored procedure Web_Get_StudentsGoogleUsersList with class, section, school,
        /// father, status and entry-year filters plus the current user. Each row becomes a
        /// dictionary with a fixed set of keys: student and father identity, Google account emails
        /// and passwords, their Has flags, and the BB-prefixed school, class and section values.
        /// </summary>
        public Stream Web_Get_StudentsGoogleUsersList(string Arg)
        {
            var ret = new Response();
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }
            Dictionary<string, object> res = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> Parameters = Utils.parseObject(Arg);
                List<Object> result = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("Web_Get_StudentsGoogleUsersList", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID ", jsonObj.jsonObj.getInt(Parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(Parameters, "FatherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(Parameters, "Status", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // Filters missing from the request are sent as 0; how the procedure treats 0
                    // is decided there.
                    cmd.Parameters.Add(new SqlParameter("@EntryYear", jsonObj.jsonObj.getInt(Parameters, "EntryYear", 0)));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // A new dictionary is made for each row, so every list entry holds only
                        // its own row's values.
                        res = new Dictionary<String, Object>();
                  
                        // Each field is read with a typed getter and a default, giving every entry
                        // the same keys whatever the row contains.
                        res["FatherID"] = jsonObj.jsonObj.getInt(reader, "FatherID", 0);
                        res["FatherCode"] = jsonObj.jsonObj.getString(reader, "FatherCode", "");
                        res["FatherName"] = jsonObj.jsonObj.getString(reader, "FatherName", "");
                        res["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        res["StudentCode"] = jsonObj.jsonObj.getString(reader, "StudentCode", "");
                        res["FirstName"] = jsonObj.jsonObj.getString(reader, "FirstName", "");
                        res["WhichYear"] = jsonObj.jsonObj.getInt(reader, "WhichYear", 0);
                        res["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        res["ClassName"] = jsonObj.jsonObj.getString(reader, "ClassName", "");
                        res["ClassOrderNo"] = jsonObj.jsonObj.getString(reader, "ClassOrderNo", "");
                        res["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        res["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        res["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        res["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        res["GParentPassword"] = jsonObj.jsonObj.getString(reader, "GParentPassword", "");
                        res["GParentEmail"] = jsonObj.jsonObj.getString(reader, "GParentEmail", "");
                        res["GStudentEmail"] = jsonObj.jsonObj.getString(reader, "GStudentEmail", "");
                        res["GStudentPassword"] = jsonObj.jsonObj.getString(reader, "GStudentPassword", "");
                        res["HasGParentEmail"] = jsonObj.jsonObj.getBool(reader, "HasGParentEmail", false);
                        res["HasGStudentEmail"] = jsonObj.jsonObj.getBool(reader, "HasGStudentEmail", false);
                        res["BBSchoolID"] = jsonObj.jsonObj.getInt(reader, "BBSchoolID", 0);
                        res["BBSchoolName"] = jsonObj.jsonObj.getString(reader, "BBSchoolName", "");
                        res["BBClassOrderNo"] = jsonObj.jsonObj.getString(reader, "BBClassOrderNo", "");
                        res["BBClassID"] = jsonObj.jsonObj.getInt(reader, "BBClassID", 0);
                        res["BBClassCode"] = jsonObj.jsonObj.getString(reader, "BBClassCode", "");
                        res["BBClassName"] = jsonObj.jsonObj.getString(reader, "BBClassName", "");
                        res["BBSectionID"] = jsonObj.jsonObj.getInt(reader, "BBSectionID", 0);
                        res["BBSectionCode"] = jsonObj.jsonObj.getString(reader, "BBSectionCode", "");
                        res["BBSectionName"] = jsonObj.jsonObj.getString(reader, "BBSectionName", "");
                        res["EntryYear"] = jsonObj.jsonObj.getInt(reader, "EntryYear", 0);
                        res["FatherEName"] = jsonObj.jsonObj.getString(reader, "FatherEName", "");
                        res["ParentFirstPassword"] = jsonObj.jsonObj.getString(reader, "ParentFirstPassword", "");
                        res["StudentFirstPassword"] = jsonObj.jsonObj.getString(reader, "StudentFirstPassword", "");
                        res["IsParent"] = jsonObj.jsonObj.getBool(reader, "IsParent", false);

                        result.Add(res);
                    }
                    reader.Close();
                    // Result is assigned only after all rows are read, and no matching rows yields
                    // an empty list.
                    ret.Result = result;
                }
            }
            catch (Exception ex)
            {
                // Failures in this method are tagged "3-quz-002001".
                Utils.handleException(ex, "3-quz-002001", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }
        #endregion 

        #region web_saveClosingExam

        /// <summary>
        /// Closes marks through web_ClosingSemesters for the given school, report, term, keystage,
        /// class, section, subject and mark, and returns the procedure's scalar status. Before any
        /// parsing or database work, it refuses with error number -500 when the
        /// DisableOpenCloseMarks system parameter is true.
        /// </summary>
        public Stream web_saveClosingExam(string Arg)
        {
            var ret = new Response();
            if (authentication.AuthenticateUser("") == false)
            {
                Utils.handleSessionError(ret);
                return Utils.json(ret);
            }

            Dictionary<String, Object> par = SystemParameters.GetInstance().GetSystemParameters();
            // The block check runs after authentication and before the try. A blocked year returns
            // without a database call, and the key defaults to false when absent.
            if (jsonObj.jsonObj.getBool(par, "DisableOpenCloseMarks", false) == true)
            {
                ret.Error = true;
                ret.ErrorNumber = -500;
                ret.Result = "This year is blocked";
                return Utils.json(ret);
            }

            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {

                Dictionary<string, object> o = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_ClosingSemesters", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(o, "ReportID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(o, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Keystage", jsonObj.jsonObj.getInt(o, "Keystage", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Class", jsonObj.jsonObj.getInt(o, "Class", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Section", jsonObj.jsonObj.getInt(o, "Section", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Subject", jsonObj.jsonObj.getInt(o, "Subject", 0)));
                    // Mark is read with getInt, so the procedure receives an integer, with 0 when
                    // the key is missing.
                    cmd.Parameters.Add(new SqlParameter("@Mark", jsonObj.jsonObj.getInt(o, "Mark", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // As in the other saves, a missing or non-numeric scalar throws and is
                    // reported through handleException.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // A status below 1 is a failure; the status is returned in Result on both
                    // paths.
                    if (res < 1)
                    {
                        ret.Error = true;
                        ret.ErrorNumber = res;
                        ret.Result = res;
                    }
                    else
                        ret.Result = res;
                }
            }
            catch (Exception ex)
            {
                // Failures in this method are tagged "2-lms-10001".
                Utils.handleException(ex, "2-lms-10001", ret);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(ret);
        }
        #endregion 

        #endregion
    }
}
