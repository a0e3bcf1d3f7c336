/*
 * Backs a set of service operations that each take a JSON argument string, run one parameterized
 * SQL query or stored procedure on the CONN_MAIN connection, and return the rows as JSON. The data
 * operations share one flow: parse the arguments into a dictionary with Utils.parseObject, read
 * missing numeric arguments as 0, open a connection, copy each row into a string-keyed dictionary,
 * and put the list or dictionary into a Response that Utils.json serializes. Errors are routed to
 * Utils.handleException with a code unique to each operation. The SQL objects are declared before
 * the try so the finally block can hand them to Utils.disposeSQL on success and failure alike. The
 * methods keep no state between calls and can be called in any order.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Collections.Generic;
using WCF.Service.jsonObj;

namespace WCF.Service {
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        // Communication



        public Stream comm_garnevo_getSubjectsList(string args)
        {
            //Build the response class
            Response Res = new Response();

            //Initialize the return 
            List<object> lst = new List<object>();
            // Declared outside the try so the finally block can reach whichever SQL objects were
            // created before any failure; any that were not yet created are still null there.
            Dictionary<string, object> dic = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            // Any exception from parsing, connecting or reading leaves Res.Result unset and is
            // passed to Utils.handleException instead.
            try
            {
                //Parse the arguments from json to Dictionary<string, object> 
                Dictionary<string, object> Arg = Utils.parseObject(args);


                //Connect to the database
                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    // DISTINCT collapses the multiple Teacher_Rights rows that can link the same
                    // teacher to one subject. The teacher is matched through Users.TeacherID, so
                    // TeacherID here is the teacher's ID, not the user ID.
                    string queryString = "SELECT DISTINCT sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName "
                        + "FROM Teacher_Rights tr INNER JOIN Subjects sub ON tr.SubjectMID = sub.ID "
                        + "INNER JOIN Users u ON tr.UserID = u.ID "
                        + "WHERE u.TeacherID = @TeacherID AND tr.SchoolID = @SchoolID AND tr.ClassID = @ClassID AND tr.MainSectionID = @SectionID";

                    //Initialize the Sql command with a query and a connection string
                    cmd = new SqlCommand(queryString, conn);



                    // getInt falls back to 0 for any missing argument. A call without TeacherID,
                    // SchoolID, ClassID or SectionID is therefore run with 0 in that filter rather
                    // than being rejected.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Arg, "TeacherID", 0)));

                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Arg, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Arg, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Arg, "SectionID", 0)));


                    //Open the connection
                    conn.Open();

                    // Execute Query
                    reader = cmd.ExecuteReader();

                    // Iterate over the rows
                    while (reader.Read())
                    {
                        // Each row gets a new dictionary so that rows already added to lst are not
                        // overwritten; the columns of the SELECT become the keys.
                        dic = new Dictionary<string, object>();
                        // Iterate over the columns
                        for (int x = 0; x < reader.FieldCount; x++)
                        {
                            object val = reader.GetValue(x);
                            // Only values whose runtime type is DateTime are reformatted. Database
                            // nulls arrive as DBNull, whose type differs, so they pass through
                            // unchanged.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                // Produces day/month/year with two-digit day and month and a
                                // 24-hour clock without seconds. The '/' in a .NET custom format
                                // is replaced by the current culture's date separator.
                                val = string.Format("{0:dd/MM/yyyy HH:mm}", val);
                            }
                            // The column name from the query alias, such as SubjectID or
                            // SubjectAName, becomes the JSON key.
                            dic[reader.GetName(x)] = val;
                        }

                        // Add the row to the list
                        lst.Add(dic);
                    }

                    // The reader must be closed before the connection. The using block disposes
                    // conn again when it ends.
                    reader.Close();
                    conn.Close();
                }


                // Set only when the whole read succeeds. The client receives an empty array when
                // the teacher has no matching rights.
                Res.Result = lst;
            }
            catch (Exception ex)
            {
                // The code string identifies this operation in the error that handleException
                // records into Res.
                Utils.handleException(ex, "1-communication-001010", Res);
            }
            finally
            {
                // Runs on both paths, with whichever of conn, cmd and reader exist at this point.
                Utils.disposeSQL(conn, cmd, reader);
            }
            // Serialized in every case, so the caller always receives a Response body, whether it
            // holds rows or error details.
            return Utils.json(Res);
        }

        /// <summary>
        /// Returns the Uploads folder as resolved by two different helpers. The dictionary is
        /// serialized directly rather than wrapped in a Response, and no exception handling
        /// surrounds it.
        /// </summary>
        public Stream comm_garnevo_test()
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            // Utils.getWCFPath is given "Uploads" and a null second argument.
            ret["MapPath"] = Utils.getWCFPath("Uploads", null);
            // Path.Combine appends "Uploads" to whatever root Utils.getRootDirectory returns.
            ret["Root"] = Path.Combine(Utils.getRootDirectory(), "Uploads");
            return Utils.json(ret);
        }

        // Queries


        public Stream comm_garnevoGetApprovalMessages(string args)
        {
            //Build the response class
            Response Res = new Response();

            //Initialize the return 
            List<object> lst = new List<object>();
            // Lists messages that are active and not yet approved and that the given user may see
            // through Coordinator_Rights, projected into a fixed set of keys.
            Dictionary<string, object> dic = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                //Parse the arguments from json to Dictionary<string, object> 
                Dictionary<string, object> Arg = Utils.parseObject(args);

                //Connect to the database
                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    //Open the connection
                    conn.Open();

                    // The first branch joins messages to the user's keystages. The OR on
                    // IsParentMessage makes a parent message match every keystage and rights row,
                    // and DISTINCT removes the duplicates this creates. Subject messages are
                    // excluded here. The second branch adds messages whose subject is one the user
                    // has rights for. UNION removes rows returned by both branches. ISNULL treats
                    // a null Approved as not approved.
                    string queryString = "SELECT * FROM ( "
        + "SELECT DISTINCT m.*,Teachers.Code As TeacherCode,Teachers.Name As TeacherName, "
        + "sub.AName SubjectName "
        + "FROM Messages m INNER JOIN MessagesKeystages mk "
        + "ON (m.ID = mk.MessageID OR m.IsParentMessage = 1) "
        + "INNER JOIN Coordinator_Rights t "
        + "ON (mk.KeystageID = t.KeyStageID OR m.IsParentMessage = 1) "
        + "left outer join Teachers ON m.TeacherID=Teachers.ID "
        + "left outer join Subjects sub ON m.SubjectID=sub.ID "
        + "WHERE m.IsActive = 1 AND t.UserID = @UserID AND ISNULL(m.Approved,0)=0 AND m.IsSubjectMessage = 0 "
        + "AND (@MessageID=0 OR m.ID = @MessageID) "
+ ") m UNION ( "
        + "SELECT DISTINCT m.*,Teachers.Code As TeacherCode,Teachers.Name As TeacherName, "
        + "sub.AName SubjectName "
        + "FROM Messages m INNER JOIN Coordinator_Rights t "
        + "ON (m.SubjectID = t.SubjectMID) "
        + "left outer join Teachers ON m.TeacherID=Teachers.ID "
        + "left outer join Subjects sub ON m.SubjectID=sub.ID "
        + "WHERE m.IsActive = 1 AND t.UserID = @UserID AND ISNULL(m.Approved,0)=0 "
        + "AND (@MessageID=0 OR m.ID = @MessageID) "
+ ") "
        + "ORDER BY m.ID DESC";


                    //Initialize the Sql command with a query and a connection string
                    cmd = new SqlCommand(queryString, conn);

                    // UserID is passed as a string taken from the arguments, defaulting to an
                    // empty string, while MessageID is an int.
                    cmd.Parameters.AddWithValue("@UserID", jsonObj.jsonObj.getString(Arg, "UserID", ""));
                    // A MessageID of 0, which is also the value when it is omitted, disables the
                    // ID filter through "@MessageID=0 OR"; any other value narrows the result to
                    // that one message.
                    cmd.Parameters.AddWithValue("@MessageID", jsonObj.jsonObj.getInt(Arg, "MessageID", 0));

                    // Execute Query
                    reader = cmd.ExecuteReader();

                    // Iterate over the rows
                    while (reader.Read())
                    {
                        //Build a diectionary with the wanted values

                        dic = new Dictionary<string, object>();
                        // int.Parse on the text form means a null or non-numeric ID throws. The
                        // whole call then goes through the catch path instead of skipping the row.
                        dic["ID"] = int.Parse(reader["ID"].ToString());
                        dic["Title"] = reader["Message"].ToString();
                        dic["Description"] = reader["Description"].ToString();
                        dic["DescriptionToHtml"] = jsonObj.jsonObj.getString(reader, "DescriptionToHtml", "");
                        // The raw Date column is converted to text, and Utils.getAppDate produces
                        // the value sent to the client.
                        dic["Date"] = Utils.getAppDate(reader["Date"].ToString());

                        dic["ImageURL"] = reader["ImageURL"].ToString();
                        dic["SchoolsIDs"] = reader["SchoolsIDs"].ToString();
                        dic["KeystagesIDs"] = reader["KeystagesIDs"].ToString();
                        dic["ClassesIDs"] = reader["ClassesIDs"].ToString();
                        dic["SectionsIDs"] = reader["SectionsIDs"].ToString();
                        dic["ParentsID"] = reader["ParentsID"].ToString();
                        // The flag columns are compared by their text form, so a bit column reads
                        // "True" or "False" and a null reads as empty. The first flag that is
                        // true, in this order, decides the label. For example, a row with both
                        // IsKeystageMessage and IsParentMessage true is labelled "Keystage
                        // Message".
                        if (reader["IsSchoolMessage"].ToString().ToLower() == "true")
                        {
                            dic["Type"] = "School Message";
                        }
                        else if (reader["IsKeystageMessage"].ToString().ToLower() == "true")
                        {
                            dic["Type"] = "Keystage Message";
                        }
                        else if (reader["IsClassMessage"].ToString().ToLower() == "true")
                        {
                            dic["Type"] = "Class Message";
                        }
                        else if (reader["IsSectionMessage"].ToString().ToLower() == "true")
                        {
                            dic["Type"] = "Section Message";
                        }
                        else if (reader["IsParentMessage"].ToString().ToLower() == "true")
                        {
                            dic["Type"] = "Parent Message";
                        }
                        else if (reader["IsSubjectMessage"].ToString().ToLower() == "true")
                        {
                            dic["Type"] = "Subject Message";
                        }
                        else
                        {
                            // Rows with no flag set get an empty label rather than a missing key.
                            dic["Type"] = "";
                        }
                        // The same flags are also returned as booleans so clients do not need to
                        // parse the Type label.
                        dic["IsSchoolMessage"] = Utils.getBool(reader["IsSchoolMessage"].ToString());
                        dic["IsKeystageMessage"] = Utils.getBool(reader["IsKeystageMessage"].ToString());
                        dic["IsClassMessage"] = Utils.getBool(reader["IsClassMessage"].ToString());
                        dic["IsSectionMessage"] = Utils.getBool(reader["IsSectionMessage"].ToString());
                        dic["IsParentMessage"] = Utils.getBool(reader["IsParentMessage"].ToString());
                        dic["IsSubjectMessage"] = Utils.getBool(reader["IsSubjectMessage"].ToString());
                        // The Teachers and Subjects columns come from left outer joins and may be
                        // null, so these reads go through jsonObj helpers with defaults instead of
                        // ToString.
                        dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        dic["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode", "");
                        dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        dic["EntryDate"] = jsonObj.jsonObj.getString(reader, "EntryDate", "");
                        dic["EntryUser"] = jsonObj.jsonObj.getString(reader, "EntryUser", "");
                        // A null Approved is returned as false.
                        dic["Approved"] = jsonObj.jsonObj.getBool(reader, "Approved", false);
                        dic["SubjectName"] = jsonObj.jsonObj.getString(reader, "SubjectName", "");
                        dic["SchoolsNames"] = jsonObj.jsonObj.getString(reader, "SchoolsNames", "");
                        dic["KeystagesNames"] = jsonObj.jsonObj.getString(reader, "KeystagesNames", "");
                        dic["ClassesNames"] = jsonObj.jsonObj.getString(reader, "ClassesNames", "");
                        dic["SectionsNames"] = jsonObj.jsonObj.getString(reader, "SectionsNames", "");
                        dic["ParentsNames"] = jsonObj.jsonObj.getString(reader, "ParentsNames", "");
                        dic["StudentsNames"] = jsonObj.jsonObj.getString(reader, "StudentsNames", "");

                        // Add the row to the list
                        lst.Add(dic);
                    }

                    reader.Close();

                    conn.Close();
                }


                // Rows arrive in descending message ID order, as set by the ORDER BY.
                Res.Result = lst;
            }
            catch (Exception ex)
            {

                // The code string tells this operation's failures apart from those of the other
                // methods.
                Utils.handleException(ex, "1-communication-002020", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(Res);
        }

        /// <summary>
        /// Looks up the master, conversation and detail IDs, together with the teacher, parent and
        /// student IDs, behind one conversation detail row.
        /// </summary>
        public Stream dl_getConversationInfo(string Arg)
        {
            Response Res = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            // Starts as an empty dictionary, so when no row matches, Result serializes as an empty
            // object rather than null.
            Dictionary<string, object> dic = new Dictionary<string, object>();

            try
            {

                Dictionary<string, object> argDIC = Utils.parseObject(Arg);

                // With the default of 0, the lookup runs for detail ID 0.
                int ConversationDetailsID = jsonObj.jsonObj.getInt(argDIC, "ConversationDetailsID", 0);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // The joins climb from comm_ConversationDetails through comm_Conversations to
                    // comm_ConversationsMaster using each table's MasterID. TOP 1 limits the
                    // answer to a single row.
                    string queryString = @"
                                            select 
                                            top 1  
                                                M1.ID AS ConversationMasterID,
                                                M2.ID AS ConversationID,
                                                M3.ID AS ConversationDetailsID,
                                                M1.TeacherID ,
                                                M1.ParentID  ,
                                                M1.StudentID 
                                            from 
                                                 comm_ConversationsMaster m1 
                                            inner join 
                                                comm_Conversations m2 on m1.ID =M2.MasterID
                                            inner join 
                                                comm_ConversationDetails M3 ON M2.ID = M3.MasterID 
                                            WHERE 
                                                M3.ID = @ConversationDetailsID
                                        ";

                    //Initialize the Sql command with a query and a connection string
                    cmd = new SqlCommand(queryString, con);
                    //Pass the query paraser to the mysql command
                    cmd.Parameters.Add(new SqlParameter("@ConversationDetailsID", ConversationDetailsID));
                    //Open the connection
                    con.Open();
                    // Unlike the other readers here, this one opens the connection after building
                    // the command; the order does not matter as long as Open comes before
                    // ExecuteReader.
                    reader = cmd.ExecuteReader();

                    // Iterate over all the records


                    while (reader.Read())
                    {
                        // A new dictionary is made for each row, so only the last row read would
                        // remain. Under TOP 1 there is at most one row.
                        dic = new Dictionary<string, object>();

                        // Iterate over the columns in the record
                        for (int x = 0; x < reader.FieldCount; x++) dic[reader.GetName(x)] = reader.GetValue(x);

                    }
                    reader.Close();
                    con.Close();
                }
                // Result is a single object keyed by the column aliases, not a list.
                Res.Result = dic;
            }
            catch (Exception ex)
            {

                // Error code for this lookup.
                Utils.handleException(ex, "3-dl_getConversationInfo-001", Res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(Res);
        }





        #region V4 Version

        #region Resources

        /// <summary>
        /// Returns resource rows either for one resource ID or for the combination of subject,
        /// class, section, school and semester, choosing the view and ownership filter by the
        /// current user's type.
        /// </summary>
        public Stream resources_garnevoGetClassResources(string args)
        {
            //Build the response class
            Response Res = new Response();

            //Initialize the return 
            Dictionary<string, object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                // The user type is taken from the current session through Utils, not from the
                // arguments. A caller cannot switch branches by changing the JSON.
                int currentUserType = Utils.getCurrentGarnevoUserType();
                Dictionary<string, object> Arg = Utils.parseObject(args);
                List<object> lst = new List<object>();

                //Connect to the database
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    //Open the connection
                    conn.Open();

                    cmd = new SqlCommand();

                    string queryString = "";

                    // User type 1 reads web_vwResources_Coordinator and is limited to rows whose
                    // UserID is the current user. Every other type reads web_vwResources filtered
                    // by the TeacherID argument.
                    if (currentUserType.Equals(1))
                    {
                        // The ID and the tuple match are grouped inside parentheses, so the UserID
                        // condition applies to both. Even a row requested directly by ResourceID
                        // must belong to the current user, and only tuple matches need Status = 1.
                        queryString = "SELECT * FROM web_vwResources_Coordinator WHERE (ID = @ResourceID OR (SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = 1)) AND UserID = @UserID ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    }
                    else
                    {
                        // With no outer parentheses, a row whose ID equals @ResourceID is returned
                        // whatever its teacher, status or class. The Status = 1 and TeacherID
                        // checks apply only to the tuple match.
                        queryString = "SELECT * FROM web_vwResources WHERE ID = @ResourceID OR (TeacherID = @TeacherID AND SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = 1) ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Arg, "TeacherID", 0)));
                    }

                    //Initialize the Sql command with a query and a connection string
                    cmd.CommandText = queryString;
                    cmd.Connection = conn;
                    // These shared parameters are added after the branch-specific one. Order is
                    // irrelevant for a text command because SQL Server binds parameters by name.
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(Arg, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Arg, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Arg, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Arg, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(Arg, "SubjectID", 0)));
                    // ResourceID defaults to 0 when omitted, which leaves the tuple condition to
                    // select the rows.
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(Arg, "ResourceID", 0)));

                    // Execute Query
                    reader = cmd.ExecuteReader();

                    // HasRows is checked before the loop so the no-rows case can be handled
                    // separately.
                    if (reader.HasRows)
                    {
                        // Iterate over the rows
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            // Iterate over the columns in the record
                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                object val = reader.GetValue(x);
                                // DateTime values are turned into text with seconds; all other
                                // values keep their database type.
                                if (val.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    // Same layout as the subject list but with seconds, for
                                    // example 14:07:33 as the time part.
                                    val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
                                }
                                dic[reader.GetName(x)] = val;
                            }
                            // Add the row to the list
                            lst.Add(dic);
                        }
                    }
                    else
                    {
                        Res.Result = "-404";
                    }

                    // Close the reader
                    reader.Close();

                    // Close the connection
                    conn.Close();

                    Res.Result = lst;
                }
            }
            catch (Exception ex)
            {
                // Error code for the class resource list.
                Utils.handleException(ex, "3-res-001001", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(Res);
        }

        /// <summary>
        /// Returns the attachment rows of one resource, newest ID first.
        /// </summary>
        public Stream resources_garnevoGetResourceAttachments(string args)
        {
            //Build the response class
            Response Res = new Response();

            //Initialize the return 
            Dictionary<string, object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> Arg = Utils.parseObject(args);
                List<object> lst = new List<object>();

                //Connect to the database
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    //Open the connection
                    conn.Open();

                    //Initialize the Sql command with a query and a connection string
                    cmd = new SqlCommand("SELECT * FROM ResourceAttachments WHERE ResourceID = @ResourceID ORDER BY ID DESC", conn);
                    // Without a ResourceID argument, the query asks for attachments of resource 0.
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(Arg, "ResourceID", 0)));

                    // Execute Query
                    reader = cmd.ExecuteReader();

                    // Rows are projected into four fixed keys, so extra columns in
                    // ResourceAttachments are not sent.
                    if (reader.HasRows)
                    {
                        // Iterate over the rows
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            // Nulls become 0 or an empty string through the jsonObj defaults
                            // instead of reaching the JSON.
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["ResourceID"] = jsonObj.jsonObj.getInt(reader, "ResourceID", 0);
                            dic["Attachment"] = jsonObj.jsonObj.getString(reader, "Attachment", "");
                            dic["AttachmentPath"] = jsonObj.jsonObj.getString(reader, "AttachmentPath", "");
                            // Add the row to the list
                            lst.Add(dic);
                        }
                    }
                    else
                    {
                        Res.Result = "-404";
                    }
                    // Close the reader
                    reader.Close();
                    // Close the connection
                    conn.Close();


                    Res.Result = lst;
                }
            }
            catch (Exception ex)
            {
                // Error code for the attachment list.
                Utils.handleException(ex, "3-res-001002", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(Res);
        }

        /// <summary>
        /// Reads the activity log of a resource from a stored procedure and returns every column it
        /// yields, with DateTime values turned into text.
        /// </summary>
        public Stream resources_garnevoGetResourceActivityLog(string args)
        {
            //Build the response class
            Response Res = new Response();

            //Initialize the return 
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> Arg = Utils.parseObject(args);
                //Connect to the database
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    //Open the connection
                    conn.Open();

                    //Initialize the Sql command with a query and a connection string
                    cmd = new SqlCommand("garnevo_res_GetResourceActivityLog", conn);
                    // Runs the name as a stored procedure, so the parameter names below must match
                    // the procedure's declared parameters.
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // All four filters default to 0 when missing from the arguments. What 0 means
                    // to the procedure is decided inside it.
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(Arg, "ResourceID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Arg, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Arg, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Arg, "SectionID", 0)));

                    // Execute Query
                    reader = cmd.ExecuteReader();

                    // The rows are copied column by column, so the JSON keys follow whatever
                    // column names the procedure returns.
                    if (reader.HasRows)
                    {
                        // Iterate over the rows
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, object>();
                            // Iterate over the columns in the record
                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                object val = reader.GetValue(x);
                                if (val.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    // Same format as the resource list: day/month/year with a
                                    // 24-hour time including seconds.
                                    val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
                                }
                                dic[reader.GetName(x)] = val;
                            }
                            // Add the row to the list
                            lst.Add(dic);
                        }
                    }
                    else
                    {
                        Res.Result = "-404";
                    }
                    // Close the reader
                    reader.Close();
                    // Close the connection
                    conn.Close();

                    // Result holds the rows in the order the procedure returned them; no sorting
                    // is done here.
                    Res.Result = lst;
                }
            }
            catch (Exception ex)
            {
                // Error code for the activity log.
                Utils.handleException(ex, "3-res-001003", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            // Every path ends here, returning either the rows or the error details recorded by
            // handleException.
            return Utils.json(Res);
        }

        #endregion
        #endregion
    }
}
