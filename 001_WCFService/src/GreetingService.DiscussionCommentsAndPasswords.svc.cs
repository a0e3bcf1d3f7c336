/*
 * Provides part of the GreetingService JSON endpoints: one lists a day's calendar events filtered
 * by the caller's role, two add and remove discussion comments, and two overwrite a user's stored
 * password. A private helper flattens one student's profile row into a dictionary. Each public
 * method parses its argument string with Utils.parseObject and opens a connection from CONN_MAIN.
 * It runs parameterised SQL, puts the outcome or an error into a Response, and serialises it with
 * Utils.json. Failures go to Utils.handleException, and Utils.disposeSQL releases resources in
 * finally. Every public method except changePassword first calls authentication.AuthenticateUser
 * and returns a session-error response before touching the database.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using Google;
using System.Web;
using Microsoft.Win32;
using System.ServiceModel.Channels;
using WCF.Service.jsonObj;
using Newtonsoft.Json;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        public Stream web_getCalendarEventsForSpecificDay(string Args)
        {
            Response res = new Response();
            List<object> lst = new List<object>();
            var itm = (Dictionary<string, object>)null;
            // The session check comes before any parsing or connection work, so an unauthenticated
            // call never reaches the database.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlCommand sql = null;
            SqlDataReader r = null;
            try
            {
                // Values are read through getBool/getInt/getString with defaults, so a missing key
                // falls back instead of throwing; for example, an absent UserType becomes 2 in the
                // teacher branch.
                Dictionary<string, object> jObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    sql = new SqlCommand();
                    var query = "";

                    // Coordinator branch: A is the distinct set of SchoolIDs where this user has
                    // Rights = '1' in Coordinator_Rights. The left join keeps every event, and the
                    // WHERE clause then drops those with neither a matching school nor SchoolID
                    // 0/NULL. No user-type filter applies here.
                    if (jObj.getBool("IsCoordinator", false))
                    {
                        query = @"SELECT A.SchoolID,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, Location,
                        StartTime,EndTime,IsPrivate
                        FROM  dbo.CalendarEvents left  join
                        (SELECT SchoolID FROM dbo.Coordinator_Rights WHERE  UserID = @UserID and Rights = '1' group by SchoolID ) AS A 
                        ON dbo.CalendarEvents.SchoolID = A.SchoolID 
                        left outer join Schools on CalendarEvents.SchoolID = Schools.ID 
                        WHERE  (A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL) AND  StartDate<=@EventDate AND EndDate>=@EventDate ";
                        sql.Parameters.Add(new SqlParameter("@UserID", jObj.getString("UserID", "")));
                    }
                    else if (jObj.getBool("IsTeacher", false))
                    {
                        // Teacher branch: the inner join with CalendarEventsUserTypeTrans yields
                        // one row per event and user-type pair. The OR in the join to A pairs a
                        // SchoolID 0/NULL event with every school row in A, so such events can
                        // appear more than once in the result.
                        query = @"SELECT  Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartTime,EndTime, Location,
                        CalendarEventsUserTypeTrans.CalendarEventUserTypeID,IsPrivate
                        FROM  dbo.CalendarEvents INNER JOIN
                        dbo.CalendarEventsUserTypeTrans ON dbo.CalendarEvents.ID = dbo.CalendarEventsUserTypeTrans.CalendarEventID INNER JOIN
                        (SELECT SchoolID FROM dbo.Teacher_Rights WHERE  UserID = @UserID and Rights = '1' group by SchoolID ) AS A 
                        ON dbo.CalendarEvents.SchoolID = A.SchoolID OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL
                        left outer join Schools on CalendarEvents.SchoolID = Schools.ID 
                        Where StartDate<=@EventDate AND EndDate>=@EventDate AND (A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL) AND
                        (CalendarEventsUserTypeTrans.CalendarEventUserTypeID = @UserType OR @UserType=0) ";
                        // @UserType = 0 disables the type filter through the "OR @UserType=0"
                        // term; any other value, including the default 2, keeps only events linked
                        // to that type.
                        sql.Parameters.Add(new SqlParameter("@UserType", jObj.getInt("UserType", 2) ));
                        sql.Parameters.Add(new SqlParameter("@UserID", jObj.getString("UserID", "") ));
                    }
                    else if (jObj.getBool("IsParent", false))
                    {
                        // Parent branch: the schools come from Students rows with FatherID =
                        // @ParentID that pass the IsNotActive, IkafFirst, IkafSecond and WhichYear
                        // tests. Under SQL comparison rules, a NULL in any of those columns makes
                        // its <> test unknown, so that row contributes no school.
                        query = @"SELECT Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, 
                        Location,StartTime,EndTime,IsPrivate FROM CalendarEvents LEFT OUTER JOIN Schools on CalendarEvents.SchoolID = Schools.ID
                        LEFT JOIN(SELECT SchoolID FROM dbo.Students WHERE  FatherID  = @ParentID and IsNotActive <> 1
                        AND IkafFirst <> 1 AND IkafSecond <> 1AND WhichYear <> 2 GROUP BY SchoolID ) AS A
                        ON A.SchoolID = CalendarEvents.SchoolID
                        WHERE StartDate<=@EventDate AND EndDate>=@EventDate AND (A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL)";
                        sql.Parameters.Add(new SqlParameter("@isPrivate", jObj.getBool("IsPrivate", false)));
                        sql.Parameters.Add(new SqlParameter("@ParentID", jObj.getInt("ParentID", 0)));
                    }
                    else if (jObj.getBool("IsStudent", false))
                    {
                        // Student branch: the schools come from the single student row with ID =
                        // @StudentID and the same activity filters. The events must also satisfy
                        // the isPrivate condition against @isPrivate.
                        query = @"SELECT Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, 
                        Location,StartTime,EndTime,IsPrivate FROM CalendarEvents LEFT OUTER JOIN Schools on CalendarEvents.SchoolID = Schools.ID
                        LEFT JOIN(SELECT SchoolID FROM dbo.Students WHERE  ID  = @StudentID and IsNotActive <> 1
                        AND IkafFirst <> 1 AND IkafSecond <> 1AND WhichYear <> 2 GROUP BY SchoolID ) AS A
                        ON A.SchoolID = CalendarEvents.SchoolID
                        WHERE StartDate<=@EventDate AND EndDate>=@EventDate AND (isPrivate = @isPrivate OR @isPrivate = -1) AND (A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL)";
                        // IsPrivate defaults to false when absent, so without it only events whose
                        // isPrivate equals that false value pass the student filter.
                        sql.Parameters.Add(new SqlParameter("@isPrivate", jObj.getBool("IsPrivate", false)));
                        sql.Parameters.Add(new SqlParameter("@StudentID", jObj.getInt("StudentID", 0)));
                    }
                    
                    // Bound for every branch. It is sent as a string, so its text must be
                    // something SQL Server can convert and compare with StartDate and EndDate.
                    sql.Parameters.Add(new SqlParameter("@EventDate", jObj.getString("EventDate", "")));
                    sql.Connection = conn;
                    sql.CommandText = query;

                    // The reader is assigned to r, declared outside the try, so the finally block
                    // can still dispose it if reading throws.
                    r = sql.ExecuteReader();
                    while (r.Read())
                    {
                        // A fresh dictionary per row keeps each list entry independent. Only the
                        // fields copied below reach the client, whatever else the query selected.
                        itm = new Dictionary<string, object>();
                        itm["ID"] = r.getInt("ID", 0);
                        itm["Title"] = r.getString("Title", "");
                        itm["Notes"] = r.getString("Notes", "");
                        itm["Location"] = r.getString("Location", "");
                        // Formatted as two-digit day, two-digit month and four-digit year
                        // separated by slashes, independent of the request's own date format.
                        itm["StartDate"] = string.Format("{0:dd/MM/yyyy}", r["StartDate"]);
                        itm["EndDate"] = string.Format("{0:dd/MM/yyyy}", r["EndDate"]);
                        // Times are passed through as stored strings, with no formatting applied.
                        itm["StartTime"] = r.getString("StartTime", "");
                        itm["EndTime"] = r.getString("EndTime", "");
                        lst.Add(itm);
                    }
                    r.Close();
                    conn.Close();
                }
                // Result is set only after every row has been read; if anything throws earlier,
                // handleException fills res instead.
                res.Result = lst;
            }
            catch (Exception exc)
            { 
                // Each endpoint passes its own error code string to handleException, so logged
                // failures can be traced to this method.
                Utils.handleException(exc, "1-shr-001001", res); 
            }
            finally { Utils.disposeSQL(conn, sql, r); }
            return Utils.json(res);
        }

        /// <summary>
        /// Inserts one comment and returns its new ID. DiscussionID, TeacherID and StudentID
        /// default to 0 when missing from the request. The Date column comes from
        /// Utils.getSQLDateTime(""), not from the request.
        /// </summary>
        public Stream web_saveDiscussionComment(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlCommand sql = null;
            SqlConnection conn = null;
            // OUTPUT INSERTED.ID makes the INSERT itself return the new row's ID, so ExecuteScalar
            // can read it without a second query.
            string query = "INSERT INTO DiscussionComments(DiscussionID, TeacherID, StudentID, Date, Comment) OUTPUT INSERTED.ID VALUES (@DiscussionID, @TeacherID, @StudentID, @Date, @Comment)";
            try
            {
                Dictionary<string, object> Obj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    sql = new SqlCommand(query, conn);
                    sql.Parameters.Add(new SqlParameter("@DiscussionID", Obj.getInt("DiscussionID", 0)));
                    sql.Parameters.Add(new SqlParameter("@TeacherID", Obj.getInt("TeacherID", 0)));
                    sql.Parameters.Add(new SqlParameter("@StudentID", Obj.getInt("StudentID", 0)));
                    sql.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime("")));
                    sql.Parameters.Add(new SqlParameter("@Comment", Obj.getString("Comment", "")));
                    // The scalar is converted through ToString and int.Parse. A null or
                    // non-numeric result throws here and is reported under code 1-shr-001004.
                    var insertedId = int.Parse(sql.ExecuteScalar().ToString());
                    // An ID below 1 is treated as a failed save, and that value is copied into
                    // ErrorNumber.
                    if (insertedId < 1)
                    {
                        res.Error = true; res.ErrorNumber = insertedId;
                        res.Result = "Could not save comment";
                    }
                    else
                    {
                        res.Result = insertedId;
                    }
                    conn.Close();
                }
            }
            catch (Exception exc)
            { 
                Utils.handleException(exc, "1-shr-001004", res); 
            }
            finally { Utils.disposeSQL(conn, sql, null); }
            return Utils.json(res);
        }

        /// <summary>
        /// Deletes a single comment by ID. A missing CommentID becomes 0, which deletes nothing
        /// unless a row has ID 0.
        /// </summary>
        public Stream web_deleteDiscussionComment(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlCommand sql = null;
            string query = @"DELETE FROM DiscussionComments WHERE ID = @CommentID";
            try
            {
                Dictionary<string, object> Obj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    sql = new SqlCommand(query, conn);
                    sql.Parameters.Add(new SqlParameter("@CommentID", Obj.getInt("CommentID", 0)));

                    // ExecuteNonQuery returns the number of deleted rows. When no row matches, the
                    // result is 0, which becomes ErrorNumber 0 with the "Could not delete comment"
                    // message.
                    var affectedRows = sql.ExecuteNonQuery();
                    if (affectedRows < 1)
                    {
                        res.Error = true; res.ErrorNumber = affectedRows;
                        res.Result = "Could not delete comment";
                    }
                    else
                    {
                        res.Result = affectedRows;
                    }
                    conn.Close();
                }
            }
            catch (Exception exc) 
            { 
                Utils.handleException(exc, "1-shr-001005", res); 
            }
            finally { Utils.disposeSQL(conn, sql, null); }
            return Utils.json(res);
        }

        /// <summary>
        /// Builds a profile dictionary for one student from web_vwStudentProfile. HideMarks is
        /// pulled from FatherTuitionMaster through a left join on FatherID, so it reads as false
        /// when no tuition row exists. No matching row gives an empty dictionary. An exception does
        /// not propagate; it gives a dictionary holding only "exception" with the message.
        /// </summary>
        private Dictionary<string, object> getStudentProfile(string StudentID)
        {
            Dictionary<string, object> itm = new Dictionary<string, object>();
            SqlDataReader rd = null;
            SqlCommand sql = null;
            SqlConnection conn = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // These date holders are declared once outside the loop and change only when a
                    // row has a usable date. With several rows, a later row with no date keeps the
                    // earlier row's value.
                    var DOB = ""; var AdmissionDate = "";  var RegDate = "";  var LeavingDate = "";
                    sql = new SqlCommand(@"SELECT D.HideMarks,M.* FROM web_vwStudentProfile AS M LEFT OUTER JOIN FatherTuitionMaster AS D ON M.FatherID=D.FatherID
                                            WHERE M.StudentID = @StudentID", conn);
                    // StudentID is bound as the string received, leaving any conversion to SQL
                    // Server.
                    sql.Parameters.Add(new SqlParameter("@StudentID", StudentID));
                    rd = sql.ExecuteReader();
                    while (rd.Read())
                    {
                        // Reassigned per row, so when the view returns several rows only the last
                        // one is returned.
                        itm = new Dictionary<string, object>();
                        itm["StudentID"] = rd.getInt("StudentID", 0);
                        itm["HideMarks"] = rd.getBool("HideMarks", false);
                        itm["Code"] = rd.getString("StudentCode", "");
                        itm["Name"] = rd.getString("StudentName", "");
                        itm["FirstName"] = rd.getString("FirstName", "");
                        itm["SecondName"] = rd.getString("SecondName", "");
                        itm["ThirdName"] = rd.getString("ThirdName", "");
                        itm["FamilyName"] = rd.getString("FamilyName", "");
                        itm["FirstNameE"] = rd.getString("EName", "");
                        itm["SecondNameE"] = rd.getString("EFather", "");
                        itm["ThirdNameE"] = rd.getString("EGrandFather", "");
                        itm["FamilyNameE"] = rd.getString("EFamily", "");
                        itm["FatherID"] = rd.getInt("FatherID", 0);
                        itm["RegYear"] = rd.getString("RegYear", "");
                        itm["SchoolID"] = rd.getInt("SchoolID", 0);
                        itm["SchoolName"] = rd.getString("Name", "");
                        itm["ClassID"] = rd.getInt("ClassID", 0);
                        itm["ClassName"] = rd.getString("ClassName", "");
                        itm["SectionID"] = rd.getInt("SectionID", 0);
                        itm["SectionName"] = rd.getString("SectionName", "");
                        itm["ReligionID"] = rd.getInt("Religion", 0);
                        itm["ReligionName"] = rd.getString("ReligionName", "");
                        itm["departmentName"] = rd.getString("departmentName", "");
                        itm["KeyStageID"] = rd.getString("KeyStageID", "");
                        itm["Gender"] = rd.getInt("Gender", 0);
                        // Gender 1 maps to "Male" and 0 to "Female"; a NULL column also reads as 0
                        // through the getInt default. Any other value gives an empty GenderName.
                        if (rd.getInt("Gender", 0) == 1)
                        {
                            itm["GenderName"] = "Male";
                        }
                        else if (rd.getInt("Gender", 0) == 0)
                        {
                            itm["GenderName"] = "Female";
                        }
                        else
                        {
                            itm["GenderName"] = "";
                        }
                        // RegTerm values 0 to 3 map to term names. Any other value leaves the
                        // RegTermName key out of the dictionary entirely, rather than setting it
                        // to an empty string.
                        itm["RegTerm"] = rd.getInt("RegTerm", 0);
                        if (rd.getInt("RegTerm", 0) == 0)
                        {
                            itm["RegTermName"] = "First Term";
                        }
                        else if (rd.getInt("RegTerm", 0) == 1)
                        {
                            itm["RegTermName"] = "Second Term";
                        }
                        else if (rd.getInt("RegTerm", 0) == 2)
                        {
                            itm["RegTermName"] = "Third Term";
                        }
                        else if (rd.getInt("RegTerm", 0) == 3)
                        {
                            itm["RegTermName"] = "Fourth Term";
                        }
                        // WhichYear 0, 1 and 2 set RegStatus; other values leave RegStatus absent,
                        // just as RegTermName is for unknown terms.
                        itm["WhichYear"] = rd.getInt("WhichYear", 0);
                        if (rd.getInt("WhichYear", 0) == 0)
                        {
                            itm["RegStatus"] = "Old Student";
                        }
                        else if (rd.getInt("WhichYear", 0) == 1)
                        {
                            itm["RegStatus"] = "New Student";
                        }
                        else if (rd.getInt("WhichYear", 0) == 2)
                        {
                            itm["RegStatus"] = "Student For The Next Year";
                        }
                        itm["NationalNo"] = rd.getString("NationalNo", "");
                        itm["NationalityID"] = rd.getInt("Nationality", 0);
                        itm["NationalityName"] = rd.getString("NationalityName", "");
                        itm["NationalityCode"] = rd.getString("NationalityCode", "");
                        itm["PlaceOfBirthID"] = rd.getInt("PlaceOfBirth", 0);
                        itm["PlaceOfBirthName"] = rd.getString("BirthPlaceName", "");
                        itm["PlaceOfBirthCode"] = rd.getString("BirthPlaceCode", "");
                        // A date is kept only if its column is non-empty and Utils.getAppDate does
                        // not return "01/01/1900". That value is treated as "no date", so the
                        // field stays "". The same rule repeats for RegDate, AdmissionDate and
                        // LeavingDate.
                        if (!string.IsNullOrEmpty(rd.getString("DOB", "")))
                        {
                            if (Utils.getAppDate(rd.getString("DOB", "")) != "01/01/1900")
                            {
                                DOB = Utils.getAppDate(rd.getString("DOB", ""));
                            }
                        }
                        itm["DOB"] = DOB;
                        itm["Address"] = rd.getString("Address", "");
                        itm["City"] = rd.getString("City", "");
                        itm["RegionID"] = rd.getInt("Region", 0);
                        itm["RegionName"] = rd.getString("RegionName", "");
                        itm["RegionCode"] = rd.getString("RegionCode", "");
                        itm["Street"] = rd.getString("Street", "");
                        itm["POBox"] = rd.getString("POBox", "");
                        itm["Tel"] = rd.getString("Tel", "");
                        itm["Email"] = rd.getString("Email", "");
                        itm["FatherWorkTel"] = rd.getString("FatherWTel", "");
                        itm["MotherWorkTel"] = rd.getString("MotherWTel", "");
                        itm["EmergencyTel"] = rd.getString("EmergencyTel", "");
                        if (!string.IsNullOrEmpty(rd.getString("RegDate", "")))
                        {
                            if (Utils.getAppDate(rd.getString("RegDate", "")) != "01/01/1900")
                            {
                                RegDate = Utils.getAppDate(rd.getString("RegDate", ""));
                            }
                        }
                        itm["RegDate"] = RegDate;
                        itm["Email"] = rd.getString("EMail", "");
                        if (!string.IsNullOrEmpty(rd.getString("AdmissionDate", "")))
                        {
                            if (Utils.getAppDate(rd.getString("AdmissionDate", "")) != "01/01/1900")
                            {
                                AdmissionDate = Utils.getAppDate(rd.getString("AdmissionDate", ""));
                            }
                        }
                        itm["AdmissionDate"] = AdmissionDate;

                        if (!string.IsNullOrEmpty(rd.getString("LeavingDate", "")))
                        {
                            if (Utils.getAppDate(rd.getString("LeavingDate", "")) != "01/01/1900")
                            {
                                LeavingDate = Utils.getAppDate(rd.getString("LeavingDate", ""));
                            }
                        }
                        itm["LeavingDate"] = LeavingDate;
                        // The same StdPicture column feeds both StdPicture and ProfilePicture, so
                        // the two keys always hold equal values.
                        itm["StdPicture"] = rd.getString("StdPicture", "");
                        itm["ProfilePicture"] = rd.getString("StdPicture", "");
                        itm["IsSubCertificate"] = rd.getBool("IsSubCertificate", false);
                        itm["IsIG"] = rd.getBool("IsIG", false);
                        itm["IsIB"] = rd.getBool("IsIB", false);
                        itm["IsHighSchoolGroupStudent"] = rd.getBool("IsHighSchoolGroupStudent", false);
                        itm["GroupClassID"] = rd.getInt("GroupClassID", 0);
                        itm["GroupSectionID"] = rd.getInt("GroupSectionID", 0);
                    }
                }
            }
            catch (Exception e) 
            { 
                // Any fields filled before the failure are discarded, so callers see either a full
                // profile or only the "exception" key.
                itm = new Dictionary<string, object>(); 
                itm["exception"] = e.Message; 
            }
            finally { Utils.disposeSQL(conn, sql, rd); }
            return itm;
        }

        /// <summary>
        /// Changes a password only when CurrentPassword matches the stored value once decrypted.
        /// The check is a case-sensitive string Equals. An unknown user ID gets the same "Incorrect
        /// password" reply and ErrorNumber -1 as a wrong password.
        /// </summary>
        public Stream changePassword(string Arg)
        {
            // auth not needed 
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand sql = null;
            SqlCommand sql1 = null;
            SqlDataReader rd = null;
            try
            {
                Dictionary<string, object> Obj = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    sql = new SqlCommand(@"SELECT TOP 1 Password FROM Users WHERE ID = @UserID", conn);
                    sql.Parameters.Add(new SqlParameter("@UserID", Obj.getString("ID", "")));
                    rd = sql.ExecuteReader();
                    // HasRows distinguishes a missing user before any Read call. TOP 1 limits the
                    // loop below to at most one pass.
                    if (!rd.HasRows)
                    {
                        res.Error = true; res.ErrorNumber = -1;
                        res.Result = "Incorrect password";
                    }
                    else
                    {
                        while (rd.Read())
                        {
                            var dbPassword = rd.getString("Password", "");
                            // The key is passed by ref, so a local copy is used. It is reset from
                            // encrKey before Encrypt, so encrKey itself is never handed to either
                            // call, and the encrypt step does not depend on whatever Decryption
                            // left in key.
                            short key = encrKey;
                            if (encryption.Decryption(ref dbPassword, ref key).Equals(Obj.getString("CurrentPassword", "")))
                            {
                                string password = Obj.getString("Password", "");
                                key = encrKey;
                                string newpassword = encryption.Encrypt(ref password, ref key);
                                // This update runs on conn while rd is still open, which SqlClient
                                // allows only when the connection string enables
                                // MultipleActiveResultSets.
                                sql1 = new SqlCommand(@"UPDATE Users SET Password = @Password WHERE ID = @UserID", conn);
                                sql1.Parameters.Add(new SqlParameter("@UserID", Obj.getString("ID", "")));
                                sql1.Parameters.Add(new SqlParameter("@Password", newpassword));
                                // At least one updated row counts as success. Zero rows gives
                                // ErrorNumber 0, kept apart from the -1 used for a wrong password.
                                if (sql1.ExecuteNonQuery() > 0)
                                {
                                    res.Result = true;
                                }
                                else
                                {
                                    res.Error = true; res.ErrorNumber = 0;
                                    res.Result = "Could not change password";
                                }
                            }
                            else
                            {
                                res.Error = true; res.ErrorNumber = -1;
                                res.Result = "Incorrect password";
                            }
                        }
                    }
                    rd.Close();
                    conn.Close();
                }
            }
            catch (Exception exc) 
            { 
                // This overload takes no error code, unlike the calendar and comment endpoints.
                Utils.handleException(exc, res); 
            }
            finally { Utils.disposeSQL(conn, sql1, rd); Utils.disposeSQL(conn, sql, rd); }
            return Utils.json(res);
        }


        /// <summary>
        /// Sets a new password for the given user ID after the session check, with no comparison
        /// against the current password. The SELECT serves only to confirm the user exists; a
        /// missing ID still returns "Incorrect password" with ErrorNumber -1.
        /// </summary>
        public Stream admin_changePassword(string Arg)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlCommand sql = null;
            SqlCommand sql1 = null;
            SqlDataReader rd = null;
            try
            {
                Dictionary<string, object> Obj = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    sql = new SqlCommand(@"SELECT TOP 1 Password FROM Users WHERE ID = @UserID", conn);
                    sql.Parameters.Add(new SqlParameter("@UserID", Obj.getString("ID", "")));
                    rd = sql.ExecuteReader();
                    if (!rd.HasRows)
                    {
                        res.Error = true; res.ErrorNumber = -1;
                        res.Result = "Incorrect password";
                    }
                    else
                    {
                        while (rd.Read())
                        {
                            var dbPassword = rd.getString("Password", "");
                            string password = Obj.getString("Password", "");
                            // Same by-ref key handling as changePassword, so each Encrypt call
                            // starts from encrKey.
                            short key = encrKey;
                            string newpassword = encryption.Encrypt(ref password, ref key);
                            // Like the update in changePassword, this runs while rd is open on the
                            // same connection.
                            sql1 = new SqlCommand(@"UPDATE Users SET Password = @Password WHERE ID = @UserID", conn);
                            sql1.Parameters.Add(new SqlParameter("@UserID", Obj.getString("ID", "")));
                            sql1.Parameters.Add(new SqlParameter("@Password", newpassword));
                            // Success and failure mirror changePassword: true when a row changed,
                            // ErrorNumber 0 with a message when none did.
                            if (sql1.ExecuteNonQuery() > 0)
                            {
                                res.Result = true;
                            }
                            else
                            {
                                res.Error = true; res.ErrorNumber = 0;
                                res.Result = "Could not change password";
                            }
                        }
                    }
                    rd.Close();
                    conn.Close();
                }
            }
            catch (Exception exc)
            {
                Utils.handleException(exc, res);
            }
            finally { Utils.disposeSQL(conn, sql1, rd); Utils.disposeSQL(conn, sql, rd); }
            return Utils.json(res);
        }
    }
}
