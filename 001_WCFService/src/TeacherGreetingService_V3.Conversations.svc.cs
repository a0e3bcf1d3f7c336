/*
 * Serves the one-on-one communication module: each method takes a JSON argument string, parses it
 * with Utils.parseObject, and builds a Response whose contents are serialized by Utils.json into
 * the returned Stream. Most methods open a connection from CONN_MAIN inside a using block and run
 * one query or stored procedure. Three methods list conversation threads or messages for a master
 * ID, one counts badges per teacher, and two stored-procedure callers turn an integer status into
 * a result or an error. Two more list announcements and their attachments. Failures go to
 * Utils.handleException with a per-method code, and Utils.disposeSQL in each finally block
 * releases whatever SQL objects were created.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Google.Apis.Auth.OAuth2;

using System.IO;
using System.ServiceModel.Activation;
using Amazon;
using System.Reflection;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        // Communication Module
        #region 07-One On One Comm

        public Stream comm_getParentConversationsThreadsByMasterId(string args)
        {
            // R is serialized at the end whatever path is taken, including after
            // Utils.handleException has received it in the catch block.
            Response R = new Response();

            // The SQL objects are declared outside the try so the finally block can pass them to
            // Utils.disposeSQL; if parsing throws, all three are still null when they reach it.
            Dictionary<string, object> conversation = null;
            SqlCommand myComm = null;
            SqlConnection myConn = null;
            SqlDataReader reader = null;

            try
            {
                // A missing or unreadable MasterID falls back to 0, so the query then asks for
                // MasterID = 0 instead of failing.
                Dictionary<string, object> obj = Utils.parseObject(args);
                List<object> threads = new List<object>();

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    // Threads come newest first because of ORDER BY ID DESC; SELECT * returns
                    // every view column, but only the names copied below reach the client.
                    myComm = new SqlCommand("SELECT * FROM comm_vw_Conversations_Parents WHERE MasterID = @ID ORDER BY ID DESC", myConn);
                    myComm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "MasterID", 0)));
                    reader = myComm.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // A new dictionary is needed for each row because threads keeps
                            // references; reusing one instance would leave every list entry
                            // showing the last row read.
                            conversation = new Dictionary<string, object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            conversation["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            conversation["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                            conversation["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                            conversation["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                            conversation["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            conversation["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            conversation["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            conversation["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            conversation["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            conversation["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            conversation["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            // Only the day, month and four-digit year are kept, so a value on the
                            // fifth day of the third month becomes "05/03/" followed by the year.
                            // A DBNull value formats as an empty string.
                            conversation["Date"] = String.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            conversation["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            conversation["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            conversation["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            conversation["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            threads.Add(conversation);
                        }
                    }
                    else
                    {
                        R.Result = "-404";
                    }

                    // The reader is closed before the connection. The using block and
                    // Utils.disposeSQL then repeat the cleanup, which is harmless once both are
                    // closed.
                    reader.Close();
                    myConn.Close();

                    // The result is the list in query order, one dictionary per view row.
                    R.Result = threads;
                }
            }
            catch (Exception e)
            {
                // The code string identifies which operation failed when the exception is recorded
                // into R.
                Utils.handleException(e, "3-gen-005074", R);
            }
            finally
            {
                // This runs on both success and failure, so objects left open by an exception are
                // still released.
                Utils.disposeSQL(myConn, myComm, reader);
            }
            return Utils.json(R);
        }

        /// <summary>
        /// Lists the messages of one student conversation, read from the student detail view by
        /// MasterID.
        /// </summary>
        public Stream comm_getStudentsConversationsByMasterId(string args)
        {
            Response R = new Response();

            Dictionary<string, object> conversation = null;
            SqlCommand myComm = null;
            SqlConnection myConn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);
                List<object> discussions = new List<object>();

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    // ORDER BY ID ASC returns messages oldest first, so a client can show the
                    // exchange in the order it was written.
                    myComm = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE MasterID = @ID ORDER BY ID ASC", myConn);
                    myComm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "MasterID", 0)));
                    reader = myComm.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            conversation = new Dictionary<string, object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            conversation["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            conversation["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            conversation["StudentAvatar"] = jsonObj.jsonObj.getString(reader, "StudentAvatar", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            conversation["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            conversation["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            // Only the date is kept here, with no time of day. The parent detail
                            // list includes the time.
                            conversation["EntryDate"] = String.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            conversation["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            // Each of the three flags marks who sent the row, and the client
                            // relies on them to tell the sides of the conversation apart.
                            conversation["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            conversation["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            conversation["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);

                            discussions.Add(conversation);
                        }
                    }
                    else
                    {
                        R.Result = "-404";
                    }

                    reader.Close();
                    myConn.Close();

                    R.Result = discussions;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }
            return Utils.json(R);
        }

        /// <summary>
        /// Lists the messages of one parent conversation from the parent detail view. The shape
        /// matches the student list, with ParentID, ParentAvatar and ParentName in place of the
        /// student fields.
        /// </summary>
        public Stream comm_getParentConversationsByMasterId(string args)
        {
            Response R = new Response();

            Dictionary<string, object> conversation = null;
            SqlCommand myComm = null;
            SqlConnection myConn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);
                List<object> discussions = new List<object>();

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    // The messages come oldest first, as in the student list, because of ORDER BY
                    // ID ASC.
                    myComm = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Parents WHERE MasterID = @ID ORDER BY ID ASC", myConn);
                    myComm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "MasterID", 0)));
                    reader = myComm.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            conversation = new Dictionary<string, object>();
                            conversation["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            conversation["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            conversation["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            conversation["ParentAvatar"] = jsonObj.jsonObj.getString(reader, "ParentAvatar", "");
                            conversation["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            conversation["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            conversation["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            conversation["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            conversation["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            // Adds a 24-hour time to the date, so a message written at 2:05:09 pm
                            // ends with "14:05:09".
                            conversation["EntryDate"] = String.Format("{0:dd/MM/yyyy HH:mm:ss}", reader["EntryDate"]);
                            conversation["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            conversation["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            conversation["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            conversation["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);

                            discussions.Add(conversation);
                        }
                    }
                    else
                    {
                        R.Result = "-404";
                    }

                    reader.Close();
                    myConn.Close();

                    R.Result = discussions;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }
            return Utils.json(R);
        }

        /// <summary>
        /// Write entry point for a conversation reply, guarded by the same system parameter check
        /// as the badge update.
        /// </summary>
        public Stream comm_saveConversationReply(string args)
        {
            Response R = new Response();

            // The parameter value is converted to a string, lower-cased and compared with "true",
            // so "True" or "TRUE" also trips the check. The default "false" and any other value
            // let the call continue.
            if (getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower().Equals("true"))
            {
                // The method returns error 401 with a message from configuration before any SQL
                // object is created, so nothing needs disposing on this path.
                R.Error = true;
                R.ErrorNumber = 401;
                R.Result = Utils.getConfiguration("COMMINICATION_UPDATE_MESSAGE");
                return Utils.json(R);
            }
            SqlConnection myConn = null;
            SqlCommand myComm = null;
            SqlDataReader reader = null;

            Dictionary<string, object> conversation = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);
            }
            catch (Exception e)
            {
                // Parse failures are recorded under this operation's own code.
                Utils.handleException(e, "1-communication-001001", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }

            return Utils.json(R);
        }

        /// <summary>
        /// Counts, for one teacher, how many student and how many parent conversations are flagged
        /// for the teacher's attention.
        /// </summary>
        public Stream comm_getConversationBadges(string args)
        {
            Response R = new Response();
            SqlConnection myConn = null;
            SqlCommand myComm = null;
            SqlDataReader reader = null;

            // The result is a single dictionary with two counts, not a list.
            Dictionary<string, object> table = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    // Each SUM counts matching rows. With rows (StudentID 7, NotifyTeacher 1),
                    // (ParentID 4, NotifyTeacher 1) and (StudentID 9, NotifyTeacher 0), the result
                    // is StudentBadges 1 and ParentBadges 1. When the teacher has no rows, SUM
                    // yields NULL instead of 0.
                    myComm = new SqlCommand(
                        "SELECT " +
                            "SUM(CASE WHEN StudentID <> 0 AND NotifyTeacher = 1 THEN 1 ELSE 0 END) AS StudentBadges, " +
                            "SUM(CASE WHEN ParentID <> 0 AND NotifyTeacher = 1 THEN 1 ELSE 0 END) AS ParentBadges " +
                        "FROM comm_ConversationsMaster WHERE TeacherID = @TeacherID", myConn);
                    myComm.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(obj, "TeacherID", 0)));
                    reader = myComm.ExecuteReader();
                    // An aggregate without GROUP BY returns exactly one row, so this loop body
                    // runs once. A NULL sum is read through getInt with 0 passed as the default.
                    while (reader.Read())
                    {
                        table["StudentBadges"] = jsonObj.jsonObj.getInt(reader, "StudentBadges", 0);
                        table["ParentBadges"] = jsonObj.jsonObj.getInt(reader, "ParentBadges", 0);
                    }

                    reader.Close();
                    myConn.Close();

                    R.Result = table;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001002", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }

            return Utils.json(R);
        }

        /// <summary>
        /// Sends the read or notify change for one conversation to a stored procedure, and passes
        /// its integer status back as the result.
        /// </summary>
        public Stream comm_updateConversationBadge(string args)
        {
            Response R = new Response();

            // Same case-insensitive "true" check as the reply method. When it matches, the call
            // stops with error 401 before any database work.
            if (getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower().Equals("true"))
            {
                R.Error = true;
                R.ErrorNumber = 401;
                R.Result = Utils.getConfiguration("COMMINICATION_UPDATE_MESSAGE");
                return Utils.json(R);
            }
            SqlConnection myConn = null;
            SqlCommand myComm = null;
            SqlDataReader reader = null;

            Dictionary<string, object> student = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    // CommandType.StoredProcedure makes the text a procedure name, and each
                    // SqlParameter binds to the procedure argument of the same name.
                    myComm = new SqlCommand("comm_UpdateConversationBadge", myConn);
                    myComm.CommandType = CommandType.StoredProcedure;
                    // Missing IDs default to 0 and missing flags to false, so a caller sends only
                    // the fields relevant to its side of the conversation.
                    myComm.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(obj, "ConversationID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(obj, "ParentID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(obj, "TeacherID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(obj, "FromStudent", false)));
                    myComm.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(obj, "FromParent", false)));
                    myComm.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(obj, "FromTeacher", false)));
                    // The acting user comes from Utils.getCurrentUser, not from args, so the
                    // client cannot choose it.
                    myComm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // ExecuteScalar reads the first column of the first row. If the procedure
                    // returns no row, the null result throws on ToString. If it returns
                    // non-numeric text, int.Parse throws. Both exceptions end in the catch block.
                    int val = int.Parse(myComm.ExecuteScalar().ToString());

                    // Negative values are error codes: -2 becomes Error true with ErrorNumber -2
                    // and a fixed message. Zero and positive values are returned as the result.
                    if (val < 0)
                    {
                        R.Error = true;
                        R.ErrorNumber = val;
                        R.Result = "Could not update badge";
                    }
                    else
                    {
                        R.Result = val;
                    }

                    // Only the connection is closed here, because ExecuteScalar leaves no reader
                    // behind.
                    myConn.Close();

                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001003", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }

            return Utils.json(R);
        }

        /// <summary>
        /// Deletes one reply through a stored procedure. Unlike the reply and badge methods, this
        /// one makes no system parameter check first.
        /// </summary>
        public Stream comm_garnevo_deleteConversationReply(string args)
        {
            Response R = new Response();
            SqlConnection myConn = null;
            SqlCommand myComm = null;
            SqlDataReader reader = null;

            Dictionary<string, object> student = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    myComm = new SqlCommand("garnevo_comm_DeleteConversationReply", myConn);
                    myComm.CommandType = CommandType.StoredProcedure;
                    // The procedure receives three identifiers for the reply and its conversation,
                    // each defaulting to 0 when absent from args.
                    myComm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "ID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(obj, "ConversationID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@ConversationMasterID", jsonObj.jsonObj.getInt(obj, "ConversationMasterID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // Uses the same scalar status rule as the badge update: negative means
                    // failure, anything else is returned as the result.
                    int val = int.Parse(myComm.ExecuteScalar().ToString());

                    if (val < 0)
                    {
                        R.Error = true;
                        R.ErrorNumber = val;
                        R.Result = "Could not delete message";
                    }
                    else
                    {
                        R.Result = val;
                    }

                    myConn.Close();

                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001011", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }

            return Utils.json(R);
        }

        /// <summary>
        /// Lists messages returned by a stored procedure for a user, optionally narrowed by subject
        /// and message type.
        /// </summary>
        public Stream comm_getAnnouncements(string args)
        {
            Response R = new Response();
            SqlConnection myConn = null;
            SqlCommand myComm = null;
            SqlDataReader reader = null;

            List<object> messages = new List<object>();
            Dictionary<string, object> message = null;


            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    myComm = new SqlCommand("web_GetMessages", myConn);
                    myComm.CommandType = CommandType.StoredProcedure;
                    // UserID is passed as a string with an empty default, while SubjectID and
                    // MessageType are integers defaulting to 0.
                    myComm.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(obj, "UserID", "")));
                    myComm.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));
                    myComm.Parameters.Add(new SqlParameter("@MessageType", jsonObj.jsonObj.getInt(obj, "MessageType", 0)));
                    // A CommandTimeout of 0 removes the SqlCommand time limit, so a slow procedure
                    // waits instead of timing out.
                    myComm.CommandTimeout = 0;
                    reader = myComm.ExecuteReader();
                    while (reader.Read())
                    {
                        message = new Dictionary<string, object>();

                        // Every column the procedure returns is copied under its own name. Values
                        // are copied raw, so a database NULL stays DBNull and its JSON form is
                        // left to Utils.json.
                        for (int i = 0; i < reader.FieldCount; i++)
                            message[reader.GetName(i)] = reader.GetValue(i);

                        // Title duplicates the Message column as text, with DBNull giving an empty
                        // string. A result set without a Message column makes this lookup throw,
                        // which ends in the catch block.
                        message["Title"] = reader["Message"].ToString();

                        messages.Add(message);
                    }

                    reader.Close();
                    myConn.Close();

                    R.Result = messages;

                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001004", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }

            return Utils.json(R);
        }

        /// <summary>
        /// Lists the attachments of one announcement, keyed by the InboxID that the caller sends as
        /// ID.
        /// </summary>
        public Stream comm_getAnnouncementAttachments(string args)
        {
            Response R = new Response();
            SqlConnection myConn = null;
            SqlCommand myComm = null;
            SqlDataReader reader = null;

            List<object> attahcment_list = new List<object>();
            Dictionary<string, object> attahcment = null;


            try
            {
                Dictionary<string, object> obj = Utils.parseObject(args);

                using (myConn = Utils.getConnection(CONN_MAIN))
                {
                    myConn.Open();

                    // IsDeleted = 0 excludes soft-deleted attachments, so removed files do not
                    // appear while their rows remain.
                    myComm = new SqlCommand("SELECT * FROM InboxAttachments WHERE InboxID = @ID AND IsDeleted = 0", myConn);
                    myComm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "ID", 0)));
                    // No time limit here either, matching the announcement list.
                    myComm.CommandTimeout = 0;
                    reader = myComm.ExecuteReader();
                    while (reader.Read())
                    {
                        attahcment = new Dictionary<string, object>();

                        // All columns are copied generically, so a new column added to
                        // InboxAttachments reaches the client without any code change.
                        for (int i = 0; i < reader.FieldCount; i++)
                            attahcment[reader.GetName(i)] = reader.GetValue(i);

                        attahcment_list.Add(attahcment);


                    }

                    reader.Close();
                    myConn.Close();

                    // An announcement with no attachments gives an empty list, not an error.
                    R.Result = attahcment_list;
                }
            }
            catch (Exception e)
            {
                // Failures are recorded under the attachment listing's own code.
                Utils.handleException(e, "1-communication-002004", R);
            }
            finally
            {
                Utils.disposeSQL(myConn, myComm, reader);
            }

            return Utils.json(R);
        }
        #endregion
    }
}
