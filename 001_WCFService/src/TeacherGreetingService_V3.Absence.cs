/*
 * Serves the absence and notification endpoints of the service. Most public methods parse a JSON
 * argument string into a dictionary, open a connection from CONN_MAIN, and run a stored procedure
 * or SQL text with parameters read from that dictionary by key; each returns a Response serialized
 * by Utils.json. Methods that use a reader turn each row into a dictionary keyed by column name,
 * format DateTime values as text, and collect the rows in a list. Each method passes its own code
 * to Utils.handleException on failure, and calls Utils.disposeSQL in a finally block to release
 * the connection, command and reader. Saving a whole day's absence can start a separate thread
 * that pushes a notification to parents' devices, and the two private helpers push a given title
 * and message to one parent's or one student's devices in the same way.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Linq;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Deletes a meeting broadcast by ID through web_Delete_MeetingBroadcast and passes back
        /// the scalar status it returns: a negative status marks the response as an error carrying
        /// that number, while zero or above becomes the result.
        /// </summary>
        public System.IO.Stream broadcast_garnevoDeleteMeeting(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                // The argument string becomes a dictionary, and the jsonObj getters below read
                // typed values from it by key.
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                // The connection is assigned in the using header so the finally block can also
                // reach it through conn; the using disposes it at the end of the block even if an
                // exception is thrown.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Delete_MeetingBroadcast", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(objArgs, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // The computer name is sent as an empty string, as in every other save call in
                    // this file.
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // ExecuteScalar returns the first column of the first row, which is turned to
                    // text and parsed; a null scalar or non-integer text throws and lands in the
                    // catch. Example: a returned -2 gives result -2, so the error branch sets
                    // ErrorNumber to -2.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());

                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not delete meeting";
                    }
                    else
                    {
                        response.Result = result;
                    }

                    // Closing here runs before the using's dispose; a second close or dispose of
                    // the same connection does nothing.
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-brd-001006", response);
            }
            finally
            {
                // No reader is opened in this method, so dr is still null when it reaches
                // disposeSQL.
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns the scheduled periods for a teacher on a given weekday and absence date within
        /// one school, class and section, read from garnevo_Get_SectionSubjectSchedule as a list of
        /// row dictionaries.
        /// </summary>
        public System.IO.Stream absence_garnevoGetSchedule(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                List<Object> result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    SQL = "garnevo_Get_SectionSubjectSchedule";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(objArgs, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@Day", jsonObj.jsonObj.getInt(objArgs, "Day")));
                    // AbsenceDate goes to the procedure as the client's raw string, unlike the
                    // all-day query, which converts it with Utils.getSQLDate first.
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(objArgs, "AbsenceDate")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objArgs, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objArgs, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objArgs, "SectionID")));
                    

                    // The reader keeps the connection busy until it is closed, so the connection
                    // is not closed before dr.Close below.
                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        // HasRows only says whether there is at least one row; Read still has to
                        // be called before each row, including the first, can be read.
                        while (dr.Read())
                        {
                            // A fresh dictionary per row keeps the rows in the result list from
                            // sharing one object.
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                object o = dr.GetValue(i);
                                // Only values whose runtime type is DateTime are reformatted;
                                // DBNull values from null columns keep their own type and pass
                                // through unchanged.
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    // The pattern gives day, month, four-digit year and a 24-hour
                                    // time; in .NET the / and : in a custom format are replaced by
                                    // the current culture's date and time separators.
                                    o = $"{ o:dd/MM/yyyy HH:mm:ss}";
                                }
                                // Keys are the column names from the procedure's result set; if
                                // two columns share a name, the later one overwrites the earlier
                                // one in the row.
                                row[dr.GetName(i)] = o;
                            }
                            // The name columns are copied to A-suffixed keys so the client can
                            // read both forms; if the procedure returns no ClassName, SectionName
                            // or SubjectName column, the indexer throws KeyNotFoundException and
                            // the request fails through the catch.
                            row["ClassAName"] = row["ClassName"];
                            row["SectionAName"] = row["SectionName"];
                            row["SubjectAName"] = row["SubjectName"];
                            result.Add(row);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    dr.Close();
                    conn.Close();

                    response.Result = result;

                }
            }
            catch (Exception ex)
            {
                // This code goes with the error so the failure can be traced to this method.
                Utils.handleException(ex, "1-abs-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns the students for one scheduled period on an absence date, with their absence
        /// reasons, from web_Get_SectionSubjectStudentSchedule; the eleven filters all come from
        /// the parsed arguments.
        /// </summary>
        public System.IO.Stream absence_garnevoGetScheduleStudents(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                List<Object> result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    SQL = "web_Get_SectionSubjectStudentSchedule";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;


                    cmd.Parameters.Add(new SqlParameter("@SectionSubjectScheduleID", jsonObj.jsonObj.getInt(objArgs, "SectionSubjectScheduleID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objArgs, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objArgs, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objArgs, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(objArgs, "AbsenceDate")));
                    // ClassNo, IsSplit, SemesterID and TeacherTypeID are read as integers, like
                    // the ID filters above.
                    cmd.Parameters.Add(new SqlParameter("@ClassNo", jsonObj.jsonObj.getInt(objArgs, "ClassNo")));
                    cmd.Parameters.Add(new SqlParameter("@IsSplit", jsonObj.jsonObj.getInt(objArgs, "IsSplit")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(objArgs, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherTypeID", jsonObj.jsonObj.getInt(objArgs, "TeacherTypeID")));
                    // The two flags are read as booleans, so SqlParameter infers a bit parameter
                    // for each.
                    cmd.Parameters.Add(new SqlParameter("@MultiTeachers", jsonObj.jsonObj.getBool(objArgs, "MultiTeachers")));
                    cmd.Parameters.Add(new SqlParameter("@IsReligion", jsonObj.jsonObj.getBool(objArgs, "IsReligion")));

                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            row = new Dictionary<string, object>();
                            // Each row is built the same way as in absence_garnevoGetSchedule:
                            // column names as keys, with DateTime values turned into formatted
                            // strings.
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                object o = dr.GetValue(i);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = $"{ o:dd/MM/yyyy HH:mm:ss}";
                                }
                                row[dr.GetName(i)] = o;
                            }
                            // The A-suffixed keys copy the student and reason names; a missing
                            // StudentName or ReasonName column throws KeyNotFoundException and the
                            // request fails through the catch.
                            row["StudentAName"] = row["StudentName"];
                            row["ReasonAName"] = row["ReasonName"];
                            result.Add(row);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    dr.Close();
                    conn.Close();

                    response.Result = result;

                }
            }
            catch (Exception ex)
            {
                // This code goes with the error so the failure can be traced to this method.
                Utils.handleException(ex, "1-abs-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Lists the active absence reasons ordered by ID, using fixed SQL text with no parameters.
        /// </summary>
        public System.IO.Stream absence_garnevoGetAbsenceReasons(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                List<Object> result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    // No CommandType is set, so the command runs with the default Text type as an
                    // ad hoc query.
                    SQL = "SELECT * FROM AbsenceReasons WHERE IsActive = 1 ORDER BY ID";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                object o = dr.GetValue(i);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = $"{ o:dd/MM/yyyy HH:mm:ss}";
                                }
                                row[dr.GetName(i)] = o;
                            }
                            // Each reason's Name is copied to AName; the query selects every
                            // column of AbsenceReasons, so Name has to exist in that table.
                            row["AName"] = row["Name"];
                            result.Add(row);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    dr.Close();
                    conn.Close();

                    response.Result = result;

                }
            }
            catch (Exception ex)
            {
                // This code goes with the error so the failure can be traced to this method.
                Utils.handleException(ex, "1-abs-001003", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves the absences for one scheduled period through mob_SaveStudentsAbsence and returns
        /// the absence ID the procedure reports, or an error when that ID is below 1.
        /// </summary>
        public System.IO.Stream absence_garnevoSaveAbsence(string args)
        {
            Response response = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    SQL = "mob_SaveStudentsAbsence";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(objArgs, "AbsenceDate")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(objArgs, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassNo", jsonObj.jsonObj.getInt(objArgs, "ClassNo")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objArgs, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objArgs, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objArgs, "SectionID")));
                    // The procedure's @Details parameter is filled from the StrDetails key, as a
                    // single string whose layout the procedure decides.
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(objArgs, "StrDetails")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(objArgs, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionSubjectScheduleID", jsonObj.jsonObj.getInt(objArgs, "SectionSubjectScheduleID")));
                    cmd.Parameters.Add(new SqlParameter("@DayNo", jsonObj.jsonObj.getInt(objArgs, "DayNo")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The first column of the first row is parsed as the absence ID. Example: 57
                    // passes the check below and is returned as the result, while 0 or -1 sets
                    // Error with that number.
                    int absenceID = int.Parse(cmd.ExecuteScalar().ToString());
                    // The connection is closed before the result is checked because nothing else
                    // is read from it.
                    conn.Close();

                    if (absenceID < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = absenceID;
                        response.Result = "Could not save student absence";
                    }
                    else
                    {
                        response.Result = absenceID;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-abs-001004", response);
            }
            finally
            {
                // This method opens no reader, so only the connection and the command are passed
                // for disposal.
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Lists the classes open to the current user for absence entry on a given date and
        /// weekday, from garnevo_Get_AbsenceClasses.
        /// </summary>
        public System.IO.Stream absence_garnevoGetClasses(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                List<Object> result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    SQL = "garnevo_Get_AbsenceClasses";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;


                    // Both the user and the user type come from Utils, not from the arguments, so
                    // the procedure filters by whoever is making the call.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@GarnevoUserType", Utils.getCurrentGarnevoUserType()));
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(objArgs, "AbsenceDate")));
                    cmd.Parameters.Add(new SqlParameter("@Day", jsonObj.jsonObj.getInt(objArgs, "Day")));

                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                object o = dr.GetValue(i);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = $"{ o:dd/MM/yyyy HH:mm:ss}";
                                }
                                row[dr.GetName(i)] = o;
                            }
                            // Rows are returned with their column names as keys; no A-suffixed
                            // copies are added here.
                            result.Add(row);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    dr.Close();
                    conn.Close();

                    response.Result = result;

                }
            }
            catch (Exception ex)
            {
                // This code goes with the error so the failure can be traced to this method.
                Utils.handleException(ex, "1-abs-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Builds the all-day absence sheet for one class and section: each eligible student
        /// appears once, with the absence recorded for the given term and date if there is one.
        /// </summary>
        public System.IO.Stream absence_garnevoGetAbsenceAllDay(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                List<Object> result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    // The rights table is chosen from two fixed names: admins are checked against
                    // Attendance_Rights, and every other user type against Teacher_Rights.
                    string strRights = "Teacher_Rights";
                    if(garnevoUserType == (int)GARNEVO_USER_TYPE.ADMIN) { strRights = "Attendance_Rights"; }

                    // The name is placed into the SQL text by interpolation; every other value
                    // goes in as a parameter. The LEFT JOIN keeps students who have no absence,
                    // giving them ID 0 and Checked 0, and late records are excluded. The INNER
                    // JOIN on the rights table returns rows only when the current user has Rights
                    // = 1 for the school. Students must be active, not graduated, have WhichYear
                    // other than 2, and have at least one Ikaf flag at 0.
                    SQL = $@"SELECT DISTINCT TOP (100) PERCENT s.ID AS StudentID, s.Name AS StudentAName, s.EFullName StudentEName, s.ClassID, s.SectionID, s.SchoolID, 
                            s.WhichYear, s.RegYear, s.IsNotActive, s.IkafDate, s.IkafFirst, 
                            s.IkafSecond, s.IkafThird, s.IsGraduated, CASE WHEN d.ID > 0 THEN 1 ELSE 0 END AS Checked,ISNULL(d.ID,0) AS ID,
                            d.AbsenceDate, ISNULL(d.ReasonID, 0) AS ReasonID, ISNULL(ar.Name, '') AS Reason, ISNULL(d.Notes, '') AS Notes, d.Term, d.Type, d.EntryUser, d.EntryDate, 
                            d.EditUser, d.EditDate, d.Bus, d.NoOfDays,r.Rights, r.UserID
                            FROM dbo.Students AS s LEFT OUTER JOIN
                            (SELECT ID, StudentID, AbsenceDate, ReasonID, Notes, Term, Type, EntryUser, EntryDate, EditUser, EditDate, Bus, NoOfDays
                            FROM dbo.StudentAbsence
                            WHERE (Term = @Term) AND (AbsenceDate = @AbsenceDate) AND ISNULL(Late, 0) = 0) AS d ON d.StudentID = s.ID
                            INNER JOIN {strRights} as r ON s.SchoolID = r.SchoolID 
                            LEFT OUTER JOIN dbo.AbsenceReasons as ar ON d.ReasonID = ar.ID
                            WHERE s.ClassID =  @ClassID AND s.SectionID = @SectionID AND s.SchoolID = @SchoolID and IsNotActive = 0 and
                            (IkafFirst= 0 or IkafSecond= 0 or IkafThird= 0 ) and WhichYear <> 2 and IsGraduated = 0    
                            and r.UserID =@UserID and r.Rights= 1       
                            ORDER BY StudentAName";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    // The query's @Term is filled from the SemesterID key.
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(objArgs, "SemesterID")));
                    // The date string goes through Utils.getSQLDate, and a fixed fallback string
                    // is used when AbsenceDate is missing, so the parameter is never built from an
                    // absent key.
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", Utils.getSQLDate(jsonObj.jsonObj.getString(objArgs, "AbsenceDate", "01/01/1900"))));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objArgs, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objArgs, "SectionID")));
                    // The current user fills @UserID, which the query matches against the rights
                    // table's UserID.
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objArgs, "SchoolID")));

                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                object o = dr.GetValue(i);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = $"{ o:dd/MM/yyyy HH:mm:ss}";
                                }
                                row[dr.GetName(i)] = o;
                            }
                            // Rows are stored with the query's aliases as keys, for example
                            // StudentAName, Checked and ReasonID.
                            result.Add(row);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    dr.Close();
                    conn.Close();

                    response.Result = result;

                }
            }
            catch (Exception ex)
            {
                // This code goes with the error so the failure can be traced to this method.
                Utils.handleException(ex, "1-abs-001006", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves a whole day of absences through Save_StudentsAbsence. On success it returns the
        /// FatherIDs string the procedure reports, and it may start a thread that pushes a fixed
        /// notice to those fathers' registered devices.
        /// </summary>
        public System.IO.Stream absence_garnevoSaveAbsenceAllDay(string args)
        {
            Response response = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;

            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                int result;

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    String SQL = "";

                    SQL = "Save_StudentsAbsence";

                    cmd.CommandText = SQL;
                    cmd.Connection = conn;

                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    // The procedure's @Term parameter is filled from the SemesterID key.
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(objArgs, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(objArgs, "StrDetails")));
                    // DeletedItems is passed through as a single string, and the procedure decides
                    // how to read it.
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(objArgs, "DeletedItems")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // A reader is used instead of ExecuteScalar because rows after the first
                    // status are also read for their FatherIDs column.
                    dr = cmd.ExecuteReader();
                    // If no row comes back, Read returns false and the GetValue call below throws
                    // InvalidOperationException, which ends in the catch.
                    dr.Read();
                    result = int.Parse(dr.GetValue(0).ToString());

                    // A status below 1 marks the save as failed; the reader stays open in this
                    // branch until disposeSQL in the finally block.
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not save absence";
                    }
                    else
                    {
                        string fatherIDs = "";
                        // A do-while is needed because the first row is already current. Each pass
                        // overwrites fatherIDs, so it ends with the value from the last row.
                        // Example: rows holding "3,4" and then "9" leave "9".
                        do
                        {
                            fatherIDs = jsonObj.jsonObj.getString(dr, "FatherIDs");
                        }
                        while (dr.Read());
                        // The reader is closed before anything else uses the connection.
                        dr.Close();
                        
                        // The client gets the FatherIDs string as the result, not the status
                        // number.
                        response.Result = fatherIDs;


                        if (!string.IsNullOrEmpty(fatherIDs))
                        {
                            // Notifications go out only when there is at least one father ID and
                            // the EnableAbsenceNotifications system parameter reads as true.
                            Dictionary<string, object> systemParams = SystemParameters.GetInstance().GetSystemParameters();
                            if (jsonObj.jsonObj.getBool(systemParams, "EnableAbsenceNotifications"))
                            {
                                // The push work runs on its own thread so the response returns
                                // without waiting for it. The lambda captures fatherIDs and opens
                                // its own connection, because the outer one is closed and disposed
                                // once this method leaves the using block.
                                Thread thread = new Thread(() =>
                                {
                                    try
                                    {
                                    SqlConnection connection = null;
                                    SqlCommand command = null;
                                    SqlDataReader reader = null;
                                    List<PushDevice> devices = new List<PushDevice>();
                                    try
                                    {
                                    using (connection = Utils.getConnection(CONN_MAIN))
                                    {
                                        connection.Open();
                                        command = new SqlCommand();
                                        command.Connection = connection;
                                        List<string> paramNames = new List<string>();
                                        // Each comma-separated part that parses as an integer gets
                                        // its own numbered parameter, and the rest are skipped.
                                        // Example: "12, x,7" yields @FatherID0 = 12 and @FatherID1
                                        // = 7, giving IN (@FatherID0,@FatherID1).
                                        foreach (string part in fatherIDs.Split(','))
                                        {
                                            int fatherID;
                                            if (int.TryParse(part.Trim(), out fatherID))
                                            {
                                                string paramName = "@FatherID" + paramNames.Count;
                                                paramNames.Add(paramName);
                                                command.Parameters.Add(new SqlParameter(paramName, fatherID));
                                            }
                                        }
                                        // When no part parses, the list becomes IN (NULL), which
                                        // matches no row, so no devices are found.
                                        string sql = "SELECT * FROM DeviceTokens WHERE FatherID IN (" + (paramNames.Count > 0 ? string.Join(",", paramNames) : "NULL") + ")";

                                        command.CommandText = sql;
                                        reader = command.ExecuteReader();
                                        while (reader.Read())
                                        {
                                            PushDevice device = new PushDevice();
                                            // The stored platform text is mapped by
                                            // PushDevice.GetPlatform, and the token is taken as it
                                            // is.
                                            device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform"));
                                            device.Token = jsonObj.jsonObj.getString(reader, "Token");
                                            devices.Add(device);
                                        }

                                        reader.Close();
                                        connection.Close();

                                        try
                                        {
                                            // Every device gets the same fixed title and message
                                            // with an empty data dictionary; nothing about the
                                            // student or the date is included.
                                            PushNotification notification = new PushNotification()
                                            {
                                                Title = "New Absence",
                                                Message = "A new absence has been reported",
                                                Data = new Dictionary<string, object>()
                                            };

                                            // Devices are sent one at a time, and each send is
                                            // logged with its token first.
                                            foreach (PushDevice device in devices)
                                            {
                                                // The log line holds the device token itself.
                                                Utils.writeToNotificationLog("Sending notification to " + device.Token);
                                                // The notification goes through the "parent"
                                                // instance with the "default" category argument.
                                                PushNotifications.GetInstance("parent").SendPushNotificationToDevice(notification, device, "default");
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // A send failure is logged by message only; because
                                            // the loop is inside this try, the devices after the
                                            // one that failed are not sent to.
                                            Utils.writeToErrorLog(ex.Message);
                                        }
                                        finally
                                        {
                                            // This finally releases the thread's own connection,
                                            // command and reader after the send attempt.
                                            Utils.disposeSQL(connection, command, reader);
                                        }
                                    }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Query failures are logged, and the resources are
                                        // released here because the inner finally is not reached
                                        // when the query itself throws.
                                        Utils.writeToErrorLog(ex.Message);
                                        Utils.disposeSQL(connection, command, reader);
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        // The outer catch keeps any exception inside the thread,
                                        // since an unhandled exception on a .NET thread ends the
                                        // process.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                });
                                thread.Start();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-abs-001007", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// On a new thread, looks up every device registered for the given parent and sends them
        /// all one notification with the given title and message.
        /// </summary>
        private void comm_notifyParent(int parentID, string title, string message)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                List<PushDevice> devices = new List<PushDevice>();

                SqlConnection connection = null;
                SqlCommand command = null;
                SqlDataReader reader = null;
                try
                {
                    using (connection = Utils.getConnection(CONN_MAIN))
                    {
                        // The parent ID goes in as a parameter, so the lookup runs as a
                        // parameterized query.
                        command = new SqlCommand("SELECT * FROM DeviceTokens WHERE FatherID = @ParentID", connection);
                        command.Parameters.Add(new SqlParameter("@ParentID", parentID));
                        connection.Open();

                        reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            PushDevice pushDevice = new PushDevice()
                            {
                                Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform")),
                                Token = jsonObj.jsonObj.getString(reader, "Token")
                            };
                            // Every matching row adds one device; a parent with none produces an
                            // empty list.
                            devices.Add(pushDevice);
                        }
                        reader.Close();
                        connection.Close();
                    }

                    PushNotification notification = new PushNotification
                    {
                        Title = title,
                        Message = message,
                    };
                    // The whole list is sent in one call through the "parent" instance and
                    // category, even when it is empty.
                    PushNotifications.GetInstance("parent").SendPushNotificationToDevices(notification, devices, "parent");
                }
                catch (Exception ex) { }
                finally
                {
                    // Resources are released whether the lookup or the send succeeded or not.
                    Utils.disposeSQL(connection, command, reader);
                }
                }
                catch (Exception threadEx)
                {
                    // Anything thrown outside the inner try is logged here so it never escapes the
                    // thread.
                    Utils.writeToErrorLog(threadEx.Message);
                }
            });
            thread.Start();
        }
    
        /// <summary>
        /// Does the same as comm_notifyParent, but finds devices by StudentID and sends through the
        /// "parent" instance and category.
        /// </summary>
        private void comm_notifyStudent(int studentID, string title, string message)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
            List<PushDevice> devices = new List<PushDevice>();

                SqlConnection connection = null;
                SqlCommand command = null;
                SqlDataReader reader = null;
                try
                {
                    using (connection = Utils.getConnection(CONN_MAIN))
                    {
                        // The student ID goes in as a parameter, so the lookup runs as a
                        // parameterized query.
                        command = new SqlCommand("SELECT * FROM DeviceTokens WHERE StudentID = @StudentID", connection);
                        command.Parameters.Add(new SqlParameter("@StudentID", studentID));
                        connection.Open();

                        reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                        PushDevice pushDevice = new PushDevice()
                            {
                                Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform")),
                                Token = jsonObj.jsonObj.getString(reader, "Token")
                            };
                            devices.Add(pushDevice);
                        }
                        reader.Close();
                        connection.Close();
                    }

                PushNotification notification = new PushNotification
                    {
                        Title = title,
                        Message = message,
                    };
                    // All of the student's devices are sent to in one call, after the reader and
                    // connection are closed.
                    PushNotifications.GetInstance("parent").SendPushNotificationToDevices(notification, devices, "parent");
                }
                catch (Exception ex) { }
                finally
                {
                    Utils.disposeSQL(connection, command, reader);
                }
                }
                catch (Exception threadEx)
                {
                    Utils.writeToErrorLog(threadEx.Message);
                }
            });
            thread.Start();
        }
        
        /// <summary>
        /// Sends a notification with the given title and message to every device registered for a
        /// teacher, using the "default" instance and category, and returns a Response.
        /// </summary>
        public System.IO.Stream sendNotification(string teacherID, string title, string message)
        {
            Response response = new Response();
            SqlConnection connection = null;
            SqlCommand command = null;
            SqlDataReader reader = null;

            List<PushDevice> devices = new List<PushDevice>();

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    connection.Open();
                    command = new SqlCommand("SELECT * FROM DeviceTokens WHERE TeacherID = @TeacherID", connection);
                    // The teacher ID arrives as text and is parsed here; non-numeric or
                    // out-of-range text throws, and the exception is reported through
                    // handleException.
                    command.Parameters.Add(new SqlParameter("@TeacherID", int.Parse(teacherID)));

                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        PushDevice pushDevice = new PushDevice();
                        pushDevice.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform"));
                        pushDevice.Token = jsonObj.jsonObj.getString(reader, "Token");
                        devices.Add(pushDevice);
                    }
                    // The reader and connection are closed before sending, so the push call does
                    // not hold a database connection.
                    reader.Close();
                    connection.Close();

                    PushNotification notification = new PushNotification
                    {
                        Title = title,
                        Message = message,
                    };
                    // An empty device list still reaches SendPushNotificationToDevices when the
                    // teacher has no registered tokens.
                    PushNotifications.GetInstance("default").SendPushNotificationToDevices(notification, devices, "default");

                }

            }
            catch (Exception ex)
            {
                // This code goes with the error so a failed lookup or send can be traced to this
                // method.
                Utils.handleException(ex, "1-push-002001", response);
            }
            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }

            // On success nothing is set on the response, so the caller gets the default Response.
            return Utils.json(response);
        }
    }
}
