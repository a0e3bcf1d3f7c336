/*
 * Serves the conversation part of the communication module: lists of conversation master records,
 * thread rows and message details for student and parent conversations, plus a reply-save entry
 * point. Every read method follows the same path: parse the JSON argument string into a
 * dictionary, run one parameterized SELECT against a view over the CONN_MAIN connection, copy each
 * row into a string-keyed dictionary, and serialize the collected list inside a Response with
 * Utils.json. The methods share no state beyond the partial class's connection name, and none
 * depends on another having been called first. Exceptions are routed to Utils.handleException, and
 * the SQL objects are released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /*
         * Communication Module
         * Description: This file is used to manage functions related to the communication module
         *              between parents, students, teachers and admin
         */

        /*
         * COORDINATOR USE ONLY 
         * Get all conversation master record to work on, Student type only
         */
        public Stream comm_getStudentsConversationsByAdmin(string args)
        {
            // Collects either the row list or error details from Utils.handleException; it is
            // serialized and returned on both the success and the exception path.
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            // The SQL objects are declared outside the try so the finally block can pass them to
            // Utils.disposeSQL; if parsing throws first, all three are still null when it runs.
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                // Each row becomes one dictionary in this list, so the serialized Result is an
                // array of flat objects whose keys are the names added below.
                List<object> listResult = new List<object>();

                // The using statement assigns the outer conn variable, so the same instance is
                // disposed by the using and is also visible to the finally block.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // DISTINCT drops identical rows the coordinator view may return, and Rights =
                    // '1' keeps only rows whose rights column holds that literal. Rows with
                    // NotifyTeacher set sort before unset ones, and the date sorts within each
                    // group, so an older flagged conversation still appears above a newer
                    // unflagged one.
                    sqlCmd = new SqlCommand(@"SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator
                                               WHERE UserID = @UserID AND Rights = '1'
                                              ORDER BY NotifyTeacher DESC, Date DESC", conn);

                    // UserID is bound as a string, with "" as the fallback passed to the helper
                    // when the key is absent, so a missing UserID still runs the query rather than
                    // failing.
                    sqlCmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(data, "UserID", "")));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    if (sqlDR.HasRows)
                    {
                        // SqlDataReader is forward-only, so each column must be copied into the
                        // dictionary during this pass; the rows cannot be revisited after the
                        // loop.
                        while (sqlDR.Read())
                        {
                            // A fresh dictionary is made per row; Dictionary.Add throws
                            // ArgumentException on a repeated key, so any new field added with Add
                            // needs a name not already used in this block.
                            item = new Dictionary<string, object>();
                            // The last argument of each jsonObj getter is the fallback value
                            // supplied for that column: 0 for numbers, "" for text and false for
                            // flags.
                            item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                            item.Add("ClassID", jsonObj.jsonObj.getInt(sqlDR, "ClassID", 0));
                            item.Add("Avatar", jsonObj.jsonObj.getString(sqlDR, "Avatar", ""));
                            item.Add("StudentName", jsonObj.jsonObj.getString(sqlDR, "StudentName", ""));
                            item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));

                            item.Add("ClassCode", jsonObj.jsonObj.getString(sqlDR, "ClassCode", ""));
                            item.Add("StudentID", jsonObj.jsonObj.getInt(sqlDR, "StudentID", 0));
                            item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));
                            item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                            // The date is formatted straight from the reader value with a
                            // day/month/four-digit-year pattern; in .NET custom formats the "/" is
                            // replaced by the current culture's date separator, and a DBNull value
                            // formats as an empty string.
                            item.Add("Date", string.Format("{0:dd/MM/yyyy}", sqlDR["Date"]));
                            item.Add("TeacherName", jsonObj.jsonObj.getString(sqlDR, "TeacherName", ""));
                            item.Add("UserName", jsonObj.jsonObj.getString(sqlDR, "UserName", ""));
                            item.Add("Title", jsonObj.jsonObj.getString(sqlDR, "Title", ""));
                            listResult.Add(item);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    // The reader is closed before the connection because a connection cannot be
                    // used or closed cleanly while a reader is still open on it.
                    sqlDR.Close();
                    conn.Close();
                    // The collected list, possibly empty, becomes the payload that Utils.json
                    // serializes.
                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                // The error code string and the response object are handed to
                // Utils.handleException, which records the failure on the result that is still
                // returned below.
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                // Runs after both success and failure, covering objects the using block does not
                // own, such as the command and the reader.
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            // Utils.json turns the Response into the Stream that the service operation returns as
            // its HTTP body.
            return Utils.json(result);
        }

        /*
    * Get all conversation master records of a teacher, Parent type only
    */
        public Stream comm_getParentConversationsByTeacherId(string args)
        {
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                List<object> listResult = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // This query filters only by the owning teacher, with no rights check and no
                    // DISTINCT, and it uses the same notification-first, newest-date ordering as
                    // the coordinator queries.
                    sqlCmd = new SqlCommand(@"SELECT * FROM comm_vw_ConversationsMaster_Parents
                                               WHERE TeacherID = @ID
                                              ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    // TeacherID is bound as an integer, with 0 as the fallback when the key is
                    // missing, so an absent TeacherID matches only rows whose TeacherID is 0.
                    sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "TeacherID", 0)));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    if (sqlDR.HasRows)
                    {
                        while (sqlDR.Read())
                        {
                            item = new Dictionary<string, object>();
                            item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                            item.Add("Avatar", jsonObj.jsonObj.getString(sqlDR, "Avatar", ""));
                            item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));
                            item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));
                            item.Add("ClassCode", jsonObj.jsonObj.getString(sqlDR, "ClassCode", ""));

                            // The four notification flags are returned as booleans so the client
                            // can show which parties still have something pending on each
                            // conversation.
                            item.Add("NotifyAdmin", jsonObj.jsonObj.getBool(sqlDR, "NotifyAdmin", false));
                            item.Add("NotifyParent", jsonObj.jsonObj.getBool(sqlDR, "NotifyParent", false));
                            item.Add("NotifyStudent", jsonObj.jsonObj.getBool(sqlDR, "NotifyStudent", false));
                            item.Add("NotifyTeacher", jsonObj.jsonObj.getBool(sqlDR, "NotifyTeacher", false));

                            item.Add("ParentID", jsonObj.jsonObj.getInt(sqlDR, "ParentID", 0));
                            item["ClassAName"] = jsonObj.jsonObj.getString(sqlDR, "ClassAName", "");
                            item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                            // Same day/month/year formatting as the other master lists, so a
                            // DBNull date comes out as an empty string.
                            item.Add("Date", string.Format("{0:dd/MM/yyyy}", sqlDR["Date"]));
                            item.Add("TeacherName", jsonObj.jsonObj.getString(sqlDR, "TeacherName", ""));
                            item.Add("ParentName", jsonObj.jsonObj.getString(sqlDR, "ParentName", ""));
                            item.Add("UserName", jsonObj.jsonObj.getString(sqlDR, "UserName", ""));
                            item.Add("Title", jsonObj.jsonObj.getString(sqlDR, "Title", ""));
                            listResult.Add(item);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    sqlDR.Close();
                    conn.Close();
                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            return Utils.json(result);
        }

        /*
    * COORDINATOR USE ONLY 
    * Get all conversation master record to work on, Parent type only
    */
        public Stream comm_getParentConversationsByAdmin(string args)
        {
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                List<object> listResult = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Parent-side counterpart of the student coordinator query: it reads the
                    // parent coordinator view with the same UserID, Rights and ordering rules, and
                    // its row shape matches the teacher parent list above.
                    sqlCmd = new SqlCommand(@"SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Parents_Coordinator
                                               WHERE UserID = @UserID AND Rights = '1'
                                              ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    // UserID is again a string parameter, with "" as the fallback, unlike the
                    // integer TeacherID used by the teacher list.
                    sqlCmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(data, "UserID", "")));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    if (sqlDR.HasRows)
                    {
                        while (sqlDR.Read())
                        {
                            item = new Dictionary<string, object>();
                            item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                            item.Add("Avatar", jsonObj.jsonObj.getString(sqlDR, "Avatar", ""));
                            item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));
                            item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));
                            item.Add("ClassCode", jsonObj.jsonObj.getString(sqlDR, "ClassCode", ""));

                            // Notification flags are read the same way as in the teacher list, so
                            // coordinator and teacher clients receive identical field sets for
                            // parent conversations.
                            item.Add("NotifyAdmin", jsonObj.jsonObj.getBool(sqlDR, "NotifyAdmin", false));
                            item.Add("NotifyParent", jsonObj.jsonObj.getBool(sqlDR, "NotifyParent", false));
                            item.Add("NotifyStudent", jsonObj.jsonObj.getBool(sqlDR, "NotifyStudent", false));
                            item.Add("NotifyTeacher", jsonObj.jsonObj.getBool(sqlDR, "NotifyTeacher", false));

                            item.Add("ParentID", jsonObj.jsonObj.getInt(sqlDR, "ParentID", 0));
                            item["ClassAName"] = jsonObj.jsonObj.getString(sqlDR, "ClassAName", "");
                            item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                            item.Add("Date", string.Format("{0:dd/MM/yyyy}", sqlDR["Date"]));
                            item.Add("TeacherName", jsonObj.jsonObj.getString(sqlDR, "TeacherName", ""));
                            item.Add("ParentName", jsonObj.jsonObj.getString(sqlDR, "ParentName", ""));
                            item.Add("UserName", jsonObj.jsonObj.getString(sqlDR, "UserName", ""));
                            item.Add("Title", jsonObj.jsonObj.getString(sqlDR, "Title", ""));
                            listResult.Add(item);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    sqlDR.Close();
                    conn.Close();
                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            return Utils.json(result);
        }

        /*
        * Get a conversation threads (messages) for a master
        */
        public Stream comm_getStudentsConversationsThreadsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                List<object> listResult = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Thread rows for one master are ordered by ID descending, so rows with higher
                    // IDs come first.
                    sqlCmd = new SqlCommand(@"SELECT * FROM comm_vw_Conversations_Students
                                               WHERE MasterID = @ID
                                              ORDER BY ID DESC", conn);
                    // MasterID is taken as an integer, with 0 as the fallback when it is not
                    // supplied.
                    sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "MasterID", 0)));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    // This loop has no HasRows branch, so a master with no rows yields Result as
                    // an empty list.
                    while (sqlDR.Read())
                    {
                        item = new Dictionary<string, object>();
                        item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                        item.Add("MasterID", jsonObj.jsonObj.getInt(sqlDR, "MasterID", 0));
                        // MessageCount and MessageLimit are copied as stored; no comparison
                        // between them happens here, so any limit handling rests with the caller
                        // or the view.
                        item.Add("MessageCount", jsonObj.jsonObj.getInt(sqlDR, "MessageCount", 0));
                        item.Add("MessageLimit", jsonObj.jsonObj.getInt(sqlDR, "MessageLimit", 0));
                        item.Add("NoteID", jsonObj.jsonObj.getInt(sqlDR, "NoteID", 0));

                        item.Add("Avatar", jsonObj.jsonObj.getString(sqlDR, "Avatar", ""));
                        item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));
                        item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));

                        item.Add("ClassCode", jsonObj.jsonObj.getString(sqlDR, "ClassCode", ""));
                        item.Add("NotifyAdmin", jsonObj.jsonObj.getBool(sqlDR, "NotifyAdmin", false));
                        item.Add("NotifyParent", jsonObj.jsonObj.getBool(sqlDR, "NotifyParent", false));
                        item.Add("NotifyStudent", jsonObj.jsonObj.getBool(sqlDR, "NotifyStudent", false));
                        item.Add("NotifyTeacher", jsonObj.jsonObj.getBool(sqlDR, "NotifyTeacher", false));

                        item.Add("StudentID", jsonObj.jsonObj.getInt(sqlDR, "StudentID", 0));
                        item["ClassAName"] = jsonObj.jsonObj.getString(sqlDR, "ClassAName", "");
                        item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                        // Formats only the date part, matching the master lists.
                        item.Add("Date", string.Format("{0:dd/MM/yyyy}", sqlDR["Date"]));         
                        item.Add("TeacherName", jsonObj.jsonObj.getString(sqlDR, "TeacherName", ""));
                        item.Add("StudentName", jsonObj.jsonObj.getString(sqlDR, "StudentName", ""));
                        item.Add("UserName", jsonObj.jsonObj.getString(sqlDR, "UserName", ""));
                        item.Add("Title", jsonObj.jsonObj.getString(sqlDR, "Title", ""));
                        listResult.Add(item);
                    }

                    sqlDR.Close();
                    conn.Close();
                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            return Utils.json(result);
        }

        /*
        * Get a conversation threads (messages) for a master
        */
        public Stream comm_getParentConversationsThreadsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                List<object> listResult = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Parent thread rows for one master, using the same ID-descending order as the
                    // student thread query.
                    sqlCmd = new SqlCommand(@"SELECT * FROM comm_vw_Conversations_Parents
                                               WHERE MasterID = @ID
                                              ORDER BY ID DESC", conn);
                    // Same MasterID binding as the student thread query, with 0 as the fallback.
                    sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "MasterID", 0)));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    if (sqlDR.HasRows)
                    {
                        while (sqlDR.Read())
                        {
                            item = new Dictionary<string, object>();
                            item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                            item.Add("MasterID", jsonObj.jsonObj.getInt(sqlDR, "MasterID", 0));
                            item.Add("MessageCount", jsonObj.jsonObj.getInt(sqlDR, "MessageCount", 0));
                            item.Add("MessageLimit", jsonObj.jsonObj.getInt(sqlDR, "MessageLimit", 0));
                            item.Add("NoteID", jsonObj.jsonObj.getInt(sqlDR, "NoteID", 0));

                            item.Add("Avatar", jsonObj.jsonObj.getString(sqlDR, "Avatar", ""));
                            item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));
                            item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));

                            item.Add("ClassCode", jsonObj.jsonObj.getString(sqlDR, "ClassCode", ""));
                            item.Add("NotifyAdmin", jsonObj.jsonObj.getBool(sqlDR, "NotifyAdmin", false));
                            item.Add("NotifyParent", jsonObj.jsonObj.getBool(sqlDR, "NotifyParent", false));
                            item.Add("NotifyStudent", jsonObj.jsonObj.getBool(sqlDR, "NotifyStudent", false));
                            item.Add("NotifyTeacher", jsonObj.jsonObj.getBool(sqlDR, "NotifyTeacher", false));

                            // Parent threads carry ParentID and ParentName where the student
                            // version carries StudentID and StudentName; the other fields match.
                            item.Add("ParentID", jsonObj.jsonObj.getInt(sqlDR, "ParentID", 0));
                            item["ClassAName"] = jsonObj.jsonObj.getString(sqlDR, "ClassAName", "");
                            item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                            item.Add("Date", string.Format("{0:dd/MM/yyyy}", sqlDR["Date"]));
                            item.Add("TeacherName", jsonObj.jsonObj.getString(sqlDR, "TeacherName", ""));
                            item.Add("ParentName", jsonObj.jsonObj.getString(sqlDR, "ParentName", ""));
                            item.Add("UserName", jsonObj.jsonObj.getString(sqlDR, "UserName", ""));
                            item.Add("Title", jsonObj.jsonObj.getString(sqlDR, "Title", ""));
                            listResult.Add(item);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    sqlDR.Close();
                    conn.Close();

                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            return Utils.json(result);
        }

        /*
         * Get the conversation messages of a master, Student type
         */
        public Stream comm_getStudentsConversationsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                List<object> listResult = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Message details are ordered by ID ascending, so the conversation reads from
                    // the lowest ID to the highest, the reverse of the thread lists.
                    sqlCmd = new SqlCommand(@"SELECT * FROM comm_vw_ConversationDetails_Students
                                               WHERE MasterID = @ID
                                              ORDER BY ID ASC", conn);
                    sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "MasterID", 0)));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    if (sqlDR.HasRows)
                    {
                        while (sqlDR.Read())
                        {
                            item = new Dictionary<string, object>();
                            item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                            item.Add("MasterID", jsonObj.jsonObj.getInt(sqlDR, "MasterID", 0));
                            // Both participants' avatars are returned on every row so the client
                            // can show the sender picture without a second lookup.
                            item.Add("TeacherAvatar", jsonObj.jsonObj.getString(sqlDR, "TeacherAvatar", ""));
                            item.Add("StudentAvatar", jsonObj.jsonObj.getString(sqlDR, "StudentAvatar", ""));
                            item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));
                            item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));

                            item.Add("Message", jsonObj.jsonObj.getString(sqlDR, "Message", ""));
                            item.Add("StudentID", jsonObj.jsonObj.getInt(sqlDR, "StudentID", 0));
                            item["ClassAName"] = jsonObj.jsonObj.getString(sqlDR, "ClassAName", "");
                            // Student message dates carry no time part; the parent details method
                            // below includes hours, minutes and seconds.
                            item.Add("EntryDate", string.Format("{0:dd/MM/yyyy}", sqlDR["EntryDate"]));
                            item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                            item.Add("StudentName", jsonObj.jsonObj.getString(sqlDR, "StudentName", ""));

                            // The three From flags are read independently from the row and tell
                            // the client which side wrote each message.
                            item.Add("FromStudent", jsonObj.jsonObj.getBool(sqlDR, "FromStudent", false));
                            item.Add("FromParent", jsonObj.jsonObj.getBool(sqlDR, "FromParent", false));
                            item.Add("FromTeacher", jsonObj.jsonObj.getBool(sqlDR, "FromTeacher", false));
                            listResult.Add(item);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    sqlDR.Close();
                    conn.Close();
                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            return Utils.json(result);
        }

        /*
         * Get the conversation messages of a master, Parent type
         */
        public Stream comm_getParentConversationsByMasterId(string args)
        {
            Response result = new Response();
            Dictionary<string, object> item = null;
            SqlCommand sqlCmd = null;
            SqlConnection conn = null;
            SqlDataReader sqlDR = null;

            try
            {
                // Get received parameters.
                Dictionary<string, object> data = Utils.parseObject(args);
                List<object> listResult = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Parent counterpart of the student details query, with the same MasterID
                    // filter and ascending ID order.
                    sqlCmd = new SqlCommand(@"SELECT * FROM comm_vw_ConversationDetails_Parents
                                               WHERE MasterID = @ID
                                              ORDER BY ID ASC", conn);
                    sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "MasterID", 0)));

                    //Execute command.
                    sqlDR = sqlCmd.ExecuteReader();
                    if (sqlDR.HasRows)
                    {
                        while (sqlDR.Read())
                        {
                            item = new Dictionary<string, object>();
                            item.Add("ID", jsonObj.jsonObj.getInt(sqlDR, "ID", 0));
                            item.Add("MasterID", jsonObj.jsonObj.getInt(sqlDR, "MasterID", 0));
                            item.Add("TeacherAvatar", jsonObj.jsonObj.getString(sqlDR, "TeacherAvatar", ""));
                            // ParentAvatar takes the place of StudentAvatar in this row shape,
                            // while TeacherAvatar is kept.
                            item.Add("ParentAvatar", jsonObj.jsonObj.getString(sqlDR, "ParentAvatar", ""));
                            item.Add("ClassEName", jsonObj.jsonObj.getString(sqlDR, "ClassEName", ""));
                            item.Add("ClassAName", jsonObj.jsonObj.getString(sqlDR, "ClassAName", ""));

                            item.Add("Message", jsonObj.jsonObj.getString(sqlDR, "Message", ""));
                            item.Add("ParentID", jsonObj.jsonObj.getInt(sqlDR, "ParentID", 0));
                            item["ClassAName"] = jsonObj.jsonObj.getString(sqlDR, "ClassAName", "");
                            item.Add("TeacherID", jsonObj.jsonObj.getInt(sqlDR, "TeacherID", 0));
                            // HH gives a 24-hour clock, so a message at half past two in the
                            // afternoon formats its time as 14:30:00 after the date.
                            item.Add("EntryDate", string.Format("{0:dd/MM/yyyy HH:mm:ss}", sqlDR["EntryDate"]));
                            item.Add("ParentName", jsonObj.jsonObj.getString(sqlDR, "ParentName", ""));

                            // FromStudent is still read on parent rows, so the key set of the From
                            // flags matches the student details output.
                            item.Add("FromStudent", jsonObj.jsonObj.getBool(sqlDR, "FromStudent", false));
                            item.Add("FromParent", jsonObj.jsonObj.getBool(sqlDR, "FromParent", false));
                            item.Add("FromTeacher", jsonObj.jsonObj.getBool(sqlDR, "FromTeacher", false));

                            listResult.Add(item);
                        }
                    }
                    else
                    {
                        result.Result = "-404";
                    }
                    sqlDR.Close();
                    conn.Close();
                    result.Result = listResult;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            return Utils.json(result);
        }

        /*
         * Save a comm reply
         */
        public Stream comm_saveConversationReply(string args)
        {
            // This response is used both by the early return below and by the normal path at the
            // end of the method.
            Response result = new Response();

            // The system parameter is read with "false" as its default, converted to a string and
            // compared case-insensitively, so "True" or "TRUE" also match "true".
            if (this.getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower().Equals("true"))
            {
                // On a match the method returns at once with Error set, ErrorNumber 401 and the
                // configured message as Result, before any connection is created.
                result.Error = true;
                result.ErrorNumber = 401;
                // The message text comes from configuration under the key exactly as spelled here,
                // so a rename must change both this key and the configuration entry.
                result.Result = Utils.getConfiguration("COMMINICATION_UPDATE_MESSAGE");
                return Utils.json(result);
            }

            SqlConnection conn = null;
            SqlCommand sqlCmd = null;
            SqlDataReader sqlDR = null;
            Dictionary<string, object> item = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> data = Utils.parseObject(args);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001001", result);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlCmd, sqlDR);
            }
            // The response is serialized the same way as in the read methods, so callers get one
            // JSON shape on every path.
            return Utils.json(result);
        }
    }
}
