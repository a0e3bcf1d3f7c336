/*
 * Implements web endpoints on the partial GreetingService class that read and save student marks,
 * save teacher comments, and check, save, delete and list hall reservations. Every method follows
 * one pattern: authenticate, parse the JSON argument string into a dictionary with
 * Utils.parseObject, open a connection built from CONN_MAIN, run one stored procedure or query
 * whose parameters come from that dictionary with fallback values, and serialize a Response object
 * to a Stream with Utils.json. The save and delete methods read a single scalar and treat any
 * value below 1 as failure. The read methods turn each result row into a dictionary added to a
 * list. Exceptions go to Utils.handleException with a per-method code string, and the finally
 * block passes connection, command and reader to Utils.disposeSQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
namespace WCF.Service
{

    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Returns per-student mark rows for one exam and subject filter by calling
        /// web_Get_StudentsSubMarksDetailsByExams. Result is a list of dictionaries, and it is an
        /// empty list when the procedure returns no rows.
        /// </summary>
        public Stream web_getSubMarksDetailsByExams(string Arg)
        {
            Response res = new Response();

            // When authentication fails, the session error is written into res and serialized at
            // once. The argument is never parsed and no connection is opened.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            // Parsing runs before the try block, so an exception from Utils.parseObject propagates
            // out of this method and is not passed to handleException.
            Dictionary<string, object> js = Utils.parseObject(Arg);

            // These are declared outside the try so the finally block can hand them to
            // Utils.disposeSQL, even when an exception stops the query partway.
            SqlCommand cmd = null;
            List<object> records = new List<object>();
            Dictionary<string, object> rec = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Get_StudentsSubMarksDetailsByExams", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Each numeric filter falls back to 0 and each string filter to an empty
                    // string when its key is absent, so the procedure always receives every
                    // parameter. What 0 or an empty string means is decided inside the procedure.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(js, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(js, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(js, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(js, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(js, "SubSubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(js, "GenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(js, "ReligionID", 0)));
                    // The JSON key is Term while the procedure parameter is @TermID, so clients
                    // must send Term.
                    cmd.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(js, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(js, "ExamID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MarkField", jsonObj.jsonObj.getString(js, "MarkField", "")));
                    cmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(js, "ExamDate", "")));
                    // The user comes from Utils.getCurrentUser rather than from the request, and
                    // the computer parameter is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@UserID ", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer ", ""));
                    dr = cmd.ExecuteReader();
                    // A new dictionary is built for each row. This is required because records
                    // holds references, and reusing one instance would make every list entry show
                    // the last row.
                    while (dr.Read())
                    {
                        rec = new Dictionary<string, object>();
                        rec["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        rec["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                        rec["StudentCode"] = jsonObj.jsonObj.getString(dr, "StudentCode", "");
                        rec["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                        rec["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentEName", "");
                        // Mark and MarkTotal are read as floats with 0 as the fallback value. The
                        // two flags below are read as booleans with false as the fallback.
                        rec["Mark"] = jsonObj.jsonObj.getFloat(dr, "Mark", 0);
                        rec["MarkTotal"] = jsonObj.jsonObj.getFloat(dr, "MarkTotal", 0);
                        rec["MarkClose"] = jsonObj.jsonObj.getBool(dr, "MarkClose", false);
                        rec["NotIncludeInTotalMark"] = jsonObj.jsonObj.getBool(dr, "NotIncludeInTotalMark", false);
                        records.Add(rec);
                    }
                    dr.Close();
                    conn.Close();
                }
                // Result is assigned only after the reader loop and the using block finish. If an
                // exception occurs mid-read, Result is never set to the partial list, and the
                // response carries whatever handleException wrote.
                res.Result = records;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-10005", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Saves a batch of student mark details through Save_Std_MarksDetails and returns the
        /// scalar the procedure produces.
        /// </summary>
        public Stream web_saveStdMarksDetails(string Arg)
        {
            Response res = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("Save_Std_MarksDetails", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(js, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(js, "SubSubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(js, "ExamDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(js, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(js, "TermYear", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(js, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(js, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(js, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(js, "ExamID", 0)));
                    // The JSON key is StrDetails while the parameter is @StdDetails. This string
                    // and DeletedItems are passed through unchanged, so their internal format is
                    // whatever the procedure parses.
                    cmd.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(js, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(js, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The connection is opened only after every parameter is built, so it is open
                    // just for the single ExecuteScalar call.
                    conn.Open();
                    // ExecuteScalar returns the first column of the first row. Because the value
                    // goes through ToString and then Int32.Parse, a null scalar raises
                    // NullReferenceException and a non-integer text raises FormatException; both
                    // land in the catch block.
                    Int32 lastID = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // Values below 1 count as failure. A scalar of 0 or -3 sets Error, copies that
                    // number to ErrorNumber and puts a fixed message in Result, while a scalar of
                    // 42 becomes Result directly.
                    if (lastID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = lastID;
                        res.Result = "Could not save Template";
                    }
                    else res.Result = lastID;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-10000", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Follows the same flow as web_saveStdMarksDetails but calls Save_Std_MarksDetailsByExams.
        /// It adds the mark column name, the not-in-total flag and a category description.
        /// </summary>
        public Stream web_saveStdMarksDetailsByExams(string Arg)
        {
            Response res = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("Save_Std_MarksDetailsByExams", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(js, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(js, "SubSubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(js, "ExamDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(js, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(js, "TermYear", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(js, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(js, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(js, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(js, "ExamID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(js, "StrDetails", "")));
                    // MarkField is the same request key that web_getSubMarksDetailsByExams sends
                    // as a filter when reading marks.
                    cmd.Parameters.Add(new SqlParameter("@MarkField", jsonObj.jsonObj.getString(js, "MarkField", "")));
                    // The flag falls back to false when the key is missing, so omitting it has the
                    // same effect as sending false.
                    cmd.Parameters.Add(new SqlParameter("@NotIncludeInTotalMark", jsonObj.jsonObj.getBool(js, "NotIncludeInTotalMark", false)));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(js, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CategoryDescription", jsonObj.jsonObj.getString(js, "CategoryDescription", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    Int32 lastID = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // The scalar is handled as in web_saveStdMarksDetails: a value below 1 is an
                    // error and that value goes into ErrorNumber.
                    if (lastID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = lastID;
                        res.Result = "Could not save Template";
                    }
                    else res.Result = lastID;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-100012", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Saves teacher comments on students for one term through web_SaveTeacherStudentComments.
        /// Only the details string, the deleted items and the term come from the request.
        /// </summary>
        public Stream web_saveTeacherStudentComments(string Arg)
        {
            Response res = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveTeacherStudentComments", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(js, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(js, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(js, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    Int32 lastID = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // On failure, Result holds the failing number itself rather than a message.
                    // For example, a scalar of 0 yields Error true with both ErrorNumber and
                    // Result equal to 0.
                    if (lastID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = lastID;
                        res.Result = lastID;
                    }
                    else res.Result = lastID;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-10003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        public Stream web_saveTeacherCommentBySubject(string Arg)
        {
            Response res = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveTeacherStudentCommentsBySubject", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(js, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(js, "DeletedItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(js, "Term", 0)));
                    // SubjectID falls back to 0 when the key is missing, and the procedure decides
                    // what 0 means.
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(js, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    Int32 lastID = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (lastID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = lastID;
                        res.Result = lastID;
                    }
                    else res.Result = lastID;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-sis-100020", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Calls CheckConflictHallReservations with a proposed hall, teacher, date range, times and
        /// days, and returns the rows it yields. An empty list in Result means the procedure
        /// returned no rows.
        /// </summary>
        public Stream web_checkConflict(string Arg)
        {
            Dictionary<string, object> record = null;
            List<object> records = new List<object>();
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("CheckConflictHallReservations", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(js, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StartDate", jsonObj.jsonObj.getString(js, "StartDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@EndDate", jsonObj.jsonObj.getString(js, "EndDate", "")));
                    // Times and ClassDays are sent as integers that fall back to 0, while the
                    // dates are strings that fall back to empty. These are the same request keys
                    // web_SaveHallsReservation reads.
                    cmd.Parameters.Add(new SqlParameter("@StartTime", jsonObj.jsonObj.getInt(js, "StartTime", 0)));
                    cmd.Parameters.Add(new SqlParameter("@EndTime", jsonObj.jsonObj.getInt(js, "EndTime", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassDays", jsonObj.jsonObj.getInt(js, "ClassDays", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(js, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@HallID", jsonObj.jsonObj.getInt(js, "HallID", 0)));
                    conn.Open();
                    dr = cmd.ExecuteReader();


                    // Both branches assign the same records list. With no rows it is still the
                    // empty list created at the top, so clients tell the cases apart by the list's
                    // length rather than by a missing Result.
                    if (dr.HasRows)
                    { // Means Conflict!
                        while (dr.Read())
                        {
                            record = new Dictionary<string, object>();
                            record["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            record["HallName"] = jsonObj.jsonObj.getString(dr, "HallName", "");
                            record["From"] = jsonObj.jsonObj.getString(dr, "From", "");
                            record["To"] = jsonObj.jsonObj.getString(dr, "To", "");
                            // The reader columns "Start Date" and "End Date" contain spaces, while
                            // the output keys StartDate and EndDate do not.
                            record["StartDate"] = jsonObj.jsonObj.getString(dr, "Start Date", "");
                            record["EndDate"] = jsonObj.jsonObj.getString(dr, "End Date", "");
                            record["Days"] = jsonObj.jsonObj.getString(dr, "Days", "");
                            records.Add(record);
                        }

                        res.Result = records;
                    }
                    else
                    { // No Conflict!
                        res.Result = records;
                    }


                    dr.Close();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "4-Reg-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(res);
        }
        /// <summary>
        /// Creates or updates a hall reservation through web_SaveHallsReservation. Start and end
        /// times are sent both as strings and as integers, together with a requirements string and
        /// attendee details.
        /// </summary>
        public Stream web_SaveHallsReservation(string Arg)
        {
            Response res = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveHallsReservation", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(js, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(js, "Code", "")));
                    cmd.Parameters.Add(new SqlParameter("@HallID", jsonObj.jsonObj.getInt(js, "HallID", 0)));
                    // Each time is sent twice, from separate JSON keys: once as text and once as
                    // an integer. Nothing in this method links the two values.
                    cmd.Parameters.Add(new SqlParameter("@StartTimeString", jsonObj.jsonObj.getString(js, "StartTimeString", "")));
                    cmd.Parameters.Add(new SqlParameter("@StartTime", jsonObj.jsonObj.getInt(js, "StartTime", 0)));
                    cmd.Parameters.Add(new SqlParameter("@EndTimeString", jsonObj.jsonObj.getString(js, "EndTimeString", "")));
                    cmd.Parameters.Add(new SqlParameter("@EndTime", jsonObj.jsonObj.getInt(js, "EndTime", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StartDate", jsonObj.jsonObj.getString(js, "StartDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@EndDate", jsonObj.jsonObj.getString(js, "EndDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassDays", jsonObj.jsonObj.getInt(js, "ClassDays", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(js, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(js, "Notes", "")));
                    cmd.Parameters.Add(new SqlParameter("@NoOfAttendees", jsonObj.jsonObj.getInt(js, "NoOfAttendees", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AttendanceTypeID", jsonObj.jsonObj.getInt(js, "AttendanceTypeID", 0)));
                    // The requirements come from the StrRequirementsDetails key, not
                    // RequirementsDetails, and are passed through as a single string.
                    cmd.Parameters.Add(new SqlParameter("@RequirementsDetails", jsonObj.jsonObj.getString(js, "StrRequirementsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // AllowDuplicateName is read as an integer that falls back to 0, so a client
                    // that omits it sends 0.
                    cmd.Parameters.Add(new SqlParameter("@AllowDuplicateName", jsonObj.jsonObj.getInt(js, "AllowDuplicateName", 0)));
                    conn.Open();
                    Int32 lastID = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // A result below 1 sets Error and puts into Result the same code string this
                    // method passes to handleException. Clients therefore see one code for both
                    // failure paths.
                    if (lastID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = lastID;
                        res.Result = "4-Reg-001003";
                    }
                    else res.Result = lastID;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "4-Reg-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Deletes one reservation by ID through web_DeleteHallsReservation. An ID missing from the
        /// request is sent as 0.
        /// </summary>
        public Stream web_DeleteHallsReservation(string Arg)
        {
            Response res = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js;
                js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_DeleteHallsReservation", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(js, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    Int32 lastID = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // As in the save method, a scalar below 1 yields Error with that number and
                    // the method's code string as Result. A positive value is returned as Result.
                    if (lastID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = lastID;
                        res.Result = "4-Reg-001004";
                    }
                    else res.Result = lastID;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "4-Reg-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Lists active reservations that cover a single requested day, optionally narrowed to one
        /// hall or teacher. It combines that day with each row's time strings to build start and
        /// end instants for a timeline.
        /// </summary>
        public Stream web_getHallsReservationsTimeline(string Arg)
        {


            List<object> records = new List<object>();

            Dictionary<string, object> reservation = null;
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> js = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // The query reads web_vwHallsReservations and keeps only Status 1 rows whose
                    // StartDate to EndDate range includes @Date. Passing HallID or TeacherID as 0
                    // makes that condition true for every row, so 0 means no filter on that field.
                    string SQL = "SELECT  * FROM web_vwHallsReservations Where (Status =1) And  (StartDate <= @Date  AND EndDate >= @Date)\r\n                                     and (HallID=@HallID or @HallID =0) and (TeacherID=@TeacherID or @TeacherID =0) ";

                    cmd.Parameters.Add(new SqlParameter("@Date", jsonObj.jsonObj.getString(js, "FromDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@IncrementDate", jsonObj.jsonObj.getString(js, "IncrementDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@HallID", jsonObj.jsonObj.getInt(js, "HallID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(js, "TeacherID", 0)));

                    // The command was created empty, so the connection and text are attached here,
                    // after the parameters and before ExecuteReader runs.
                    cmd.Connection = conn;
                    cmd.CommandText = SQL;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        reservation = new Dictionary<string, object>();

                        reservation["HallName"] = jsonObj.jsonObj.getString(dr, "HallName", "");
                        // Name, Data and HallNames all carry the hall name, and DepID repeats
                        // HallID, so the same value is exposed under several keys.
                        reservation["Name"] = jsonObj.jsonObj.getString(dr, "HallName", "");
                        reservation["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                        reservation["Data"] = jsonObj.jsonObj.getString(dr, "HallName", "");
                        reservation["Color"] = jsonObj.jsonObj.getString(dr, "Color", "");

                        // The day part always comes from the request's FromDate, not from the row.
                        // Every reservation is placed on the requested day whatever its own
                        // StartDate, and the row supplies only the time of day.
                        string _startDateString = Utils.getSQLDate(jsonObj.jsonObj.getString(js, "FromDate", "")) + " " + jsonObj.jsonObj.getString(dr, "StartTimeString", "");
                        string _endDateString = Utils.getSQLDate(jsonObj.jsonObj.getString(js, "FromDate", "")) + " " + jsonObj.jsonObj.getString(dr, "EndTimeString", "");
                        DateTime startDate;
                        // TryParseExact needs month/day/year, a space, a two-digit 12-hour time
                        // and an AM/PM designator. The null provider means current-culture
                        // designators apply. If the text does not match, the ignored return is
                        // false and startDate stays DateTime.MinValue.
                        DateTime.TryParseExact(_startDateString, "MM/dd/yyyy hh:mm tt", null, System.Globalization.DateTimeStyles.None, out startDate);
                        DateTime endDate;
                        DateTime.TryParseExact(_endDateString, "MM/dd/yyyy hh:mm tt", null, System.Globalization.DateTimeStyles.None, out endDate);
                        // The value from Utils.toJSDate2 is wrapped in the /Date(...)/ form that
                        // ASP.NET JSON serializers use for dates.
                        reservation["StartDate"] = "/Date(" + Utils.toJSDate2(startDate) + ")/";
                        reservation["EndDate"] = "/Date(" + Utils.toJSDate2(endDate) + ")/";
                        // _StartDate and _EndDate pair the combined source text with the parsed
                        // value in day/month/year order. A failed parse therefore appears as the
                        // minimum date next to the text that failed.
                        reservation["_StartDate"] = _startDateString + " - " + startDate.ToString("dd/MM/yyyy hh:mm:ss tt");
                        reservation["_EndDate"] = _endDateString + " - " + endDate.ToString("dd/MM/yyyy hh:mm:ss tt");
                        reservation["DepID"] = jsonObj.jsonObj.getInt(dr, "HallID", 0);
                        reservation["HallID"] = jsonObj.jsonObj.getInt(dr, "HallID", 0);
                        reservation["ReservationID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        reservation["HallNames"] = jsonObj.jsonObj.getString(dr, "HallName", "");
                        reservation["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                        reservation["StartDates"] = jsonObj.jsonObj.getString(dr, "StartDate", "");
                        reservation["EndDates"] = jsonObj.jsonObj.getString(dr, "EndDate", "");
                        // The text color is fixed to white for every entry, while the background
                        // color comes from the row's Color column.
                        reservation["TextColors"] = "#ffffff";
                        records.Add(reservation);
                    }
                    dr.Close();
                    conn.Close();
                }
                // Result is set only after the reader and connection are closed inside the using
                // block. An exception leaves it to handleException.
                res.Result = records;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "4-Reg-001008", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(res);
        }
    }
}
