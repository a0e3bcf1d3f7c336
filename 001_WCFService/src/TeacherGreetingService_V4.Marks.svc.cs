/*
 * Sets a message's approval flag, and on approval sends push notifications to parent devices in
 * the background; six further endpoints read student and mark rows from database views. Every
 * endpoint parses its JSON argument string into a dictionary with Utils.parseObject, reads typed
 * values through jsonObj getters that are given fallbacks, and binds them as SQL parameters on a
 * fresh connection from CONN_MAIN. The reading endpoints turn each row into a column-name
 * dictionary, with DateTime values rendered as dd/MM/yyyy text. Exceptions go to
 * Utils.handleException with a code for each endpoint, Utils.disposeSQL runs in finally, and
 * Utils.json(resp) produces the returned stream.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel.Activation;
using System.Threading;
using WCF.Service.jsonObj;
using System.Data;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /// <summary>
        /// Writes the Approved value from the request onto the message row with the given ID. The
        /// response depends only on how many rows that update changed. When Approved is 1, a
        /// separate thread then notifies parent devices and records how many device rows were
        /// processed. The caller gets its answer without waiting for that thread.
        /// </summary>
        public Stream web_approveMessage(string Args)
        {
            Response resp = new Response();
            // Declared outside the try so the finally block can hand them to Utils.disposeSQL even
            // when an exception is thrown partway.
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            //PUT YOUR CODE IN THE TRY SECTION PLEASE
            try
            {
                Dictionary<string, object> d = Utils.parseObject(Args);


                // The using assigns the outer conn variable rather than declaring a new one, so
                // the same object is disposed here and passed to disposeSQL in finally.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("UPDATE Messages SET Approved = @Approved " +
                        "WHERE ID = @ID", conn);
                    // Approved and ID both fall back to 0 when getInt is given nothing usable; the
                    // same fallback is used again below when deciding whether to notify.
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(d, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));

                    // ExecuteNonQuery returns the number of rows the UPDATE touched, which is 0
                    // when no message has that ID.
                    int _affectedRows = cmd.ExecuteNonQuery();

                    if (_affectedRows < 1)
                    {
                        resp.Error = true;
                        // ErrorNumber carries the row count itself, so a caller sees 0 here when
                        // the ID matched nothing.
                        resp.ErrorNumber = _affectedRows;
                        resp.Result = "Could not approve message";
                    }
                    else
                    {
                        // The success result is set before any notification work starts, so
                        // nothing the background thread does can change what this request returns.
                        resp.Result = true;

                        // Only an Approved value of exactly 1 sends notifications; 0 or any other
                        // number is still written to the row but stops here. Without braces, this
                        // if governs the whole try statement that follows.
                        if (jsonObj.jsonObj.getInt(d, "Approved", 0) == 1)
                        try
                        {

                            // The notification work runs on its own thread with its own
                            // connection, because the outer connection is closed when the using
                            // block ends. The lambda captures the parsed dictionary d and reads
                            // ID, Title and Message from it while it runs.
                            Thread thr = new Thread(() =>
                            {
                                // Any exception inside the thread, from the database or from
                                // sending, ends the thread's work at that point, and the later
                                // steps do not run. This catch does not report anything back to
                                // the response.
                                try
                                {
                                    using (SqlConnection _conn = Utils.getConnection(CONN_MAIN))
                                    {
                                        _conn.Open();

                                        SqlCommand _cmd;
                                        SqlDataReader _reader;
                                        #region Generate Notifications

                                        // The stored procedure is called with the message ID and
                                        // returns one row per target device. Each row carries the
                                        // device's token and platform, badge counts, and optional
                                        // student, school, stage, class and section names.
                                        _cmd = new SqlCommand("web_Generate_PushParents", _conn);

                                        _cmd.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(d, "ID", 0)));

                                        _cmd.CommandType = CommandType.StoredProcedure;
                                        _reader = _cmd.ExecuteReader();
                                        // Counts every row read, whether or not its push send
                                        // succeeds. The total becomes DeviceCount in the update
                                        // below.
                                        int _rows = 0;
                                        if (_reader.HasRows)
                                        {

                                            while (_reader.Read())
                                            {
                                                _rows++;
                                                int _inboxBadge = jsonObj.jsonObj.getInt(_reader, "InboxBadge", 0);
                                                int _announcementsBadge = jsonObj.jsonObj.getInt(_reader, "AnnouncementsBadge", 0);
                                                // The badge is the sum of the two counts on this
                                                // row; for example, InboxBadge 2 and
                                                // AnnouncementsBadge 3 give a badge of 5.
                                                int _badge = _inboxBadge + _announcementsBadge;

                                                PushNotification _push = new PushNotification();
                                                // The title comes from the request, not from the
                                                // row, so every device gets the same title.
                                                _push.Title = jsonObj.jsonObj.getString(d, "Title", "");
                                                _push.Message = "";
                                                // Each non-empty name adds a labelled line. A row
                                                // with only StudentName and ClassName set produces
                                                // "Student: …", a line break, "Class: …", and a line
                                                // break, in that fixed order.
                                                if (jsonObj.jsonObj.getString(_reader, "StudentName", "") != "")
                                                    _push.Message = _push.Message + "Student: " + jsonObj.jsonObj.getString(_reader, "StudentName", "") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(_reader, "SchoolName", "") != "")
                                                    _push.Message = _push.Message + "School: " + jsonObj.jsonObj.getString(_reader, "SchoolName", "") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(_reader, "StageName", "") != "")
                                                    _push.Message = _push.Message + "Key Stage: " + jsonObj.jsonObj.getString(_reader, "StageName", "") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(_reader, "ClassName", "") != "")
                                                    _push.Message = _push.Message + "Class: " + jsonObj.jsonObj.getString(_reader, "ClassName", "") + Environment.NewLine;
                                                if (jsonObj.jsonObj.getString(_reader, "SectionName", "") != "")
                                                    _push.Message = _push.Message + "Section: " + jsonObj.jsonObj.getString(_reader, "SectionName", "") + Environment.NewLine;

                                                // A further line break leaves a blank line between
                                                // the labelled block and the request's Message text.
                                                // If no names were present, the text starts with
                                                // that line break.
                                                _push.Message = _push.Message + Environment.NewLine + jsonObj.jsonObj.getString(d, "Message", "");
                                                _push.Badge = _badge;
                                                // The payload puts the same request ID under
                                                // NotificationID, MessageID and ID, and marks the
                                                // notification's type as Inbox.
                                                _push.Data = new Dictionary<string, object>()
                                                {
                                                    {"NotificationID",jsonObj.jsonObj.getInt(d,"ID",0)},
                                                    {"MessageID",jsonObj.jsonObj.getInt(d,"ID",0) },
                                                    {"Type","Inbox"},
                                                    {"ID",jsonObj.jsonObj.getInt(d,"ID",0) }
                                                };

                                                PushDevice _device = new PushDevice();
                                                // The platform text from the row is mapped through
                                                // PushDevice.GetPlatform, and an empty string is
                                                // passed when the column gives nothing.
                                                _device.Platform = PushDevice.GetPlatform(
                                                    jsonObj.jsonObj.getString(_reader, "Platform", ""));
                                                _device.Token = jsonObj.jsonObj.getString(_reader, "Token", "");

                                                // Sends run one at a time inside the read loop, on
                                                // the "parent" instance, while the reader is still
                                                // open.
                                                PushNotifications.GetInstance("parent").SendPushNotificationToDevice(_push, _device, "parent");

                                            }
                                        }
                                        // SqlClient allows only one open reader per connection
                                        // unless multiple active result sets are enabled. The
                                        // reader must therefore be closed before the next command
                                        // runs on _conn.
                                        _reader.Close();
                                        #endregion



                                        // update MessageData
                                        _cmd = new SqlCommand("web_Update_MessageData", _conn);
                                        // Reports the processed row count for this message; for
                                        // example, three device rows give @DeviceCount 3, and a
                                        // procedure that returned no rows gives 0.
                                        _cmd.CommandType = CommandType.StoredProcedure;
                                        _cmd.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                                        _cmd.Parameters.Add(new SqlParameter("@DeviceCount", _rows));
                                        // ExecuteScalar is used only to run the procedure, and its
                                        // return value is ignored.
                                        _cmd.ExecuteScalar();

                                        _conn.Close();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            });

                            // The thread is started and not joined, so the method goes straight on
                            // to close the outer connection and return.
                            thr.Start();

                        }
                        catch (Exception ex)
                        {

                        }
                    }


                    // Closes explicitly before the using block disposes the same connection.
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // The code string identifies this endpoint when the failure is handled. resp is
                // handed to the handler, and whatever it holds afterwards is serialized below.
                Utils.handleException(ex, "9-aprvl-000009", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            // Runs on success and after a handled exception alike, so the caller always gets a
            // serialized Response unless cleanup itself throws.
            return Utils.json(resp);
        }

        /// <summary>
        /// Returns the rows of web_vwStd_MarksTeachers that match the request's filters as a list
        /// of column-name dictionaries. UserID, Rights and SchoolID must match exactly; the other
        /// filters can be switched off by passing 0.
        /// </summary>
        public Stream marksGetStudentsMarksTeacher(string Args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var lst = new List<Object>();
            Dictionary<string, Object> obj = null;

            //PUT YOUR CODE IN THE TRY SECTION PLEASE
            try
            {
                Dictionary<string, Object> d = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // For each "@X = 0 OR X = @X" pair, a value of 0 disables the filter. For
                    // example, ClassID 0 returns every class, and ClassID 5 returns only class 5.
                    // The fixed conditions at the end apply to every call regardless of the
                    // request.
                    string _sql = @"SELECT * 
                                    FROM  web_vwStd_MarksTeachers 
                                    WHERE 
                                    (@SubjectID = 0 OR SubjectID = @SubjectID )
                                    AND(@ClassID = 0 OR ClassID= @ClassID)
                                    AND (@SectionID = 0 OR SectionID=@SectionID) 
                                    AND UserID=@UserID 
                                    AND Rights=@Rights 
                                    AND SchoolID=@SchoolID 
                                    AND (@Term = 0 OR Term=@Term) 
                                    AND (@Religion = 0 OR Religion=@Religion)
                                    AND (@Gender = 0 OR Gender=@Gender) 
                                     AND IsNotActive = 0 
                                    AND (IkafFirst= 0 or IkafSecond= 0 or IkafThird= 0 ) 
                                    AND WhichYear <> 2 and IsGraduated = 0 and Accepted=1 
                                    AND TuitionPosted=1";

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    // UserID binds as a string that falls back to an empty string. An empty string
                    // matches only rows whose UserID is empty, since the WHERE has no wildcard for
                    // it.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    // Rights falls back to the string "1" when the request does not supply it, so
                    // callers that omit it get the same rows as those that send "1".
                    cmd.Parameters.Add(new SqlParameter("@Rights", jsonObj.jsonObj.getString(d, "Rights", "1")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(d, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(d, "Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(d, "Gender", 0)));

                    cmd.CommandText = _sql;
                    cmd.Connection = conn;
                    // The parameters are attached before CommandText and Connection are set; that
                    // order is fine because nothing runs until ExecuteReader.
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // A new dictionary per row. Because obj is declared outside the loop and
                        // reassigned here, each list entry is a separate object.
                        obj = new Dictionary<string, Object>();
                        // Every column the view returns is copied, so a column added to the view
                        // appears in the output without code changes.
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            Object data = reader.GetValue(i);
                            // Only values whose runtime type is exactly DateTime are converted.
                            // DBNull, strings and numbers pass through unchanged.
                            if (data.GetType().Equals(DateTime.Now.GetType()))
                            {
                                // The time part is dropped. The "/" in a custom format is replaced
                                // by the current culture's date separator, so the result depends
                                // on the server's culture settings.
                                data = string.Format("{0:dd/MM/yyyy}", data);
                            }
                            // Keys are the reader's column names. If two columns share a name, the
                            // later one overwrites the earlier in the dictionary.
                            obj[reader.GetName(i)] = data;
                        }
                        lst.Add(obj);
                    }

                    reader.Close();

                    conn.Close();
                }

                // An empty result yields an empty list, not null.
                resp.Result = lst;

            }
            catch (Exception ex)
            {
                // Gives this endpoint its own code for the exception handler.
                Utils.handleException(ex, "1-mrks-000001", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Runs the same query as marksGetStudentsMarksTeacher, with the same parameters and row
        /// conversion, against web_vwStd_MarksTeachers_Coordinator instead. A change to either
        /// query's filters needs the same change in the other to keep them matching.
        /// </summary>
        public Stream marksGetStudentsMarksTeacherCoordinator(string Args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var lst = new List<Object>();
            Dictionary<string, Object> obj = null;

            //PUT YOUR CODE IN THE TRY SECTION PLEASE
            try
            {
                Dictionary<string, Object> d = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // Same WHERE clause as the teacher version. Zero disables the optional
                    // filters, while UserID, Rights and SchoolID are always compared.
                    string _sql = @"SELECT * 
                                    FROM   web_vwStd_MarksTeachers_Coordinator 
                                    WHERE 
                                    (@SubjectID = 0 OR SubjectID = @SubjectID )
                                    AND(@ClassID = 0 OR ClassID= @ClassID)
                                    AND (@SectionID = 0 OR SectionID=@SectionID) 
                                    AND UserID=@UserID 
                                    AND Rights=@Rights 
                                    AND SchoolID=@SchoolID 
                                    AND (@Term = 0 OR Term=@Term) 
                                    AND (@Religion = 0 OR Religion=@Religion)
                                    AND (@Gender = 0 OR Gender=@Gender) 
                                     AND IsNotActive = 0 
                                    AND (IkafFirst= 0 or IkafSecond= 0 or IkafThird= 0 ) 
                                    AND WhichYear <> 2 and IsGraduated = 0 and Accepted=1 
                                    AND TuitionPosted=1";

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    cmd.Parameters.Add(new SqlParameter("@Rights", jsonObj.jsonObj.getString(d, "Rights", "1")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(d, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(d, "Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(d, "Gender", 0)));

                    cmd.CommandText = _sql;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, Object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            Object data = reader.GetValue(i);
                            if (data.GetType().Equals(DateTime.Now.GetType()))
                            {
                                data = string.Format("{0:dd/MM/yyyy}", data);
                            }
                            obj[reader.GetName(i)] = data;
                        }
                        lst.Add(obj);
                    }

                    reader.Close();

                    conn.Close();
                }

                resp.Result = lst;

            }
            catch (Exception ex)
            {
                // Uses this endpoint's own code so its failures can be told apart from the teacher
                // version's.
                Utils.handleException(ex, "2-mrks-000002", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }


        /// <summary>
        /// Returns the distinct students visible to the given user for a school, with optional
        /// class, section, subject and main section filters. The list is sorted by StudentName.
        /// Each row also carries blank Mark1 and zero ID columns alongside the students' mark-total
        /// settings.
        /// </summary>
        public Stream marksGetStudentsTeacher(string Args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var lst = new List<Object>();
            Dictionary<string, Object> obj = null;

            try
            {
                Dictionary<string, Object> d = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // Mark1 and ID are constants from the query: an empty VARCHAR(10) and an
                    // integer 0 on every row. DISTINCT removes duplicate rows of the selected
                    // columns. Unlike the marks queries, Rights is fixed to '1' here and is not
                    // read from the request.
                    string _sql = @"SELECT
                                    DISTINCT  
                                    StudentName, EFullName AS StudentEName, StudentID,
                                    CAST('' AS VARCHAR(10)) Mark1, CAST(0 AS INT) ID, Mark1Total,IncludedInAvg,Mark1Total_Custom,IsCustomPercentage 
                                    FROM web_vwStudents_Teacher
                                    WHERE
					                UserID= @UserID 
                                    AND IsNotActive = 0 
                                    AND (IkafFirst = 0 or IkafSecond = 0 or IkafThird = 0) 
                                    AND WhichYear<> 2 
                                    AND IsGraduated = 0 
                                    AND Accepted = 1 
                                    AND TuitionPosted = 1
                                    AND	SchoolID =@SchoolID 
                                    AND (@ClassID=0 OR ClassID= @ClassID) 
                                    AND (@SectionID= 0 OR SectionID=@SectionID) 
                                    AND (@SubjectMID=0 OR SubjectMID =@SubjectMID)
                                    AND Rights ='1'
                                    AND (@MainSectionID = 0 OR MainSectionID =@MainSectionID)
                                    ORDER BY StudentName";


                    // UserID and SchoolID are always compared. ClassID, SectionID, SubjectMID and
                    // MainSectionID act as wildcards when 0, through the "@X = 0 OR" pattern in
                    // the query.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectMID", jsonObj.jsonObj.getInt(d, "SubjectMID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MainSectionID", jsonObj.jsonObj.getInt(d, "MainSectionID", 0)));

                    cmd.CommandText = _sql;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, Object>();
                        // Same per-column copy as the marks endpoints, so the Mark1 and ID
                        // placeholder columns reach the client as an empty string and 0.
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            Object data = reader.GetValue(i);
                            // Same date conversion as elsewhere. None of the selected columns is
                            // named as a date here, so it only applies if a view column happens to
                            // be a DateTime.
                            if (data.GetType().Equals(DateTime.Now.GetType()))
                            {
                                data = string.Format("{0:dd/MM/yyyy}", data);
                            }
                            obj[reader.GetName(i)] = data;
                        }
                        lst.Add(obj);
                    }

                    reader.Close();

                    conn.Close();
                }

                resp.Result = lst;

            }
            catch (Exception ex)
            {
                // Gives this endpoint its own code for the exception handler.
                Utils.handleException(ex, "3-mrks-000003", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Identical to marksGetStudentsTeacher except that it reads
        /// web_vwStudents_Teacher_Coordinator and reports a different error code.
        /// </summary>
        public Stream marksGetStudentsTeacherCoordinator(string Args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var lst = new List<Object>();
            Dictionary<string, Object> obj = null;

            try
            {
                Dictionary<string, Object> d = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // Same projection, filters and ordering as the non-coordinator query. Rights
                    // is again fixed to '1', and the zero-wildcard parameters behave the same way.
                    string _sql = @"SELECT
                                    DISTINCT  
                                    StudentName, EFullName AS StudentEName, StudentID,
                                    CAST('' AS VARCHAR(10)) Mark1, CAST(0 AS INT) ID, Mark1Total,IncludedInAvg,Mark1Total_Custom,IsCustomPercentage 
                                    FROM web_vwStudents_Teacher_Coordinator
                                    WHERE
					                UserID= @UserID 
                                    AND IsNotActive = 0 
                                    AND (IkafFirst = 0 or IkafSecond = 0 or IkafThird = 0) 
                                    AND WhichYear<> 2 
                                    AND IsGraduated = 0 
                                    AND Accepted = 1 
                                    AND TuitionPosted = 1
                                    AND	SchoolID =@SchoolID 
                                    AND (@ClassID=0 OR ClassID= @ClassID) 
                                    AND (@SectionID= 0 OR SectionID=@SectionID) 
                                    AND (@SubjectMID=0 OR SubjectMID =@SubjectMID)
                                    AND Rights ='1'
                                    AND (@MainSectionID = 0 OR MainSectionID =@MainSectionID)
                                    ORDER BY StudentName";


                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectMID", jsonObj.jsonObj.getInt(d, "SubjectMID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MainSectionID", jsonObj.jsonObj.getInt(d, "MainSectionID", 0)));

                    cmd.CommandText = _sql;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, Object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            Object data = reader.GetValue(i);
                            if (data.GetType().Equals(DateTime.Now.GetType()))
                            {
                                data = string.Format("{0:dd/MM/yyyy}", data);
                            }
                            obj[reader.GetName(i)] = data;
                        }
                        lst.Add(obj);
                    }

                    reader.Close();

                    conn.Close();
                }

                resp.Result = lst;

            }
            catch (Exception ex)
            {
                // Gives this endpoint its own code for the exception handler.
                Utils.handleException(ex, "4-mrks-000004", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Returns one row per ID from web_vwStudentsMarks, with LastExam set to the highest closed
        /// mark stage across all matching rows for that ID. SchoolID must match; the other filters
        /// switch off at 0.
        /// </summary>
        public Stream marksGetStudentsMarks(string Args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var lst = new List<Object>();
            Dictionary<string, Object> obj = null;

            try
            {
                Dictionary<string, Object> d = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // The CASE checks Mark4Close down to Mark1Close and takes the first flag that
                    // equals 1, giving 1 when none is set. MAX then takes the largest result
                    // across the ID's rows. For example, if one row has only Mark2Close = 1 and
                    // another has Mark3Close = 1, LastExam is 3.
                    string _sql = @"SELECT ID,
                                    MAX(CASE WHEN Mark4Close = 1 THEN 4 
                                    WHEN Mark3Close = 1 THEN 3 
                                    WHEN Mark2Close = 1 THEN 2 
                                    WHEN Mark1Close = 1 THEN 1 
                                    ELSE 1 END) AS LastExam
                                    FROM web_vwStudentsMarks 
                                    WHERE 
                                    (@SubjectID = 0 OR SubjectID = @SubjectID )
                                    AND(@ClassID = 0 OR ClassID= @ClassID)
                                    AND (@SectionID = 0 OR SectionID=@SectionID) 
                                    AND SchoolID=@SchoolID 
                                    AND (@Term = 0 OR Term=@Term) 
                                    AND (@Religion = 0 OR Religion=@Religion)
                                    AND (@Gender = 0 OR Gender=@Gender) 
                                    GROUP BY ID
                                   ;";


                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    // SchoolID has no zero wildcard in this query, so the fallback of 0 only
                    // matches rows whose SchoolID is 0.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(d, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(d, "Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(d, "Gender", 0)));

                    cmd.CommandText = _sql;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, Object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            Object data = reader.GetValue(i);
                            if (data.GetType().Equals(DateTime.Now.GetType()))
                            {
                                data = string.Format("{0:dd/MM/yyyy}", data);
                            }
                            obj[reader.GetName(i)] = data;
                        }
                        lst.Add(obj);
                    }

                    reader.Close();

                    conn.Close();
                }

                // Each list entry has exactly two keys, ID and LastExam.
                resp.Result = lst;

            }
            catch (Exception ex)
            {
                // Gives this endpoint its own code for the exception handler.
                Utils.handleException(ex, "5-mrks-000005", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Computes the same per-ID LastExam as marksGetStudentsMarks, but over
        /// web_vwStudentsMarks_HighSchoolGroup. Every filter is a strict equality.
        /// </summary>
        public Stream marksGetStudentsMarksHighSchoolGroup(string Args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var lst = new List<Object>();
            Dictionary<string, Object> obj = null;

            try
            {
                Dictionary<string, Object> d = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // There is no "@X = 0 OR" pattern here. A missing field falls back to 0 and
                    // then matches only rows whose value is literally 0. For example, omitting
                    // Religion returns only rows with Religion 0, not all religions.
                    string _sql = @"SELECT ID,
                                    MAX(CASE WHEN Mark4Close = 1 THEN 4 WHEN Mark3Close = 1 THEN 3 WHEN Mark2Close = 1 THEN 2 WHEN Mark1Close = 1 THEN 1 ELSE 1 END) AS LastExam
                                    FROM web_vwStudentsMarks_HighSchoolGroup 
                                    WHERE 
                                    SubjectID = @SubjectID 
                                    AND ClassID= @ClassID 
                                    AND SectionID=@SectionID
                                    AND SchoolID=@SchoolID 
                                    AND Term=@Term 
                                    AND Religion=@Religion 
                                    AND Gender=@Gender
                                    GROUP BY ID
                                   ;";


                    // All seven values are required in practice, since each is compared with = in
                    // the WHERE clause.
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(d, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(d, "Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(d, "Gender", 0)));

                    cmd.CommandText = _sql;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, Object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            Object data = reader.GetValue(i);
                            if (data.GetType().Equals(DateTime.Now.GetType()))
                            {
                                data = string.Format("{0:dd/MM/yyyy}", data);
                            }
                            obj[reader.GetName(i)] = data;
                        }
                        lst.Add(obj);
                    }

                    reader.Close();

                    conn.Close();
                }

                // An empty list is returned when any filter value matches no rows.
                resp.Result = lst;

            }
            catch (Exception ex)
            {
                // Gives this endpoint its own code for the exception handler.
                Utils.handleException(ex, "6-mrks-000006", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(resp);
        }
    }
}
