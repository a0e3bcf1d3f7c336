/*
 * Serves the announcement and conversation endpoints of the teacher service. Each read endpoint
 * parses a JSON argument string and runs a stored procedure, fixed SQL or a view query on the main
 * connection. It copies every result row into a column-name dictionary and returns the list in a
 * Response serialized by Utils.json. The save, update and delete endpoints pass form or argument
 * fields to stored procedures and turn the scalar they return into either the result or an error
 * number. Saving also stages attachment files in a dated tmp folder, moves them into Uploads only
 * after the database save succeeds, and may start background Firebase notifications. Exceptions in
 * each endpoint go to Utils.handleException with an endpoint-specific code, so callers get a JSON
 * response rather than a fault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using System.Threading;
using WCF.Service.jsonObj;
using System.Net.Mail;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /// <summary>
        /// Returns the announcements that web_GetMessages selects for the UserID, SubjectID and
        /// MessageType keys in args. Each row keeps all its columns and gets an extra Title key
        /// copied from Message.
        /// </summary>
        public Stream comm_garnevo_getAnnouncements(string args)
        {
            Response resp = new Response();
            // Declared outside the try so the finally block can pass them to Utils.disposeSQL even
            // when an exception happens before they are assigned, in which case they are still
            // null.
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;

            try
            {
                // args is a JSON object string; values are read from the parsed dictionary through
                // jsonObj, with the fallback given as the last argument.
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // UserID is sent as text while the two filters are integers; both integer
                    // filters fall back to 0 when their key is absent.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", jsonObj.jsonObj.getInt(d, "MessageType", 0)));
                    // A CommandTimeout of 0 lets the procedure run with no ADO.NET time limit.
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Each column is stored under its reader name, and NULL columns arrive
                            // as DBNull. If two columns share a name, the later one overwrites the
                            // earlier.
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        // Title is always set from Message, overwriting any Title column the
                        // procedure returned. The reader's name lookup falls back to a
                        // case-insensitive match, and a NULL Message yields an empty string
                        // because DBNull.ToString returns an empty string.
                        dic["Title"] = reader["Message"].ToString();
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                // Result is set only after the reader has been fully consumed; if an exception
                // occurs partway, the rows already read are discarded.
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001004", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
        }
        /// <summary>
        /// Returns approved, active school-wide announcements, newest id first, using fixed SQL.
        /// The query takes no parameters, so the list does not depend on args.
        /// </summary>
        public Stream comm_garnevo_get_parent_Announcements(string args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    // CONVERT style 103 renders dates as dd/mm/yyyy text. The WHERE clause
                    // requires isschoolmessage = 1, so the first branch of the Type CASE always
                    // matches and Type is 'School Message' for every row; SeenCount is a constant
                    // 0. GenderName maps 0 to Female, 1 to Male and anything else, including NULL,
                    // to All. ReligionName looks up the religion row only when religion > 0, and
                    // yields NULL if no row has that id.
                    string sql = @"SELECT DISTINCT iscustomstudentsubjectmessage,
                                                        issubjectmessage,
                                                        S.aname                                SubjectAName,
                                                        S.ename                                SubjectEName,
                                                        m.id,
                                                        message,
                                                        description,
                                                        CONVERT(VARCHAR(11), date, 103)        Date,
                                                        imageurl,
                                                        m.schoolsids,
                                                        keystagesids,
                                                        classesids,
                                                        sectionsids,
                                                        parentsid,
                                                        isschoolmessage,
                                                        iskeystagemessage,
                                                        isclassmessage,
                                                        issectionmessage,
                                                        isparentmessage,
                                                        noofdevices,
                                                        M.isactive,
                                                        descriptiontohtml,
                                                        M.teacherid,
                                                        CONVERT(VARCHAR(11), m.entrydate, 103) EntryDate,
                                                        m.entryuser,
                                                        CONVERT(VARCHAR(11), m.editdate, 103)  EditDate,
                                                        m.edituser,
                                                        approved,
                                                        schoolsnames,
                                                        keystagesnames,
                                                        classesnames,
                                                        sectionsnames,
                                                        parentsnames,
                                                        showforstudents,
                                                        isstudentread,
                                                        studentsid,
                                                        isstudentmessage,
                                                        studentsnames,
                                                        religion,
                                                        gender,
                                                        T.Code                                 AS TeacherCode,
                                                        T.Name                             AS TeacherName,
                                                        T.EngName                          AS TeacherEName,
                                                        Replace(schoolsnames, ',', '<br />')   SchoolsNamesHTML,
                                                        CASE
                                                          WHEN gender = 0 THEN 'Female'
                                                          WHEN gender = 1 THEN 'Male'
                                                          ELSE 'All'
                                                        END                                    GenderName,
                                                        CASE
                                                          WHEN religion > 0 THEN (SELECT TOP 1 NAME
                                                                                  FROM   religion
                                                                                  WHERE  id = m.religion)
                                                          ELSE 'All'
                                                        END                                    ReligionName,
                                                        CASE
                                                          WHEN isschoolmessage = 1 THEN 'School Message'
                                                          WHEN iskeystagemessage = 1 THEN 'Keystage Message'
                                                          WHEN isclassmessage = 1 THEN 'Class Message'
                                                          WHEN issectionmessage = 1 THEN 'Section Message'
                                                          WHEN isparentmessage = 1 THEN 'Parent Message'
                                                          WHEN isstudentmessage = 1 THEN 'Student Message'
                                                          WHEN issubjectmessage = 1 THEN 'Subject Message'
                                                          WHEN iscustomstudentsubjectmessage = 1 THEN
                                                          'Custom Student Subject Message'
                                                          ELSE ''
                                                        END                                    AS [Type],
                                                        0                                   SeenCount
                                        FROM   messages m
                                               LEFT OUTER JOIN subjects S
                                                            ON m.subjectid = S.id
                                               LEFT OUTER JOIN Teachers T
                                                            ON m.Teacherid = T.ID
                                        WHERE  Isnull(isschoolmessage, 0) = 1 and isnull(Approved,0)=1 and isnull(IsActive,0)=1
                                        ORDER  BY m.id DESC 
                                        ";

                    // The LEFT OUTER JOINs keep messages whose subject or teacher row is missing,
                    // with those name columns returned as DBNull; DISTINCT collapses rows that
                    // match in every selected column.
                    conn.Open();
                    cmd = new SqlCommand(sql, conn);                    
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        // As in comm_garnevo_getAnnouncements, Title mirrors the Message column,
                        // so rows from both endpoints carry the same key.
                        dic["Title"] = reader["Message"].ToString();
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-comm_garnevo_get_parent_Announcements-001", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
        }
        /// <summary>
        /// Lists the InboxAttachments rows for the announcement id in key ID that have IsDeleted =
        /// 0; a missing ID queries InboxID = 0. The id is bound as a parameter, so its value never
        /// alters the SQL text.
        /// </summary>
        public Stream comm_garnevo_getAnnouncementAttachments(string args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT * FROM InboxAttachments WHERE InboxID = @ID AND IsDeleted = 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        // Unlike the announcement readers, attachment rows get no Title key; every
                        // column is returned as read.
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-002004", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
        }
        /// <summary>
        /// Creates an announcement from a multipart form: the JSON fields come from the form value
        /// 'params' and the files from Request.Files, not from a method argument. The steps run in
        /// order: stage attachment files, save the optional notification image, decide approval,
        /// call web_Save_Messages, start notifications, then move the staged files into place.
        /// </summary>
        public Stream comm_garnevo_saveAnnouncement()
        {
            // s is passed unchanged to both notification helpers.
            string s = "";
            Response resp = new Response();
            SqlConnection conn = null, connPush = null;
            SqlDataReader reader = null, readerPush = null;
            SqlCommand cmd = null, cmdPush = null, cmdDevices = null;
            // Maps each staged temp path to its final Uploads path; both attachment loops fill it
            // and the final move step consumes it. A repeated temp path makes Add throw, which
            // aborts the save through the outer catch.
            Dictionary<string, string> moveDic = new Dictionary<string, string>();
            try
            {
                Dictionary<string, object> d = Utils.parseObject(HttpContext.Current.Request.Form.getString("params", "{}"));
                HttpFileCollection hfc = HttpContext.Current.Request.Files;
                
                // Built as 'name,apiPath;' entries, one per attachment, and passed to the
                // procedure as a single string.
                string attachments = "";
                int originalMessageID = d.getInt("OriginalMessageID", 0);
                string originalAttachments = d.getString("OriginalMessageAttachments", "");
                // When OriginalMessageID is non-zero, the attachments of that message arrive in
                // the same 'name,path;' format, and each file is duplicated under a new name.
                if (!originalMessageID.Equals(0))
                {
                    foreach (string attachment in originalAttachments.Split(';'))
                    {
                        // Split leaves an empty entry after the trailing ';', which this check
                        // skips. An entry with no comma makes Split(',')[1] throw
                        // IndexOutOfRangeException, which ends the request in the outer catch.
                        if (!attachment.Trim().Equals(""))
                        {
                            string fileName = attachment.Split(',')[0];
                            string sourcePath = Utils.getWCFPath(attachment.Split(',')[1]);
                            // A source file may be copied only if its resolved path falls inside
                            // the Uploads folder. Any other path aborts the whole save here,
                            // before the database is touched.
                            if (!isPathInsideFolder(sourcePath, Utils.getWCFPath("Uploads")))
                            {
                                throw new Exception("Original attachment could not be found!");
                            }
                            // The final and staging folders share the InboxUploads/<yyyy-MM-dd>
                            // layout, one folder per day, and each is created on demand.
                            string savePath = Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                            string tmpPath = Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                            if (!Directory.Exists(savePath)) Directory.CreateDirectory(savePath);
                            if (!Directory.Exists(tmpPath)) Directory.CreateDirectory(tmpPath);

                            // The extension includes the dot, so 'report.final.pdf' gives '.pdf'.
                            // A name without a dot makes LastIndexOf return -1, and Substring then
                            // throws, failing the request.
                            string ext = fileName.Substring(fileName.LastIndexOf("."));
                            // An extension flagged by Utils.isServerScript stops the whole request
                            // rather than skipping only that file.
                            if (Utils.isServerScript(ext))
                            {
                                throw new Exception("File type is not allowed!");
                            }
                            // The stored name is the current time down to ten-thousandths of a
                            // second plus the original extension; the user-facing name survives
                            // only in the attachments string.
                            string newName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;
                            // Relative URL saved in the database; it mirrors savePath below the
                            // Uploads folder, so it resolves only once the staged file has been
                            // moved.
                            string fileApiPath = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + newName;
                            savePath = Path.Combine(savePath, newName);
                            tmpPath = Path.Combine(tmpPath, newName);
                            FileInfo sourceFile = new FileInfo(sourcePath);
                            // The copy goes to tmp, not Uploads, so nothing appears in the public
                            // folder if a later step or the database call fails. CopyTo without
                            // overwrite throws if the target name already exists.
                            sourceFile.CopyTo(tmpPath);
                            attachments += fileName + "," + fileApiPath + ";";

                            moveDic.Add(tmpPath, savePath);
                        }
                        // Sleeping at least a millisecond per iteration moves DateTime.Now
                        // forward, so consecutive files get different time-based names instead of
                        // colliding in moveDic or on disk.
                        Thread.Sleep(1);
                    }
                }

                // Newly posted files follow the same staging path as copied ones, with the same
                // extension check and naming.
                if (hfc != null && hfc.Count > 0)
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile file = hfc[i];
                        string savePath = Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(savePath)) Directory.CreateDirectory(savePath);

                        string tmpPath = Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tmpPath)) Directory.CreateDirectory(tmpPath);

                        string ext = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        if (Utils.isServerScript(ext))
                        {
                            throw new Exception("File type is not allowed!");
                        }
                        string newName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;
                        string fileApiPath = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + newName;
                        savePath = Path.Combine(savePath, newName);
                        tmpPath = Path.Combine(tmpPath, newName);
                        // The posted file is written to the tmp path and Utils.ResizeFile is then
                        // called on that copy with 768, so its effect is applied before the file
                        // reaches Uploads.
                        file.SaveAs(tmpPath);
                        Utils.ResizeFile(tmpPath, 768);
                        // Commas and semicolons are stripped from the display name because they
                        // separate fields and entries in the attachments string; for example,
                        // 'a,b;c.pdf' is stored as 'abc.pdf,/Uploads/...;'.
                        attachments += file.FileName.Replace(",", "").Replace(";", "") + "," + fileApiPath + ";";

                        moveDic.Add(tmpPath, savePath);

                        Thread.Sleep(1);
                    }
                }

                string imageUrl = "";

                // The ImageURL field value goes to Utils.SaveByteArrayAsImage together with a
                // full-size path and a thumbnail path. The URL saved with the message is the
                // generated '/PushPhotos/<timestamp>.png', not the field value.
                if (!string.IsNullOrEmpty(d.getString("ImageURL", "")))
                {
                    // The name is timestamp-based, and the .png extension is fixed regardless of
                    // the data supplied.
                    string randomFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    string localSaveFullPath = Path.Combine(Utils.getWCFPath("PushPhotos"), randomFileName);
                    string localthumbnailPath = Path.Combine(Utils.getWCFPath("PushPhotos"),"Thumbnails", randomFileName);
                    imageUrl = "/PushPhotos/" + randomFileName;

                    // A false return aborts before the database call; attachments already staged
                    // in tmp are left there.
                    if(! Utils.SaveByteArrayAsImage(localSaveFullPath, localthumbnailPath , d.getString("ImageURL", ""))) { 
                      throw new Exception("Notification Image could not be saved!");
                    }
                }

                // The system parameters are read once here and used for both the approval switch
                // and the teacher-notification switch.
                Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                // With EnableMessageApproval off, every message is approved at once. With it on,
                // only a user whose Garnevo type is ADMIN gets approval, and any other user's
                // message is saved unapproved.
                bool approved = false;
                if (systemParameters.getBool("EnableMessageApproval", false))
                {
                    approved = Utils.getCurrentGarnevoUserType() == (int)GARNEVO_USER_TYPE.ADMIN;
                }
                else
                {
                    approved = true;
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The JSON keys do not always match the parameter names: SchoolIDs feeds
                    // @SchoolsIDs, KeystageIDs feeds @KeystagesIDs, ClassIDs feeds @ClassesIDs,
                    // SectionIDs feeds @SectionsIDs, ParentIDs feeds @ParentsID and StudentIDs
                    // feeds @StudentsID. Gender defaults to -1, which the parent reader query
                    // shows as All.
                    cmd.Parameters.Add(new SqlParameter("@Message", d.getString("Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", d.getString("Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", d.getString("DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", imageUrl));
                    cmd.Parameters.Add(new SqlParameter("@Religion", d.getInt("Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", d.getInt("Gender", -1)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolsIDs", d.getString("SchoolIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@KeystagesIDs", d.getString("KeystageIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassesIDs", d.getString("ClassIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionsIDs", d.getString("SectionIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ParentsID", d.getString("ParentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentsID", d.getString("StudentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsSchoolMessage", d.getBool("IsSchoolMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsKeystageMessage", d.getBool("IsKeystageMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsClassMessage", d.getBool("IsClassMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsSectionMessage", d.getBool("IsSectionMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsParentMessage", d.getBool("IsParentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsStudentMessage", d.getBool("IsStudentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", d.getInt("TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@ShowForStudents", d.getBool("ShowForStudents", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", d.getInt("SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectsIDs", d.getString("SubjectsIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", d.getBool("IsCustomStudentSubjectMessage", false)));
                    // The first column of the first row is parsed as an int; a null scalar or
                    // non-numeric text throws and is reported by the outer catch.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());

                    // Values below 1, zero included, count as failure and are returned as
                    // ErrorNumber; positive values become the result.
                    if (res < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not save message";
                    }
                    else
                    {
                        resp.Result = res;
                    }
                    // Approved messages trigger the recipient notification on its own thread, so
                    // the response does not wait for it. The catch covers only creating and
                    // starting the thread, not errors raised inside the delegate.
                    if (approved && res > 0)
                    {
                        try
                        {
                            new Thread(delegate () { Utils.sendMessageNotificationFirebase(d, s); }).Start();
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // Unapproved messages use the teacher notification helper instead, and only
                    // when EnableMessageNotifications_Teacher is on; the two branches are
                    // exclusive because they test approved oppositely.
                    if (systemParameters.getBool("EnableMessageNotifications_Teacher", false) && !approved && res > 0)
                    {
                        try
                        {
                            new Thread(delegate () { Utils.sendMessageNotificationTeacherFirebase(d, s); }).Start();
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    conn.Close();
                }
                // Staged files move into Uploads only after a successful save, so a failed save
                // leaves no public files. A failing move is caught here, so the response still
                // reports success, and the moves after it in the loop are skipped.
                if (!resp.Error)
                {
                    try
                    {
                        foreach (string tmp in moveDic.Keys)
                        {
                            File.Move(tmp, moveDic[tmp]);
                        }
                    }
                    catch (Exception move)
                    {

                    }
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001005", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); Utils.disposeSQL(conn, cmdDevices, reader); }
            return Utils.json(resp);
        }
        /// <summary>
        /// Resolves both paths with Path.GetFullPath, which collapses '..' segments, then does a
        /// case-insensitive prefix check. TrimEnd followed by one added separator keeps sibling
        /// folders out: with root 'C:\site\Uploads\', 'C:\site\Uploads\x\a.pdf' passes,
        /// 'C:\site\Uploads2\a.pdf' fails, and 'C:\site\Uploads\..\web.config' becomes
        /// 'C:\site\web.config' and fails. The folder itself, with no file name after it, does not
        /// count as inside.
        /// </summary>
        private static bool isPathInsideFolder(string path, string folder)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the rows of web_get_Messages_SeenList for the announcement in key ID (0 if
        /// missing), each as a column-name dictionary without a Title key.
        /// </summary>
        public Stream comm_garnevo_getAnnouncementSeenList(string args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_get_Messages_SeenList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001006", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
        }
        /// <summary>
        /// Deletes the announcement in key ID through web_Delete_Messages, passing the current
        /// user. Unlike saving, a result of 0 counts as success; only negative scalars become an
        /// error, with that number as ErrorNumber.
        /// </summary>
        public Stream comm_garnevo_deleteAnnouncement(string args)
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", d.getInt("ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The connection is opened only after the command is fully built, and the
                    // using block closes it again if ExecuteScalar or int.Parse throws.
                    conn.Open();
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (res < 0)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not delete message";
                    }
                    else
                    {
                        resp.Result = res;
                    }
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001007", resp); }
            finally { Utils.disposeSQL(conn, cmd, null); }
            return Utils.json(resp);
        }
        /// <summary>
        /// Changes an announcement's Message, Description and DescriptionToHtml by ID, reading the
        /// JSON from the 'params' form field like the save endpoint. DeletedAttachments is passed
        /// to the procedure as text; this call reads no posted files and moves or removes nothing
        /// on disk.
        /// </summary>
        public Stream comm_garnevo_updateAnnouncement()
        {
            Response resp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(HttpContext.Current.Request.Form.getString("params", "{}"));
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", d.getInt("ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", d.getString("Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", d.getString("Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", d.getString("DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", d.getString("DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // Same convention as delete: a negative value means failure, and zero or a
                    // positive value is returned as Result.
                    if (res < 0)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not update message";
                    }
                    else
                    {
                        resp.Result = res;
                    }
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001008", resp); }
            finally { Utils.disposeSQL(conn, cmd, null); }
            return Utils.json(resp);
        }
        
        /// <summary>
        /// Lists rows of the garnevo_comm_vw_NewConversations_Parents view for the given UserID,
        /// ordered by StudentName; an absent UserID queries with an empty string.
        /// </summary>
        public Stream comm_garnevo_getNewConversationParents(string args)
        {
            Response resp = new Response();
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_NewConversations_Parents WHERE UserID = @UserID ORDER BY StudentName", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", d.getString("UserID", "")));
                    conn.Open();
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i=0;i<reader.FieldCount;i++)
                        {
                            object value = reader.GetValue(i);
                            // Only values whose runtime type is DateTime become 'dd/MM/yyyy HH:mm'
                            // text on a 24-hour clock; DBNull and every other type are returned
                            // unchanged. In this custom pattern, '/' and ':' are replaced by the
                            // current culture's date and time separators.
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy HH:mm}", value);
                            }
                            dic[reader.GetName(i)]=value;
                        }
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001009", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
         }
        /// <summary>
        /// Uses the same row shape and DateTime formatting as the new-conversation parent list, but
        /// reads the _AllParents view.
        /// </summary>
        public Stream comm_garnevo_getAllConversationParents(string args)
        {
            Response resp = new Response();
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_NewConversations_AllParents WHERE UserID = @UserID ORDER BY StudentName", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", d.getString("UserID", "")));
                    conn.Open();
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i=0;i<reader.FieldCount;i++)
                        {
                            object value = reader.GetValue(i);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy HH:mm}", value);
                            }
                            dic[reader.GetName(i)]=value;
                        }
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001009", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
         }
        /// <summary>
        /// Returns view rows for UserID ordered by StudentName, with DateTime columns rendered as
        /// 'dd/MM/yyyy HH:mm' text; failures are reported under code 1-communication-001012.
        /// </summary>
        public Stream comm_garnevo_getNewConversationStudents(string args)
        {
            Response resp = new Response();
            List<object> lst = new List<object>();
            Dictionary<string, object> dic = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_NewConversations_Parents WHERE UserID = @UserID ORDER BY StudentName", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", d.getString("UserID", "")));
                    conn.Open();
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i=0;i<reader.FieldCount;i++)
                        {
                            object value = reader.GetValue(i);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = string.Format("{0:dd/MM/yyyy HH:mm}", value);
                            }
                            dic[reader.GetName(i)]=value;
                        }
                        lst.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                resp.Result = lst;
            }
            catch (Exception ex) { Utils.handleException(ex, "1-communication-001012", resp); }
            finally { Utils.disposeSQL(conn, cmd, reader); }
            return Utils.json(resp);
         }
    }
}
