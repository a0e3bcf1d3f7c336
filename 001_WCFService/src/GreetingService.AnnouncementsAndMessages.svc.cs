/*
 * Serves admin endpoints that save, delete and list announcements and inbox messages; each first
 * checks the session with authentication.AuthenticateUser and returns a Response serialized by
 * Utils.json. The two upload-driven save methods read a JSON "params" form field and any posted
 * files. They write each file under a dated tmp folder, pass its name and path to a stored
 * procedure inside one attachments string, and move the files into the dated Uploads folder only
 * when the response carries no error flag. An optional ImageURL value is written through
 * Utils.SaveByteArrayAsImage into PushPhotos with a thumbnail. After saving, badge counters in
 * DeviceTokens are raised and a background thread sends a push to each stored token, logging its
 * own failures because exceptions there never reach the request's catch block. Request-path
 * failures go to Utils.handleException with a per-method code, and Utils.disposeSQL releases
 * connections, commands and readers in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using AdvancedStringBuilder;
using WCF.Service.jsonObj;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GemBox.Document;

namespace WCF.Service
{
    // NOTE: You can use the "Rename" command on the "Refactor" menu to change the class name "GreetingService" in code, svc and config file together.
    // NOTE: In order to launch WCF Test Client for testing this service, please select GreetingService.svc or GreetingService.svc.cs at the Solution Explorer and start debugging.
    public partial class GreetingService : IGreetingService
    {

        /// <summary>
        /// Takes its input from the multipart request rather than a parameter: "params" holds the
        /// JSON arguments and Request.Files holds the attachments. The Notification row is written
        /// only when IsAnnouncement is 1, yet the badge update and the push broadcast run either
        /// way. Result holds the new row ID, or Error with the procedure's value when that ID is
        /// below 1.
        /// </summary>
        public Stream web_admin_saveAnnouncement()
        {
            // Declared outside the try so the finally block can dispose them; reader is also the
            // variable the push thread assigns.
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmdComputers = null, cmdPush = null;
            string query = "";

            Response result = new Response();
            // An empty string is passed to AuthenticateUser; on failure the session error is
            // returned at once, before any form data or file is touched.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(result);
                return Utils.json(result);
            }

            try
            {
                // A missing params field falls back to "{}", so every args lookup below returns
                // its default.
                var args = Utils.parseObject(HttpContext.Current.Request.Form.getString("params", "{}"));

                HttpFileCollection hfc = System.Web.HttpContext.Current.Request.Files;
                string attachments = "";
                // Maps each temporary file path to its final path under Uploads, so the move can
                // wait until the database work is done.
                Dictionary<string, string> attach_dir = new Dictionary<string, string>();

                // With no files posted, attachments stays empty and there is nothing to move
                // later.
                if ((hfc != null) && (hfc.Count > 0)) //File uploaded by the user then save it.
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile hpfFile = hfc[i];

                        // Both the final and the temporary folders are per day (yyyy-MM-dd) and
                        // are created on demand, so the first upload of a day makes them.
                        string path = Path.Combine(Utils.getWCFPath("Uploads"), "AnnouncementUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        string tmp_path = Path.Combine(Utils.getWCFPath("tmp"), "AnnouncementUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tmp_path))
                        {
                            Directory.CreateDirectory(tmp_path);
                        }

                        // The extension is everything from the last dot, e.g. "report.v2.pdf"
                        // gives ".pdf"; a name with no dot makes LastIndexOf return -1 and
                        // Substring throw, which ends the whole request in the outer catch.
                        string file_ext = hpfFile.FileName.Substring(hpfFile.FileName.LastIndexOf("."));
                        // A server-script extension aborts the request; files saved in earlier
                        // iterations stay in tmp because the move step is never reached.
                        if (Utils.isServerScript(file_ext))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        // The name on disk is a timestamp down to ten-thousandths of a second plus
                        // the original extension, so the client's own file name is never used as a
                        // path.
                        string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + file_ext;

                        // db_path is the web-relative form recorded in the attachments string; the
                        // physical file ends up at path once it is moved.
                        string db_path = "/Uploads/AnnouncementUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;
                        path = Path.Combine(path, fileName);
                        tmp_path = Path.Combine(tmp_path, fileName);

                        // The upload is written to tmp first, and Utils.ResizeFile is given 768 as
                        // its size argument; its return value does not change what happens next.
                        hpfFile.SaveAs(tmp_path);
                        if (Utils.ResizeFile(tmp_path, 768))
                        {

                        }
                        else
                        {

                        }

                        // Each attachment appends "originalName,dbPath;" to one string, with
                        // commas and semicolons stripped from the name so those characters stay
                        // usable as separators; "a,b.pdf" becomes
                        // "ab.pdf,/Uploads/AnnouncementUploads/<day>/<stamp>.pdf;".
                        attachments += (hpfFile.FileName).Replace(",", "").Replace(";", "") + "," + db_path +
                                       ";";

                        // Dictionary.Add throws on a duplicate key, so two files given the same
                        // timestamp name would fail the request here.
                        attach_dir.Add(tmp_path, path);
                        // The one-millisecond pause lets the clock move on, so the next file's
                        // timestamp name differs from this one.
                        Thread.Sleep(1);
                    }
                }


                // The ImageURL value is passed to Utils.SaveByteArrayAsImage as the image source;
                // when it is present, a .png and its thumbnail are written to PushPhotos and the
                // stored ImageURL becomes "/PushPhotos/<stamp>.png".
                string img_url = args.getString("ImageURL", "");
                string img_path = "";
                if (!string.IsNullOrEmpty(img_url))
                {
                    string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    img_path = "/PushPhotos/" + fileName;
                    string path = Path.Combine(Utils.getWCFPath("PushPhotos"), fileName);
                    string thumbnail_path = Path.Combine(Utils.getWCFPath("PushPhotos"), "thumbnails", fileName);
                    // A failed image save only sets Error: the announcement is still stored with
                    // img_path pointing at the unsaved file and pushes still go out, but the
                    // attachments are not moved out of tmp.
                    if (!Utils.SaveByteArrayAsImage(path, thumbnail_path, args.getString("ImageURL", "")))
                    {
                        result.Error = true;
                    }
                }

                // Only the value 1 stores a Notification row; any other value goes straight to the
                // badge update.
                int announ = args.getInt("IsAnnouncement", 0);


                int messageID = 0;

                // One connection serves both the stored procedure and the badge UPDATE; the using
                // block closes it even when either of them throws.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    if (announ == 1)
                    {
                        cmdComputers = new SqlCommand("web_Save_Notification", conn);
                        cmdComputers.CommandType = CommandType.StoredProcedure;
                        cmdComputers.Parameters.Add(new SqlParameter("@Message", args.getString("Message", "")));
                        cmdComputers.Parameters.Add(new SqlParameter("@Description", args.getString("Description", "")));
                        cmdComputers.Parameters.Add(new SqlParameter("@DescriptionToHtml", args.getString("DescriptionToHtml", "")));
                        cmdComputers.Parameters.Add(new SqlParameter("@ImageURL", img_path));
                        cmdComputers.Parameters.Add(new SqlParameter("@isPrivate", args.getInt("IsPrivate", 0)));
                        // @Attachments receives the combined string built above, which is empty
                        // when nothing was uploaded.
                        cmdComputers.Parameters.Add(new SqlParameter("@Attachments", attachments));

                        // The procedure's scalar is the new ID; a null scalar or non-numeric text
                        // throws here and is reported through handleException.
                        messageID = int.Parse(cmdComputers.ExecuteScalar().ToString());
                        // A value below 1 is treated as the procedure's error code and copied into
                        // ErrorNumber.
                        if (messageID < 1)
                        {
                            result.Error = true;
                            result.ErrorNumber = messageID;
                            result.Result = "Could not save Announcement";
                        }
                        else
                        {
                            result.Result = messageID;
                        }
                    }


                cmdPush = new SqlCommand();
                // Every device's announcement badge rises by one, or only rows with FatherID above
                // zero when IsPrivate is true; the push thread starts afterwards, so it reads the
                // raised counts.
                query = "UPDATE DeviceTokens SET AnnouncementsBadge = AnnouncementsBadge + 1";
                if (args.getBool("IsPrivate", false))
                {
                    query += " WHERE FatherID > 0";
                }
                cmdPush.CommandText = query;
                cmdPush.Connection = conn;
                cmdPush.ExecuteNonQuery();
                conn.Close();
                }

                // Push delivery runs on a new thread, so the response does not wait for one send
                // per device; this try only covers starting the thread.
                try
                {
                    new Thread(() =>
                    {
                        try
                        {
                        // The thread opens its own connection because the request's connection is
                        // closed by the using block above; CommandBehavior.CloseConnection makes
                        // reader.Close release it.
                        cmdPush = new SqlCommand();
                        query = "SELECT * FROM DeviceTokens";
                        // Same FatherID filter as the UPDATE, so exactly the rows whose badge was
                        // raised get a push.
                        if (args.getBool("IsPrivate", false))
                        {
                            query += " WHERE FatherID > 0";
                        }
                        cmdPush.CommandText = query;
                        cmdPush.Connection = Utils.getConnection(CONN_MAIN);
                        cmdPush.Connection.Open();
                        reader = cmdPush.ExecuteReader(CommandBehavior.CloseConnection);
                        while (reader.Read())
                        {
                            int inboxBadge = reader.getInt("InboxBadge", 0);
                            int annBadge = reader.getInt("AnnouncementsBadge", 0);
                            // The badge shown on the device is the sum of both counters, e.g.
                            // InboxBadge 2 and AnnouncementsBadge 3 give 5.
                            int badge = inboxBadge + annBadge;

                            PushNotification notification = new PushNotification();
                            notification.Title = args.getString("Message", "");
                            notification.Message = args.getString("Description", "");
                            notification.Badge = badge;

                            PushDevice device = new PushDevice();
                            device.Platform = PushDevice.GetPlatform(reader.getString("platform", ""));
                            device.Token = reader.getString("Token", "");

                            // Each device gets its own send, with the environment taken from
                            // SystemParameters.getFirebaseEnv(); a throw here leaves the loop, so
                            // the remaining devices get no push.
                            PushNotifications.GetInstance().SendPushNotificationToDevice(notification, device, SystemParameters.GetInstance().getFirebaseEnv());
                        }

                        reader.Close();
                        }
                        catch (Exception threadEx)
                        {
                            // Only the message text is logged; nothing reaches the client, whose
                            // response is built independently of this thread.
                            Utils.writeToErrorLog(threadEx.Message);
                        }
                    }).Start();
                }
                catch (Exception ex)
                {
                }

                // Attachments leave tmp only when no error was flagged, so a failed save or image
                // write leaves them in the dated tmp folder.
                if (!result.Error)
                {
                    try
                    {
                        foreach (string k in attach_dir.Keys)
                        {
                            // Files move one at a time; an exception stops the loop and is
                            // ignored, so earlier moves stand and the response is unaffected.
                            File.Move(k, attach_dir[k]);
                        }
                    }
                    catch (Exception ex2)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing, upload and SQL failures in the request path all end here with code
                // 1-adm-001001.
                Utils.handleException(ex, "1-adm-001001", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmdComputers, reader);
            }

            return Utils.json(result);
        }


        /// <summary>
        /// Deletes one Notification row by the ID in the JSON Args, then deletes its stored image
        /// file.
        /// </summary>
        public Stream web_admin_deleteAnnouncement(string Args)
        {
            Response result = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(result);
                return Utils.json(result);
            }

            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmdComputers = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    string fileName = "";
                    // The image path is read before the DELETE because the row, and the path with
                    // it, is gone afterwards; ISNULL turns a missing image into an empty string.
                    SqlCommand cmdFile = new SqlCommand("SELECT ISNULL(ImageURL, '') FROM Notifications WHERE ID = @ID", conn);
                    cmdFile.Parameters.Add(new SqlParameter("@ID", args.getInt("ID", 0)));
                    // If the lookup fails, or no row has that ID (ExecuteScalar returns null, so
                    // ToString throws), fileName stays empty and the delete still runs.
                    try
                    {
                        fileName = cmdFile.ExecuteScalar().ToString();
                    }
                    catch (Exception ex)
                    {
                    }

                    cmdComputers = new SqlCommand("DELETE FROM Notifications WHERE ID = @ID", conn);
                    cmdComputers.Parameters.Add(new SqlParameter("@ID", args.getInt("ID", 0)));

                    // ExecuteNonQuery returns the affected row count, so ID here is a count, not
                    // an identifier; 0 for an unknown ID still counts as success.
                    int ID = cmdComputers.ExecuteNonQuery();
                    if (ID < 0)
                    {
                        result.Error = true;
                        result.ErrorNumber = ID;
                        result.Result = "Could not delete announcement";
                    }
                    else
                    {
                        // Result echoes the requested ID rather than anything read back from the
                        // database.
                        result.Result = args.getInt("ID", 0);

                        try
                        {
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                // The stored web path, e.g. "/PushPhotos/<stamp>.png", is resolved
                                // through getWCFPath; a failed file delete is ignored because the
                                // row is already gone.
                                File.Delete(Utils.getWCFPath(fileName));
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Only parsing or SQL failures land here; a failed image lookup or file delete
                // never does, as both are caught above.
                Utils.handleException(ex, "3-gen-005077", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmdComputers, reader);
            }

            return Utils.json(result);
        }

        /// <summary>
        /// Takes JSON Args directly, so it has no attachment handling and sends neither
        /// DescriptionToHtml nor Attachments to web_Save_Notification. It still raises badges and
        /// pushes whatever the value of IsAnnouncement, but it sends through the "default"
        /// PushNotifications instance and environment.
        /// </summary>
        public Stream web_admin_saveAnnouncement2(string Args)
        {
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmdComputers = null, cmdPush = null;
            string query = "";

            Response result = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(result);
                return Utils.json(result);
            }


            try
            {

                Dictionary<string, object> args = Utils.parseObject(Args);

                // Same image handling as the upload variant: a failed save sets Error but stops
                // neither the announcement nor the pushes.
                string img_url = args.getString("ImageURL", "");
                string img_path = "";
                if (!string.IsNullOrEmpty(img_url))
                {
                    string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    img_path = "/PushPhotos/" + fileName;
                    string path = Path.Combine(Utils.getWCFPath("PushPhotos"), fileName);
                    string thumbnail_path = Path.Combine(Utils.getWCFPath("PushPhotos"), "thumbnails", fileName);
                    if (!Utils.SaveByteArrayAsImage(path, thumbnail_path, args.getString("ImageURL", "")))
                    {
                        result.Error = true;
                    }
                }

                int announ = args.getInt("IsAnnouncement", 0);

                // When storing, the connection is opened only around ExecuteScalar and closed
                // again before the result is checked.
                if (announ == 1)
                {
                    using (conn = Utils.getConnection(CONN_MAIN))
                    {
                        cmdComputers = new SqlCommand("web_Save_Notification", conn);
                        cmdComputers.CommandType = CommandType.StoredProcedure;
                        cmdComputers.Parameters.Add(new SqlParameter("@Message", args.getString("Message", "")));
                        cmdComputers.Parameters.Add(new SqlParameter("@Description", args.getString("Description", "")));
                        cmdComputers.Parameters.Add(new SqlParameter("@ImageURL", img_path));
                        cmdComputers.Parameters.Add(new SqlParameter("@isPrivate", args.getInt("IsPrivate", 0)));

                        conn.Open();
                        // A null scalar throws here, which ends the method before the badge update
                        // runs.
                        int messageID = int.Parse(cmdComputers.ExecuteScalar().ToString());
                        conn.Close();
                        if (messageID < 1)
                        {
                            result.Error = true;
                            result.ErrorNumber = messageID;
                            result.Result = "Could not save Announcement";
                        }
                        else
                        {
                            result.Result = messageID;
                        }
                    }
                }

                // A second connection carries the badge UPDATE; it runs even when no announcement
                // was stored or the procedure returned an error number.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmdPush = new SqlCommand();
                    query = "UPDATE DeviceTokens SET AnnouncementsBadge = AnnouncementsBadge + 1";
                    if (args.getBool("IsPrivate", false))
                    {
                        query += " WHERE FatherID > 0";
                    }
                    cmdPush.CommandText = query;
                    cmdPush.Connection = conn;
                    cmdPush.ExecuteNonQuery();
                    try
                    {
                        // The thread is started while this using block is still open, but it uses
                        // its own connection, so the conn.Close below does not affect it.
                        new Thread(() =>
                        {
                            try
                            {
                            cmdPush = new SqlCommand();
                            // The filter matches the UPDATE above: all tokens, or only FatherID >
                            // 0 when IsPrivate is true.
                            query = "SELECT * FROM DeviceTokens";
                            if (args.getBool("IsPrivate", false))
                            {
                                query += " WHERE FatherID > 0";
                            }
                            cmdPush.CommandText = query;
                            cmdPush.Connection = Utils.getConnection(CONN_MAIN);
                            cmdPush.Connection.Open();
                            reader = cmdPush.ExecuteReader(CommandBehavior.CloseConnection);
                            while (reader.Read())
                            {
                                int inboxBadge = reader.getInt("InboxBadge", 0);
                                int annBadge = reader.getInt("AnnouncementsBadge", 0);
                                int badge = inboxBadge + annBadge;

                                PushNotification notification = new PushNotification();
                                notification.Title = args.getString("Message", "");
                                notification.Message = args.getString("Description", "");
                                notification.Badge = badge;

                                PushDevice device = new PushDevice();
                                device.Platform = PushDevice.GetPlatform(reader.getString("platform", ""));
                                device.Token = reader.getString("Token", "");

                                // Unlike the other senders in this file, the instance and the
                                // environment are both named "default" rather than taken from
                                // SystemParameters.
                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                            }

                            reader.Close();
                            }
                            catch (Exception threadEx)
                            {
                                Utils.writeToErrorLog(threadEx.Message);
                            }
                        }).Start();
                    }
                    catch (Exception ex)
                    {
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001001", result);
            }
            finally
            {
                // disposeSQL is called twice with the same connection and reader, once for each
                // command variable.
                Utils.disposeSQL(conn, cmdPush, reader);
                Utils.disposeSQL(conn, cmdComputers, reader);
            }

            return Utils.json(result);
        }


        /// <summary>
        /// Lists messages through web_GetMessages for the UserID, SubjectID and MessageType in
        /// Args, returning every column of every row.
        /// </summary>
        public Stream web_getMessages(string Args)
        {
            Response result = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(result);
                return Utils.json(result);
            }

            List<object> list = new List<object>();
            Dictionary<string, object> dict = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", args.getString("UserID",  "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", args.getInt("SubjectID",  0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", args.getInt("MessageType",  0)));
                    // A CommandTimeout of 0 lets the procedure run without a time limit.
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dict = new Dictionary<string, object>();
                        // Each row becomes a dictionary keyed by column name, so the JSON shape
                        // follows whatever columns the procedure returns; DBNull values are copied
                        // as they are.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dict[reader.GetName(i)] = reader.GetValue(i);
                        }

                        // Title is added as a copy of the Message column, which must exist or the
                        // indexer throws; web_getApprovalMessages builds the same Title key.
                        dict["Title"] = reader["Message"].ToString();
                        list.Add(dict);
                    }

                    reader.Close();
                    conn.Close();
                }

                // No matching rows give an empty list, not an error.
                result.Result = list;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001002", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(result);
        }

        /// <summary>
        /// Returns messages still awaiting approval that the given UserID can see through
        /// Teacher_Rights, newest ID first.
        /// </summary>
        public Stream web_getApprovalMessages(string Args)
        {
            Response result = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(result);
                return Utils.json(result);
            }

            List<object> list = new List<object>();
            Dictionary<string, object> dict = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // A message matches through its keystages when the user has rights on one of
                    // them. A parent message joins every MessagesKeystages and Teacher_Rights row,
                    // so it appears for any user with at least one rights row, and DISTINCT
                    // collapses the repeated rows those ORs produce. ISNULL(m.Approved,0)=0 treats
                    // a NULL approval as unapproved.
                    string query = @"SELECT DISTINCT m.*,Teachers.Code As TeacherCode,Teachers.Name As TeacherName
                                    FROM Messages m INNER JOIN MessagesKeystages mk
                                    ON (m.ID = mk.MessageID OR m.IsParentMessage = 1)
                                    INNER JOIN Teacher_Rights t
                                    ON (mk.KeystageID = t.KeyStageID OR m.IsParentMessage = 1)
                                    left outer join Teachers ON m.TeacherID=Teachers.ID
                                    WHERE m.IsActive = 1 AND t.UserID = @UserID AND ISNULL(m.Approved,0)=0
                                    ORDER BY m.ID DESC";

                    cmd = new SqlCommand(query, conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", args.getString("UserID",  "")));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dict = new Dictionary<string, object>();
                        // ID must be numeric text; int.Parse throws otherwise, and the whole list
                        // fails in the catch below.
                        dict["ID"] = int.Parse(reader["ID"].ToString());
                        dict["Title"] = reader["Message"].ToString();
                        dict["Description"] = reader["Description"].ToString();
                        dict["DescriptionToHtml"] = reader.getString("DescriptionToHtml", "");
                        // Date goes through Utils.getAppDate from its string form, while EntryDate
                        // below is passed on as a plain string.
                        dict["Date"] = Utils.getAppDate(reader["Date"].ToString());
                        dict["ImageURL"] = reader["ImageURL"].ToString();
                        dict["SchoolsIDs"] = reader["SchoolsIDs"].ToString();
                        dict["KeystagesIDs"] = reader["KeystagesIDs"].ToString();
                        dict["ClassesIDs"] = reader["ClassesIDs"].ToString();
                        dict["SectionsIDs"] = reader["SectionsIDs"].ToString();
                        dict["ParentsID"] = reader["ParentsID"].ToString();

                        // Type names the first flag that is true, checked in the order school,
                        // keystage, class, section, parent; a row with both School and Class set
                        // reports "School Message". Bit columns print as "True", which is why the
                        // text is compared in lowercase.
                        if (reader["IsSchoolMessage"].ToString().ToLower() == "true")
                        {
                            dict["Type"] = "School Message";
                        }
                        else if (reader["IsKeystageMessage"].ToString().ToLower() == "true")
                        {
                            dict["Type"] = "Keystage Message";
                        }
                        else if (reader["IsClassMessage"].ToString().ToLower() == "true")
                        {
                            dict["Type"] = "Class Message";
                        }
                        else if (reader["IsSectionMessage"].ToString().ToLower() == "true")
                        {
                            dict["Type"] = "Section Message";
                        }
                        else if (reader["IsParentMessage"].ToString().ToLower() == "true")
                        {
                            dict["Type"] = "Parent Message";
                        }
                        else
                        {
                            dict["Type"] = "";
                        }
                        // The individual flags are returned as well, so a row with several flags
                        // set still shows all of them.
                        dict["IsSchoolMessage"] = Utils.getBool(reader["IsSchoolMessage"].ToString());
                        dict["IsKeystageMessage"] = Utils.getBool(reader["IsKeystageMessage"].ToString());
                        dict["IsClassMessage"] = Utils.getBool(reader["IsClassMessage"].ToString());
                        dict["IsSectionMessage"] = Utils.getBool(reader["IsSectionMessage"].ToString());
                        dict["IsParentMessage"] = Utils.getBool(reader["IsParentMessage"].ToString());
                        dict["TeacherID"] = reader.getInt("TeacherID",0);
                        dict["TeacherCode"] = reader.getString("TeacherCode","");
                        dict["TeacherName"] = reader.getString("TeacherName","");
                        dict["EntryDate"] = reader.getString("EntryDate","");
                        dict["EntryUser"] = reader.getString("EntryUser","");
                        dict["Approved"] = reader.getBool("Approved", false);
                        list.Add(dict);
                    }

                    reader.Close();
                    conn.Close();
                }

                result.Result = list;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001002", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(result);
        }

        /// <summary>
        /// Saves an inbox message from the multipart request, handling attachments and the optional
        /// image as web_admin_saveAnnouncement does, but with InboxUploads and web_Save_Messages.
        /// When the message is approved and saved, a background thread emails the address
        /// configured for its type, raises InboxBadge and pushes to devices.
        /// </summary>
        public Stream web_saveMessage()
        {
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmdPush = null, cmdComputers = null, cmdDevices = null;
            SqlDataReader readerPush = null;
            SqlConnection connPush = null;
            
            Response result = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(result);
                return Utils.json(result);
            }

            try
            {
                var args = Utils.parseObject(HttpContext.Current.Request.Form.getString("params",  "{}"));

                HttpFileCollection hfc = HttpContext.Current.Request.Files;
                string attachments = "";
                Dictionary<string, string> attach_dir = new Dictionary<string, string>();

                if ((hfc != null) && (hfc.Count > 0)) //File uploaded by the user then save it.
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile hpfFile = hfc[i];

                        // Inbox files go under InboxUploads in both the Uploads and tmp trees, by
                        // day, with the same extension check, timestamp naming and tmp-then-move
                        // steps as announcements.
                        string path = Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        string tmp_path = Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tmp_path))
                        {
                            Directory.CreateDirectory(tmp_path);
                        }

                        string file_ext = hpfFile.FileName.Substring(hpfFile.FileName.LastIndexOf("."));
                        if (Utils.isServerScript(file_ext))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + file_ext;

                        string db_path = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;
                        path = Path.Combine(path, fileName);
                        tmp_path = Path.Combine(tmp_path, fileName);

                        hpfFile.SaveAs(tmp_path);
                        if (Utils.ResizeFile(tmp_path, 768))
                        {

                        }
                        else
                        {

                        }

                        // Same "name,path;" format as the announcement attachments, with commas
                        // and semicolons removed from the original name.
                        attachments += (hpfFile.FileName).Replace(",", "").Replace(";", "") + "," + db_path +
                                       ";";
                        
                        attach_dir.Add(tmp_path, path);
                        Thread.Sleep(1);
                    }
                }

                string img_path = "";
                // Unlike the announcement methods, a failed image save throws, so nothing is
                // stored and no attachment is moved.
                if (!string.IsNullOrEmpty(args.getString("ImageURL",  "")))
                {
                    string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    string path = Path.Combine(Utils.getWCFPath("PushPhotos"), fileName);
                    string thumbnail_path = Path.Combine(Utils.getWCFPath("PushPhotos"), "Thumbnails", fileName);
                    img_path = "/PushPhotos/" + fileName;
                    if (!Utils.SaveByteArrayAsImage(path, thumbnail_path, args.getString("ImageURL",  "")))
                    {
                        throw new Exception("Notification Image could not be saved!");
                    }
                }

                //Sys_settings
                Dictionary<string, object> dictSettings = SystemParameters.GetInstance().GetSystemParameters();
                //Messages
                bool approved = false;
                // With EnableMessageApproval on, the caller's Approved value decides, defaulting
                // to true when absent; with it off, every message is stored as approved. Example:
                // with the setting on and Approved false, the message is stored unapproved and all
                // notifications are skipped.
                if (dictSettings.getBool("EnableMessageApproval", false))
                {
                   approved = args.getBool("Approved",true);
                }else
                {
                    approved = true;   
                }

               

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // web_Save_Messages receives every audience list and flag as the client sent
                    // them; the ID lists go through as raw strings, Gender defaults to -1 and
                    // Religion defaults to 0.
                    cmdComputers = new SqlCommand("web_Save_Messages", conn);
                    cmdComputers.CommandType = CommandType.StoredProcedure;
                    cmdComputers.Parameters.Add(new SqlParameter("@Message", args.getString("Message", "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@Description", args.getString("Description", "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@DescriptionToHtml", args.getString("DescriptionToHtml", "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@ImageURL", img_path));
                    cmdComputers.Parameters.Add(new SqlParameter("@Religion", args.getInt("Religion", 0)));
                    cmdComputers.Parameters.Add(new SqlParameter("@Gender", args.getInt("Gender", -1)));
                    cmdComputers.Parameters.Add(new SqlParameter("@SchoolsIDs", args.getString("SchoolIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@KeystagesIDs", args.getString("KeystageIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@ClassesIDs", args.getString("ClassIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@SectionsIDs", args.getString("SectionIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@ParentsID", args.getString("ParentIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@StudentsID", args.getString("StudentIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsSchoolMessage", args.getBool("IsSchoolMessage", false)));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsKeystageMessage", args.getBool("IsKeystageMessage", false)));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsClassMessage", args.getBool("IsClassMessage", false)));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsSectionMessage", args.getBool("IsSectionMessage", false)));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsParentMessage", args.getBool("IsParentMessage", false)));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsStudentMessage", args.getBool("IsStudentMessage", false)));
                    cmdComputers.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmdComputers.Parameters.Add(new SqlParameter("@TeacherID", args.getInt("TeacherID",  0)));
                    cmdComputers.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmdComputers.Parameters.Add(new SqlParameter("@ShowForStudents", args.getBool("ShowForStudents",false)));
                    // The saving user comes from Utils.getCurrentUser, and the computer name is
                    // always sent empty.
                    cmdComputers.Parameters.Add(new SqlParameter("@CurrentUser",Utils.getCurrentUser()));
                    cmdComputers.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    cmdComputers.Parameters.Add(new SqlParameter("@SubjectID", args.getInt("SubjectID",0)));
                    cmdComputers.Parameters.Add(new SqlParameter("@SubjectsIDs", args.getString("SubjectsIDs",  "")));
                    cmdComputers.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", args.getBool("IsCustomStudentSubjectMessage", false)));
                    // The scalar is the new message ID; a value below 1 is treated as an error
                    // code, and a null or non-numeric value throws into the outer catch.
                    int res = int.Parse(cmdComputers.ExecuteScalar().ToString());
                    if (res < 1)
                    {
                        result.Error = true;
                        result.ErrorNumber = res;
                        result.Result = "Could not save message";
                    }
                    else
                    {
                        result.Result = res;
                    }
                    // Notifications go out only for an approved message that was saved, so a
                    // message waiting for approval produces no email, badge change or push here.
                    if (approved == true && res > 0)
                    {
                        try
                        {
                            // HttpContext.Current belongs to the request thread, so the form
                            // collection is captured here for the sender and school details the
                            // email needs.
                            var form = HttpContext.Current.Request.Form;
                            new Thread(() =>
                            {
                                try
                                {
                                string receiverEmail = null;
                                // The first matching flag picks the address, in the order
                                // keystage, parent, school, section, class; IsStudentMessage is
                                // checked by a separate if, so when it is set it replaces any
                                // address already chosen.
                                if (args.getBool("IsKeystageMessage", false)){
                                    receiverEmail = SystemParameters.GetInstance().getKeystageMessageEmail();
                                }else if (args.getBool("IsParentMessage", false)){
                                    receiverEmail = SystemParameters.GetInstance().getParentMessageEmail();
                                }else if (args.getBool("IsSchoolMessage", false)){
                                    receiverEmail = SystemParameters.GetInstance().getSchoolMessageEmail();
                                }else if (args.getBool("IsSectionMessage", false)){
                                    receiverEmail = SystemParameters.GetInstance().getSectionMessageEmail();
                                }else if (args.getBool("IsClassMessage", false)){
                                    receiverEmail = SystemParameters.GetInstance().getClassMessageEmail();
                                }if (args.getBool("IsStudentMessage", false)){
                                    receiverEmail = SystemParameters.GetInstance().getStudentMessageEmail();
                                }
                                // receiverEmail stays null when none of the flags is set, and then
                                // no email is sent.
                                if (receiverEmail != null)
                                {
                                    string subject = "New Message";
                                    // The template gets the message text, the current UTC time
                                    // through getAppDateTime, and the sender, parent, school,
                                    // keystage and section fields straight from the form.
                                    string email = WCF.Service.Templates.Email.New_Message_Admin(args.getString("Message", ""), args.getString("Description", ""),
                                    Utils.getAppDateTime(DateTime.UtcNow), form.getString("senderName",  ""), form.getString("senderEmail",  ""),
                                    form.getString("senderPhone",  ""), form.getString("parentName",  ""), form.getString("parentEmail",  ""),
                                    form.getString("parentPhone",  ""), form.getString("school",  ""), form.getString("keystage",  ""),
                                    form.getString("section",  ""));
                                    Email.SendEmailEx(receiverEmail, email, subject);
                                }

                                // These method-level variables are reused here; the using block
                                // gives the thread its own connection, separate from the request's
                                // conn.
                                connPush = null;
                                readerPush = null;
                                cmdPush = null;
                                using (connPush = Utils.getConnection(CONN_MAIN))
                                {
                                    connPush.Open();
                                    cmdPush = new SqlCommand();
                                    string query = "UPDATE DeviceTokens SET InboxBadge = InboxBadge + 1";
                                    // When IsParentMessage is absent it defaults to true, so both
                                    // the UPDATE and the device query are limited to FatherID > 0
                                    // unless the flag is sent as false.
                                    if (args.getBool("IsParentMessage", true))
                                    {
                                        query += " WHERE FatherID > 0";
                                    }
                                    cmdPush.CommandText = query;
                                    cmdPush.Connection = connPush;
                                    cmdPush.ExecuteNonQuery();

                                    // The device query shares connPush with the UPDATE, which has
                                    // already run, so the badges it reads include the increment.
                                    cmdDevices = new SqlCommand();
                                    if (args.getBool("IsParentMessage", true))
                                    {
                                        query = "SELECT * FROM DeviceTokens WHERE FatherID > 0";
                                    }
                                    else
                                    {
                                        query = "SELECT * FROM DeviceTokens";
                                    }
                                    cmdDevices.CommandText = query;
                                    cmdDevices.Connection = connPush;
                                    readerPush = cmdDevices.ExecuteReader();
                                    while (readerPush.Read())
                                    {
                                        int inboxBadge = readerPush.getInt("InboxBadge", 0);
                                        int annBadge = readerPush.getInt("AnnouncementsBadge", 0);
                                        // E.g. InboxBadge 1 after the increment and
                                        // AnnouncementsBadge 0 give a badge of 1.
                                        int badge = inboxBadge + annBadge;

                                        PushNotification notification = new PushNotification();
                                        notification.Title = args.getString("Message", "");
                                        notification.Message = args.getString("Description", "");
                                        notification.Badge = badge;

                                        PushDevice device = new PushDevice();
                                        device.Platform = PushDevice.GetPlatform(readerPush.getString("platform", ""));
                                        device.Token = readerPush.getString("Token", "");

                                        // Sends use the parameterless PushNotifications instance
                                        // and the Firebase environment from SystemParameters, as
                                        // in web_admin_saveAnnouncement.
                                        PushNotifications.GetInstance().SendPushNotificationToDevice(notification, device, SystemParameters.GetInstance().getFirebaseEnv());
                                    }

                                    readerPush.Close();
                                }
                                }
                                catch (Exception threadEx)
                                {
                                    // Email, badge and push failures are only logged; the response
                                    // was already set from the save result.
                                    Utils.writeToErrorLog(threadEx.Message);
                                }
                        }).Start();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    conn.Close();
                }
            



                // Attachments move only after a successful save; a result.Error from a procedure
                // code below 1 leaves them in tmp.
                if (!result.Error)
                {
                    try
                    {
                        foreach (string k in attach_dir.Keys)
                        {
                            File.Move(k, attach_dir[k]);
                        }
                    }
                    catch (Exception ex2)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                // Upload, image and database failures, a rejected file type among them, are
                // reported with code 1-adm-001003.
                Utils.handleException(ex, "1-adm-001003", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmdComputers, reader);
                Utils.disposeSQL(conn, cmdDevices, reader);
            }

            return Utils.json(result);
        }


    }
}
