/*
 * Exposes the service's conversation read and reply endpoints; each public method takes a JSON
 * argument string and returns a serialized Response stream. Every method parses the arguments with
 * Utils.parseObject, opens a connection from CONN_MAIN, runs one parameterized query or stored
 * procedure, and copies each row into a string-keyed dictionary that becomes part of
 * Response.Result. The reads come in three levels: conversation masters for a user, the threads
 * under one master, and the messages of one master, each in a parent and a student variant. The
 * reply method inserts a message through a stored procedure, reads the stored row back and hands
 * it to a notify call. Failures go to Utils.handleException with a code, and the SQL objects go to
 * Utils.disposeSQL in every case.
 */
using System;
using System.Collections.Generic;

using System.Data.SqlClient;

using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Lists the conversation masters visible to one user through the coordinator view, as one
        /// dictionary per row in a list stored in Response.Result; expects a JSON object with a
        /// UserID field.
        /// </summary>
        public System.IO.Stream comm_garnevo_getParentConversationsByAdmin(string args)
        {
            Response result = new Response();
            Dictionary<String, Object> conversation = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                // The parsed argument object is read only through jsonObj getters, so a missing
                // field falls back to the default given at each call instead of throwing.
                Dictionary<String, Object> p = Utils.parseObject(args);
                List<Object> conversations = new List<Object>();
                // The using statement assigns the outer variable, so the finally block can still
                // hand the same connection to disposeSQL after the using block has disposed it.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Only rows whose Rights column is '1' are returned. DISTINCT drops exact
                    // duplicate rows from the view, and sorting on NotifyTeacher descending puts
                    // rows with that flag set ahead of the rest before ordering by most recent
                    // Date.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM garnevo_comm_vw_ConversationsMaster_Parents_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    // UserID is bound as a string and defaults to an empty string when absent, in
                    // which case the query matches only rows whose UserID equals ''.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(p, "UserID", "")));

                    dr = cmd.ExecuteReader();
                    // HasRows is checked once before the loop; the loop alone still produces an
                    // empty list when there are no rows.
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // A new dictionary is made per row so each list entry is a separate
                            // object; reusing one instance would leave every entry pointing at the
                            // last row.
                            conversation = new Dictionary<String, Object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            conversation["ParentID"] = jsonObj.jsonObj.getInt(dr, "ParentID", 0);
                            conversation["ParentName"] = jsonObj.jsonObj.getString(dr, "ParentName", "");
                            conversation["ParentEName"] = jsonObj.jsonObj.getString(dr, "ParentEName", "");
                            // The value just stored is read back from the dictionary and trimmed,
                            // so a missing, empty or whitespace-only English name, for example "
                            // ", is replaced by the other name column; the same fallback is
                            // applied to the teacher, user, student and short student names below.
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "ParentEName", "").Trim()))
                            {
                                conversation["ParentEName"] = conversation["ParentName"];
                            }
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            conversation["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            conversation["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "TeacherEName", "").Trim()))
                            {
                                conversation["TeacherEName"] = conversation["TeacherName"];
                            }
                            conversation["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");
                            // The date is formatted as day/month/year with no time; the slash is
                            // the current culture's date separator, and a NULL column (DBNull)
                            // formats to an empty string rather than failing.
                            conversation["Date"] = String.Format("{0:dd/MM/yyyy}", dr["Date"]);
                            conversation["Avatar"] = jsonObj.jsonObj.getString(dr, "Avatar", "");
                            conversation["UserName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                            conversation["UserEName"] = jsonObj.jsonObj.getString(dr, "UserEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "UserEName", "").Trim()))
                            {
                                conversation["UserEName"] = conversation["UserName"];
                            }

                            // The four Notify flags default to false when the column is NULL or
                            // missing, as read by getBool.
                            conversation["NotifyStudent"] = jsonObj.jsonObj.getBool(dr, "NotifyStudent", false);
                            conversation["NotifyParent"] = jsonObj.jsonObj.getBool(dr, "NotifyParent", false);
                            conversation["NotifyTeacher"] = jsonObj.jsonObj.getBool(dr, "NotifyTeacher", false);
                            conversation["NotifyAdmin"] = jsonObj.jsonObj.getBool(dr, "NotifyAdmin", false);
                            conversation["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                            conversation["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            conversation["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "StudentEName", "").Trim()))
                            {
                                conversation["StudentEName"] = conversation["StudentName"];
                            }
                            conversation["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            conversation["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentENameShort", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "StudentENameShort", "").Trim()))
                            {
                                conversation["StudentENameShort"] = conversation["StudentNameShort"];
                            }
                            conversation["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                            conversation["SchoolCode"] = jsonObj.jsonObj.getString(dr, "SchoolCode", "");
                            // The output key SchoolAName is filled from the view column
                            // SchoolName, unlike the other A-name fields, which read a column of
                            // the same name.
                            conversation["SchoolAName"] = jsonObj.jsonObj.getString(dr, "SchoolName", "");
                            conversation["SchoolEName"] = jsonObj.jsonObj.getString(dr, "SchoolEName", "");
                            conversation["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                            conversation["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                            conversation["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                            conversation["SectionCode"] = jsonObj.jsonObj.getString(dr, "SectionCode", "");
                            conversation["SectionAName"] = jsonObj.jsonObj.getString(dr, "SectionAName", "");
                            conversation["SectionEName"] = jsonObj.jsonObj.getString(dr, "SectionEName", "");

                            // Rows keep the view's sort order because they are appended in the
                            // order the reader returns them.
                            conversations.Add(conversation);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    dr.Close();

                    // The reader is closed before the connection so the connection holds no open
                    // result set when it is closed.
                    conn.Close();

                    result.Result = conversations;
                }
            }
            catch (Exception e)
            {
                // Any exception from parsing, opening or reading lands here, and the Response is
                // passed in along with the error code so the handler can record the failure on it
                // before it is serialized.
                Utils.handleException(e, "3-gen-005074", result);
            }
            finally
            {
                // Runs on success and on failure; any of the three objects may still be null here
                // if the exception happened before it was created.
                Utils.disposeSQL(conn, cmd, dr);
            }
            // The Response is serialized whether it holds the list or the error state set by the
            // handler.
            return Utils.json(result);
        }
        /// <summary>
        /// Lists the student threads under one conversation master, highest ID first; expects
        /// MasterID in the JSON arguments and yields an empty list when no rows match.
        /// </summary>
        public System.IO.Stream comm_garnevo_getStudentsConversationsThreadsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<String, Object> conversation = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                Dictionary<String, Object> p = Utils.parseObject(args);
                List<Object> conversations = new List<Object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_Conversations_Students WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    // MasterID defaults to 0 when missing or unreadable, so the query then matches
                    // rows whose MasterID is 0.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(p, "MasterID", 0)));

                    dr = cmd.ExecuteReader();
                    // Unlike the parent variants there is no HasRows check, so an empty result
                    // simply leaves the list empty.
                    while (dr.Read())
                    {
                        conversation = new Dictionary<String, Object>();
                        conversation["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        conversation["MasterID"] = jsonObj.jsonObj.getInt(dr, "MasterID", 0);
                        conversation["MessageCount"] = jsonObj.jsonObj.getInt(dr, "MessageCount", 0);
                        conversation["MessageLimit"] = jsonObj.jsonObj.getInt(dr, "MessageLimit", 0);
                        conversation["NoteID"] = jsonObj.jsonObj.getInt(dr, "NoteID", 0);
                        conversation["Avatar"] = jsonObj.jsonObj.getString(dr, "Avatar", "");
                        conversation["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                        conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                        conversation["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                        conversation["NotifyAdmin"] = jsonObj.jsonObj.getBool(dr, "NotifyAdmin", false);
                        conversation["NotifyParent"] = jsonObj.jsonObj.getBool(dr, "NotifyParent", false);
                        conversation["NotifyStudent"] = jsonObj.jsonObj.getBool(dr, "NotifyStudent", false);
                        conversation["NotifyTeacher"] = jsonObj.jsonObj.getBool(dr, "NotifyTeacher", false);
                        conversation["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                        conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                        conversation["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                        // The date is formatted as day/month/year with no time part, as in the
                        // master listing.
                        conversation["Date"] = String.Format("{0:dd/MM/yyyy}", dr["Date"]);
                        conversation["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                        conversation["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                        conversation["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                        conversation["UserName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                        conversation["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");
                        conversations.Add(conversation);
                    }
                    dr.Close();

                    conn.Close();

                    // The list is stored even when empty, so callers always receive an array for a
                    // successful query.
                    result.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(result);
        }
        /// <summary>
        /// Lists the parent threads under one conversation master, highest ID first, with the same
        /// name fallback rules as the master listing plus the thread's message counters and student
        /// code.
        /// </summary>
        public System.IO.Stream comm_garnevo_getParentConversationsThreadsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<String, Object> conversation = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                Dictionary<String, Object> p = Utils.parseObject(args);
                List<Object> conversations = new List<Object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Reads the parent threads view keyed by MasterID; the sort by ID descending
                    // puts the highest thread ID first.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_Conversations_Parents WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(p, "MasterID", 0)));

                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            conversation = new Dictionary<String, Object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            conversation["MasterID"] = jsonObj.jsonObj.getInt(dr, "MasterID", 0);
                            conversation["ParentID"] = jsonObj.jsonObj.getInt(dr, "ParentID", 0);
                            conversation["ParentName"] = jsonObj.jsonObj.getString(dr, "ParentName", "");
                            conversation["ParentEName"] = jsonObj.jsonObj.getString(dr, "ParentEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "ParentEName", "").Trim()))
                            {
                                conversation["ParentEName"] = conversation["ParentName"];
                            }
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            conversation["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            conversation["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "TeacherEName", "").Trim()))
                            {
                                conversation["TeacherEName"] = conversation["TeacherName"];
                            }
                            conversation["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");
                            // Date carries only day, month and year; thread rows use the same
                            // short format as the master rows.
                            conversation["Date"] = String.Format("{0:dd/MM/yyyy}", dr["Date"]);
                            conversation["Avatar"] = jsonObj.jsonObj.getString(dr, "Avatar", "");
                            conversation["UserName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                            conversation["UserEName"] = jsonObj.jsonObj.getString(dr, "UserEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "UserEName", "").Trim()))
                            {
                                conversation["UserEName"] = conversation["UserName"];
                            }
                            // NoteID, MessageLimit and MessageCount default to 0 when NULL, so a
                            // client cannot tell a stored zero from a missing value.
                            conversation["NoteID"] = jsonObj.jsonObj.getInt(dr, "NoteID", 0);
                            conversation["MessageLimit"] = jsonObj.jsonObj.getInt(dr, "MessageLimit", 0);
                            conversation["MessageCount"] = jsonObj.jsonObj.getInt(dr, "MessageCount", 0);
                            conversation["NotifyStudent"] = jsonObj.jsonObj.getBool(dr, "NotifyStudent", false);
                            conversation["NotifyParent"] = jsonObj.jsonObj.getBool(dr, "NotifyParent", false);
                            conversation["NotifyTeacher"] = jsonObj.jsonObj.getBool(dr, "NotifyTeacher", false);
                            conversation["NotifyAdmin"] = jsonObj.jsonObj.getBool(dr, "NotifyAdmin", false);
                            conversation["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                            conversation["StudentCode"] = jsonObj.jsonObj.getString(dr, "StudentCode", "");
                            conversation["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            conversation["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "StudentEName", "").Trim()))
                            {
                                conversation["StudentEName"] = conversation["StudentName"];
                            }
                            conversation["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            conversation["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentENameShort", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "StudentENameShort", "").Trim()))
                            {
                                conversation["StudentENameShort"] = conversation["StudentNameShort"];
                            }
                            conversation["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                            conversation["SchoolCode"] = jsonObj.jsonObj.getString(dr, "SchoolCode", "");
                            conversation["SchoolAName"] = jsonObj.jsonObj.getString(dr, "SchoolAName", "");
                            conversation["SchoolEName"] = jsonObj.jsonObj.getString(dr, "SchoolEName", "");
                            conversation["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                            conversation["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                            conversation["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                            conversation["SectionCode"] = jsonObj.jsonObj.getString(dr, "SectionCode", "");
                            conversation["SectionAName"] = jsonObj.jsonObj.getString(dr, "SectionAName", "");
                            conversation["SectionEName"] = jsonObj.jsonObj.getString(dr, "SectionEName", "");
                            conversations.Add(conversation);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    dr.Close();

                    conn.Close();

                    result.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(result);
        }
        /// <summary>
        /// Returns the individual messages of one student conversation master in ascending ID
        /// order, with sender flags telling whether the student, parent or teacher wrote each one.
        /// </summary>
        public System.IO.Stream comm_garnevo_getStudentsConversationsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<String, Object> conversation = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                Dictionary<String, Object> p = Utils.parseObject(args);
                List<Object> conversations = new List<Object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // This view name has no garnevo_ prefix, unlike the other views used here; the
                    // save reply method reads its inserted student rows from the same view.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(p, "MasterID", 0)));

                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            conversation = new Dictionary<String, Object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            conversation["MasterID"] = jsonObj.jsonObj.getInt(dr, "MasterID", 0);
                            conversation["TeacherAvatar"] = jsonObj.jsonObj.getString(dr, "TeacherAvatar", "");
                            conversation["StudentAvatar"] = jsonObj.jsonObj.getString(dr, "StudentAvatar", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            conversation["Message"] = jsonObj.jsonObj.getString(dr, "Message", "");
                            conversation["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            // EntryDate is formatted without a time part here, while the parent
                            // message listing includes hours, minutes and seconds.
                            conversation["EntryDate"] = String.Format("{0:dd/MM/yyyy}", dr["EntryDate"]);
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            conversation["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            conversation["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            // The three From flags are read independently; nothing here checks
                            // that exactly one of them is set.
                            conversation["FromStudent"] = jsonObj.jsonObj.getBool(dr, "FromStudent", false);
                            conversation["FromParent"] = jsonObj.jsonObj.getBool(dr, "FromParent", false);
                            conversation["FromTeacher"] = jsonObj.jsonObj.getBool(dr, "FromTeacher", false);
                            conversations.Add(conversation);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    dr.Close();

                    conn.Close();

                    result.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(result);
        }
        /// <summary>
        /// Returns the individual messages of one parent conversation master in ascending ID order,
        /// including sender flags, subject fields and a Deleted flag, with English names falling
        /// back to the other name column when blank.
        /// </summary>
        public System.IO.Stream comm_garnevo_getParentConversationsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<String, Object> conversation = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            try
            {
                Dictionary<String, Object> p = Utils.parseObject(args);
                List<Object> conversations = new List<Object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Ascending ID order gives the messages in the order their IDs were assigned,
                    // lowest first.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationDetails_Parents WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(p, "MasterID", 0)));

                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            conversation = new Dictionary<String, Object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            conversation["MasterID"] = jsonObj.jsonObj.getInt(dr, "MasterID", 0);
                            conversation["ParentID"] = jsonObj.jsonObj.getInt(dr, "ParentID", 0);
                            conversation["ParentName"] = jsonObj.jsonObj.getString(dr, "ParentName", "");
                            conversation["ParentEName"] = jsonObj.jsonObj.getString(dr, "ParentEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "ParentEName", "").Trim()))
                            {
                                conversation["ParentEName"] = conversation["ParentName"];
                            }
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            conversation["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            conversation["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                            if (String.IsNullOrEmpty(jsonObj.jsonObj.getString(conversation, "TeacherEName", "").Trim()))
                            {
                                conversation["TeacherEName"] = conversation["TeacherName"];
                            }
                            conversation["Message"] = jsonObj.jsonObj.getString(dr, "Message", "");
                            // HH gives a 24-hour clock, so an entry at 2:07:09 in the afternoon is
                            // written with hour 14 followed by minutes and seconds.
                            conversation["EntryDate"] = String.Format("{0:dd/MM/yyyy HH:mm:ss}", dr["EntryDate"]);
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                            conversation["TeacherAvatar"] = jsonObj.jsonObj.getString(dr, "TeacherAvatar", "");
                            conversation["ParentAvatar"] = jsonObj.jsonObj.getString(dr, "ParentAvatar", "");
                            conversation["FromStudent"] = jsonObj.jsonObj.getBool(dr, "FromStudent", false);
                            conversation["FromParent"] = jsonObj.jsonObj.getBool(dr, "FromParent", false);
                            conversation["FromTeacher"] = jsonObj.jsonObj.getBool(dr, "FromTeacher", false);
                            conversation["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID", 0);
                            conversation["SubjectCode"] = jsonObj.jsonObj.getString(dr, "SubjectCode", "");
                            conversation["SubjectAName"] = jsonObj.jsonObj.getString(dr, "SubjectAName", "");
                            conversation["SubjectEName"] = jsonObj.jsonObj.getString(dr, "SubjectEName", "");
                            // ConversationMasterID is copied as its own field alongside MasterID;
                            // both come straight from their view columns.
                            conversation["ConversationMasterID"] = jsonObj.jsonObj.getInt(dr, "ConversationMasterID", 0);
                            // Deleted rows are still returned; the flag is passed to the client
                            // rather than used as a filter.
                            conversation["Deleted"] = jsonObj.jsonObj.getBool(dr, "Deleted", false);
                            conversations.Add(conversation);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    dr.Close();

                    conn.Close();

                    result.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(result);
        }
        /// <summary>
        /// Saves one reply through a stored procedure, then reads the stored row back from the
        /// parent or student details view and notifies the recipient. A negative value from the
        /// procedure is reported as an error; otherwise Result holds every column of the stored
        /// row, with DateTime values formatted as text.
        /// </summary>
        public System.IO.Stream comm_garnevo_saveConversationReply(string args)
        {
            Response result = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            // Created up front so the result is an empty object, not null, when neither ParentID
            // nor StudentID is set or when the read-back finds no row.
            Dictionary<String, Object> msg = new Dictionary<string, object>();
            try
            {
                Dictionary<String, Object> p = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The procedure receives all IDs, the message text, the three sender flags,
                    // NoteID, MessageLimit and the current user; absent fields are sent as 0,
                    // empty string or false.
                    cmd = new SqlCommand("garnevo_comm_SaveConversation", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(p, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(p, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(p, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(p, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(p, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(p, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(p, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(p, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(p, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@NoteID", jsonObj.jsonObj.getInt(p, "NoteID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageLimit", jsonObj.jsonObj.getInt(p, "MessageLimit", 0)));
                    // The current user comes from the service context via Utils.getCurrentUser,
                    // not from the request arguments.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // ExecuteScalar returns the first column of the first row; if the procedure
                    // returns no row the null result makes ToString throw, and a non-numeric value
                    // makes Int32.Parse throw, both ending in the catch block.
                    int insertedId = Int32.Parse(cmd.ExecuteScalar().ToString());
                    // Negative values are taken as error codes from the procedure and copied into
                    // ErrorNumber; zero and above are treated as the new message ID.
                    if (insertedId < 0)
                    {
                        result.Error = true;
                        result.ErrorNumber = insertedId;
                        result.Result = "Could not save reply";
                    }
                    else
                    {
                        // Stays empty if the read-back finds no row, and is then passed to the
                        // notify call as an empty sender name.
                        string senderName = "";
                        // ParentID is checked first, so a request carrying both a ParentID and a
                        // StudentID is handled as a parent reply only.
                        if (!jsonObj.jsonObj.getInt(p, "ParentID", 0).Equals(0))
                        {
                            // The cmd variable is reassigned to the read-back query on the same
                            // open connection; only this latest command reaches disposeSQL in the
                            // finally block.
                            cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationDetails_Parents WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", insertedId));

                            dr = cmd.ExecuteReader();
                            while (dr.Read())
                            {
                                // Copies every column by its name, so the result mirrors the whole
                                // view row; if two columns share a name, the later one overwrites
                                // the earlier.
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    Object cell = dr.GetValue(i);
                                    // Compares the runtime type with DateTime, so only date-time
                                    // cells are turned into day/month/year hour:minute:second
                                    // text; NULL cells arrive as DBNull and are stored unchanged.
                                    if (cell.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        msg[dr.GetName(i)] = String.Format("{0:dd/MM/yyyy HH:mm:ss}", cell);
                                    }
                                    else
                                    {
                                        msg[dr.GetName(i)] = cell;
                                    }
                                }
                                // Takes the teacher name of the row read; with ID as the filter at
                                // most one row is expected, and the last row read would win
                                // otherwise.
                                senderName = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            }
                            // The reader is closed before the notify call and before the
                            // connection is closed, so no result set is left open on the
                            // connection.
                            dr.Close();

                            // The notification uses the message text from the request, not the
                            // stored copy read back above.
                            comm_notifyParent(jsonObj.jsonObj.getInt(p, "ParentID", 0), senderName, jsonObj.jsonObj.getString(p, "Message", ""));
                        }
                        else if (!jsonObj.jsonObj.getInt(p, "StudentID", 0).Equals(0))
                        {
                            // Student replies are read back from the student details view by the
                            // ID returned from the procedure.
                            cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", insertedId));

                            dr = cmd.ExecuteReader();
                            while (dr.Read())
                            {
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    Object cell = dr.GetValue(i);
                                    // Same DateTime check as the parent branch, producing the same
                                    // text format for date-time columns.
                                    if (cell.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        msg[dr.GetName(i)] = String.Format("{0:dd/MM/yyyy HH:mm:ss}", cell);
                                    }
                                    else
                                    {
                                        msg[dr.GetName(i)] = cell;
                                    }
                                }
                                // The student view also supplies TeacherName, used as the sender
                                // name for the notification.
                                senderName = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            }
                            dr.Close();

                            // Sent to the StudentID from the request, only when ParentID was 0 and
                            // StudentID is not 0.
                            comm_notifyStudent(jsonObj.jsonObj.getInt(p, "StudentID", 0), senderName, jsonObj.jsonObj.getString(p, "Message", ""));
                        }
                        // Set for both branches and for the case where neither ID is set, which
                        // leaves msg as an empty dictionary and sends no notification.
                        result.Result = msg;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Uses a different error code from the read methods, so failures of the save can
                // be told apart.
                Utils.handleException(e, "1-communication-001001", result);
            }
            finally
            {
                // dr is null here when neither branch ran, and cmd refers to whichever command was
                // created last.
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(result);
        }
    }
}
