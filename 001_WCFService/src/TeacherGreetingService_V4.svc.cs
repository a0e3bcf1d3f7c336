/*
 * Exposes lookup, device-token, badge and homework endpoints that parse a JSON argument string,
 * query the main database and return a serialized Response. Most methods share one path:
 * Utils.parseObject turns args into a dictionary, optional filters are appended to a SQL string
 * along with matching parameters, and each row becomes a dictionary keyed by column name, with
 * DateTime values formatted as day/month/year. The list is stored in response.Result. Exceptions
 * go to Utils.handleException with a per-method code string, and the finally block passes the
 * connection, command and reader to Utils.disposeSQL. The return sits after the try block, so any
 * exception the catch absorbs still produces a serialized Response.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace WCF.Service {
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4 {

        #region RegularAssessments
        /// <summary>
        /// Returns the distinct father records of the students linked to UserID, narrowed by
        /// whichever optional school, key stage, class, section, religion and gender filters are
        /// present in args.
        /// </summary>
        public Stream sharedGetParents(string args) {
            Response response = new Response();
            // These are declared outside the try block so the finally block can still reach them
            // when an exception is thrown partway through.
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;

            try {
                // Parsing happens inside the try block, so malformed args are reported through
                // handleException rather than escaping the method.
                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand();
                    // DISTINCT collapses rows that share a father, so a parent with several
                    // matching children appears once.
                    string sql = @"SELECT DISTINCT FatherID ParentID, FatherName ParentAName, FatherEName ParentEName FROM web_vwStudents WHERE UserID = @UserID";
                    // UserID is always bound and falls back to an empty string, so a request
                    // without it still runs and filters on that empty value.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(obj, "UserID", "")));
                    // A filter is added only for a nonzero value, and each SQL fragment is paired
                    // with its parameter. For example, SchoolID 0 or a missing SchoolID adds
                    // nothing, while SchoolID 12 appends "AND SchoolID = @SchoolID" bound to 12.
                    if (!jsonObj.jsonObj.getInt(obj, "SchoolID", 0).Equals(0)) {
                        sql += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "KeyStageID", 0).Equals(0)) {
                        sql += " AND KeyStageID = @KeyStageID";
                        cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(obj, "KeyStageID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "ClassID", 0).Equals(0)) {
                        sql += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "SectionID", 0).Equals(0)) {
                        sql += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    }
                    // Religion uses a greater-than test, not a not-equal test, so a negative value
                    // is ignored the same way as 0.
                    if(jsonObj.jsonObj.getInt(obj, "Religion", 0) > 0) {
                        sql += " AND Religion = @Religion";
                        cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(obj, "Religion", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "Gender", 0).Equals(0)) {
                        sql += " AND Gender = @Gender";
                        cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(obj, "Gender", 0)));
                    }
                    // ORDER BY must be appended after every optional AND clause, because each
                    // clause is concatenated directly onto the end of the WHERE text.
                    sql += " ORDER BY FatherName";
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    rdr = cmd.ExecuteReader();
                    // Each row gets a new dictionary. Because keys come from rdr.GetName, a later
                    // column with a duplicate name would overwrite an earlier one in the same row.
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            // Only exact DateTime values match this type test. DBNull and other
                            // types pass through unchanged. A value on day 5 of month 3 becomes
                            // "05/03/" followed by the four-digit year, with the time dropped. The
                            // "/" in the format is the culture's date separator.
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    // The reader is closed before the connection, and the using block disposes the
                    // connection again on exit.
                    rdr.Close();
                    conn.Close();
                }
                // Result is set only after every row has been read, so a failure mid-read leaves
                // the partial list out of the response.
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-adm-001003", response);
            } finally {
                // disposeSQL runs on both success and failure, and receives whatever objects were
                // created before any exception.
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the active units of one subject, ordered by ID, using the same generic
        /// row-to-dictionary conversion as the other lookups.
        /// </summary>
        public Stream sharedTeacherSubjectUnits(string args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;

            try {
                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand();
                    string sql = @"SELECT ID, Code, Name AName, EName FROM SubjectUnits WHERE SubjectID = @SubjectID AND IsActive = 1 ORDER BY ID";
                    // SubjectID is bound as a string with an empty fallback. There are no optional
                    // filters here, so the SQL text is fixed.
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getString(obj, "SubjectID", "")));
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-tch-001003", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the distinct teachers who hold rights for one school, class, main section and
        /// subject, joined from Teacher_Rights through Users to Teachers.
        /// </summary>
        public Stream sharedAdminSubjectTeachers(string args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;

            try {
                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand();
                    // DISTINCT is needed because a teacher can have several matching rights rows.
                    // Only users whose user type is 2 or 3 are included.
                    string sql = @"SELECT DISTINCT t.ID TeacherID, t.Code TeacherCode, t.Name TeacherAName, t.EngName TeacherEName
                                    FROM Teacher_Rights tr INNER JOIN Users u ON tr.UserID = u.ID
                                    INNER JOIN Teachers t ON u.TeacherID = t.ID
                                    WHERE tr.SchoolID = @SchoolID AND tr.ClassID = @ClassID AND tr.MainSectionID = @SectionID AND tr.SubjectMID = @SubjectID
                                    AND u.GarnevoUserType IN (2,3)";
                    // All four keys are always bound as strings, with an empty fallback, so every
                    // one of them constrains the query whether or not args supplies it.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getString(obj, "SchoolID", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getString(obj, "ClassID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getString(obj, "SectionID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getString(obj, "SubjectID", "")));
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-adm-001004", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists active students in the sections the current user has rights to, choosing the
        /// rights table from the caller's user type. The same optional filters as sharedGetParents
        /// are applied, with column prefixes added.
        /// </summary>
        public Stream sharedGetStudents(string args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;
            try {
                // The rights table name cannot be a SQL parameter, so it is formatted into the
                // query text. It only ever holds one of the two literals below.
                string garnevoUserTable = "";
                // User type 1 reads Coordinator_Rights and 2 reads Teacher_Rights. Any other value
                // stops the method before the database is touched.
                if (Utils.getCurrentGarnevoUserType().Equals(1)) {
                    garnevoUserTable = "Coordinator_Rights";
                } else if (Utils.getCurrentGarnevoUserType().Equals(2)) {
                    garnevoUserTable = "Teacher_Rights";
                }
                else
                {
                    // The ApplicationException catch below turns this into an error response with
                    // ErrorNumber 400 and this message.
                    throw new ApplicationException("no role provided");
                }

                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand();
                    // The rights join matches school, class and section together, so a student is
                    // returned only when the user has rights to that exact section. The WHERE
                    // clause then excludes inactive students, those with any of the three Ikaf
                    // flags set, and those with WhichYear equal to 2.
                    string sql = string.Format( @"SELECT DISTINCT s.ID StudentID, s.Code StudentCode, s.Name StudentAName, s.EFullName StudentEName, c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName,
                                    ms.ID SectionID, ms.Code SectionCode, ms.Name SectionAName, ms.EName SectionEName, sc.ID SchoolID, sc.Code SchoolCode, sc.Name SchoolAName, sc.EName SchoolEName, ISNULL(u.Email, '') StudentEmail
                                    FROM Students s INNER JOIN {0} r ON s.SchoolID = r.SchoolID AND s.ClassID = r.ClassID AND s.SectionID = r.MainSectionID
                                    INNER JOIN Classes c ON s.ClassID = c.ID
                                    INNER JOIN MainSections ms ON s.SectionID = ms.ID
                                    INNER JOIN Schools sc ON s.SchoolID = sc.ID
                                    LEFT OUTER JOIN Users u ON s.ID = u.StudentID
                                    WHERE r.UserID = @UserID AND r.Rights = '1' AND s.IsNotActive = 0 AND s.IkafFirst = 0 AND s.IkafSecond = 0 AND s.IkafThird = 0 AND s.WhichYear <> 2", garnevoUserTable );
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(obj, "UserID", "")));
                    // Filter columns carry the s. or c. prefix because several joined tables share
                    // names such as ClassID and SchoolID. KeyStageID is matched on the class, not
                    // the student.
                    if (!jsonObj.jsonObj.getInt(obj, "SchoolID", 0).Equals(0))
                    {
                        sql += " AND s.SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    }
                    if(!jsonObj.jsonObj.getInt(obj, "KeyStageID", 0).Equals(0))
                    {
                        sql += " AND c.KeyStageID = @KeyStageID";
                        cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(obj, "KeyStageID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "ClassID", 0).Equals(0)) {
                        sql += " AND s.ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "SectionID", 0).Equals(0))
                    {
                        sql += " AND s.SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    }
                    if (jsonObj.jsonObj.getInt(obj, "Religion", 0) > 0)
                    {
                        sql += " AND s.Religion = @Religion";
                        cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(obj, "Religion", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(obj, "Gender", 0).Equals(0))
                    {
                        sql += " AND s.Gender = @Gender";
                        cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(obj, "Gender", 0)));
                    }
                    // Students are ordered by section name and then by student name, so each
                    // section's students come out together.
                    sql += " ORDER BY ms.Name,s.Name";
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (ApplicationException ex) {
                response.Error = true;
                response.ErrorNumber = 400;
                response.Result = ex.Message;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-adm-001005", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns every column of SchoolAdministrators for one school, optionally limited to a
        /// class, ordered by UserID.
        /// </summary>
        public Stream sharedGetAdministrators(string args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;
            try {
                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand();
                    // Because of SELECT *, the keys in each result dictionary follow the table's
                    // current columns.
                    string sql = @"SELECT * FROM SchoolAdministrators WHERE SchoolID = @SchoolID";
                    // SchoolID is always bound, with a fallback of 0. Only ClassID is optional,
                    // and it is added only when nonzero.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    if(!jsonObj.jsonObj.getInt(obj, "ClassID", 0).Equals(0)) {
                        sql += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    }
                    sql += " ORDER BY UserID";
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-adm-001006", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Runs the garnevo_GetClassKPIs stored procedure and returns the rows of its first result
        /// set as dictionaries.
        /// </summary>
        public Stream sharedGetClassKPIs(string args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;
            try {
                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand();
                    string sql = @"garnevo_GetClassKPIs";
                    // Every parameter is always sent, with 0 for any missing key, so the procedure
                    // itself decides how a 0 filter or a 0 GetStudentsList flag is treated.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@GetStudentsList", jsonObj.jsonObj.getInt(obj, "GetStudentsList", 0)));
                    // CommandType must be StoredProcedure so that the text is run as a procedure
                    // name with the bound parameters rather than as a query.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = sql;
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    // Only the first result set is read; any further result sets the procedure
                    // returns are not consumed.
                    rdr = cmd.ExecuteReader();
                    while(rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for(int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-001007", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Takes no arguments and returns every row of examsName, converting dates the same way as
        /// the filtered lookups.
        /// </summary>
        public Stream sharedGetExamNames() {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;
            try {
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    string sql = @"SELECT * FROM examsName";
                    // The command is built with its text and connection together, and there are no
                    // parameters.
                    cmd = new SqlCommand(sql, conn);
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-001008", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Takes no arguments and returns every row of Semesters in the same generic dictionary
        /// shape.
        /// </summary>
        public Stream sharedGetSemesters() {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            List<Object> retVal = new List<Object>();
            Dictionary<string, Object> item = null;
            try {
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    string sql = @"SELECT * FROM Semesters";
                    cmd = new SqlCommand(sql, conn);
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read()) {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++) {
                            Object val = rdr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType())) {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[rdr.GetName(i)] = val;
                        }
                        retVal.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
                response.Result = retVal;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-shr-001009", response);
            } finally {
                Utils.disposeSQL(conn, cmd, rdr);
            }
            return Utils.json(response);
        }
        #endregion

        /// <summary>
        /// Stores a push-notification device token through the Save_Device_Token procedure and
        /// returns the integer that the procedure produces.
        /// </summary>
        public Stream saveDeviceToken(string Args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try {
                Dictionary<string, Object> obj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    cmd = new SqlCommand("Save_Device_Token", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Missing string fields are sent as empty strings, and missing IDs as 0. This
                    // lets a single call shape cover a father, a student or a teacher token.
                    cmd.Parameters.Add(new SqlParameter("@Platform", jsonObj.jsonObj.getString(obj, "Platform", "")));
                    cmd.Parameters.Add(new SqlParameter("@Token", jsonObj.jsonObj.getString(obj, "Token", "")));
                    cmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(obj, "FatherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(obj, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AppVersion", jsonObj.jsonObj.getString(obj, "AppVersion", "")));

                    // The connection is opened only after the parameters are built, just before
                    // the single scalar call.
                    conn.Open();
                    // ExecuteScalar yields the first column of the first row. If there is no row,
                    // the null result makes ToString throw, and a non-integer makes Int32.Parse
                    // throw. Both cases land in the catch block.
                    int result = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // A positive value counts as success and becomes Result. Zero or a negative
                    // value marks an error and is copied into ErrorNumber. For example, a return
                    // of -2 gives Error true, ErrorNumber -2 and the fixed message.
                    if (result > 0) {
                        response.Result = result;
                    } else {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not save device token";
                    }
                }
            } catch (Exception ex) {
                Utils.handleException(ex, "1-push-001001", response);
            } finally {
                // There is no reader here, so null is passed in its slot.
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(response);
        }
        /// <summary>
        /// Returns badge counts from garnevo_GetTeacherBadges as one flat object, not a list.
        /// </summary>
        public Stream notif_getBadges(string args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            // A single dictionary is shared across all rows, so with several rows a later row's
            // values overwrite same-named keys. With no rows, Result is an empty object.
            Dictionary<string, Object> item = new Dictionary<string, Object>();
            try {
                Dictionary<string, Object> obj = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand("garnevo_GetTeacherBadges", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The fallback Utils.getCurrentUser() is evaluated before the lookup, and it
                    // is used only when args has no UserID.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(obj, "UserID", Utils.getCurrentUser())));
                    cmd.Parameters.Add(new SqlParameter("@GarnevoUserType", jsonObj.jsonObj.getInt(obj, "GarnevoUserType", 0)));

                    dr = cmd.ExecuteReader();
                    // Unlike the other readers, this loop does no date formatting, so DateTime
                    // values are passed to Utils.json unchanged.
                    while (dr.Read()) {
                        for (int i = 0; i < dr.FieldCount; i++) {
                            item[dr.GetName(i)] = dr.GetValue(i);
                        }
                    }
                    dr.Close();
                    conn.Close();
                }
                response.Result = item;
            } catch (Exception ex) {
                Utils.handleException(ex, "1-notif-001001", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the blank daily-homework rows from web_getDailyHomeworksBlank for one school,
        /// class and section, mapped to a fixed set of keys.
        /// </summary>
        public Stream dailyHomework_getDailyHomeworkBlank(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            List<Object> SQLArrList = new List<Object>();
            Dictionary<string, Object> obj;
            try
            {
                obj = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_getDailyHomeworksBlank", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // All three filters are always sent, with 0 for missing keys, so the procedure
                    // alone decides what a 0 means.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // Each row is mapped field by field instead of through the generic column
                        // loop. The output keys therefore stay the same whatever columns the
                        // procedure returns, and the getInt/getString fallbacks fill in 0 or an
                        // empty string.
                        Dictionary<string, Object> item = new Dictionary<string, object>();
                        item["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        item["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                        item["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                        item["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                        item["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                        item["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                        item["SectionCode"] = jsonObj.jsonObj.getString(dr, "SectionCode", "");
                        item["SectionName"] = jsonObj.jsonObj.getString(dr, "SectionName", "");
                        item["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID", 0);
                        item["SubjectCode"] = jsonObj.jsonObj.getString(dr, "SubjectCode", "");
                        item["SubjectAName"] = jsonObj.jsonObj.getString(dr, "SubjectAName", "");
                        item["SubjectEName"] = jsonObj.jsonObj.getString(dr, "SubjectEName", "");
                        item["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                        item["TeacherCode"] = jsonObj.jsonObj.getString(dr, "TeacherCode", "");
                        item["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                        item["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                        item["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                        item["SchoolCode"] = jsonObj.jsonObj.getString(dr, "SchoolCode", "");
                        item["SchoolName"] = jsonObj.jsonObj.getString(dr, "SchoolName", "");
                        // EntryDate is read as a string, so it is not passed through the
                        // dd/MM/yyyy formatting the generic loops apply to DateTime values.
                        item["EntryDate"] = jsonObj.jsonObj.getString(dr, "EntryDate", "");
                        item["Description"] = jsonObj.jsonObj.getString(dr, "Description", "");
                        item["Copies"] = jsonObj.jsonObj.getInt(dr, "Copies", 0);
                        item["TeacherIDType"] = jsonObj.jsonObj.getInt(dr, "TeacherIDType", 0);

                        SQLArrList.Add(item);
                    }

                    dr.Close();
                    conn.Close();
                }

                // The list is assigned only after the reader has been fully consumed. An empty
                // result set gives an empty list, not an error.
                response.Result = SQLArrList;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

    }
}
