/*
 * Implements web service operations for teacher, parent and student communication. They cover
 * conversation badge counts, announcement messages (list, attachments, save with uploads, seen
 * list, update, delete), parents for new conversations, and the subjects a teacher has rights to.
 * Except for the test endpoint, each operation reads JSON input, either from its args string or
 * from the "params" form field for save and update. It then opens a connection from CONN_MAIN,
 * runs one parameterised query or stored procedure, and returns Utils.json of a Response holding
 * rows, a scalar or an error. Each of these methods catches exceptions and hands them to
 * Utils.handleException with its own code string. The methods share no state beyond the connection
 * name and the current HTTP request, so their call order does not matter.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel.Activation;
using System.Data.SqlClient;
using System.IO;
using System.Data;
using System.Runtime.CompilerServices;

namespace WCF.Service
{

    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Returns how many of one teacher's conversations await the teacher's attention, split
        /// into student and parent counts, as StudentBadges and ParentBadges inside the response.
        /// </summary>
        public Stream comm_garnevo_getConversationBadges(string args)
        {
            Response response = new Response();
            // Connection, command and reader are declared before the try so the finally block can
            // pass whatever was created to Utils.disposeSQL, even when an exception stops the
            // method partway.
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> out_ = new Dictionary<string, object>();
            try
            {
                // args is JSON text; Utils.parseObject turns it into the key/value map that the
                // jsonObj lookups below read by key.
                Dictionary<string, object> param = Utils.parseObject(args);

                // The using block disposes the connection at its end; assigning it to the outer
                // variable also lets the finally block reach it.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // A conversation row counts toward at most one badge. Student: StudentID
                    // nonzero, NotifyTeacher 1, IsParentMessage 0. Parent: ParentID nonzero,
                    // NotifyTeacher 1, IsParentMessage 1. Example: StudentID 7, ParentID 3,
                    // NotifyTeacher 1, IsParentMessage 0 adds 1 to StudentBadges and 0 to
                    // ParentBadges; any row with NotifyTeacher 0 adds to neither.
                    cmd = new SqlCommand("SELECT SUM(CASE WHEN StudentID <> 0 AND NotifyTeacher = 1 AND IsParentMessage = 0 THEN 1 ELSE 0 END) AS StudentBadges, SUM(CASE WHEN ParentID <> 0 AND NotifyTeacher = 1 AND IsParentMessage = 1 THEN 1 ELSE 0 END) AS ParentBadges FROM comm_ConversationsMaster WHERE TeacherID = @TeacherID", conn);

                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();
                    // An aggregate without GROUP BY yields exactly one row, so this loop runs
                    // once; when the teacher has no conversations at all, both sums come back NULL
                    // rather than 0.
                    while (reader.Read())
                    {
                        out_["StudentBadges"] = jsonObj.jsonObj.getInt(reader, "StudentBadges", 0);
                        out_["ParentBadges"] = jsonObj.jsonObj.getInt(reader, "ParentBadges", 0);
                    }
                    reader.Close();

                    conn.Close();
                }

                // The result is set only when the query succeeded; on an exception the catch block
                // decides what the response carries.
                response.Result = out_;
            }
            catch (Exception e)
            {
                // The code string identifies this method in whatever Utils.handleException records
                // or returns.
                Utils.handleException(e, "1-communication-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Runs the stored procedure that updates badge state for one conversation; the three From
        /// flags tell it which side the action comes from, and the current user is sent alongside.
        /// </summary>
        public Stream comm_garnevo_updateConversationBadge(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> out_ = new Dictionary<string, object>();
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_comm_UpdateConversationBadge", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(param, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(param, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(param, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(param, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(param, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(param, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // ExecuteScalar gives the first column of the first row, which is turned to
                    // text and parsed; a non-numeric value makes int.Parse throw and no result
                    // makes ToString throw, both ending in the catch block.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());

                    // A negative result is treated as a procedure error code and copied into
                    // ErrorNumber with a fixed message; zero and above count as success and are
                    // returned as the result.
                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not update badge";
                    }
                    else
                    {
                        response.Result = res;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001003", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists messages for one user through web_GetMessages, filtered by subject and message
        /// type, returning every column of every row.
        /// </summary>
        public Stream comm_garnevo_getAnnouncements(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> out_ = new List<object>();
            Dictionary<string, object> row = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(param, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", jsonObj.jsonObj.getInt(param, "MessageType", 0)));

                    // A timeout of 0 lets the command run with no time limit instead of the
                    // ADO.NET default of 30 seconds.
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        // Columns are copied under their own names; if the result set repeats a
                        // name, the later column's value overwrites the earlier one.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        // Title is added as a text copy of the Message column, so the result set
                        // must contain Message or the indexer throws; a DBNull message becomes an
                        // empty string.
                        row["Title"] = reader["Message"].ToString();
                        out_.Add(row);
                    }

                    reader.Close();

                    conn.Close();
                }

                response.Result = out_;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the attachment rows of one message, matched on InboxID and excluding rows
        /// flagged IsDeleted, with all table columns copied as they are.
        /// </summary>
        public Stream comm_garnevo_getAnnouncementAttachments(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> out_ = new List<object>();
            Dictionary<string, object> row = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("SELECT * FROM InboxAttachments WHERE InboxID = @ID AND IsDeleted = 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));

                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        out_.Add(row);
                    }

                    reader.Close();

                    conn.Close();
                }

                response.Result = out_;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-002004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Takes no argument: it reads a multipart form, with the message fields as a JSON string
        /// in the "params" field and any attachments as posted files.
        /// </summary>
        public Stream comm_garnevo_saveAnnouncement()
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlCommand cmdDevices = null;
            SqlDataReader reader = null;
            try
            {
                int garnevoUserType = Utils.getCurrentGarnevoUserType(); //1 : Teacher

                Dictionary<string, object> param = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                HttpFileCollection files = HttpContext.Current.Request.Files;
                string allAttachmentNames = "";
                Dictionary<string, string> move = new Dictionary<string, string>();
                // Each upload is first written to a dated folder under tmp and moved to the
                // matching dated folder under Uploads only after the database accepts the message.
                if (files != null && files.Count > 0)
                {
                    for (int temp = 0; temp < files.Count; temp++)
                    {
                        HttpPostedFile fileItem = files[temp];
                        // Both folders are recomputed and created when missing for every file,
                        // using the current day as the folder name.
                        string UploadFinalPath = Path.Combine(Utils.getWCFPath("Uploads", null), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(UploadFinalPath))
                        {
                            Directory.CreateDirectory(UploadFinalPath);
                        }

                        string TempUploadPath = Path.Combine(Utils.getWCFPath("tmp", null), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(TempUploadPath))
                        {
                            Directory.CreateDirectory(TempUploadPath);
                        }

                        // The extension is everything from the last dot, e.g. "notes.v2.pdf" gives
                        // ".pdf", and a name with no dot gives an empty extension; an extension
                        // flagged by Utils.isServerScript aborts the whole request before any
                        // database call.
                        int dotIndex = fileItem.FileName.LastIndexOf(".");
                        string ext = dotIndex >= 0 ? fileItem.FileName.Substring(dotIndex) : "";
                        if (Utils.isServerScript(ext))
                        {
                            throw new Exception("File type is not allowed: " + fileItem.FileName);
                        }
                        // The stored name is the current time down to ten-thousandths of a second
                        // plus the original extension; the original file name survives only in the
                        // attachment list.
                        string uniqueFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;

                        // This web-relative path, not the disk path, is what the database
                        // receives.
                        string UploadFileName = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + uniqueFileName;

                        UploadFinalPath = Path.Combine(UploadFinalPath, uniqueFileName);
                        TempUploadPath = Path.Combine(TempUploadPath, uniqueFileName);
                        // The upload is written to the temporary path, and Utils.ResizeFile is
                        // then called on that temporary copy with 768 before the file is listed.
                        fileItem.SaveAs(TempUploadPath);

                        Utils.ResizeFile(TempUploadPath, 768);
                        // The attachment list is a string of "originalName,webPath;" pairs, so
                        // commas and semicolons are stripped from the original name to keep the
                        // separators unambiguous. Example: "a.png" then "b;c.pdf" give
                        // "a.png,/Uploads/InboxUploads/<day>/<stamp1>.png;bc.pdf,/Uploads/InboxUploads/<day>/<stamp2>.pdf;".
                        allAttachmentNames += fileItem.FileName.Replace(",", "").Replace(";", "") + "," + UploadFileName + ";";
                        // Dictionary.Add throws on a duplicate key, so two files ending up with
                        // the same temporary path would fail the request here.
                        move.Add(TempUploadPath, UploadFinalPath);
                        // Pausing at least a millisecond lets the clock move on, so the next
                        // file's timestamp-based name differs from this one.
                        System.Threading.Thread.Sleep(1);

                    }
                }

                string filePath = "";
                // A non-empty ImageURL string is handed to Utils.SaveByteArrayAsImage with a main
                // path and a Thumbnails path under PushPhotos; only the web-relative
                // "/PushPhotos/<stamp>.png" is stored, and an empty ImageURL leaves filePath
                // empty.
                if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(param, "ImageURL", "")))
                {
                    string id = DateTime.Now.ToString("yyyyMMddhhmmssffff");
                    string imageURL = id + ".png";
                    string URLPath = Path.Combine(Utils.getWCFPath("PushPhotos",null), imageURL);
                    string URLPathT = Path.Combine(Utils.getWCFPath("PushPhotos", null), "Thumbnails", imageURL);
                    filePath = "/PushPhotos/" + imageURL;

                    bool isImageSaved = Utils.SaveByteArrayAsImage(URLPath, URLPathT, jsonObj.jsonObj.getString(param, "ImageURL", ""));
                    if (!isImageSaved)
                    {
                        // Throwing here skips the database save, so no message is created when the
                        // image cannot be written.
                        throw new Exception("Notification Image could not be saved!");
                    }
                }

                Dictionary<string, object> parameters = SystemParameters.GetInstance().GetSystemParameters();
                bool Approved = false;
                // With the EnableMessageApproval system parameter on, only user type 1 is saved as
                // approved, e.g. type 2 gives Approved false; with it off, every message is saved
                // as approved.
                if (jsonObj.jsonObj.getBool(parameters, "EnableMessageApproval", false))
                {
                    Approved = garnevoUserType.Equals(1);
                }
                else
                {
                    Approved = true;
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Save_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(param, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(param, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(param, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", filePath));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(param, "Religion", 0)));
                    // Gender falls back to -1, unlike the 0 used for the other numeric fields.
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(param, "Gender", -1)));
                    // Several JSON keys differ from the procedure parameter names (SchoolIDs feeds
                    // @SchoolsIDs, ParentIDs feeds @ParentsID, StudentIDs feeds @StudentsID), so
                    // renaming either side must keep this mapping.
                    cmd.Parameters.Add(new SqlParameter("@SchoolsIDs", jsonObj.jsonObj.getString(param, "SchoolIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@KeystagesIDs", jsonObj.jsonObj.getString(param, "KeystageIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassesIDs", jsonObj.jsonObj.getString(param, "ClassIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionsIDs", jsonObj.jsonObj.getString(param, "SectionIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ParentsID", jsonObj.jsonObj.getString(param, "ParentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentsID", jsonObj.jsonObj.getString(param, "StudentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsSchoolMessage", jsonObj.jsonObj.getBool(param, "IsSchoolMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsKeystageMessage", jsonObj.jsonObj.getBool(param, "IsKeystageMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsClassMessage", jsonObj.jsonObj.getBool(param, "IsClassMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsSectionMessage", jsonObj.jsonObj.getBool(param, "IsSectionMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsParentMessage", jsonObj.jsonObj.getBool(param, "IsParentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsStudentMessage", jsonObj.jsonObj.getBool(param, "IsStudentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", allAttachmentNames));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));

                    cmd.Parameters.Add(new SqlParameter("@Approved", Approved));
                    cmd.Parameters.Add(new SqlParameter("@ShowForStudents", jsonObj.jsonObj.getBool(param, "ShowForStudents", false)));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // The computer name is always sent as an empty string, here and in the delete
                    // and update calls.
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(param, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectsIDs", jsonObj.jsonObj.getString(param, "SubjectsIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", jsonObj.jsonObj.getBool(param, "IsCustomStudentSubjectMessage", false)));

                    int res = int.Parse(cmd.ExecuteScalar().ToString());

                    // Here any result below 1 is an error, so 0 counts as a failed save, unlike
                    // the other procedures in this file where only negative values fail; a
                    // positive result is returned to the caller.
                    if (res < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not save message";
                    }
                    else
                    {
                        response.Result = res;
                    }

                    conn.Close();
                }

                // Files are moved into Uploads only when the save succeeded; any failure while
                // moving is swallowed, so the response still reports success and unmoved files
                // stay under tmp.
                if (!response.Error)
                {
                    try
                    {
                        foreach (var item in move.Keys)
                        {
                            File.Move(item, move[item]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
                Utils.disposeSQL(conn, cmdDevices, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the rows of web_get_Messages_SeenList for one message ID, with every column
        /// copied as it is.
        /// </summary>
        public Stream comm_garnevo_getAnnouncementSeenList(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> out_ = new List<object>();
            Dictionary<string, object> row = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_get_Messages_SeenList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));

                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        out_.Add(row);
                    }

                    reader.Close();

                    conn.Close();
                }

                response.Result = out_;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001006", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Deletes one message by ID through web_Delete_Messages, passing the current user and an
        /// empty computer name.
        /// </summary>
        public Stream comm_garnevo_deleteAnnouncement(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The connection opens only after the command is fully built and closes right
                    // after the scalar is read, before the result is checked.
                    conn.Open();
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Same convention as the badge update: a negative number is a failure stored
                    // in ErrorNumber, anything else is success.
                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not delete message";
                    }
                    else
                    {
                        response.Result = res;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001007", response);
            }
            finally
            {
                // No reader is used here, so null goes in its place.
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Like the save method, this reads its input from the "params" form field rather than an
        /// argument, but handles no posted files; attachments can only be removed, through the
        /// DeletedAttachments string passed unchanged to web_Update_Messages.
        /// </summary>
        public Stream comm_garnevo_updateAnnouncement()
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(param, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(param, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(param, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(param, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not update message";
                    }
                    else
                    {
                        response.Result = res;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001008", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists rows of a view for one user, ordered by student name, with every DateTime value
        /// turned into text.
        /// </summary>
        public Stream comm_garnevo_getNewConversationParents(string args)
        {
            Response response = new Response();
            List<object> out_ = new List<object>();
            Dictionary<string, object> row = null;

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_NewConversations_Parents WHERE UserID = @UserID ORDER BY StudentName", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));

                    conn.Open();
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            // Only actual DateTime values are converted; DBNull and other types
                            // pass through unchanged. The format is day/month/year with a 24-hour
                            // clock, and each "/" becomes the current culture's date separator.
                            if (val.GetType().Equals(typeof(DateTime)))
                            {
                                val = String.Format("{0:dd/MM/yyyy HH:mm}", val);
                            }
                            row[reader.GetName(i)] = val;
                        }
                        out_.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                response.Result = out_;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001009", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the distinct subjects a teacher has rights to in one school, class and section;
        /// the teacher is matched through Users.TeacherID because Teacher_Rights rows join to users
        /// by UserID.
        /// </summary>
        public Stream comm_garnevo_getSubjectsList(string args)
        {
            Response response = new Response();
            List<object> out_ = new List<object>();
            Dictionary<string, object> row = null;

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // DISTINCT collapses repeats when the teacher holds several rights rows for
                    // the same subject, and all four filters must match for a row to appear.
                    cmd = new SqlCommand("SELECT DISTINCT sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName FROM Teacher_Rights tr INNER JOIN Subjects sub ON tr.SubjectMID = sub.ID INNER JOIN Users u ON tr.UserID = u.ID WHERE u.TeacherID = @TeacherID AND tr.SchoolID = @SchoolID AND tr.ClassID = @ClassID AND tr.MainSectionID = @SectionID", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));

                    conn.Open();
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            if (val.GetType().Equals(typeof(DateTime)))
                            {
                                val = String.Format("{0:dd/MM/yyyy HH:mm}", val);
                            }
                            row[reader.GetName(i)] = val;
                        }
                        out_.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                response.Result = out_;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001010", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns two upload-folder paths, one from Utils.getWCFPath and one built from
        /// Utils.getRootDirectory, as a bare dictionary without the Response wrapper or error
        /// handling, so any exception here escapes to the service host.
        /// </summary>
        public Stream comm_garnevo_test()
        {
            return Utils.json(new Dictionary<string, object>() {
                { "MapPath", Utils.getWCFPath("Uploads", null) },
                { "Root", Path.Combine(Utils.getRootDirectory(), "Uploads") }
            });
        }

    }
}
