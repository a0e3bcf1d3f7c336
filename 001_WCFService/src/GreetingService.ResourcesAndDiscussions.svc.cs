/*
 * Handles the resource and discussion endpoints of the service: saving with file uploads,
 * deleting, and setting a single status column. Each endpoint answers with a Response serialized
 * by Utils.json. Every method first checks the session through this.authentication and returns a
 * session error before it touches the database. Uploaded files are written to a dated temp folder,
 * then the record is saved through a stored procedure, and only after a successful save are the
 * files moved into the dated Uploads folder. Saving an approved resource can also start a
 * background thread that reads device tokens and sends a push notification to each device.
 */
namespace WCF.Service
{
	using System;
    using System.Collections.Generic;
	using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Web;
    using System.Threading;
    using System.Web;
    using WCF.Service.jsonObj;


    public partial class GreetingService : IGreetingService
    {
        #region SaveResource 

        // Files
        public Stream web_saveResources()
        {
            // Reads a multipart request: the form field "params" holds the resource as JSON,
            // defaulting to "{}", and Request.Files holds any new attachments. Any exception
            // inside the try, including a refused extension, is turned into an error response by
            // Utils.handleException, so the method returns a JSON stream instead of throwing.
            Response response = new Response();

            // The session check runs before any SQL objects are created, so this early return has
            // nothing to clean up.
            if (!this.authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);

            }

            // Declared outside the try so the finally block can pass them to Utils.disposeSQL; on
            // any path that fails before they are assigned, they are still null.
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                HttpFileCollection uploadedFiles = HttpContext.Current.Request.Files;
                Dictionary<string,object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                // Collects one "originalName,webPath;" entry per uploaded file and is passed as
                // @Attachments; it stays empty when no files arrive.
                string strAttachments = "";
                // Maps each temp file path to its final path under Uploads. The moves happen only
                // after the stored procedure reports success, so a failed save puts nothing into
                // the Uploads tree. Dictionary.Add throws on a repeated key, and the outer catch
                // turns that into an error response.
                Dictionary<string, string> TempFileNamesArray = new Dictionary<string, string>();
                
                // The null test in the loop condition lets the loop run zero times when the
                // request has no file collection.
                for (int i = 0; uploadedFiles != null && i < uploadedFiles.Count; i++)
                {
                    HttpPostedFile file = uploadedFiles[i];
                    string fileName;
                    string filePath;
                    string folderPath;                    
                    

                    // Both folders are recomputed for each file and end in the current day as
                    // yyyy-MM-dd; CreateDirectory is called only when the folder is missing.
                    folderPath = Path.Combine(Utils.getWCFPath("Uploads"), "ResourceUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                    if (!System.IO.Directory.Exists(folderPath))
                    {
                        System.IO.Directory.CreateDirectory(folderPath);
                    }

                    // The temp tree mirrors the Uploads tree, so each later move changes only the
                    // root folder, not the dated subfolder or the file name.
                    string tempFolder = Path.Combine(Utils.getWCFPath("tmp"), "ResourceUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                    if (!System.IO.Directory.Exists(tempFolder))
                    {
                        System.IO.Directory.CreateDirectory(tempFolder);
                    }

                    // Takes everything from the last dot, so "notes.v2.pdf" gives ".pdf". A name
                    // with no dot makes LastIndexOf return -1, Substring then throws, and the
                    // whole request fails through the outer catch.
                    string ext = file.FileName.Substring(file.FileName.LastIndexOf("."));
                    // The extension is checked before this file is written, so a refused file
                    // never reaches disk; the exception ends the request, and files saved to temp
                    // earlier in the loop stay in temp.
                    if (Utils.isServerScript(ext))
                    {
                        throw new Exception("File type is not allowed");
                    }
                    // The stored name is a timestamp plus the original extension: hh is the
                    // 12-hour clock and ffff adds four digits of fractional seconds. The client's
                    // own file name survives only inside strAttachments.
                    fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;

                    // This web-relative path, built with forward slashes, is what the database
                    // records; filePath below is the local file-system path of the same file.
                    string filePath2 = "/Uploads/ResourceUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;

                    filePath = Path.Combine(folderPath, fileName);

                    string tempFilePath = Path.Combine(tempFolder, fileName);

                    // The upload is saved to temp first. Utils.ResizeFile is then called on that
                    // copy with 768, and its result does not change what the method does next.
                    file.SaveAs(tempFilePath);


                    if (Utils.ResizeFile(tempFilePath, 768))
                    {

                    }
                    else
                    {

                    }

                    // Commas and semicolons are stripped from the original name because they
                    // separate the name from the path and one entry from the next. For example,
                    // "a,b.pdf" stored at path P becomes "ab.pdf,P;".
                    strAttachments += file.FileName.Replace(",", "").Replace(";", "") + "," + filePath2 + ";";
                    
                    TempFileNamesArray.Add(tempFilePath, filePath);

                    System.Threading.Thread.Sleep(1); // To prevent repeated file names

                }

                // System-wide settings, read here for the EnableResourceNotifications flag that
                // gates the push notifications below.
                Dictionary<string, object> sysParameters = SystemParameters.GetInstance().GetSystemParameters();

                int intApproved = 0;                

                // Kept in a local because the same value is bound to @Approved and is also tested
                // in the notification condition.
                intApproved = jsonObj.jsonObj.getInt(parameters, "Approved");

                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();
                    // Read before the stored procedure runs, so the deletion step below compares
                    // the requested deletions against the paths the resource held before this
                    // save. Only paths found in this set can be deleted from disk.
                    storedAttachments = Utils.getAttachmentPaths(conn, "ResourceAttachments", "ResourceID", jsonObj.jsonObj.getInt(parameters, "ID"));
                    

                    // Every field comes from the parsed params through the jsonObj getters.
                    // @Attachments carries only the newly uploaded files, while
                    // @DeletedAttachments carries the client's list of removed ones in the same
                    // "name,path;" form.
                    cmd = new SqlCommand("web_Save_Resources", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID")));
                    cmd.Parameters.Add(new SqlParameter("@Link", jsonObj.jsonObj.getString(parameters, "Link")));
                    cmd.Parameters.Add(new SqlParameter("@Link2", jsonObj.jsonObj.getString(parameters, "Link2")));
                    cmd.Parameters.Add(new SqlParameter("@Link3", jsonObj.jsonObj.getString(parameters, "Link3")));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", strAttachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", intApproved));
                    cmd.Parameters.Add(new SqlParameter("@IsActivity", jsonObj.jsonObj.getBool(parameters, "IsActivity")));
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(parameters, "ActivityID")));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture")));
                    cmd.Parameters.Add(new SqlParameter("@PostDate", jsonObj.jsonObj.getString(parameters, "PostDate")));
                    cmd.Parameters.Add(new SqlParameter("@PostTime", jsonObj.jsonObj.getString(parameters, "PostTime")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID")));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectUnitID", jsonObj.jsonObj.getInt(parameters, "SubjectUnitID")));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents")));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", jsonObj.jsonObj.getString(parameters, "StrCustomStudentsDetails")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", jsonObj.jsonObj.getString(parameters, "DeletedCustomStudents")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", jsonObj.jsonObj.getString(parameters, "CurrentComputer")));

                    // Each returned row carries an ID: a value below 1 marks the save as failed
                    // and becomes ErrorNumber; otherwise it is the saved resource's ID.
                    dr = cmd.ExecuteReader();
                    
                    while (dr.Read())
                    {
                        int ID = jsonObj.jsonObj.getInt(dr, "ID");
                        
                        // Once any row sets Error, it stays set even if a later row has a valid
                        // ID, and that blocks both the file moves and the deletions below.
                        if (ID < 1)
                        {

                            response.Error = true;
                            response.ErrorNumber = ID;
                            response.Result = "Could not save Resource"; 
                        }
                        else
                        {                            
                            response.Result = ID;
                            // A notification is sent only when the system flag is on, Approved
                            // equals 1, and IsActivity and ScheduleToAssignInTheFuture are both
                            // false.
                            if(jsonObj.jsonObj.getBool(sysParameters, "EnableResourceNotifications") && intApproved == 1 
                                && !jsonObj.jsonObj.getBool(parameters, "IsActivity") && !jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture"))
                            {
                                try
                                {
 
                                    // The notification work runs on a separate thread, so the
                                    // response does not wait for it. It opens its own connection,
                                    // conn2, because conn is closed and disposed when the outer
                                    // using block ends. The lambda captures this request's
                                    // parameters and ID.
                                    Thread th = new Thread(new ThreadStart(() =>
                                    {
                                        try
                                        {
                                        using (SqlConnection conn2 = Utils.getConnection(GreetingService.CONN_MAIN))
                                        {
                                            conn2.Open();

                                            PushNotification msg = new PushNotification();
                                            String sql = "web_DeviceTokensWithBadgesCustom";
                                            SqlCommand cmd2 = new SqlCommand(sql, conn2);
                                            // A CommandTimeout of 0 removes the time limit for
                                            // this query.
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;
                                            cmd2.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID")));
                                            cmd2.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID")));
                                            cmd2.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID")));
                                            cmd2.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID")));
                                            // Unlike the save call, this passes -1 as the default
                                            // when GenderID is absent from params.
                                            cmd2.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID",-1)));
                                            cmd2.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID")));
                                            cmd2.Parameters.Add(new SqlParameter("@ItemID", ID));
                                            cmd2.Parameters.Add(new SqlParameter("@TypeID", int.Parse("1")));
                                            cmd2.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents")));

                                            SqlDataReader dr2 = cmd2.ExecuteReader();
                                            // Each row is one device. The same msg object is
                                            // refilled on every row, so its title, text, data and
                                            // badge match the current row before it is sent.
                                            while (dr2.Read())
                                            {
                                                msg.Title = "New Resource";
                                                msg.Message = "A new resource has been added";
                                                msg.Data = new Dictionary<String, Object>()
                                        {
                                            { "NotificationID", 0 }
                                        };

                                                // The body gains three more lines naming the school,
                                                // class and subject from the current row, after the
                                                // fixed "A new resource has been added" text.
                                                msg.Message += Environment.NewLine + "School: " + jsonObj.jsonObj.getString(dr2, "SchoolName") + Environment.NewLine +
                                                    "Class: " + jsonObj.jsonObj.getString(dr2, "ClassName") + Environment.NewLine +
                                                    "Subject: " + jsonObj.jsonObj.getString(dr2, "SubjectName");

                                                // The badge is read per row, so each device receives
                                                // its own count.
                                                msg.Badge = jsonObj.jsonObj.getInt(dr2, "Badge");

                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice
                                                    .GetPlatform(jsonObj.jsonObj.getString(dr2, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(dr2, "Token");

                                                // Sends to one device per row through the "default"
                                                // notifications instance.
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(msg, device, "default");

                                            }

                                            dr2.Close();
                                            conn2.Close();
                                        }
                                        }
                                        catch (Exception threadEx)
                                        {
                                            // Exceptions on this thread cannot reach the request's
                                            // catch block, so they are only written to the error
                                            // log.
                                            Utils.writeToErrorLog(threadEx.Message);
                                        }
                                    }));                                    

                                    // Start returns at once; whatever the thread does, the
                                    // response keeps the saved ID.
                                    th.Start();
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }                        

                    }

                    dr.Close();
                    
                    // The connection is closed before the file work below, which needs no database
                    // access.
                    conn.Close();

                    // Files are handled only after a successful save; on an error the uploads stay
                    // in the temp folder.
                    if (!response.Error)
                    {
                        // Move Temp to valid folders
                        try
                        {
                            foreach (string tempFileName in TempFileNamesArray.Keys)
                            {
                                // Moves each temp file to its dated Uploads path. An exception
                                // stops the loop, leaves the remaining files in temp and does not
                                // change the response.
                                File.Move(tempFileName, TempFileNamesArray[tempFileName]);
                            }

                        }
                        catch (Exception ex)
                        {

                        }
                        
                        // Delete Removed Files
                        try
                        {
                            // A list ending in ';' yields a trailing empty entry; its
                            // Split(',')[1] throws, and the inner catch skips only that entry.
                            string[] strDeletedAttachments = jsonObj.jsonObj.getString(parameters, "DeletedAttachments").Split(';');
                           
                            foreach (string strDeletedAttachment in strDeletedAttachments)
                            {
                                try
                                {
                                    string filePath = strDeletedAttachment.Split(',')[1];

                                    // A path is deleted only if it is non-empty and the resource
                                    // had it stored before this save.
                                    if (!String.IsNullOrEmpty(filePath) && storedAttachments.Contains(filePath))
                                    {
                                        // The root is given a trailing separator so the prefix
                                        // test below cannot match a sibling folder: with a root of
                                        // "C:\site\Uploads\", a file in "C:\site\Uploads2\" fails
                                        // StartsWith.
                                        string uploadsRoot = Path.GetFullPath(Utils.getWCFPath("Uploads"))
                                            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                        // GetFullPath resolves ".." segments before the prefix
                                        // check, so a stored path that climbs out of the Uploads
                                        // folder is left alone.
                                        string fullFilePath = Path.GetFullPath(Utils.getWCFPath(filePath));

                                        if (fullFilePath.StartsWith(uploadsRoot, StringComparison.OrdinalIgnoreCase))
                                        {
                                            File.Delete(fullFilePath);
                                        }
                                    }
                                    
                                }
                                catch (Exception ex)
                                {
                                    
                                }
                            }                            
                        }
                        catch (Exception ex)
                        {
                            
                        }

                        
                    }
                }
               
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005067", response);
            }
            finally
            {
                // Runs on every path after the session check; dr is the reader from the save
                // procedure, or null if it was never opened.
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        #endregion

        #region update_ResourceStatus

        public Stream web_updateResourceStatus(string Arg)
        {
            // Builds an UPDATE on Resources from the keys present in Arg, binding every value as a
            // parameter, and reports success when at least one row changed.
            Response response = new Response();

            if (!this.authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);

            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);
                
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();

                    List<string> fieldValues = new List<string>();
                    
                    // Cancelled is the only column this method can set, and its value is read as
                    // an int.
                    if (parameters.ContainsKey("Cancelled"))
                    {
                        fieldValues.Add("Cancelled = @Cancelled");
                        cmd.Parameters.Add(new SqlParameter("@Cancelled", jsonObj.jsonObj.getInt(parameters, "Cancelled")));
                    }
                    
                    // The assignments are joined with commas; with Cancelled present the text is
                    // "UPDATE Resources SET Cancelled = @Cancelled WHERE ID = @ID".
                    string sql = "UPDATE Resources SET " + String.Join(",", fieldValues) + " WHERE ID = @ID";

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID")));


                    cmd.Connection = conn;
                    cmd.CommandText = sql;

                    // When no resource has that ID, zero rows are affected, which becomes an error
                    // response with ErrorNumber 0.
                    int intRowsAffected = cmd.ExecuteNonQuery();

                    if (intRowsAffected < 1)
                    {

                        response.Error = true;
                        response.ErrorNumber = intRowsAffected;
                        response.Result = "Could not update status";
                    }
                    else
                    {

                        response.Result = true;

                        
                    }


                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005071", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }


        #endregion

        #region Delete Resource

        public Stream web_deleteResource(string Arg)
        {
            // Deletes a resource through web_Delete_Resource, passing the current user, and
            // answers with the number the procedure returns.
            Response response = new Response();

            if (!this.authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);

            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();


                    cmd = new SqlCommand("web_Delete_Resource", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The scalar result is converted through its string form; a null or
                    // non-numeric result throws and is reported by the catch block.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());

                    // Only negative results count as errors here, so 0 is returned as a successful
                    // Result, while the save methods reject anything below 1.
                    if (ID < 0)
                    {

                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = "Could not delete resource";
                    }
                    else
                    {
                        response.Result = ID;
                    }
                    
                    conn.Close();

                }


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005073", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        #endregion

        #region SaveDiscussion 

        // Files
        public Stream web_saveDiscussons()
        {
            // Saves a discussion with at most one attachment. The first uploaded file is stored
            // under DiscussionUploads; without an upload, the Attachment and AttachmentPath values
            // from params are passed through unchanged.
            Response response = new Response();
            if (!this.authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);

            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                HttpFileCollection uploadedFiles = HttpContext.Current.Request.Files;
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form,"params","{}"));
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    
                    // The command and all its parameters are built before the connection is
                    // opened, which happens just before execution.
                    cmd = new SqlCommand("web_Save_Discussions", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(parameters, "Code")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID")));

                    string filePath = "";
                    string tempFilePath = "";
                    bool isAttachmentFileAvailable = false;

                    // The break at the end of the body means only the first file is processed;
                    // filePath and tempFilePath keep that file's paths for the move after the
                    // save.
                    for (int i = 0; uploadedFiles != null && i < uploadedFiles.Count; i++)
                    {
                        isAttachmentFileAvailable = true;
                        HttpPostedFile file = uploadedFiles[i];
                        string fileName;
                        string folderPath;
                        
                        folderPath = Path.Combine(Utils.getWCFPath("Uploads"), "DiscussionUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!System.IO.Directory.Exists(folderPath))
                        {
                            System.IO.Directory.CreateDirectory(folderPath);
                        }

                        string tempFolder = Path.Combine(Utils.getWCFPath("tmp"), "DiscussionUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!System.IO.Directory.Exists(tempFolder))
                        {
                            System.IO.Directory.CreateDirectory(tempFolder);
                        }

                        // Same extension rule as for resources: a name without a dot, or an
                        // extension Utils.isServerScript flags, fails the request before the file
                        // is written.
                        string ext = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        if (Utils.isServerScript(ext))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;

                        // The day in this web path matches the dated folder the file is moved into
                        // after the save.
                        string filePath2 = "/Uploads/DiscussionUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;

                        filePath = Path.Combine(folderPath, fileName);

                        tempFilePath = Path.Combine(tempFolder, fileName);

                        file.SaveAs(tempFilePath);

                        if (Utils.ResizeFile(tempFilePath, 768))
                        {

                        }
                        else
                        {

                        }

                        // Here the client's original name and the web path go into two separate
                        // parameters instead of one combined string.
                        cmd.Parameters.Add(new SqlParameter("@Attachment", file.FileName));
                        cmd.Parameters.Add(new SqlParameter("@AttachmentPath", filePath2));

                        break;
                    }

                    // With no upload, the client's current attachment values are sent back
                    // unchanged.
                    if (!isAttachmentFileAvailable)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Attachment", jsonObj.jsonObj.getString(parameters, "Attachment")));
                        cmd.Parameters.Add(new SqlParameter("@AttachmentPath", jsonObj.jsonObj.getString(parameters, "AttachmentPath")));
                    }

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();

                    // The procedure returns the saved ID as a scalar; a value below 1 means the
                    // save failed.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    

                    if (ID < 1)
                    {

                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = "Could not save Discussion";
                    }
                    else
                    {
                        response.Result = ID;

                        // The temp file is moved into Uploads only after a successful save. If the
                        // move fails, the response becomes an error even though the row is already
                        // saved, and ErrorNumber holds the saved ID.
                        if (isAttachmentFileAvailable)
                        {
                            try
                            {
                                File.Move(tempFilePath, filePath);
                                File.Delete(tempFilePath);

                            }
                            catch (Exception ex)
                            {
                                response.Error = true;
                                response.ErrorNumber = ID;
                                response.Result = "Could not save Discussion";
                            }
                        }
                    }    
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005068", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        #endregion
        #region Delete Discussion

        public Stream web_deleteDiscussion(string Arg)
        {
            // Same flow as web_deleteResource but through web_Delete_Discussion: a negative scalar
            // is an error, and 0 or above is returned as Result.
            Response response = new Response();

            if (!this.authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);

            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();


                    cmd = new SqlCommand("web_Delete_Discussion", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    int ID = int.Parse(cmd.ExecuteScalar().ToString());

                    if (ID < 0)
                    {

                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = "Could not delete discussion";
                    }
                    else
                    {
                        response.Result = ID;
                    }

                    conn.Close();

                }


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005073", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        #endregion

        #region update_DiscussionStatus

        public Stream web_updateDiscussionStatus(string Arg)
        {
            // Same flow as web_updateResourceStatus, but on the Discussions table and its Status
            // column.
            Response response = new Response();

            if (!this.authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);

            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();

                    List<string> fieldValues = new List<string>();

                    // Status is the only column this method can set, and its value is read as an
                    // int.
                    if (parameters.ContainsKey("Status"))
                    {
                        fieldValues.Add("Status = @Status");
                        cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(parameters, "Status")));
                    }

                    // With Status present, the text is "UPDATE Discussions SET Status = @Status
                    // WHERE ID = @ID".
                    string sql = "UPDATE Discussions SET " + String.Join(",", fieldValues) + " WHERE ID = @ID";

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID")));


                    cmd.Connection = conn;
                    cmd.CommandText = sql;

                    int intRowsAffected = cmd.ExecuteNonQuery();

                    // Zero affected rows means no discussion has that ID, and the response carries
                    // ErrorNumber 0.
                    if (intRowsAffected < 1)
                    {

                        response.Error = true;
                        response.ErrorNumber = intRowsAffected;
                        response.Result = "Could not update status";
                    }
                    else
                    {

                        response.Result = true;


                    }


                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005071", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }


        #endregion

    }
}
