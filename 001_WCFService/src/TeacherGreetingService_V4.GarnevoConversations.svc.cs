/*
 * Exposes stream-returning service operations that read and change announcement records and list
 * the conversations behind teachers, coordinators and parents. Each method follows the same path:
 * parse the incoming arguments into a dictionary, open a connection from
 * Utils.getConnection(CONN_MAIN), run a stored procedure or parameterized SELECT, and load the
 * outcome into a Response object. Utils.json then serializes that Response into the returned
 * stream. Every exception is routed to Utils.handleException with a per-operation code, and
 * Utils.disposeSQL runs in each finally block. The methods share no state beyond the CONN_MAIN
 * setting held by the partial class.
 */
using GemBox.Document;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using WCF.Service.jsonObj;
using System.Web;
using System.Data;
using System.ServiceModel.Activation;
using System.IO;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        #region Announcement

        /// <summary>
        /// Returns the rows of the web_get_Messages_SeenList procedure for one announcement ID,
        /// with each row as a dictionary keyed by column name. No column list is fixed here, so any
        /// column the procedure adds or drops changes the JSON shape directly.
        /// </summary>
        public System.IO.Stream comm_getAnnouncementSeenList(string args)
        {
            Response response = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<object> list = new List<object>();
            // Declared outside the loop but reassigned for every row, so each list entry is its
            // own dictionary and rows never share state.
            Dictionary<string, object> dic = null;

            try
            {
                // Utils.parseObject turns the raw args text into the key/value map that every
                // jsonObj.getX lookup below reads from.
                Dictionary<string, object> par = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_get_Messages_SeenList", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // A missing or unreadable ID key falls back to 0, so the procedure runs with
                    // @ID = 0 instead of the call failing here.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(par, "ID", 0)));
                    // In ADO.NET a CommandTimeout of 0 means no limit, so a slow procedure blocks
                    // this request until the database answers.
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();

                        // Copies every column generically. If two result columns share a name, the
                        // later one overwrites the earlier in the dictionary.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Values are stored exactly as the reader returns them, so SQL NULLs
                            // stay as DBNull and serialize however Utils.json treats that type.
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        list.Add(dic);
                    }

                    // The reader must be closed before its connection. Both are closed explicitly
                    // here, and the finally block still cleans up if an exception skips these
                    // lines.
                    reader.Close();
                    conn.Close();
                }

                // Reached only when the query succeeded. A procedure with no rows yields an empty
                // list, not an error.
                response.Result = list;
            }
            catch (Exception ex)
            {
                // The code string tags this failure in whatever handleException records or
                // returns, and lets callers tell this operation apart from the delete and update
                // ones.
                Utils.handleException(ex, "1-communication-001006", response);
            }
            finally
            {
                // Runs on both success and failure, so the command and reader are released even
                // when ExecuteReader or Read throws partway through.
                Utils.disposeSQL(conn, cmd, reader);
            }

            // The serialized Response is the only output. Errors also reach the client as a normal
            // stream carrying whatever handleException put into the response.
            return Utils.json(response);
        }

        /// <summary>
        /// Deletes one announcement through web_Delete_Messages and reports the procedure's single
        /// scalar status back to the caller.
        /// </summary>
        public System.IO.Stream comm_deleteAnnouncement(string args)
        {
            Response response = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> par = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Messages", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(par, "ID", 0)));
                    // The acting user comes from Utils.getCurrentUser on the server side, not from
                    // args, so a client cannot name a different user here. @CurrentComputer is
                    // always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // ExecuteScalar returns the first column of the first row. A null result makes
                    // ToString throw, and non-integer text makes int.Parse throw. Both land in the
                    // catch block rather than producing a status.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // A negative status is taken as the procedure's failure signal. For example,
                    // -1 gives Error = true, ErrorNumber = -1 and the fixed message text.
                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not delete message";
                    }
                    else
                    {
                        // Zero or any positive status counts as success and is returned unchanged
                        // as the result.
                        response.Result = result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses its own error code, one step after the seen-list code, so logs separate the
                // three announcement operations.
                Utils.handleException(ex, "1-communication-001007", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Takes no args parameter. Its input comes from the posted form instead, so callers must
        /// send a form body with a "params" field, not a URL or body string argument.
        /// </summary>
        public System.IO.Stream comm_updateAnnouncement()
        {
            Response response = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                // Reads the "params" form field through HttpContext.Current. A missing field
                // defaults to "{}", which yields an empty map and makes every lookup below use its
                // default. If no HTTP context is available, the null access throws and is handled
                // by the catch block.
                Dictionary<string, object> par = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // With no ID in params, @ID is 0, and the procedure decides how to treat that.
                    // The string fields default to empty strings, not DBNull.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(par, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(par, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(par, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(par, "DescriptionToHtml", "")));
                    // DeletedAttachments is forwarded as one opaque string. Any list format inside
                    // it is interpreted only by web_Update_Messages.
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(par, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // Same scalar contract as the delete operation: the first cell is parsed as an
                    // int, and a null or non-numeric value becomes an exception handled below.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // A negative status marks failure and is copied into ErrorNumber. A status of
                    // zero or above is returned as the result.
                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not update message";
                    }
                    else
                    {
                        response.Result = result;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001008", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(response);
        }
        #endregion

        /// <summary>
        /// Returns two ways of resolving the "Uploads" folder, one through Utils.getWCFPath and one
        /// by joining Utils.getRootDirectory with the folder name, so the two can be compared.
        /// Unlike the other operations it skips the Response wrapper and the try/catch, so an
        /// exception here is not routed through handleException.
        /// </summary>
        public System.IO.Stream comm_test()
        {
            return Utils.json(new Dictionary<string, object>()
            {
                { "MapPath",Utils.getWCFPath("Uploads") },
                { "Root",System.IO.Path.Combine(Utils.getRootDirectory(),"Uploads") }
            });
        }

        #region GARNEVO MESSAGE

        /// <summary>
        /// Lists the student conversations for one teacher from a view, mapping a fixed set of
        /// columns into each dictionary so the output shape does not follow the view's column list.
        /// </summary>
        public System.IO.Stream comm_garnevo_getStudentsConversationsByTeacherId(string args)
        {
            Response response = new Response();

            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> par = Utils.parseObject(args);

                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Ordering by NotifyTeacher DESC puts conversations flagged true ahead of
                    // false ones, and each group runs newest first by Date.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    // The teacher ID defaults to 0 when missing, which matches only rows whose
                    // TeacherID is 0.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(par, "TeacherID", 0)));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            // Each getInt, getString and getBool call supplies a default for
                            // missing or unreadable columns, so absent values appear as 0, "" or
                            // false instead of null.
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                            // If the E-prefixed teacher name is empty or only whitespace, the
                            // plain TeacherName is used instead. For example, TeacherEName "  "
                            // trims to "" and is replaced. The same fallback is applied below to
                            // UserEName, StudentEName and StudentENameShort.
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            }

                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            // Formatted with String.Format, not a getX helper. A DBNull date
                            // becomes an empty string. The "/" in a .NET custom format is the
                            // current culture's date separator, so the exact text depends on the
                            // thread culture.
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["UserEName"] = jsonObj.jsonObj.getString(reader, "UserEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "UserEName", "").Trim()))
                            {
                                dic["UserEName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            }
                            // All four notify flags are copied so the client can tell which party
                            // still has something pending. Each defaults to false.
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentEName", "").Trim()))
                            {
                                dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            }
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentENameShort", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            }
                            dic["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                            dic["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                            dic["SchoolAName"] = jsonObj.jsonObj.getString(reader, "SchoolAName", "");
                            dic["SchoolEName"] = jsonObj.jsonObj.getString(reader, "SchoolEName", "");
                            dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                            dic["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                            dic["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                            dic["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");
                            // Each row produces a new dictionary, so entries in the list are
                            // independent.
                            list.Add(dic);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    // Always assigns the list, even when it is empty, as the final Result on
                    // success.
                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                // All four conversation listings share this same error code, so a logged failure
                // does not by itself identify which listing raised it.
                Utils.handleException(ex, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists student conversations visible to a coordinator user. It returns a smaller set of
        /// fields than the teacher variant: no notify flags, school or section data, and no
        /// UserEName.
        /// </summary>
        public System.IO.Stream comm_garnevo_getStudentsConversationsByAdmin(string args)
        {
            Response response = new Response();

            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> par = Utils.parseObject(args);

                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The filter requires Rights = '1' for the given UserID. DISTINCT * removes
                    // rows that are identical across every view column, so rows differing in any
                    // column still appear separately.
                    cmd = new SqlCommand(@"SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    // The user ID is bound as a string and defaults to "", which matches only rows
                    // whose UserID equals the empty string.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(par, "UserID", "")));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            // Fields are written in a different order than in the teacher variant.
                            // A dictionary's key order may affect the JSON layout but not the
                            // values.
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);

                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentEName", "").Trim()))
                            {
                                dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            }
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentENameShort", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            }
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            }
                            // UserName has no E-prefixed counterpart in this shape, so no fallback
                            // is applied to it.
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            list.Add(dic);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                // Shares the listing error code used by the other three conversation queries.
                Utils.handleException(ex, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists parent conversations for one teacher, optionally narrowed to a single
        /// conversation, with the same field shape as the student listing plus ParentID and
        /// ParentName.
        /// </summary>
        public System.IO.Stream comm_garnevo_getParentConversationsByTeacherId(string args)
        {
            Response response = new Response();

            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> par = Utils.parseObject(args);

                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // When @ConversationID is 0, the OR condition is true for every row and all of
                    // the teacher's conversations come back. Any other value restricts the result
                    // to the row with that ID. Ordering here is by Date alone, newest first.
                    cmd = new SqlCommand(@"SELECT * FROM garnevo_comm_vw_ConversationsMaster_Parents WHERE TeacherID = @ID 
                                                       AND (@ConversationID = 0 OR ID = @ConversationID ) ORDER BY Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(par, "TeacherID", 0)));
                    // A missing ConversationID defaults to 0, which selects every conversation for
                    // the teacher.
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(par, "ConversationID", 0)));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            dic["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            }
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["UserEName"] = jsonObj.jsonObj.getString(reader, "UserEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "UserEName", "").Trim()))
                            {
                                dic["UserEName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            }
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentEName", "").Trim()))
                            {
                                dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            }
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentENameShort", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            }
                            dic["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                            dic["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                            // The SchoolAName output key is filled from the view's SchoolName
                            // column, so renaming that column would silently produce "" here.
                            dic["SchoolAName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                            dic["SchoolEName"] = jsonObj.jsonObj.getString(reader, "SchoolEName", "");
                            dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                            dic["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                            dic["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                            dic["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");

                            list.Add(dic);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                // Uses the same shared listing error code as the student queries.
                Utils.handleException(ex, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists parent conversations visible to a coordinator, applying the same optional
        /// single-conversation filter as the teacher variant but scoped by UserID and Rights = '1'.
        /// </summary>
        public System.IO.Stream comm_garnevo_getParentConversationsByAdmin(string args)
        {
            Response response = new Response();

            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> par = Utils.parseObject(args);

                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // As in the student coordinator query, DISTINCT collapses only rows that are
                    // identical across all columns. Rows are ordered by NotifyTeacher DESC, then
                    // by Date, newest first.
                    cmd = new SqlCommand(@"SELECT DISTINCT * FROM garnevo_comm_vw_ConversationsMaster_Parents_Coordinator WHERE UserID = @UserID AND Rights = '1'
                                           AND (@ConversationID = 0 OR ID = @ConversationID) ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(par, "UserID", "")));
                    // ConversationID is read and bound as a string, defaulting to "", unlike the
                    // teacher variant, which binds an int. SQL Server must convert it for the
                    // integer comparisons in the WHERE clause.
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getString(par, "ConversationID", "")));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            dic["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            dic["ParentEName"] = jsonObj.jsonObj.getString(reader, "ParentEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "ParentEName", "").Trim()))
                            {
                                // The fallback copies from the value already stored in the
                                // dictionary instead of rereading the reader. This gives the same
                                // result as the other methods, because that value came from the
                                // same column with the same default.
                                dic["ParentEName"] = dic["ParentName"];
                            }
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = dic["TeacherName"];
                            }
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["UserEName"] = jsonObj.jsonObj.getString(reader, "UserEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "UserEName", "").Trim()))
                            {
                                dic["UserEName"] = dic["UserName"];
                            }
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentEName", "").Trim()))
                            {
                                dic["StudentEName"] = dic["StudentName"];
                            }
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(reader, "StudentENameShort", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = dic["StudentNameShort"];
                            }
                            dic["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                            dic["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                            // As in the teacher variant, SchoolAName is sourced from the
                            // SchoolName column.
                            dic["SchoolAName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                            dic["SchoolEName"] = jsonObj.jsonObj.getString(reader, "SchoolEName", "");
                            dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                            dic["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                            dic["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                            dic["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");

                            list.Add(dic);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                // A failure in any step, from parsing through reading rows, ends here with the
                // shared listing code. Any partially built list is discarded because Result is
                // never assigned.
                Utils.handleException(ex, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            // The response is serialized whether Result holds the list or whatever handleException
            // placed there.
            return Utils.json(response);
        }
        #endregion
    }
}
