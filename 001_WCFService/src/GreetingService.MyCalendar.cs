/*
 * Reads a class's or teacher's calendar items from SQL Server, saves per-subject colour and
 * background settings, and offers test endpoints for push notifications and for listing files. The
 * calendar and theme operations parse the JSON Args string with Utils.parseObject, open one
 * connection from CONN_MAIN and, where several queries run, reuse one SqlCommand and its
 * parameters for each of them in turn. Each of those operations builds plain dictionaries, places
 * them in a Response, and serializes it with Utils.json. Failures are written into that same
 * Response by Utils.handleException rather than thrown. The push test operations start a
 * background thread that opens its own connection and sends messages after the method has
 * returned.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {

        /// <summary>
        /// Builds one flat list of a class section's assignments, quizzes and calendar events that
        /// fall between FromDate and ToDate. The rows are read in that order, so every assignment
        /// comes before every quiz, and every quiz before every event.
        /// </summary>
        public Stream web_getStudentMyCalendar(string Args)
        {
            Response response = new Response();
            // Holds rows from all three queries together, so each item carries a Type and Color
            // that let a client tell the kinds apart.
            List <object> result = new List<object>();
            // Reused for every row of every query; each row gets a new dictionary, so items
            // already added are not changed.
            Dictionary<string, object> student = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader readConfig = null;
            try
            {
                Dictionary<string, object> jsonArgsObj = Utils.parseObject(Args);
                // The using block disposes the connection at the end. The finally block also
                // passes the same objects to Utils.disposeSQL, which covers the command and reader
                // that the using does not own.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // Parameters are added once, and only CommandText changes later, so ClassID,
                    // SectionID and both dates are bound for every query that follows.
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(jsonArgsObj, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(jsonArgsObj, "SectionID")));
                    // FromDate and ToDate arrive as strings and are converted by Utils.getSQLDate
                    // before binding. Both bounds are inclusive through BETWEEN in the queries
                    // below.
                    cmd.Parameters.Add(new SqlParameter("@FromDate", Utils.getSQLDate(jsonObj.jsonObj.getString(jsonArgsObj, "FromDate"))));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", Utils.getSQLDate(jsonObj.jsonObj.getString(jsonArgsObj, "ToDate"))));
                    conn.Open();

                    // Defaults to false when the key is absent, so callers that never send the
                    // flag get the class-wide assignment query.
                    if (jsonObj.jsonObj.getBool(jsonArgsObj, "IsHighSchoolGroupStudent", false)) {
                        // Joins the student's group enrollments, so only assignments in subjects
                        // the student is enrolled in are returned. An assignment with
                        // CustomStudents = 1 appears only when the student is listed for it in
                        // AssignmentsCustomStudents. CONVERT(DATE, ...) drops the time, so an item
                        // due late on ToDate still matches.
                        cmd.CommandText = @"SELECT a.ID, a.Title, a.[Description], CONVERT(VARCHAR, a.DueDate, 23) [EventDate], sub.EName [Subject]
                        FROM Assignments a INNER JOIN Subjects sub ON a.SubjectID = sub.ID INNER JOIN
                        GroupStudentsEnrollment E ON E.SubjectID = sub.ID AND E.StudentID = @StudentID 
                        WHERE a.ClassID = @ClassID AND a.SectionID = @SectionID AND a.Active = 1 AND a.ShowInCalendar = 1 AND 
                        (CustomStudents  = 0 OR (CustomStudents = 1 AND Exists(SELECT StudentID FROM AssignmentsCustomStudents WHERE AssignmentID = a.ID AND StudentID = E.StudentID)))
                        AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate  ";
                        // Added only in this branch, after the text that uses it. It stays on the
                        // command for the quiz and event queries, which do not reference it.
                        cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(jsonArgsObj, "StudentID")));
                    }
                    else {
                        // Returns every active, calendar-visible assignment for the class section,
                        // with no per-student filter.
                        cmd.CommandText = @"SELECT a.ID, a.Title, a.[Description], CONVERT(VARCHAR, a.DueDate, 23) [EventDate],sub.EName [Subject] 
                        FROM Assignments a INNER JOIN Subjects sub ON a.SubjectID = sub.ID 
                        WHERE a.ClassID = @ClassID AND a.SectionID = @SectionID  AND a.ShowInCalendar = 1
                        AND a.Active = 1 AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate ";
                    }

                    // The reader is stored in readConfig so the finally block can dispose it if a
                    // later step throws.
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        student = new Dictionary<string, object>();
                        student["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        student["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        student["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        student["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        // EventDate is the VARCHAR text produced by CONVERT style 23 (yyyy-mm-dd),
                        // not a SQL date value.
                        student["StartDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["EndDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        // Start and End are built from the same EventDate, so every item is a
                        // single-day entry. The value is wrapped in the "/Date(...)/" form used
                        // for dates in WCF's JSON output.
                        student["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        // The Type and Color literals are the only fields that differ between the
                        // three loops' output.
                        student["Type"] = "ASSIGNMENT";
                        student["Color"] = "#61bdff";
                        result.Add(student);
                    }
                    // The reader must be closed before the next ExecuteReader on the same
                    // connection. Without multiple active result sets, a second open reader throws
                    // InvalidOperationException.
                    readConfig.Close();


                    // Quizzes are filtered by class section, date range, Active and
                    // ShowInCalendar. The group-student branch above does not apply to them.
                    cmd.CommandText = "SELECT a.ID, a.Title, a.[Description], CONVERT(VARCHAR, a.DueDate, 23) [EventDate], sub.EName [Subject] FROM Quizzes a INNER JOIN Subjects sub ON a.SubjectID = sub.ID WHERE a.ClassID = @ClassID AND a.SectionID = @SectionID AND a.Active = 1 AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate AND a.ShowInCalendar = 1";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        student = new Dictionary<string, object>();
                        student["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        student["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        student["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        student["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        student["StartDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["EndDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["Type"] = "QUIZ";
                        student["Color"] = "#ff6161";
                        result.Add(student);
                    }
                    readConfig.Close();


                    // Calendar events are filtered only by date, not by class or section. An empty
                    // Subject column keeps the row shape the same as in the other two queries, so
                    // the same mapping code works.
                    cmd.CommandText = "SELECT ID, Title, Notes [Description], CONVERT(VARCHAR, StartDate, 23) [EventDate], '' [Subject] FROM CalendarEvents WHERE CONVERT(DATE,StartDate) BETWEEN @FromDate AND @ToDate";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        student = new Dictionary<string, object>();
                        student["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        student["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        student["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        student["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        student["StartDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["EndDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["Type"] = "EVENT";
                        student["Color"] = "#ac61ff";
                        result.Add(student);
                    }
                    readConfig.Close();

                    conn.Close();
                }

                
                // Reached only when every query succeeded. On an exception, Result stays unset and
                // handleException fills the response instead.
                response.Result = result;
            }
            catch (Exception ex)
            {
                // The same error code string is used by all three calendar read operations in this
                // file.
                Utils.handleException(ex, "1-mcl-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn: conn, cmd: cmd, read: readConfig);
            }

            // Returns the Response whether it holds a result or an error.
            return Utils.json(response);
        }



        /// <summary>
        /// Returns the same three sources plus Resources, grouped into four separate lists under
        /// fixed keys. A key with no rows still maps to an empty list. Unlike the first version,
        /// items carry no dates, type or colour, and no query checks ShowInCalendar.
        /// </summary>
        public Stream web_getStudentMyCalendar2(string Args)
        {
            Response response = new Response();
            // The keys are created before any query runs, so the casts in the loops below always
            // find an existing list.
            Dictionary<string, object> result = new Dictionary<string, object>() { { "Assignments", new List<object>() }, { "Resources", new List<object>() }, { "Quizzes", new List<object>() }, { "Events", new List<object>() } };
            Dictionary<string, object> item = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader readConfig = null;
            try
            {
                // Only ClassID, SectionID, FromDate and ToDate are read from the arguments; no
                // student or group filtering is applied.
                Dictionary<string, object> jsonArgsObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(jsonArgsObj, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(jsonArgsObj, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@FromDate", Utils.getSQLDate(jsonObj.jsonObj.getString(jsonArgsObj, "FromDate"))));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", Utils.getSQLDate(jsonObj.jsonObj.getString(jsonArgsObj, "ToDate"))));
                    conn.Open();
                    // Same class-section and date filter as the calendar view, but hidden
                    // (ShowInCalendar = 0) assignments are included here.
                    cmd.CommandText = "SELECT a.ID, a.Title, a.[Description], sub.EName [Subject] FROM Assignments a INNER JOIN Subjects sub ON a.SubjectID = sub.ID WHERE a.ClassID = @ClassID AND a.SectionID = @SectionID AND a.Active = 1 AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        item = new Dictionary<string, object>();
                        item["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        item["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        item["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        item["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        ((List<object>)result["Assignments"]).Add(item);
                    }
                    // Closed before the next query for the same one-reader-per-connection reason
                    // as in the first method.
                    readConfig.Close();


                    // Resources are matched on PostDate, whereas assignments and quizzes use
                    // DueDate.
                    cmd.CommandText = "SELECT a.ID, a.Title, a.[Description], sub.EName [Subject] FROM Resources a INNER JOIN Subjects sub ON a.SubjectID = sub.ID WHERE a.ClassID = @ClassID AND a.SectionID = @SectionID AND a.Active = 1 AND CONVERT(DATE,a.PostDate) BETWEEN @FromDate AND @ToDate";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        item = new Dictionary<string, object>();
                        item["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        item["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        item["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        item["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        ((List<object>)result["Resources"]).Add(item);
                    }
                    readConfig.Close();


                    cmd.CommandText = "SELECT a.ID, a.Title, a.[Description], sub.EName [Subject] FROM Quizzes a INNER JOIN Subjects sub ON a.SubjectID = sub.ID WHERE a.ClassID = @ClassID AND a.SectionID = @SectionID AND a.Active = 1 AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        item = new Dictionary<string, object>();
                        item["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        item["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        item["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        item["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        ((List<object>)result["Quizzes"]).Add(item);
                    }
                    readConfig.Close();



                    // Events are again filtered only by StartDate, so every class section receives
                    // the same events.
                    cmd.CommandText = "SELECT ID, Title, Notes [Description], '' [Subject] FROM CalendarEvents WHERE CONVERT(DATE,StartDate) BETWEEN @FromDate AND @ToDate";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        item = new Dictionary<string, object>();
                        item["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        item["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        item["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        item["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        ((List<object>)result["Events"]).Add(item);
                    }
                    readConfig.Close();

                    conn.Close();
                }


                // Result is the dictionary of four lists, not a flat list, so clients of the two
                // calendar methods parse different shapes.
                response.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-mcl-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn: conn, cmd: cmd, read: readConfig);
            }

            return Utils.json(response);
        }


        /// <summary>
        /// Stores a subject's colour and background for one school, class, section and subject. It
        /// returns the stored background value on success.
        /// </summary>
        public Stream web_saveSubjectTheme(string Args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonArgsObj = Utils.parseObject(Args);
                int schoolID = jsonObj.jsonObj.getInt(jsonArgsObj, "SchoolID");
                int classID = jsonObj.jsonObj.getInt(jsonArgsObj, "ClassID");
                int sectionID = jsonObj.jsonObj.getInt(jsonArgsObj, "SectionID");
                int subjectID = jsonObj.jsonObj.getInt(jsonArgsObj, "SubjectID");

                // The outer check only gates the inner ones, which run in a fixed order, so only
                // the first zero ID is reported. For example, ClassID 0 and SubjectID 0 give
                // "ClassID cannot be empty". A missing key counts as empty only if getInt returns
                // 0 for it.
                if (schoolID == 0 || classID == 0 || sectionID == 0 || subjectID == 0 )
                {
                    if (schoolID == 0 )
                    {
                        throw new ApplicationException("SchoolID cannot be empty");
                    }

                    if (classID == 0 )
                    {
                        throw new ApplicationException("ClassID cannot be empty");
                    }

                    if (sectionID == 0)
                    {
                        throw new ApplicationException("SectionID cannot be empty");
                    }
                    
                    if (subjectID == 0)
                    {
                        throw new ApplicationException("SubjectID cannot be empty");
                    }

                }

                // The name is unique per combination. For example, school 3, class 7, section 2
                // and subject 11 give "3_7_2_11.png", so saving again for the same subject targets
                // the same file.
                string fileName = $"{schoolID}_{classID}_{sectionID}_{subjectID}.png";
                string imgPath = Path.Combine(Utils.getWCFPath("Images"), "SubjectImages");
                string filePath = Path.Combine( imgPath, fileName);
                // Starts as the raw SubjectBackground argument. It is stored unchanged in the
                // database whenever the image save below reports false.
                string imageUrl = jsonObj.jsonObj.getString(jsonArgsObj, "SubjectBackground");
                // When the save reports success, the stored value becomes the site-relative URL of
                // the written file instead of the submitted data.
                if (Utils.SaveByteArrayAsImage(filePath, "", jsonObj.jsonObj.getString(jsonArgsObj, "SubjectBackground")))
                {
                    imageUrl = "/Images/SubjectImages/" + fileName;
                }

                // The file is written before this update runs, so it stays on disk even when no
                // row matches.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Updates only an existing Section_Subject row; no row is inserted when none
                    // matches.
                    cmd = new SqlCommand("UPDATE Section_Subject SET SubjectColor = @SubjectColor, SubjectBackground = @SubjectBackground WHERE SchoolID = @SchoolID AND ClassID = @ClassID AND SectionID = @SectionID AND SubjectID = @SubjectID", conn);
                    // Falls back to "#FFFFFF" when SubjectColor is not supplied.
                    cmd.Parameters.Add(new SqlParameter("@SubjectColor", jsonObj.jsonObj.getString(jsonArgsObj, "SubjectColor", "#FFFFFF")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectBackground", imageUrl));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", schoolID));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", classID));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", sectionID));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", subjectID));
                    int affectedRows = cmd.ExecuteNonQuery();
                    // Zero affected rows means no row had all four IDs. The response is marked as
                    // an error with ErrorNumber 0 and a message in Result.
                    if(affectedRows < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = affectedRows;
                        response.Result = "Record could not be updated";
                    }
                    else
                    {
                        // The caller receives the value that was stored, either the new file URL
                        // or the submitted background string.
                        response.Result = imageUrl;
                    }
                    
                    conn.Close();
                }
            }
            catch (ApplicationException ex)
            {
                // Validation failures from the checks above arrive here with the same error code
                // as any other failure.
                Utils.handleException(ex, "1-thm-001001", response);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-thm-001001", response);
            }
            finally
            {
                // No reader is used here, so null is passed for it.
                Utils.disposeSQL(conn: conn, cmd: cmd, read: null);
            }

            return Utils.json(response);
        }



        /// <summary>
        /// Builds the same flat, tagged calendar list as the student version, but selects
        /// assignments and quizzes by TeacherID instead of by class section.
        /// </summary>
        public Stream web_getTeacherMyCalendar(string Args)
        {
            Response response = new Response();
            List<object> result = new List<object>();
            Dictionary<string, object> student = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader readConfig = null;
            try
            {
                Dictionary<string, object> jsonArgsObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // Only TeacherID and the two dates are bound, and all three queries below
                    // share them.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(jsonArgsObj, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@FromDate", Utils.getSQLDate(jsonObj.jsonObj.getString(jsonArgsObj, "FromDate"))));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", Utils.getSQLDate(jsonObj.jsonObj.getString(jsonArgsObj, "ToDate"))));
                    conn.Open();
                    // Returns assignments the teacher owns in any class, restricted to active,
                    // calendar-visible items in the date range.
                    cmd.CommandText = @"SELECT a.ID, a.Title, a.[Description], CONVERT(VARCHAR, a.DueDate, 23) [EventDate],sub.EName [Subject] 
                                        FROM Assignments a INNER JOIN Subjects sub ON a.SubjectID = sub.ID 
                                        WHERE a.TeacherID = @TeacherID AND a.ShowInCalendar = 1
                                        AND a.Active = 1 AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate ";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        student = new Dictionary<string, object>();
                        student["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        student["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        student["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        student["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        student["StartDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["EndDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["Type"] = "ASSIGNMENT";
                        student["Color"] = "#61bdff";

                        result.Add(student);
                    }
                    // Closed before the quiz query reuses the connection.
                    readConfig.Close();


                    // Quizzes use the same TeacherID, Active, date-range and ShowInCalendar
                    // conditions as the assignments.
                    cmd.CommandText = "SELECT a.ID, a.Title, a.[Description], CONVERT(VARCHAR, a.DueDate, 23) [EventDate], sub.EName [Subject] FROM Quizzes a INNER JOIN Subjects sub ON a.SubjectID = sub.ID WHERE a.TeacherID = @TeacherID AND a.Active = 1 AND CONVERT(DATE,a.DueDate) BETWEEN @FromDate AND @ToDate AND a.ShowInCalendar = 1";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        student = new Dictionary<string, object>();
                        student["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        student["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        student["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        student["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        student["StartDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["EndDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["Type"] = "QUIZ";
                        student["Color"] = "#ff6161";
                        result.Add(student);
                    }
                    readConfig.Close();


                    // The event query is identical to the student version, so teachers see the
                    // same date-filtered events as every class.
                    cmd.CommandText = "SELECT ID, Title, Notes [Description], CONVERT(VARCHAR, StartDate, 23) [EventDate], '' [Subject] FROM CalendarEvents WHERE CONVERT(DATE,StartDate) BETWEEN @FromDate AND @ToDate";
                    readConfig = cmd.ExecuteReader();

                    while (readConfig.Read())
                    {
                        student = new Dictionary<string, object>();
                        student["ID"] = jsonObj.jsonObj.getInt(readConfig, "ID");
                        student["Title"] = jsonObj.jsonObj.getString(readConfig, "Title");
                        student["Description"] = jsonObj.jsonObj.getString(readConfig, "Description");
                        student["Subject"] = jsonObj.jsonObj.getString(readConfig, "Subject");
                        student["StartDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["EndDate"] = string.Format("{0:dd/MM/yyyy}", readConfig["EventDate"]);
                        student["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate((jsonObj.jsonObj.getString(readConfig, "EventDate")))) + ")/";
                        student["Type"] = "EVENT";
                        student["Color"] = "#ac61ff";
                        result.Add(student);
                    }
                    readConfig.Close();

                    conn.Close();
                }


                // Result is set only after all three readers finished without an exception.
                response.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-mcl-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn: conn, cmd: cmd, read: readConfig);
            }

            return Utils.json(response);
        }


        /// <summary>
        /// Starts a background thread that reads device tokens for fixed school, class and section
        /// IDs and sends each device a fixed test notification. It returns a Response before any
        /// message is sent.
        /// </summary>
        public Stream testPushNotifications(string message)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlDataReader readConfig = null;
            SqlCommand cmd = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // This outer connection is opened and closed but not used by the thread, which
                    // opens its own.
                    conn.Open();

                    try
                    {
                        // Work runs on a new thread, so the operation returns at once. Exceptions
                        // inside the thread never reach the response.
                        Thread asyncPush = new Thread(new ThreadStart(
                        delegate
                        {
                            try
                            {
                            // A separate connection is needed because the outer one is disposed
                            // when the using block ends, which can happen before the thread runs.
                            using (SqlConnection connAsync = Utils.getConnection(CONN_MAIN))
                            {
                                connAsync.Open();
                                
                                PushNotification pn = new PushNotification();
                                pn.Title = "New Assignment";
                                pn.Message = "A new assignment has been added";
                                // The Data payload holds the fixed keys NotificationID and title.
                                pn.Data = new Dictionary<string, object>() { { "NotificationID", 0 }, { "title", "Test Title" } };

                                string cmdText = "web_DeviceTokensWithBadges";
                                SqlCommand cmdAsync = new SqlCommand(cmdText, connAsync);
                                // A CommandTimeout of 0 lets the stored procedure run with no time
                                // limit.
                                cmdAsync.CommandTimeout = 0;
                                cmdAsync.CommandType = System.Data.CommandType.StoredProcedure;
                                // School 1, class 20 and section 5 are passed as fixed values
                                // parsed from literal strings.
                                cmdAsync.Parameters.Add(new SqlParameter("@SchoolID", int.Parse("1")));
                                cmdAsync.Parameters.Add(new SqlParameter("@ClassID", int.Parse("20") ));
                                cmdAsync.Parameters.Add(new SqlParameter("@SectionID", int.Parse("5")));
                                SqlDataReader readNotificationsAsync = cmdAsync.ExecuteReader();
                                while (readNotificationsAsync.Read())
                                {
                                    // One PushNotification object is reused for every device. Its
                                    // Badge is overwritten from each row just before that device's
                                    // send, so each device gets its own row's count. When the
                                    // column gives nothing, getInt's default of 0 is used.
                                    pn.Badge = jsonObj.jsonObj.getInt(readNotificationsAsync, "Badge", 0);
                                    PushDevice pd = new PushDevice();
                                    // The platform text from the row is turned into the value
                                    // PushDevice expects by PushDevice.GetPlatform.
                                    pd.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readNotificationsAsync, "Platform"));
                                    pd.Token = jsonObj.jsonObj.getString(readNotificationsAsync, "Token");

                                    // Sends are made one device at a time, in row order, through
                                    // the "default" instance.
                                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(pn, pd, "default");
                                }
                                readNotificationsAsync.Close();
                                connAsync.Close();
                            }                            
                            }
                            catch (Exception threadEx)
                            {
                                // Only the exception message is logged; the caller has already
                                // received its response.
                                Utils.writeToErrorLog(threadEx.Message);
                            }
                        }));
                        // Start returns without waiting for the thread.
                        asyncPush.Start();
                    }
                    catch (Exception)
                    {
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // This overload of handleException is called without an error code string.
                Utils.handleException(ex, response);
            }
            finally
            {
                Utils.disposeSQL(conn: conn, cmd: cmd, read: readConfig);
            }

            return Utils.json(response);
        }


        /// <summary>
        /// When EnableBehaviorNotifications is set, sends a fixed behavior notification to every
        /// device token stored for the given FatherID, on a background thread. Otherwise it returns
        /// a message saying the notifications are disabled.
        /// </summary>
        public Stream testPush(string fatherID)
        {
            // System parameters are read first, so a disabled flag returns before any parsing or
            // database access.
            Dictionary<string, object> sysParams = SystemParameters.GetInstance().GetSystemParameters();

            if (jsonObj.jsonObj.getBool(sysParams, "EnableBehaviorNotifications"))
            {
                // Parsed on the request thread, so non-numeric input throws a FormatException to
                // the caller instead of being logged by the thread. The parsed value is then
                // captured by the delegate below.
                int fatherIdValue = int.Parse(fatherID);
                using (SqlConnection connNotifications = Utils.getConnection(CONN_MAIN))
                {
                    // This connection is opened and closed around the thread start; the thread
                    // uses its own connection.
                    connNotifications.Open();

                    try
                    {
                        Thread asyncPush = new Thread(new ThreadStart(
                        delegate
                        {
                            try
                            {
                            using (SqlConnection connAsync = Utils.getConnection(CONN_MAIN))
                            {
                                connAsync.Open();

                                // The same notification object is sent unchanged to each device;
                                // no badge is set here.
                                PushNotification pn = new PushNotification();
                                pn.Title = "New Behavior";
                                pn.Message = "A new behavior has been reported";
                                pn.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                                // Selects every column for all tokens of the father, and the loop
                                // reads only Platform and Token.
                                string cmdText = "SELECT * FROM DeviceTokens WHERE FatherID = @FatherID";
                                SqlCommand cmdNotifications = new SqlCommand(cmdText, connAsync);
                                cmdNotifications.Parameters.Add(new SqlParameter("@FatherID", fatherIdValue));
                                SqlDataReader readNotifications = cmdNotifications.ExecuteReader();
                                while (readNotifications.Read())
                                {
                                    PushDevice pd = new PushDevice();
                                    pd.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readNotifications, "Platform"));
                                    pd.Token = jsonObj.jsonObj.getString(readNotifications, "Token");
                                    // Each send runs in turn inside the loop; an exception stops
                                    // the remaining sends and is logged below.
                                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(pn, pd, "default");
                                }
                                readNotifications.Close();
                                connAsync.Close();
                            }
                            }
                            catch (Exception threadEx)
                            {
                                // Logged only; the caller already received true.
                                Utils.writeToErrorLog(threadEx.Message);
                            }
                        }));
                        asyncPush.Start();
                    }
                    catch (Exception)
                    {
                    }
                    connNotifications.Close();

                    // Returns true once the thread is started, whatever happens to the sends
                    // afterwards.
                    return Utils.json(true);
                }
            }
            else
            {
                // Returns a plain string rather than a Response object, so callers must handle
                // both shapes.
                return Utils.json("Behavior notifications are disabled");
            }
        }


        /// <summary>
        /// Sends one notification with the caller's message to a single device given by platform
        /// and token, on a background thread, with no database access.
        /// </summary>
        public Stream testSendPush(string platform, string token, string message)
        {
            try
            {
                Thread asyncPush = new Thread(new ThreadStart(
                delegate
                {
                    try
                    {
                    PushNotification pn = new PushNotification();
                    pn.Title = "Notification";
                    pn.Message = message;
                    // Title and NotificationID are fixed; only the message text comes from the
                    // caller.
                    pn.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                    PushDevice pd = new PushDevice();
                    pd.Platform = PushDevice.GetPlatform(platform);
                    pd.Token = token;

                    // Any failure here, including an unknown platform value, is caught inside the
                    // thread and only logged.
                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(pn, pd, "default");
                    }
                    catch (Exception threadEx)
                    {
                        Utils.writeToErrorLog(threadEx.Message);
                    }
                }));
                asyncPush.Start();
            }
            catch (Exception)
            {
            }

            // Always returns true, because sending happens after the method returns and
            // thread-start errors are discarded.
            return Utils.json(true);
        }

        /// <summary>
        /// Lists the top-level files of a folder under the service's base path, rejecting any
        /// target that resolves outside that base.
        /// </summary>
        public Stream testDirectory(string directory)
        {
            // Both paths go through Path.GetFullPath, so ".." segments are resolved before the
            // comparison. For example, "Images/../.." resolves above the base and is rejected.
            string basePath = Path.GetFullPath(Utils.getWCFPath(""));
            string targetPath = Path.GetFullPath(Utils.getWCFPath(directory));
            if (!IsInsideDirectoryRoot(basePath, targetPath))
            {
                // Thrown directly instead of being wrapped in a Response like the other
                // operations.
                throw new ArgumentException("Invalid directory", "directory");
            }
            // The "*" pattern with the default search option lists only files directly in the
            // folder, not in its subfolders.
            var files = Directory.EnumerateFiles(targetPath, "*");
            return Utils.json(files);
        }

        /// <summary>
        /// Reports whether targetPath equals basePath or lies beneath it, compared without regard
        /// to case.
        /// </summary>
        private static bool IsInsideDirectoryRoot(string basePath, string targetPath)
        {
            // Trailing separators are trimmed and one is appended to each path, so prefix matching
            // works on whole folder names. With base "C:\site", the root is "C:\site\", which
            // "C:\site2\" does not start with but "C:\site\img\" does. A target equal to the base
            // yields "C:\site\" and passes.
            string root = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = targetPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

    }
}
