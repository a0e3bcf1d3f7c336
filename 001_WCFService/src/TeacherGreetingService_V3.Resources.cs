/*
 * Serves JSON endpoints for class resources and assignments. They list resources or assignments,
 * list a resource's attachments, activity log and selectable students, save a resource with
 * uploaded files, and delete one. Most read methods parse the `args` JSON into a dictionary, open
 * a connection from `CONN_MAIN`, bind request values as SQL parameters (missing keys fall back to
 * defaults, mostly 0) and copy each result row into a dictionary. The list of rows, an ID or an
 * error is put in a `Response`, which `Utils.json` turns into the returned stream; exceptions go
 * to `Utils.handleException` with an endpoint-specific code. The save endpoint instead reads its
 * form and files from the current HTTP request. It stages uploads in a tmp folder, moves them into
 * Uploads only after the stored procedure reports success, and may start push notifications on a
 * background thread.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.UI.WebControls;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Returns the resources of one class section, or a single resource by ID. The query and
        /// the identity filter are chosen by the caller's user type, and every column of each row
        /// is copied under its own column name.
        /// </summary>
        public Stream resources_garnevoGetClassResources(string args)
        {
            Response res = new Response();
            Dictionary<string, object> Detail = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                // The user type is read from the current session, not from `args`, so a caller
                // cannot switch to the coordinator query by sending a different value.
                int UserType = Utils.getCurrentGarnevoUserType();


                Dictionary<string, object> fieldObj = Utils.parseObject(args);
                List<Object> Result = new List<Object>();

                // The `using` block disposes the connection even when a query throws; the
                // `finally` below then also passes the same objects to `Utils.disposeSQL`.
                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    cmd = new SqlCommand();
                    string commandText = "";

                    // User type 1 reads the coordinator view, restricted to rows whose `UserID` is
                    // the logged-in user. Any other type reads the teacher view, restricted by the
                    // `TeacherID` sent in `args`.
                    if (UserType.Equals(1)) // Coordinator
                    {
                        commandText = "SELECT * FROM web_vwResources_Coordinator WHERE (ID = @ResourceID OR (SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = 1)) AND UserID = @UserID ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    }
                    else // Teacher
                    {
                        // A row matches either by exact `ResourceID` or by the full class filter
                        // with `Status = 1`. For example, `{"ResourceID":15}` with nothing else
                        // sets every other ID to 0, so in practice only the row with ID 15 comes
                        // back.
                        commandText = "SELECT * FROM web_vwResources WHERE ID = @ResourceID OR (TeacherID = @TeacherID AND SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = 1) ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(fieldObj, "TeacherID", 0)));
                    }


                    cmd.CommandText = commandText;

                    cmd.Connection = conn;

                    // These parameters are shared by both query texts, so they are added after the
                    // branch; the branch only adds the identity parameter that its own text uses.
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(fieldObj, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(fieldObj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(fieldObj, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(fieldObj, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(fieldObj, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(fieldObj, "ResourceID", 0)));

                    // Results are newest first by `PostDate`, with `ID DESC` breaking ties between
                    // rows posted at the same time.
                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            Detail = new Dictionary<string, object>();

                            // Each column becomes a dictionary entry keyed by its column name. If
                            // two columns share a name, the later one overwrites the earlier in
                            // the same row.
                            for (int Index = 0; Index < rdr.FieldCount; Index++)
                            {

                                object Value = rdr.GetValue(Index);

                                // Only values of exact type `DateTime` are rewritten, as a
                                // day-first string with a 24-hour clock such as `05/03/yyyy
                                // 14:07:09`. Database nulls arrive as `DBNull` and are kept as
                                // they are.
                                if (Value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    Value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", Value);
                                }

                                // Column names come straight from the view, so the JSON keys a
                                // client sees change if the view's columns change.
                                Detail[rdr.GetName(Index)] = Value;
                            }

                            Result.Add(Detail);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    rdr.Close();

                    conn.Close();

                    res.Result = Result;

                }

            }
            catch (Exception ex)
            {

                // The error code identifies this endpoint in whatever `handleException` records or
                // returns.
                Utils.handleException(ex, "3-res-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            // The response is serialized in every case, so the client always receives a JSON body,
            // whether it holds rows or an error.
            return Utils.json(res);

        }

        /// <summary>
        /// Lists the files attached to one resource, newest attachment first by ID. Unlike the
        /// generic row copy, it emits exactly four fixed fields per row.
        /// </summary>
        public Stream resources_garnevoGetResourceAttachments(string args)
        {
            Response res = new Response();
            Dictionary<string, object> Detail = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                Dictionary<string, object> fieldObj = Utils.parseObject(args);
                List<Object> Result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    // `ResourceID` defaults to 0 when missing from `args`.
                    cmd = new SqlCommand("SELECT * FROM ResourceAttachments WHERE ResourceID = @ResourceID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(fieldObj, "ResourceID", 0)));

                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            Detail = new Dictionary<string, object>();

                            // Each field is read through a typed helper with a default, so a null
                            // column yields 0 or an empty string instead of `DBNull`.
                            Detail["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                            Detail["ResourceID"] = jsonObj.jsonObj.getInt(rdr, "ResourceID", 0);
                            Detail["Attachment"] = jsonObj.jsonObj.getString(rdr, "Attachment", "");
                            Detail["AttachmentPath"] = jsonObj.jsonObj.getString(rdr, "AttachmentPath", "");

                            Result.Add(Detail);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    rdr.Close();

                    conn.Close();

                    res.Result = Result;

                }

            }
            catch (Exception ex)
            {

                Utils.handleException(ex, "3-res-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(res);

        }

        /// <summary>
        /// Returns the activity log of a resource from a stored procedure, narrowed by school,
        /// class and section. It uses the same row-to-dictionary copy as the class listing.
        /// </summary>
        public Stream resources_garnevoGetResourceActivityLog(string args)
        {
            Response res = new Response();
            List<Object> Result = new List<Object>();
            Dictionary<string, object> Detail = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                Dictionary<string, object> fieldObj = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    // The column set depends entirely on what the stored procedure returns; every
                    // column it returns is passed through to the client.
                    cmd = new SqlCommand("garnevo_res_GetResourceActivityLog", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(fieldObj, "ResourceID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(fieldObj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(fieldObj, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(fieldObj, "SectionID", 0)));

                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            Detail = new Dictionary<string, object>();

                            // Dates are formatted exactly as in the other listing endpoints, so
                            // clients can parse every date in this service the same way.
                            for (int Index = 0; Index < rdr.FieldCount; Index++)
                            {
                                object Value = rdr.GetValue(Index);

                                if (Value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    Value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", Value);
                                }

                                Detail[rdr.GetName(Index)] = Value;
                            }

                            Result.Add(Detail);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    rdr.Close();

                    conn.Close();

                    res.Result = Result;

                }




            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-res-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(res);

        }

        /// <summary>
        /// Creates or updates a resource. Its JSON fields come from the `params` form field and its
        /// files from the multipart request. Files are written to a dated tmp folder, the stored
        /// procedure saves the record together with a delimited attachment list, and on success the
        /// files are moved to Uploads and listed deletions are removed from disk.
        /// </summary>
        public Stream resources_garnevoSaveResource()
        {

            Response res = new Response();

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {

                // This endpoint takes no `args`; everything is read from `HttpContext.Current`, so
                // it only works inside an ASP.NET request with that context available.
                System.Web.HttpFileCollection UploadedFiles = System.Web.HttpContext.Current.Request.Files;

                // When `params` is absent the literal `{}` is parsed, so every field below falls
                // back to its default and `ID` 0 is sent.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));

                string NewAttachments = "";
                // Maps each staged tmp file to its final Uploads path. The moves are done only
                // after the save succeeds, so a failed save puts nothing into Uploads.
                Dictionary<string, string> ToMove = new Dictionary<string, string>();
                // Filled inside the connection block and read later by the delete step. It stays
                // null if that block throws, but the delete step is then never reached.
                HashSet<string> ResourceAttachmentPaths = null;

                if (UploadedFiles != null && UploadedFiles.Count > 0)
                {
                    for (int i = 0; i < UploadedFiles.Count; i++)
                    {
                        System.Web.HttpPostedFile hpf = UploadedFiles[i];

                        // Final files go under Uploads/ResourceUploads in a folder named for the
                        // current day (`yyyy-MM-dd`). The folder is created on first use.
                        var FullPath = Path.Combine(Utils.getWCFPath("Uploads", null), "ResourceUploads", System.DateTime.Now.ToString("yyyy-MM-dd"));

                        if (!Directory.Exists(FullPath))
                        {
                            Directory.CreateDirectory(FullPath);
                        }

                        // Uploads are first saved in a parallel tmp tree with the same dated
                        // layout, so the move later stays within the same naming scheme.
                        var TmpPath = Path.Combine(Utils.getWCFPath("tmp", null), "ResourceUploads", System.DateTime.Now.ToString("yyyy-MM-dd"));

                        if (!Directory.Exists(TmpPath))
                        {
                            Directory.CreateDirectory(TmpPath);
                        }

                        // The extension is taken from the last dot, including the dot. A name with
                        // no dot gets an empty extension, which is still passed to the
                        // server-script check.
                        int extensionIndex = hpf.FileName.LastIndexOf(".");
                        string fileExtension = extensionIndex >= 0 ? hpf.FileName.Substring(extensionIndex) : "";
                        if (Utils.isServerScript(fileExtension))
                            throw new InvalidOperationException("File type not allowed");
                        // The stored file name is a timestamp plus the original extension. The
                        // client's own file name is never used on disk, only kept in the
                        // attachment list.
                        string NewFileName = System.DateTime.Now.ToString("yyyyMMddhhmmssffff") + fileExtension;

                        // This web-style path is what the database stores; `Utils.getWCFPath` maps
                        // it back to a disk path when an attachment is deleted later.
                        string FilePath = "/Uploads/ResourceUploads/" + System.DateTime.Now.ToString("yyyy-MM-dd") + "/" + NewFileName;

                        FullPath = Path.Combine(FullPath, NewFileName);
                        TmpPath = Path.Combine(TmpPath, NewFileName);

                        // The file is saved to tmp first and then resized in place there with a
                        // target of 768; upload handling continues the same way whichever way the
                        // resize goes.
                        hpf.SaveAs(TmpPath);

                        if (Utils.ResizeFile(TmpPath, 768))
                        {
                        }
                        else
                        {
                        }

                        // Each file adds an `originalName,webPath;` entry, e.g. `My,Notes.pdf`
                        // becomes `MyNotes.pdf,/Uploads/ResourceUploads/<day>/<stamp>.pdf;`.
                        // Commas and semicolons are removed from the original name because they
                        // are the field and entry separators.
                        NewAttachments = NewAttachments + hpf.FileName.Replace(",", "").Replace(";", "") + "," + FilePath + ";";

                        ToMove.Add(TmpPath, FullPath);

                        // The file name's finest unit is ten-thousandths of a second. Pausing
                        // between files makes it more likely that the next timestamp, and so the
                        // next file name, is different.
                        Thread.Sleep(1);

                    }
                }

                // System-wide settings decide both whether approval is required and whether
                // notifications are sent.
                Dictionary<string, Object> Settings = SystemParameters.GetInstance().GetSystemParameters();

                // With approval enabled, the client's `Approved` value is used (0 if missing).
                // With it disabled, every save is marked approved (1).
                int Approved = 0;

                if (jsonObj.jsonObj.getBool(Settings, "EnableResourceApproval", false))
                {
                    Approved = jsonObj.jsonObj.getInt(parameters, "Approved", 0);
                }
                else
                {
                    Approved = 1;
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    // The attachment paths recorded for this resource ID are read before the
                    // stored procedure runs. The delete step later removes only files whose path
                    // is in this set.
                    ResourceAttachmentPaths = Utils.getAttachmentPaths(conn, "ResourceAttachments", "ResourceID", jsonObj.jsonObj.getInt(parameters, "ID", 0));

                    // The timeout is raised to 60 seconds for this save; the procedure receives
                    // both new attachments and deletions in one call.
                    cmd = new SqlCommand("web_Save_Resources", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Link", jsonObj.jsonObj.getString(parameters, "Link", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link2", jsonObj.jsonObj.getString(parameters, "Link2", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link3", jsonObj.jsonObj.getString(parameters, "Link3", "")));
                    // Empty when no files were uploaded; otherwise the delimited list built above.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", NewAttachments));
                    // Uses the same `name,path;` format as the new attachments; the same string is
                    // parsed again after the save to delete the files from disk.
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", Approved));
                    cmd.Parameters.Add(new SqlParameter("@IsActivity", jsonObj.jsonObj.getBool(parameters, "IsActivity", false)));
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(parameters, "ActivityID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false)));
                    cmd.Parameters.Add(new SqlParameter("@PostDate", jsonObj.jsonObj.getString(parameters, "PostDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@PostTime", jsonObj.jsonObj.getString(parameters, "PostTime", "")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectUnitID", jsonObj.jsonObj.getInt(parameters, "SubjectUnitID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents", false)));
                    // The parameter is `@CustomStudentsDetails`, but its value is read from the
                    // form key `StrCustomStudentsDetails`.
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", jsonObj.jsonObj.getString(parameters, "StrCustomStudentsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", jsonObj.jsonObj.getString(parameters, "DeletedCustomStudents", "")));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", jsonObj.jsonObj.getString(parameters, "CurrentComputer", "")));
                    cmd.Parameters.Add(new SqlParameter("@SourceType", Utils.getSourceType()));

                    rdr = cmd.ExecuteReader();

                    // The procedure reports its outcome as an `ID` column. An ID below 1 marks a
                    // failed save and the value is returned as `ErrorNumber`; otherwise the ID is
                    // the saved resource.
                    while (rdr.Read())
                    {
                        int ResultID = jsonObj.jsonObj.getInt(rdr, "ID", 0);

                        if (ResultID < 1)
                        {
                            res.Error = true;
                            res.ErrorNumber = ResultID;
                            res.Result = "Could not save Resource";
                        }
                        else
                        {
                            res.Result = ResultID;

                            // Notifications go out only when notifications are enabled, the
                            // resource is approved, and it is neither an activity nor scheduled
                            // for a later assignment.
                            if (jsonObj.jsonObj.getBool(Settings, "EnableResourceNotifications", false) && Approved == 1 && !jsonObj.jsonObj.getBool(parameters, "IsActivity", false) && !jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false))
                            {
                                try
                                {
                                    // The push work runs on its own thread with its own
                                    // connection, so the HTTP response does not wait for it.
                                    // Exceptions inside the thread are caught there and never
                                    // reach the response.
                                    Thread thread = new Thread(() =>
                                    {
                                        try
                                        {
                                        // A separate connection is needed because the request's
                                        // connection is closed when the save block ends, while
                                        // this thread may still be running.
                                        using (SqlConnection pushConn = Utils.getConnection(CONN_MAIN))
                                        {

                                            pushConn.Open();

                                            PushNotification pn = new PushNotification();

                                            string commandText = "web_DeviceTokensWithBadgesCustom";

                                            SqlCommand pushCmd = new SqlCommand(commandText, pushConn);
                                            pushCmd.CommandTimeout = 0;
                                            pushCmd.CommandType = System.Data.CommandType.StoredProcedure;

                                            pushCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                                            pushCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                                            pushCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                                            pushCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                                            // Here a missing `GenderID` is sent as -1, unlike the
                                            // 0 used for the same key in the save call.
                                            pushCmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID", -1)));
                                            pushCmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID", 0)));
                                            pushCmd.Parameters.Add(new SqlParameter("@ItemID", ResultID));
                                            pushCmd.Parameters.Add(new SqlParameter("@TypeID", int.Parse("1")));

                                            pushCmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents", false)));

                                            SqlDataReader rdr2 = pushCmd.ExecuteReader();

                                            // Each row is one device to notify. The same
                                            // notification object is reused, but its title,
                                            // message, data and badge are all set again on every
                                            // row, so nothing carries over from one device to the
                                            // next.
                                            while (rdr2.Read())
                                            {
                                                pn.Title = "New Resource";
                                                pn.Message = "A new resource has been added";
                                                pn.Data = new Dictionary<string, object>
                                                    {
                                                        { "NotificationID", 0 }
                                                    };
                                                // The message gets three extra lines naming the
                                                // school, class and subject taken from the current
                                                // row.
                                                pn.Message += Environment.NewLine + "School: " + jsonObj.jsonObj.getString(rdr2, "SchoolName", "") + Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(rdr2, "ClassName", "") + Environment.NewLine + "Subject: " + jsonObj.jsonObj.getString(rdr2, "SubjectName", "");

                                                pn.Badge = jsonObj.jsonObj.getInt(rdr2, "Badge", 0);

                                                PushDevice device = new PushDevice();
                                                // The platform string from the row is turned into
                                                // the device's platform value; the notification is
                                                // then sent through the `default` instance and
                                                // channel.
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdr2, "Platform", ""));
                                                device.Token = jsonObj.jsonObj.getString(rdr2, "Token", "");

                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(pn, device, "default");

                                            }

                                            rdr2.Close();
                                            pushConn.Close();
                                        }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    });
                                    thread.Start();
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                    }

                    rdr.Close();
                    conn.Close();
                }

                // Files are moved and deleted only when the stored procedure reported success.
                // After a failed save the staged files stay in tmp.
                if (!res.Error)
                {
                    #region Move Files

                    try
                    {
                        // A failed move ends the loop; files not yet moved stay in tmp, and the
                        // response is left unchanged.
                        foreach (string sourcePath in ToMove.Keys)
                        {
                            File.Move(sourcePath, ToMove[sourcePath]);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {

                    }

                    #endregion

                    #region Remove Files

                    try
                    {
                        //Try to remove all old attachments, it wont throw an exception
                        string[] attachs = jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "").Split(';');

                        // Splitting on `;` leaves an empty last entry after the trailing
                        // separator. `Split(',')[1]` then throws for that entry, and the per-entry
                        // catch skips it.
                        foreach (string attach in attachs)
                        {
                            try
                            {
                                string filepath = attach.Split(',')[1];

                                if (!string.IsNullOrEmpty(filepath))
                                {
                                    string targetPath = Utils.getWCFPath(filepath, null);

                                    // A file is deleted only if its web path was recorded for this
                                    // resource before the save and its resolved disk path lies
                                    // under the Uploads folder.
                                    if (ResourceAttachmentPaths.Contains(filepath) && IsPathUnderFolder(targetPath, Utils.getWCFPath("Uploads", null)))
                                        File.Delete(targetPath);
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

                    #endregion
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-res-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(res);

        }

        /// <summary>
        /// Checks whether a path resolves to a location inside a base folder, comparing absolute
        /// paths without regard to case.
        /// </summary>
        private static bool IsPathUnderFolder(string path, string baseFolder)
        {
            // A separator is added to the base so that a sibling folder sharing the same prefix
            // does not match. With base `C:\site\Uploads` the prefix becomes `C:\site\Uploads\`,
            // so `C:\site\UploadsOld\a.txt` fails while `C:\site\Uploads\ResourceUploads\a.txt`
            // passes.
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // `GetFullPath` resolves `..` segments first, so a path that climbs out of the base no
            // longer starts with the prefix.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the students a resource can be limited to within one school, class and optional
        /// section. It also marks those already linked to the given resource.
        /// </summary>
        public Stream resources_garnevoGetCustomStudentsList(string args)
        {
            Response res = new Response();
            List<Object> Result = new List<Object>();
            Dictionary<string, object> Detail = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {


                Dictionary<string, object> fieldObj = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    // The left join keeps every eligible student; `ResourceCustomStudentID` is
                    // non-null only for students already linked to `@ResourceID`. A `@SectionID`
                    // of 0 means all sections of the class, and the remaining conditions filter on
                    // the view's status columns as they stand.
                    string sqlQuery = @"SELECT DISTINCT s.StudentID, s.StudentCode, s.StudentName StudentAName, s.EFullName StudentEName, s.SchoolID, s.SchoolName SchoolAName, s.schoolEName SchoolEName, s.ClassID, s.ClassName ClassAName, s.EClassName ClassEName, s.SectionID, s.SectionName SectionAName, s.SectionEName, rcs.ID ResourceCustomStudentID
                                    FROM web_vwStudents s LEFT OUTER JOIN (
	                                    SELECT ID, ResourceID, StudentID FROM ResourcesCustomStudents
	                                    WHERE ResourceID = @ResourceID
                                    ) rcs ON s.StudentID = rcs.StudentID
                                    WHERE s.UserID = @UserID AND s.SchoolID = @SchoolID AND s.ClassID = @ClassID AND (s.SectionID = @SectionID OR @SectionID = 0)
                                    AND s.IsNotActive = 0 AND s.IkafFirst = 0 AND s.IkafSecond = 0 AND s.IkafThird = 0 AND s.WhichYear <> 2
                                    ORDER BY s.StudentName";

                    cmd = new SqlCommand(sqlQuery, conn);
                    // `UserID` is taken from `args` when present and falls back to the logged-in
                    // user.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(fieldObj, "UserID", Utils.getCurrentUser())));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(fieldObj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(fieldObj, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(fieldObj, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(fieldObj, "ResourceID", 0)));

                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            Detail = new Dictionary<string, object>();

                            for (int Index = 0; Index < rdr.FieldCount; Index++)
                            {

                                object Value = rdr.GetValue(Index);

                                if (Value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    Value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", Value);
                                }

                                Detail[rdr.GetName(Index)] = Value;
                            }

                            Result.Add(Detail);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    rdr.Close();

                    conn.Close();

                    res.Result = Result;

                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-res-001005", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(res);

        }

        /// <summary>
        /// Deletes a resource through a stored procedure, which returns a single result value.
        /// </summary>
        public Stream resources_garnevoDeleteResource(string args)
        {
            Response res = new Response();
            Dictionary<string, object> Detail = null;

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                Dictionary<string, object> fieldObj = Utils.parseObject(args);

                List<Object> Result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    cmd = new SqlCommand("web_Delete_Resource", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(fieldObj, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The first column of the first row is parsed as an integer; a value that
                    // cannot be parsed throws and goes to `handleException`.
                    int ResultID = int.Parse(cmd.ExecuteScalar().ToString());

                    // Only negative results count as errors here, while the save endpoint also
                    // treats 0 as an error.
                    if (ResultID < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ResultID;
                        res.Result = "Could not delete resource";
                    }
                    else
                    {
                        res.Result = ResultID;
                    }

                    conn.Close();

                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-res-001006", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(res);

        }

        /// <summary>
        /// Returns the assignments of a class section, or one assignment by ID. It follows the same
        /// coordinator/teacher split and row copy as the resource listing, with the status filter
        /// supplied by the caller.
        /// </summary>
        public Stream assignments_garnevoGetClassAssignments(string args)
        {


            Response res = new Response();
            Dictionary<string, object> Detail = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                int UserType = Utils.getCurrentGarnevoUserType();

                Dictionary<string, object> fieldObj = Utils.parseObject(args);
                List<Object> Result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    cmd = new SqlCommand();
                    string commandText = "";

                    // User type 1 reads the coordinator view filtered by the logged-in user; other
                    // types use the teacher view filtered by the `TeacherID` from `args`.
                    if (UserType.Equals(1)) // Coordinator
                    {
                        commandText = "SELECT * FROM web_vwAssignments_Coordinator WHERE (ID = @AssignmentID OR (SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = @Active)) AND UserID = @UserID ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    }
                    else // Teacher
                    {
                        commandText = "SELECT * FROM web_vwAssignments WHERE ID = @AssignmentID OR (TeacherID = @TeacherID AND SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND Status = @Active) AND Status = @Active ORDER BY PostDate DESC, ID DESC";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(fieldObj, "TeacherID", 0)));
                    }


                    cmd.CommandText = commandText;

                    cmd.Connection = conn;

                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(fieldObj, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(fieldObj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(fieldObj, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(fieldObj, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(fieldObj, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(fieldObj, "AssignmentID", 0)));
                    // `Active` defaults to 1, so a call that omits it lists only rows whose
                    // `Status` is 1; sending another value selects rows with that status instead.
                    cmd.Parameters.Add(new SqlParameter("@Active", jsonObj.jsonObj.getInt(fieldObj, "Active", 1)));

                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            Detail = new Dictionary<string, object>();

                            for (int Index = 0; Index < rdr.FieldCount; Index++)
                            {

                                object Value = rdr.GetValue(Index);

                                if (Value.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    Value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", Value);
                                }

                                Detail[rdr.GetName(Index)] = Value;
                            }

                            Result.Add(Detail);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    rdr.Close();

                    conn.Close();

                    res.Result = Result;

                }

            }
            catch (Exception ex)
            {

                Utils.handleException(ex, "3-asmnt-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(res);

        }
    }
}
