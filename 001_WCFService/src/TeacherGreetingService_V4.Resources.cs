/*
 * Handles teacher resources and class assignments. It saves a resource together with uploaded
 * files, lists the students who can be targeted individually, deletes a resource, lists unapproved
 * resources for a coordinator and lists class assignments. Each endpoint parses its JSON input,
 * either the args string or the "params" form field, and runs a stored procedure or parameterized
 * SQL on a CONN_MAIN connection. It puts the outcome or an error in a Response and returns it
 * serialized by Utils.json. The save path stages uploads in a dated tmp folder and calls
 * web_Save_Resources. Only when the response holds no error does it move the staged files into
 * Uploads and delete removed attachments, while push notifications go out on background threads
 * that read the saved ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using WCF.Service.jsonObj;
using System.Threading;
using System.Data.OleDb;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Amazon.S3.Model;
using Amazon.S3;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /// <summary>
        /// Reads the multipart request: uploaded files from Request.Files and the resource fields
        /// from the JSON in the "params" form field. On success Result is a ReturnedSaveData
        /// carrying the new or updated ID and the class, subject and section names. When the
        /// procedure returns an ID below 1, Error is set and ErrorNumber holds that ID. Every
        /// failure, including a rejected file type, ends in the outer catch, and the finally block
        /// disposes the SQL objects whatever happens.
        /// </summary>
        public Stream resources_garnevoSaveResource()
        {
            Response response = new Response();

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            // The notification threads started below capture returnedData and resourceId, so they
            // read whatever values these hold when each thread runs, not a copy taken when it was
            // created.
            ReturnedSaveData returnedData = new ReturnedSaveData();
            // This stays 0 unless a returned row carries an ID of 1 or more. The approval
            // notifications send it as the item ID.
            int resourceId = 0;

            try
            {
                HttpFileCollection files = HttpContext.Current.Request.Files;
                // A request without a "params" field is parsed as "{}", so each later getX call
                // falls back to its default instead of failing on a missing form field.
                Dictionary<string, object> parameters = Utils.parseObject(HttpContext.Current.Request.Form.getString("params", "{}"));

                // Built up as one "originalName,webPath;" entry per uploaded file, for example
                // "ab.pdf,/Uploads/ResourceUploads/<day>/<stamp>.pdf;" for an upload named
                // "a,b.pdf". Commas and semicolons are stripped from the original name so they
                // cannot split an entry or a field.
                string attachments = "";
                // Maps each staged tmp path to its final Uploads path. The moves happen only after
                // the database save succeeds, so a failed save leaves nothing new in Uploads.
                Dictionary<string, string> filesDict = new Dictionary<string, string>();
                if (files != null && files.Count > 0)
                {

                    for (int i = 0; i < files.Count; i++)
                    {
                        HttpPostedFile file = files[i];

                        // The final folder is Uploads/ResourceUploads/<yyyy-MM-dd>. It is created
                        // here, ahead of the move, so File.Move later has an existing destination
                        // directory.
                        string path = Path.Combine(Utils.getWCFPath(@"Uploads"), "ResourceUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        // The staging folder mirrors the final layout under tmp, which lets one
                        // file name serve both locations.
                        string tmpPath = Path.Combine(Utils.getWCFPath(@"tmp"), "ResourceUploads", DateTime.Now.ToString("yyyy-MM-dd"));

                        if (!Directory.Exists(tmpPath))
                        {
                            Directory.CreateDirectory(tmpPath);
                        }

                        // Takes the extension with its leading dot from the last '.' in the name,
                        // so "report.v2.docx" gives ".docx". A name with no dot makes
                        // Substring(-1) throw, and the outer catch then aborts the whole save.
                        String extention = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        // Checked before anything is written for this file. The thrown exception
                        // stops the loop and the database call, so the resource is not saved.
                        if (Utils.isServerScript(extention))
                        {
                            throw new Exception("File type not allowed");
                        }

                        // The stored name is a timestamp down to ten-thousandths of a second plus
                        // the original extension, which drops the user's file name from the disk
                        // path.
                        String fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + extention;

                        // The web-relative path recorded in the attachments string. It points to
                        // the same place as the disk path built from the Uploads folder, the dated
                        // subfolder and fileName.
                        String filePath = "/Uploads/ResourceUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;

                        path = Path.Combine(path, fileName);
                        tmpPath = Path.Combine(tmpPath, fileName);

                        // The upload is written to tmp first and ResizeFile runs on that staged
                        // copy, so the copy moved into Uploads is the processed one.
                        file.SaveAs(tmpPath);
                        Utils.ResizeFile(tmpPath, 768);
                        attachments += file.FileName.Replace(",", "").Replace(";", "") + "," + filePath + ";";

                        // Add throws on a duplicate key, so two files given the same timestamp
                        // name would abort the request. The pause below guards against that.
                        filesDict.Add(tmpPath, path);
                        // Lets the clock advance so the next file's timestamp name differs from
                        // this one when several files arrive in one request.
                        Thread.Sleep(1);
                    }
                }

                // Get system parameters to see if Approval is enabled

                Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                // approved is 1 when the approval feature is off. When it is on, the value comes
                // from the caller's "Approved". It later picks the notification path: 1 notifies
                // parents, 0 notifies approvers.
                int approved = 0;
                if (systemParameters.getBool("EnableResourceApproval", false))
                {
                    approved = parameters.getInt("Approved");
                }
                else
                {
                    approved = 1;
                }

                // Holds the attachment paths stored for this resource before the save. Deletions
                // are checked against this list so that only files that really belonged to the
                // resource can be removed.
                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Read before web_Save_Resources runs, so the list still contains the
                    // attachments that the procedure is about to drop through @DeletedAttachments.
                    storedAttachments = Utils.getAttachmentPaths(conn, "ResourceAttachments", "ResourceID", parameters.getInt("ID"));
                    // One procedure call both saves the resource and records the new attachments
                    // and deletions. The rows it returns carry the resulting ID and the display
                    // names used for the response and the notifications.
                    cmd = new SqlCommand("web_Save_Resources", conn);
                    // Sixty seconds for the save, unlike the notification queries, which use
                    // timeout 0 and so never time out under ADO.NET.
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", parameters.getInt("ID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", parameters.getString("Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", parameters.getString("Description")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", parameters.getInt("TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", parameters.getInt("SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", parameters.getInt("ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", parameters.getInt("SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", parameters.getInt("SubjectID")));
                    cmd.Parameters.Add(new SqlParameter("@Link", parameters.getString("Link")));
                    cmd.Parameters.Add(new SqlParameter("@Link2", parameters.getString("Link2")));
                    cmd.Parameters.Add(new SqlParameter("@Link3", parameters.getString("Link3")));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", parameters.getString("DeletedAttachments")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@IsActivity", parameters.getBool("IsActivity")));
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", parameters.getInt("ActivityID")));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", parameters.getBool("ScheduleToAssignInTheFuture")));
                    cmd.Parameters.Add(new SqlParameter("@PostDate", parameters.getString("PostDate")));
                    cmd.Parameters.Add(new SqlParameter("@PostTime", parameters.getString("PostTime")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", parameters.getInt("GenderID")));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", parameters.getInt("ReligionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectUnitID", parameters.getInt("SubjectUnitID")));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", parameters.getBool("CustomStudents")));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", parameters.getString("StrCustomStudentsDetails")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", parameters.getString("DeletedCustomStudents")));

                    // The audit fields come from the current request context and not from the
                    // JSON, except CurrentComputer, which the client supplies.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", parameters.getString("CurrentComputer")));
                    cmd.Parameters.Add(new SqlParameter("@SourceType", Utils.getSourceType()));


                    rdr = cmd.ExecuteReader();


                    // Each returned row overwrites returnedData, so the response reflects the last
                    // row read. Notification threads may start once per row.
                    while (rdr.Read())
                    {
                        returnedData.ID = rdr.getInt("ID");

                        // An ID below 1 is treated as an error code from the procedure and passed
                        // back as ErrorNumber.
                        if (returnedData.ID < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = returnedData.ID;
                            response.Result = "Could not save Resource";
                        }
                        else
                        {
                            // These locals are declared inside the loop body, so every thread
                            // started in this iteration captures its own row's names and not the
                            // values of a later row.
                            string classEName = rdr.getString("ClassEName");
                            string classAName = rdr.getString("ClassAName");
                            string subjectEName = rdr.getString("SubjectEName");
                            string subjectAName = rdr.getString("SubjectAName");
                            string sectionName = rdr.getString("SectionName");

                            resourceId = returnedData.ID;

                            returnedData.ClassEName = classEName;
                            returnedData.ClassAName = classAName;
                            returnedData.SubjectEName = subjectEName;
                            returnedData.SubjectAName = subjectAName;
                            returnedData.SectionName = sectionName;

                            // In the parent push condition, "approved" must be 1 and the resource
                            // must be neither an activity nor scheduled for the future. Scheduled
                            // or pending resources therefore do not alert parents at save time.
                            response.Result = returnedData;

                            #region New - Push Notifications         
                            // If push notifications are enabled, send push to parents

                            if (systemParameters.getBool("EnableResourceNotifications", false) && approved == 1 && !parameters.getBool("IsActivity") && !parameters.getBool("ScheduleToAssignInTheFuture"))
                            {
                                // The outer try only covers creating and starting the thread.
                                // Anything that fails inside the thread is swallowed by its own
                                // catch, so notification errors never reach the response.
                                try
                                {
                                    // The delegate opens its own connection because the request's
                                    // connection and reader are closed once the method finishes,
                                    // and the thread may still be running then.
                                    Thread pushNotificationThread = new Thread(delegate ()
                                    {
                                        try
                                        {
                                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn2.Open();
                                            String sql2 = "web_DeviceTokensWithBadgesCustom";
                                            SqlCommand cmd2 = new SqlCommand(sql2, conn2);
                                            // Timeout 0 means no limit under ADO.NET, which lets
                                            // the device query run on the background thread for as
                                            // long as it needs.
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;
                                            cmd2.Parameters.Add(new SqlParameter("@SchoolID", parameters.getInt("SchoolID")));
                                            cmd2.Parameters.Add(new SqlParameter("@ClassID", parameters.getInt("ClassID")));
                                            cmd2.Parameters.Add(new SqlParameter("@SectionID", parameters.getInt("SectionID")));
                                            cmd2.Parameters.Add(new SqlParameter("@SubjectID", parameters.getInt("SubjectID")));
                                            // GenderID falls back to -1 here, while the save call
                                            // uses getInt's own default for the same key.
                                            cmd2.Parameters.Add(new SqlParameter("@GenderID", parameters.getInt("GenderID", -1)));
                                            cmd2.Parameters.Add(new SqlParameter("@ReligionID", parameters.getInt("ReligionID")));
                                            cmd2.Parameters.Add(new SqlParameter("@ItemID", returnedData.ID));
                                            cmd2.Parameters.Add(new SqlParameter("@TypeID", int.Parse("1")));
                                            cmd2.Parameters.Add(new SqlParameter("@CustomStudents", parameters.getBool("CustomStudents")));
                                            SqlDataReader rdr9 = cmd2.ExecuteReader();
                                            // Each row is one device to notify. Its Badge,
                                            // Platform and Token come from the row, and the
                                            // message text is extended with the school, class and
                                            // subject names of that row.
                                            while (rdr9.Read())
                                            {
                                                PushNotification pushNotification = new PushNotification();
                                                pushNotification.Title = "New Resource";
                                                pushNotification.Message = "A new resource has been added";
                                                pushNotification.Data = new Dictionary<string, object>();
                                                pushNotification.Data["Type"] = "Resource";
                                                pushNotification.Data["ID"] = returnedData.ID;
                                                pushNotification.Message += Environment.NewLine
                                                + "School: " + rdr9.getString("SchoolName") + Environment.NewLine
                                                + "Class: " + rdr9.getString("ClassName") + Environment.NewLine
                                                + "Subject: " + rdr9.getString("SubjectName");
                                                pushNotification.Badge = rdr9.getInt("Badge");

                                                // PushDevices
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(rdr9.getString("Platform"));
                                                device.Token = rdr9.getString("Token");

                                                // Parent devices go through the "parent" instance,
                                                // while the approval notifications below use the
                                                // default instance.
                                                PushNotifications.GetInstance("parent").SendPushNotificationToDevice(pushNotification, device, "parent");
                                            }

                                            rdr9.Close();
                                            conn2.Close();
                                        }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    });

                                    pushNotificationThread.Start();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            #endregion

                            #region New - Push notifications for Teacher
                            // Approver notifications are sent per row when the approval feature
                            // left the resource pending (approved == 0), it is not an activity and
                            // it is not scheduled. A SectionID must also be given, or per-section
                            // sending must be on. Example: SectionID 0 with per-section sending
                            // off skips this block and uses the single notification after the
                            // loop.
                            if (systemParameters.getBool("EnableResourceNotifications_Teacher", false) && (parameters.getInt("SectionID") != 0 || systemParameters.getBool("SendResourceNotificationForEachSection_Teacher", false))
                                && (approved == 0 && !parameters.getBool("IsActivity")) && !parameters.getBool("ScheduleToAssignInTheFuture"))
                            {
                                try
                                {
                                    Thread pushNotificationThread = new Thread(delegate ()
                                    {
                                        try
                                        {
                                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn2.Open();
                                            String sql2 = "DeviceTokensWithBadges_Approvals";

                                            SqlCommand cmd2 = new SqlCommand(sql2, conn2);
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;
                                            // resourceId is the captured local, read when the
                                            // thread runs. The message below uses this row's
                                            // class, section and subject names.
                                            cmd2.Parameters.Add(new SqlParameter("@ID", resourceId));
                                            cmd2.Parameters.Add(new SqlParameter("@Type", "Resource"));

                                            SqlDataReader rdr6 = cmd2.ExecuteReader();

                                            while (rdr6.Read())
                                            {
                                                PushNotification pushNotification = new PushNotification();
                                                pushNotification.Title = "New Resource to Approve";
                                                pushNotification.Message = classEName + " " + sectionName + " " + subjectEName;
                                                pushNotification.Badge = rdr6.getInt("Badge");
                                                pushNotification.Data = new Dictionary<string, object>();
                                                pushNotification.Data["Type"] = "Resource";
                                                pushNotification.Data["ID"] = resourceId;
                                                pushNotification.Data["ClassEName"] = classEName;
                                                pushNotification.Data["SectionName"] = sectionName;
                                                pushNotification.Data["SubjectEName"] = subjectEName;

                                                // PushDevices
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(rdr6.getString("Platform"));
                                                device.Token = rdr6.getString("Token");

                                                // Goes through the default PushNotifications
                                                // instance, unlike the parent notifications.
                                                PushNotifications.GetInstance().SendPushNotificationToDevice(pushNotification, device);

                                            }

                                            rdr6.Close();
                                            conn2.Close();
                                        }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    });

                                    pushNotificationThread.Start();
                                }
                                catch (Exception ex)
                                {
                                    // A failure to create or start the thread is recorded on the
                                    // response with the same error code as the outer catch.
                                    Utils.handleException(ex, "3-res-001003", response);
                                }
                            }
                            #endregion


                        }

                    }

                    // Covers the case the per-row block leaves out: the approval feature is on,
                    // SectionID is 0 and per-section sending is off. One approval notification
                    // goes out after all rows are read, and its text is the request's Title
                    // because no single row's class or section names apply.
                    if (systemParameters.getBool("EnableResourceNotifications_Teacher", false) && !systemParameters.getBool("SendResourceNotificationForEachSection_Teacher", false)
                        && parameters.getInt("SectionID") == 0 && (approved == 0 && !parameters.getBool("IsActivity")) && !parameters.getBool("ScheduleToAssignInTheFuture"))
                    {
                        try
                        {
                            Thread pushNotificationThread = new Thread(delegate ()
                            {
                                try
                                {
                                using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                {
                                    conn2.Open();
                                    String sql2 = "DeviceTokensWithBadges_Approvals";

                                    SqlCommand cmd2 = new SqlCommand(sql2, conn2);
                                    cmd2.CommandTimeout = 0;
                                    cmd2.CommandType = CommandType.StoredProcedure;
                                    // returnedData.ID is read when the thread runs, which is after
                                    // the loop, so it holds the ID from the last row read.
                                    cmd2.Parameters.Add(new SqlParameter("@ID", returnedData.ID));
                                    cmd2.Parameters.Add(new SqlParameter("@Type", "Resource"));

                                    SqlDataReader rdr6 = cmd2.ExecuteReader();

                                    while (rdr6.Read())
                                    {
                                        PushNotification pushNotification = new PushNotification();
                                        pushNotification.Title = "New Resources to Approve";
                                        pushNotification.Message = parameters.getString("Title");
                                        pushNotification.Badge = rdr6.getInt("Badge");
                                        pushNotification.Data = new Dictionary<string, object>();
                                        pushNotification.Data["Type"] = "Resource";
                                        pushNotification.Data["ID"] = resourceId;

                                        // PushDevices
                                        PushDevice device = new PushDevice();
                                        device.Platform = PushDevice.GetPlatform(rdr6.getString("Platform"));
                                        device.Token = rdr6.getString("Token");

                                        PushNotifications.GetInstance().SendPushNotificationToDevice(pushNotification, device);

                                    }

                                    rdr6.Close();
                                    conn2.Close();
                                }
                                }
                                catch (Exception)
                                {
                                }
                            });

                            pushNotificationThread.Start();
                        }
                        catch (Exception ex)
                        {
                            Utils.handleException(ex, "3-res-001003", response);
                        }
                    }

                    // The reader must be closed before its connection. The using block then
                    // disposes the connection as well.
                    rdr.Close();
                    conn.Close();
                }

                // Staged files are moved, and removed attachments deleted, only when nothing above
                // set Error. After a failed save the staged copies stay in tmp and no stored file
                // is touched.
                if (!response.Error)
                {
                    try
                    {
                        foreach (string key in filesDict.Keys)
                        {
                            // File.Move throws if the destination already exists. The catch
                            // records that on the response, and any remaining moves are skipped.
                            File.Move(key, filesDict[key]);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.handleException(ex, "3-res-001003", response);
                    }

                    try
                    {
                        // DeletedAttachments uses the same "name,path;" format as the attachments
                        // string. For "a.pdf,/Uploads/ResourceUploads/d/1.pdf;" the split yields
                        // the entry and a trailing empty string.
                        string[] deletedFiles = parameters.getString("DeletedAttachments").Split(';');
                        // The root is normalized to end in exactly one separator, so the
                        // StartsWith test below matches files inside ResourceUploads and not a
                        // sibling folder whose name merely begins the same way.
                        string resourceUploadsRoot = Path.GetFullPath(Path.Combine(Utils.getWCFPath(@"Uploads"), "ResourceUploads"))
                            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        foreach (string path in deletedFiles)
                        {
                            try
                            {
                                // Index 1 is the web path. An entry without a comma, such as the
                                // trailing empty string, throws here and the empty catch skips
                                // only that entry.
                                string filePath = path.Split(',')[1];

                                // A path is deleted only when it was recorded for this resource
                                // before the save.
                                if (!string.IsNullOrEmpty(filePath) && storedAttachments.Contains(filePath))
                                {
                                    // GetFullPath resolves any ".." segments before the prefix
                                    // test, so the check below compares the real location on disk.
                                    string fullPath = Path.GetFullPath(Utils.getWCFPath(filePath));
                                    if (fullPath.StartsWith(resourceUploadsRoot, StringComparison.OrdinalIgnoreCase))
                                    {
                                        File.Delete(fullPath);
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
            catch (Exception ex)
            {
                // Any failure not caught in an inner block ends up here, including the rejected
                // extension, a database error and a bad params payload.
                Utils.handleException(ex, "3-res-001003", response);
            }
            finally
            {
                // Runs on every path, so the connection, command and reader are released even when
                // an exception left them open.
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);

        }

        /// <summary>
        /// Lists the active students for a school, class and section and marks those already picked
        /// for a resource. ResourceCustomStudentID is non-null for students linked to ResourceID
        /// and null for the rest. SectionID 0 selects every section, and UserID defaults to the
        /// current user.
        /// </summary>
        public Stream resources_garnevoGetCustomStudentsList(string args)
        {
            Response response = new Response();
            List<dynamic> data = new List<dynamic>();
            Dictionary<string, dynamic> d = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Dictionary<string, dynamic> parameters = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The LEFT OUTER JOIN keeps every matching student whether or not they are
                    // linked. Filtering ResourcesCustomStudents by ResourceID inside the subquery
                    // stops links to other resources from turning up as matches.
                    String sql = @"SELECT DISTINCT s.StudentID, s.StudentCode, s.StudentName StudentAName, s.EFullName StudentEName, s.SchoolID, s.SchoolName SchoolAName, s.schoolEName SchoolEName, s.ClassID, s.ClassName ClassAName, s.EClassName ClassEName, s.SectionID, s.SectionName SectionAName, s.SectionEName, rcs.ID ResourceCustomStudentID
                                    FROM web_vwStudents s LEFT OUTER JOIN (
	                                    SELECT ID, ResourceID, StudentID FROM ResourcesCustomStudents
	                                    WHERE ResourceID = @ResourceID
                                    ) rcs ON s.StudentID = rcs.StudentID
                                    WHERE s.UserID = @UserID AND s.SchoolID = @SchoolID AND s.ClassID = @ClassID AND (s.SectionID = @SectionID OR @SectionID = 0)
                                    AND s.IsNotActive = 0 AND s.IkafFirst = 0 AND s.IkafSecond = 0 AND s.IkafThird = 0 AND s.WhichYear <> 2
                                    ORDER BY s.StudentName";
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", parameters.getString("UserID", Utils.getCurrentUser())));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", parameters.getInt("SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", parameters.getInt("ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", parameters.getInt("SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", parameters.getInt("ResourceID", 0)));
                    rdr = cmd.ExecuteReader();

                    // Each row becomes a dictionary keyed by the column aliases in the SELECT, so
                    // the JSON field names match those aliases.
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            d = new Dictionary<string, dynamic>();
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                object o = rdr.GetValue(i);
                                // DateTime values are turned into "dd/MM/yyyy HH:mm:ss" strings
                                // with a 24-hour clock. Every other value, DBNull included, is
                                // passed through unchanged.
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = string.Format("{0:dd/MM/yyyy HH:mm:ss}", o);
                                }
                                d[rdr.GetName(i)] = o;
                            }
                            data.Add(d);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    rdr.Close();

                    conn.Close();

                    response.Result = data;

                }


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-res-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Deletes a resource through web_Delete_Resource and returns the procedure's scalar. A
        /// negative value is an error code copied into ErrorNumber, and a zero or positive value
        /// becomes the Result. Attachment files on disk are not removed here.
        /// </summary>
        public Stream resources_garnevoDeleteResource(string args)
        {
            Response response = new Response();
            Dictionary<string, dynamic> d = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Dictionary<string, dynamic> parameters = Utils.parseObject(args);

                List<dynamic> data = new List<dynamic>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Delete_Resource", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", parameters.getInt("ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // ExecuteScalar returns the first column of the first row. If nothing comes
                    // back, ToString or int.Parse throws and the catch reports it under this
                    // method's error code.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());

                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not delete resource";
                    }
                    else
                    {
                        response.Result = result;
                    }

                    conn.Close();
                }
            }

            catch (Exception ex)
            {
                Utils.handleException(ex, "3-res-001006", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists resources still awaiting approval (Approved = 0) for a coordinator in one
        /// semester, newest ID first. Rights defaults to "1", and ResourceID 0 returns them all,
        /// while any other value narrows the list to that one resource.
        /// </summary>
        public Stream resources_garnevoGetResourcesCoordinator(string args)
        {
            Response response = new Response();
            Dictionary<string, dynamic> d = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Dictionary<string, dynamic> parameters = Utils.parseObject(args);

                List<dynamic> data = new List<dynamic>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // DISTINCT * drops rows that are identical in every column, which is needed
                    // when the view returns the same resource more than once for a user.
                    String sql = @"SELECT DISTINCT * FROM web_vwResources_Coordinator 
                                  WHERE UserID = @UserID AND Rights = @Rights 
                                  AND SemesterID = @SemesterID AND Approved = 0
                                  AND (@ResourceID=0 OR ID = @ResourceID)
                                  ORDER BY ID DESC";

                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", parameters.getString("UserID")));
                    cmd.Parameters.Add(new SqlParameter("@Rights", parameters.getString("Rights", "1")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", parameters.getInt("SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", parameters.getInt("ResourceID", 0)));
                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            d = new Dictionary<string, dynamic>();
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                // Values are converted as in the student list: DateTime becomes a
                                // "dd/MM/yyyy HH:mm:ss" string, and every other value is stored
                                // under its column name.
                                object o = rdr.GetValue(i);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = string.Format("{0:dd/MM/yyyy HH:mm:ss}", o);
                                }
                                d[rdr.GetName(i)] = o;
                            }
                            data.Add(d);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    rdr.Close();

                    conn.Close();

                    response.Result = data;
                }
            }

            catch (Exception ex)
            {
                Utils.handleException(ex, "4-res-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        #region ASSIGMENTS

        /// <summary>
        /// Lists assignments for one class, section, subject and semester, or a single assignment
        /// when AssignmentID matches, newest PostDate first with ties broken by ID. The current
        /// user's type picks the source: admins read the coordinator view filtered by their own
        /// UserID, and everyone else reads web_vwAssignments filtered by the TeacherID they pass.
        /// </summary>
        public Stream assignments_garnevoGetClassAssignments(string args)
        {
            Response response = new Response();
            Dictionary<string, dynamic> d = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                // The type is looked up from the current session before parsing, so the choice of
                // query does not depend on anything the client sends.
                int usrType = Utils.getCurrentGarnevoUserType();

                Dictionary<string, dynamic> parameters = Utils.parseObject(args);

                List<dynamic> data = new List<dynamic>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The command is created empty so that each branch can add its own identity
                    // parameter. Named SqlParameters may be added before CommandText is set.
                    cmd = new SqlCommand();
                    String sql = "";
                    if (usrType.Equals((int)GARNEVO_USER_TYPE.ADMIN))
                    {
                        sql = @"SELECT * FROM web_vwAssignments_Coordinator WHERE (ID = @AssignmentID OR (SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = @Active)) AND UserID = @UserID ORDER BY PostDate DESC, ID DESC";
                        // The admin query filters on the server-side current user. Only the
                        // teacher query receives @TeacherID, so each query gets exactly the
                        // identity parameter it references.
                        cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    }
                    else
                    {
                        sql = "SELECT * FROM web_vwAssignments WHERE ID = @AssignmentID OR (TeacherID = @TeacherID AND SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = @Active) AND Status = @Active ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", parameters.getInt("TeacherID")));
                    }

                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", parameters.getInt("SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", parameters.getInt("SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", parameters.getInt("ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", parameters.getInt("SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", parameters.getInt("SubjectID")));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", parameters.getInt("AssignmentID", 0)));
                    // Status defaults to 1 when the caller sends no "Active" value. AssignmentID
                    // defaults to 0, in which case the list is driven by the class and subject
                    // filters.
                    cmd.Parameters.Add(new SqlParameter("@Active", parameters.getInt("Active", 1)));


                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            d = new Dictionary<string, dynamic>();
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                object o = rdr.GetValue(i);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = string.Format("{0:dd/MM/yyyy HH:mm:ss}", o);
                                }
                                d[rdr.GetName(i)] = o;
                            }
                            data.Add(d);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    rdr.Close();

                    conn.Close();

                    response.Result = data;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-asmnt-001001", response);
            }
            finally
            {
                // Releases the connection, command and reader on every path, after which the
                // Response, holding either the rows or the error from handleException, is
                // serialized.
                Utils.disposeSQL(conn, cmd, rdr);
            }
            return Utils.json(response);
        }

        #endregion
    }
}
