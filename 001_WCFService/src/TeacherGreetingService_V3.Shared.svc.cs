/*
 * Read endpoints that each parse a JSON argument string, run one SQL query or stored procedure on
 * the CONN_MAIN connection, and return a Response serialized to a Stream by Utils.json. Most
 * methods copy each reader row into a dictionary keyed by column name, collect the rows in a list,
 * and turn DateTime values into day/month/year strings. Optional filters are added to the SQL text
 * only when their integer argument is nonzero, each with a matching parameter. Failures go to
 * Utils.handleException with a code string specific to the method, and Utils.disposeSQL runs in
 * every finally block. saveDeviceToken instead writes through a stored procedure and returns its
 * scalar id, and notif_getBadges returns a single dictionary rather than a list.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;
using WCF.Service.jsonObj;

#endregion

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Returns the distinct fathers found in web_vwStudents for the current user, renamed to
        /// ParentID, ParentAName and ParentEName, optionally narrowed by school, key stage, class,
        /// section, religion and gender from args, and sorted by FatherName.
        /// </summary>
        public Stream sharedGetParents(string args)
        {
            Response res = new Response();
            // These are declared null outside the try so the finally block can pass whatever was
            // created to Utils.disposeSQL, even when an exception stops the method before the
            // command or reader exists.
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            // Starts empty, so a query that matches nothing gives a response whose Result is an
            // empty list rather than null.
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                // The using block disposes the connection when it is left; the explicit Close
                // calls and the disposeSQL call in finally act on this same object as well.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();
                    // UserID is always bound from Utils.getCurrentUser() rather than from args, so
                    // rows are limited to the current user whatever the caller sends.
                    string sqlText = "SELECT DISTINCT FatherID ParentID, FatherName ParentAName, FatherEName ParentEName FROM web_vwStudents WHERE UserID = @UserID";
                    command.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));

                    // Every optional filter uses the same pattern: getInt falls back to 0, and 0,
                    // whether missing or sent explicitly, means no filter. The text and its
                    // parameter are added together, so each @name in the SQL has a value. Example:
                    // {"SchoolID":5,"ClassID":0,"Gender":2} gives "...WHERE UserID = @UserID AND
                    // SchoolID = @SchoolID AND Gender = @Gender ORDER BY FatherName" with three
                    // parameters.
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0).Equals(0))
                    {
                        sqlText += " AND SchoolID = @SchoolID";
                        command.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "KeyStageID", 0).Equals(0))
                    {
                        sqlText += " AND KeyStageID = @KeyStageID";
                        command.Parameters.Add(new SqlParameter("@KeyStageID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "KeyStageID", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0).Equals(0))
                    {
                        sqlText += " AND ClassID = @ClassID";
                        command.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SectionID", 0).Equals(0))
                    {
                        sqlText += " AND SectionID = @SectionID";
                        command.Parameters.Add(new SqlParameter("@SectionID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SectionID", 0)));
                    }
                    // Religion is tested with > 0 instead of != 0, so a negative value is also
                    // treated as no filter, while a negative SchoolID or Gender would still be
                    // applied.
                    if (WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Religion", 0) > 0)
                    {
                        sqlText += " AND Religion = @Religion";
                        command.Parameters.Add(new SqlParameter("@Religion", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Religion", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Gender", 0).Equals(0))
                    {
                        sqlText += " AND Gender = @Gender";
                        command.Parameters.Add(new SqlParameter("@Gender", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Gender", 0)));
                    }

                    // ORDER BY has to come after every WHERE condition, so it is appended only
                    // once all filters are in place.
                    sqlText += " ORDER BY FatherName";

                    command.CommandText = sqlText;
                    command.Connection = conn;
                    rs = command.ExecuteReader();

                    // Each row becomes a new dictionary keyed by the column aliases from the
                    // SELECT, so the JSON keys follow the SQL aliases; renaming an alias changes
                    // what clients receive.
                    while (rs.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            object value = rs.GetValue(c);
                            // DateTime.Now.GetType() is simply typeof(DateTime); matching values
                            // are replaced by a "dd/MM/yyyy" string, which drops the time of day.
                            // Values of any other type, DBNull included, are stored as read.
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy}", value);
                            }
                            // The indexer is used rather than Add, so a repeated column name
                            // overwrites the earlier value instead of throwing.
                            row[rs.GetName(c)] = value;
                        }
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                // This is reached only when the query finished without an exception; otherwise
                // Result is left for handleException to deal with.
                res.Result = ret;
            }
            catch (Exception ex)
            {
                // The exception, this method's code string and the same Response object are passed
                // on, and the Response is then returned below in place of data.
                Utils.handleException(ex, "1-shr-adm-001003", res);
            }
            finally
            {
                // Runs on both the success and the failure path, so the objects are released even
                // when ExecuteReader or Read throws.
                Utils.disposeSQL(conn, command, rs);
            }

            // Returned on both paths, so callers always get a serialized Response and never a
            // thrown exception from the body above.
            return Utils.json(res);
        }

        /// <summary>
        /// Returns the active units of one subject from SubjectUnits, ordered by ID, with Name
        /// exposed under the key AName.
        /// </summary>
        public Stream sharedTeacherSubjectUnits(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();
                    string sqlText = "SELECT ID, Code, Name AName, EName FROM SubjectUnits WHERE SubjectID = @SubjectID AND IsActive = 1 ORDER BY ID";
                    // SubjectID is bound as the string getString returns, with an empty string as
                    // the fallback, unlike the integer filters used in sharedGetParents; the
                    // filter is never skipped.
                    command.Parameters.Add(new SqlParameter("@SubjectID", WCF.Service.jsonObj.jsonObj.getString(objArgs, "SubjectID", "")));

                    command.CommandText = sqlText;
                    command.Connection = conn;
                    rs = command.ExecuteReader();

                    // The same row-copy loop as sharedGetParents, producing the keys ID, Code,
                    // AName and EName.
                    while (rs.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            object value = rs.GetValue(c);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy}", value);
                            }
                            row[rs.GetName(c)] = value;
                        }
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-tch-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Returns the distinct teachers who hold Teacher_Rights on one given school, class,
        /// section and subject.
        /// </summary>
        public Stream sharedAdminSubjectTeachers(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();
                    // The join runs from the rights row to Users by UserID and then to Teachers by
                    // the user's TeacherID. DISTINCT collapses duplicates when one teacher has
                    // several matching rights rows, and the IN list keeps only users whose
                    // GarnevoUserType is one of the two listed values.
                    string sqlText = @"SELECT DISTINCT t.ID TeacherID, t.Code TeacherCode, t.Name TeacherAName, t.EngName TeacherEName
                                    FROM Teacher_Rights tr INNER JOIN Users u ON tr.UserID = u.ID
                                    INNER JOIN Teachers t ON u.TeacherID = t.ID
                                    WHERE tr.SchoolID = @SchoolID AND tr.ClassID = @ClassID AND tr.MainSectionID = @SectionID AND tr.SubjectMID = @SubjectID
                                    AND u.GarnevoUserType IN (2,3)";
                    // All four conditions are always in the SQL text, so none of these arguments
                    // is optional; each is bound as the string read from args, empty when the key
                    // is missing.
                    command.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getString(objArgs, "SchoolID", "")));
                    command.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getString(objArgs, "ClassID", "")));
                    command.Parameters.Add(new SqlParameter("@SectionID", WCF.Service.jsonObj.jsonObj.getString(objArgs, "SectionID", "")));
                    command.Parameters.Add(new SqlParameter("@SubjectID", WCF.Service.jsonObj.jsonObj.getString(objArgs, "SubjectID", "")));

                    command.CommandText = sqlText;
                    command.Connection = conn;
                    rs = command.ExecuteReader();

                    while (rs.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            object value = rs.GetValue(c);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy}", value);
                            }
                            row[rs.GetName(c)] = value;
                        }
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Returns active students in the school, class and section combinations the current user
        /// holds rights on, together with their class, section, school and email, filtered and
        /// sorted like sharedGetParents.
        /// </summary>
        public Stream sharedGetStudents(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();
                    string tblName = "";
                    // The rights table depends on the current user type: ADMIN reads
                    // Coordinator_Rights and TEACHER reads Teacher_Rights.
                    // getCurrentGarnevoUserType is called again for the second test.
                    if (Utils.getCurrentGarnevoUserType().Equals((int)GARNEVO_USER_TYPE.ADMIN))
                    {
                        tblName = "Coordinator_Rights";
                    }
                    else if (Utils.getCurrentGarnevoUserType().Equals((int)GARNEVO_USER_TYPE.TEACHER))
                    {
                        tblName = "Teacher_Rights";
                    }
                    // A table name cannot be bound as a SqlParameter, so it is formatted into the
                    // text; the value comes only from the literals above and never from args. The
                    // LEFT OUTER JOIN keeps students with no Users row, whose email becomes ''
                    // through ISNULL. A student linked to several Users rows with different emails
                    // can still appear once per email despite DISTINCT.
                    string sqlText = string.Format(@"SELECT DISTINCT s.ID StudentID, s.Code StudentCode, s.Name StudentAName, s.EFullName StudentEName, c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName,
                                    ms.ID SectionID, ms.Code SectionCode, ms.Name SectionAName, ms.EName SectionEName, sc.ID SchoolID, sc.Code SchoolCode, sc.Name SchoolAName, sc.EName SchoolEName, ISNULL(u.Email, '') StudentEmail
                                    FROM Students s INNER JOIN {0} r ON s.SchoolID = r.SchoolID AND s.ClassID = r.ClassID AND s.SectionID = r.MainSectionID
                                    INNER JOIN Classes c ON s.ClassID = c.ID
                                    INNER JOIN MainSections ms ON s.SectionID = ms.ID
                                    INNER JOIN Schools sc ON s.SchoolID = sc.ID
                                    LEFT OUTER JOIN Users u ON s.ID = u.StudentID
                                    WHERE r.UserID = @UserID AND r.Rights = '1' AND s.IsNotActive = 0 AND s.IkafFirst = 0 AND s.IkafSecond = 0 AND s.IkafThird = 0 AND s.WhichYear <> 2", tblName);
                    command.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));

                    // These filters use the table aliases of the query: s for student columns and
                    // c for KeyStageID, which is read from Classes. Religion again uses > 0 while
                    // the others use != 0.
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0).Equals(0))
                    {
                        sqlText += " AND s.SchoolID = @SchoolID";
                        command.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "KeyStageID", 0).Equals(0))
                    {
                        sqlText += " AND c.KeyStageID = @KeyStageID";
                        command.Parameters.Add(new SqlParameter("@KeyStageID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "KeyStageID", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0).Equals(0))
                    {
                        sqlText += " AND s.ClassID = @ClassID";
                        command.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SectionID", 0).Equals(0))
                    {
                        sqlText += " AND s.SectionID = @SectionID";
                        command.Parameters.Add(new SqlParameter("@SectionID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SectionID", 0)));
                    }
                    if (WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Religion", 0) > 0)
                    {
                        sqlText += " AND s.Religion = @Religion";
                        command.Parameters.Add(new SqlParameter("@Religion", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Religion", 0)));
                    }
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Gender", 0).Equals(0))
                    {
                        sqlText += " AND s.Gender = @Gender";
                        command.Parameters.Add(new SqlParameter("@Gender", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "Gender", 0)));
                    }

                    // Appended after all optional filters so the ORDER BY stays last in the
                    // statement.
                    sqlText += " ORDER BY s.Name";

                    command.CommandText = sqlText;
                    command.Connection = conn;
                    rs = command.ExecuteReader();

                    while (rs.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            object value = rs.GetValue(c);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy}", value);
                            }
                            row[rs.GetName(c)] = value;
                        }
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001005", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Returns the SchoolAdministrators rows of one school, optionally limited to one class,
        /// ordered by UserID.
        /// </summary>
        public Stream sharedGetAdministrators(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();
                    // SELECT * means the JSON keys follow whatever columns the table has, so a
                    // column change in the table changes the response shape. SchoolID is always
                    // applied, with 0 when the argument is missing.
                    string sqlText = @"SELECT * FROM SchoolAdministrators WHERE SchoolID = @SchoolID";
                    command.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0)));

                    // ClassID is the only optional filter here and follows the same nonzero rule
                    // as the other methods.
                    if (!WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0).Equals(0))
                    {
                        sqlText += " AND ClassID = @ClassID";
                        command.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0)));
                    }

                    sqlText += " ORDER BY UserID";

                    command.CommandText = sqlText;
                    command.Connection = conn;
                    rs = command.ExecuteReader();

                    while (rs.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            object value = rs.GetValue(c);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy}", value);
                            }
                            row[rs.GetName(c)] = value;
                        }
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001006", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Returns the rows of the garnevo_GetClassKPIs stored procedure for one school, class,
        /// section and subject.
        /// </summary>
        public Stream sharedGetClassKPIs(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();
                    // With CommandType.StoredProcedure the text is just the procedure name. All
                    // four parameters are always sent, using 0 for any missing argument, so the
                    // procedure receives zeros rather than missing parameters.
                    string sqlText = @"garnevo_GetClassKPIs";
                    command.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0)));
                    command.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "ClassID", 0)));
                    command.Parameters.Add(new SqlParameter("@SectionID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SectionID", 0)));
                    command.Parameters.Add(new SqlParameter("@SubjectID", WCF.Service.jsonObj.jsonObj.getInt(objArgs, "SubjectID", 0)));
                    command.CommandType = CommandType.StoredProcedure;

                    command.CommandText = sqlText;
                    command.Connection = conn;
                    rs = command.ExecuteReader();

                    while (rs.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            object value = rs.GetValue(c);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy}", value);
                            }
                            row[rs.GetName(c)] = value;
                        }
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-001007", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }

            return Utils.json(res);
        }
        
        /// <summary>
        /// Saves a device token with its platform, app version and the father, student or teacher
        /// id through Save_Device_Token, and returns the id the procedure produces.
        /// </summary>
        public Stream saveDeviceToken(string Args)
        {
            Response ret = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // Unlike the read methods, the command is created with the connection before
                    // Open, and Open is called only after all parameters are added.
                    command = new SqlCommand("Save_Device_Token", conn);
                    command.CommandType = CommandType.StoredProcedure;

                    // Strings fall back to an empty string and ids to 0, so every parameter is
                    // always sent; which ids carry real values is up to the caller.
                    command.Parameters.Add(new SqlParameter("@Platform", jsonObj.jsonObj.getString(objArgs, "Platform", "")));
                    command.Parameters.Add(new SqlParameter("@Token", jsonObj.jsonObj.getString(objArgs, "Token", "")));
                    command.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(objArgs, "FatherID", 0)));
                    command.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objArgs, "StudentID", 0)));
                    command.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(objArgs, "TeacherID", 0)));
                    command.Parameters.Add(new SqlParameter("@AppVersion", jsonObj.jsonObj.getString(objArgs, "AppVersion", "")));
                    conn.Open();
                    // ExecuteScalar returns the first column of the first row; its text is parsed
                    // as an int, so a non-integer result throws a FormatException that ends in the
                    // catch block.
                    int newId = int.Parse(command.ExecuteScalar().ToString());
                    conn.Close();
                    // Only a positive id counts as success. Example: 42 gives Result 42, while -1
                    // gives Error true, ErrorNumber -1 and the fixed message as Result.
                    if (newId > 0)
                    {
                        ret.Result = newId;
                    }
                    else
                    {
                        ret.Error = true;
                        ret.ErrorNumber = newId;
                        ret.Result = "Could not save device token";
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-push-001001", ret);
            }
            finally
            {
                // No reader is used here, so null is passed in its place.
                Utils.disposeSQL(conn, command, null);
            }
            return Utils.json(ret);
        }

        /// <summary>
        /// Returns the badge values from garnevo_GetTeacherBadges for the current user as one
        /// dictionary keyed by column name.
        /// </summary>
        public Stream notif_getBadges(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            // A single dictionary, not a list of rows, so the Result is one JSON object.
            Dictionary<string, object> ret = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand("garnevo_GetTeacherBadges", conn);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    rs = command.ExecuteReader();
                    // Every row writes into the same dictionary, so if the procedure returns
                    // several rows, later rows overwrite keys with the same name and the last
                    // row's values remain; with no rows the Result is an empty object. Values are
                    // stored raw, with none of the date formatting used elsewhere.
                    while (rs.Read())
                    {
                        for (int c = 0; c < rs.FieldCount; c++)
                        {
                            ret[rs.GetName(c)] = rs.GetValue(c);
                        }
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-notif-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns the rows of web_getDailyHomeworksBlank for one school, class and section, each
        /// mapped onto a fixed set of keys.
        /// </summary>
        public Stream dailyHomework_getDailyHomeworkBlank(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader rs = null;
            List<object> ret = new List<object>();
            Dictionary<string, object> row = null;
            try
            {
                Dictionary<string, object> objArgs = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The three parameters are always sent, falling back to 0 when the argument is
                    // missing.
                    command = new SqlCommand("web_getDailyHomeworksBlank", conn);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objArgs, "SchoolID", 0)));
                    command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objArgs, "ClassID", 0)));
                    command.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objArgs, "SectionID", 0)));
                    rs = command.ExecuteReader();
                    while (rs.Read())
                    {
                        // Columns are mapped one by one instead of copied in a loop, so the output
                        // always has the same 23 keys whatever the procedure returns, extra
                        // procedure columns are dropped, and a new field needs its own line here.
                        // Each value is read by column name through the jsonObj helpers, with 0 or
                        // an empty string supplied as the fallback.
                        row = new Dictionary<string, object>();
                        row["ID"] = jsonObj.jsonObj.getInt(rs, "ID", 0);
                        row["ClassID"] = jsonObj.jsonObj.getInt(rs, "ClassID", 0);
                        row["ClassCode"] = jsonObj.jsonObj.getString(rs, "ClassCode", "");
                        row["ClassAName"] = jsonObj.jsonObj.getString(rs, "ClassAName", "");
                        row["ClassEName"] = jsonObj.jsonObj.getString(rs, "ClassEName", "");
                        row["SectionID"] = jsonObj.jsonObj.getInt(rs, "SectionID", 0);
                        row["SectionCode"] = jsonObj.jsonObj.getString(rs, "SectionCode", "");
                        row["SectionName"] = jsonObj.jsonObj.getString(rs, "SectionName", "");
                        row["SubjectID"] = jsonObj.jsonObj.getInt(rs, "SubjectID", 0);
                        row["SubjectCode"] = jsonObj.jsonObj.getString(rs, "SubjectCode", "");
                        row["SubjectAName"] = jsonObj.jsonObj.getString(rs, "SubjectAName", "");
                        row["SubjectEName"] = jsonObj.jsonObj.getString(rs, "SubjectEName", "");
                        row["TeacherID"] = jsonObj.jsonObj.getInt(rs, "TeacherID", 0);
                        row["TeacherCode"] = jsonObj.jsonObj.getString(rs, "TeacherCode", "");
                        row["TeacherName"] = jsonObj.jsonObj.getString(rs, "TeacherName", "");
                        row["TeacherEName"] = jsonObj.jsonObj.getString(rs, "TeacherEName", "");
                        row["SchoolID"] = jsonObj.jsonObj.getInt(rs, "SchoolID", 0);
                        row["SchoolCode"] = jsonObj.jsonObj.getString(rs, "SchoolCode", "");
                        row["SchoolName"] = jsonObj.jsonObj.getString(rs, "SchoolName", "");
                        // EntryDate is read through getString rather than through the dd/MM/yyyy
                        // branch used by the other methods, so its text depends on getString and
                        // on what the procedure returns.
                        row["EntryDate"] = jsonObj.jsonObj.getString(rs, "EntryDate", "");
                        row["Description"] = jsonObj.jsonObj.getString(rs, "Description", "");
                        row["Copies"] = jsonObj.jsonObj.getInt(rs, "Copies", 0);
                        row["TeacherIDType"] = jsonObj.jsonObj.getInt(rs, "TeacherIDType", 0);
                        ret.Add(row);
                    }
                    rs.Close();
                    conn.Close();
                }
                res.Result = ret;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, rs);
            }
            // As in the other methods, the Response is serialized on both the success and the
            // failure path.
            return Utils.json(res);
        }

    }
}
