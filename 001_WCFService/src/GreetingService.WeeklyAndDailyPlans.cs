/*
 * Saves, deletes and changes the status of weekly and daily plans, and looks up sections that
 * share a day's homework. Each public method checks the session, fills one Response, works against
 * the main database, and returns that Response through Utils.json. The two save methods read
 * uploaded files and a JSON "params" form field from the current HTTP request. They stage each
 * file in a tmp folder and call a stored procedure, and only when it reports success do they move
 * the files into Uploads and delete the attachments the client removed; approved saves may also
 * push notifications from a background thread. The delete methods read a plan's attachment paths
 * before running the delete procedure so the files can be removed afterwards, while the status
 * methods build an UPDATE from the Status key when it is present.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Security.Authentication;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {

        //Weekly Plans

        public Stream web_saveWeeklyPlans()
        {
            // Errors and results are written into this object rather than thrown, so every path,
            // including failures, ends by serializing it.
            Response response = new Response();
            // The session is checked before any request data is read; on failure the session error
            // goes into the response and nothing is saved or staged.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            // Declared outside the try so the finally block can hand them to Utils.disposeSQL on
            // every path; any of them may still be null there if an exception came first.
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                // Files and form fields come from HttpContext.Current rather than from method
                // arguments, so this method needs a request that carries an ASP.NET HttpContext.
                System.Web.HttpFileCollection files = System.Web.HttpContext.Current.Request.Files;
                // The plan's fields arrive as a JSON string in the "params" form field; when the
                // field is missing "{}" is parsed, giving an empty dictionary, so the lookups
                // below fall back to their defaults, such as ID 0.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));
                // Built as one "originalName,webPath;" record per uploaded file and passed to the
                // save procedure as @Attachments; two files give two semicolon-terminated records.
                string attachments = "";
                // Maps each temp path to its final path under Uploads; the moves happen only after
                // the save procedure reports success.
                Dictionary<string, string> allfiles = new Dictionary<string, string>();

                if (files != null && files.Count > 0)
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        System.Web.HttpPostedFile hpFile = files[i];
                        // Final destination folder, one per day under Uploads/WeeklyPlanUploads;
                        // it becomes the full destination file path once the generated file name
                        // is appended.
                        string pathToWatch = Path.Combine(Utils.getWCFPath("Uploads"), "WeeklyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(pathToWatch))
                        {
                            Directory.CreateDirectory(pathToWatch);
                        }
                        // Files are first written under tmp, so a save that fails leaves nothing
                        // new in the Uploads folder.
                        string fileTmpLocation = Path.Combine(Utils.getWCFPath("tmp"), "WeeklyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(fileTmpLocation))
                        {
                            Directory.CreateDirectory(fileTmpLocation);
                        }
                        // The extension runs from the last dot and keeps the dot, so "plan.v2.pdf"
                        // gives ".pdf"; a name with no dot makes LastIndexOf return -1, Substring
                        // throws, and the outer catch ends the whole request.
                        string ext = hpFile.FileName.Substring(hpFile.FileName.LastIndexOf("."));
                        // Throwing here aborts the request through the outer catch, so none of the
                        // batch reaches the database; files written to tmp in earlier iterations
                        // are not moved.
                        if (Utils.isServerScript(ext))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        // The stored name is a timestamp plus the original extension, so the
                        // client's name is used only in the attachment list; hh is the 12-hour
                        // clock and ffff adds ten-thousandths of a second.
                        string filename = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;
                        // Web-relative path recorded in the database; it mirrors the folder layout
                        // of the destination path, and the delete code later turns such paths back
                        // into disk paths with Utils.getWCFPath.
                        string fileNoTmpLocation = "/Uploads/WeeklyPlanUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + filename;
                        pathToWatch = Path.Combine(pathToWatch, filename);
                        fileTmpLocation = Path.Combine(fileTmpLocation, filename);
                        // The upload is written to tmp and then resized in place, so the file
                        // later moved to Uploads is the resized one.
                        hpFile.SaveAs(fileTmpLocation);
                        Utils.ResizeFile(fileTmpLocation, 768);
                        // Commas and semicolons are stripped from the original name because they
                        // are the field and record separators of this list; "a,b;c.pdf" is
                        // recorded as "abc.pdf,/Uploads/WeeklyPlanUploads/…;".
                        attachments += hpFile.FileName.Replace(",", "").Replace(";", "") + "," + fileNoTmpLocation + ";";
                        // Dictionary.Add throws on a duplicate key, which would happen only if two
                        // files got the same timestamp and extension; the short sleep below keeps
                        // the timestamp-based names of successive files apart.
                        allfiles.Add(fileTmpLocation, pathToWatch);
                        Thread.Sleep(1);
                    }
                }

                // Paths already recorded for this plan are read before the save procedure runs,
                // and later only paths in this set may be deleted from disk.
                HashSet<string> storedAttachments = null;
                // The using block disposes the connection when it ends, and assigning to the outer
                // conn also lets the finally block pass it to disposeSQL.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    storedAttachments = Utils.getAttachmentPaths(conn, "WeeklyPlanAttachments", "WeeklyPlanID", jsonObj.jsonObj.getInt(parameters, "ID", 0));
                    cmd = new SqlCommand("web_Save_WeeklyPlan", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // System parameters are read once, before the result loop, and only the
                    // notification switch is taken from them.
                    Dictionary<string, object> sysPrms = SystemParameters.GetInstance().GetSystemParameters();

                    // The client-supplied Approved value decides whether a notification can be
                    // sent; only the value 1 triggers one.
                    int approved = 0; //default to save for parents 
                    approved = jsonObj.jsonObj.getInt(parameters, "Approved", 0); //save for teacher

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(parameters, "UserID")));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(parameters, "FromDate")));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(parameters, "ToDate")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // Each row's first column must be an int status; a value of another SQL type
                    // makes the cast throw, and the outer catch reports it.
                    rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        // A status of -2 sets Error, ErrorNumber -2 and the failure text, while 5
                        // takes the success branch; if the procedure returns no rows, Error stays
                        // false and the save counts as successful.
                        if ((int)rdr.GetValue(0) < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = (int)rdr.GetValue(0);
                            response.Result = "Could not save weekly plan";
                        }

                        else
                        {
                            //Send push notification
                            if (jsonObj.jsonObj.getBool(sysPrms, "EnableWeeklyPlanNotifications", false) && approved == 1)
                            {
                                // The outer try only covers creating and starting the thread;
                                // anything thrown while sending is caught and logged inside the
                                // thread, so the response never waits for or sees notification
                                // errors.
                                try
                                {
                                    // One thread is started for each successful result row, and
                                    // its delegate captures parameters to read SchoolID, ClassID
                                    // and SectionID.
                                    new Thread(delegate ()
                                    {
                                        try
                                        {
                                        // The thread opens its own connection because the
                                        // request's connection may already be closed and disposed
                                        // by the time the thread runs.
                                        using (SqlConnection conn1 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn1.Open();

                                            //Generic data
                                            PushNotification pushNot = new PushNotification();
                                            pushNot.Title = "New Weekly Plan";
                                            pushNot.Message = "A new weekly plan has been added";
                                            // Every device receives the same Data payload with
                                            // NotificationID 0.
                                            pushNot.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                                            // Returns one row per target device, with the Badge,
                                            // SchoolName, ClassName, Platform and Token columns
                                            // read below.
                                            string spName1 = "web_DeviceTokensWithBadges";
                                            SqlCommand cmd1 = new SqlCommand(spName1, conn1);
                                            // A CommandTimeout of 0 lets SqlCommand wait without a
                                            // limit, which is acceptable here because this runs
                                            // off the request thread.
                                            cmd1.CommandTimeout = 0;
                                            cmd1.CommandType = CommandType.StoredProcedure;

                                            cmd1.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                                            cmd1.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                                            cmd1.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));

                                            SqlDataReader rdr1 = cmd1.ExecuteReader();
                                            // The base text is kept so each device's message is
                                            // rebuilt from it rather than appended onto the
                                            // previous device's text.
                                            string baseMessage = pushNot.Message;

                                            while (rdr1.Read())
                                            {
                                                // The same PushNotification is reused and changed
                                                // for each row; this works because each send
                                                // finishes before the next row is read.
                                                pushNot.Badge = jsonObj.jsonObj.getInt(rdr1, "Badge", 0);
                                                pushNot.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(rdr1, "SchoolName") + Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(rdr1, "ClassName");
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdr1, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(rdr1, "Token");

                                                // Sends go out one device at a time, so an exception
                                                // from one send skips the remaining devices and is
                                                // only logged.
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(pushNot, device, "default");
                                            }
                                            rdr1.Close();
                                            conn1.Close();
                                        }
                                        }
                                        catch (Exception threadEx)
                                        {
                                            // Only the exception message is written to the error
                                            // log, without the stack trace.
                                            Utils.writeToErrorLog(threadEx.Message);
                                        }
                                    }).Start();
                                }
                                catch (Exception) { }

                            }
                        }
                    }

                    rdr.Close();
                    conn.Close();
                }

                //If there were no errors move the files to the attachment path and delete old ones
                if (!response.Error)
                {

                    // On success the Result is set to 1 whatever status value the procedure
                    // returned.
                    response.Result = 1;

                    //COPY THE ALL FILES FROM TMP TO PERMANENT PATH
                    try
                    {
                        // A single try covers the whole loop, so if one move fails the remaining
                        // files stay in tmp, and the response still reports success.
                        foreach (string tmp_location in allfiles.Keys)
                        {
                            File.Move(tmp_location, allfiles[tmp_location]);
                        }
                    }
                    catch (Exception) { }

                    //DELETE OLD FILES
                    try
                    {
                        // Uses the same "name,path;" format as the attachment list, so a trailing
                        // semicolon leaves an empty last entry; reading its second field throws
                        // and is caught per entry.
                        string[] _deletedAttachments = jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "").Split(';');
                        foreach (string _attachment in _deletedAttachments)
                        {
                            try
                            {
                                // The second comma-separated field is the web-relative path; an
                                // entry without a comma throws here and only that entry is
                                // skipped.
                                string _path = _attachment.Split(',')[1];
                                // A file is deleted only if its path was recorded for this plan
                                // before the save; if storedAttachments were null, Contains would
                                // throw and each entry would be skipped.
                                if (!string.IsNullOrEmpty(_path) && storedAttachments.Contains(_path))
                                {
                                    string _fullPath = Utils.getWCFPath(_path);
                                    // The resolved disk path must also lie inside the Uploads
                                    // folder, as judged by isInsideFolder, before File.Delete
                                    // runs.
                                    if (isInsideFolder(_fullPath, Utils.getWCFPath("Uploads")))
                                    {
                                        File.Delete(_fullPath);
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                // Any uncaught failure, including a rejected file type or a bad status cast, is
                // written into the response under this code instead of escaping the method.
                Utils.handleException(e, "3-gen-005070", response);
            }
            finally
            {
                // Runs even after an early return from inside the try, and is given whichever of
                // the three objects were assigned.
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        public Stream web_deleteWeeklyPlans(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                // Arg is a JSON string; the plan ID defaults to 0 when it is missing.
                Dictionary<string, object> parameters = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Attachment paths are read before the delete procedure runs, so the files can
                    // still be found and removed once it reports success; ISNULL turns null paths
                    // into empty strings.
                    SqlCommand cmdAl = new SqlCommand("SELECT ISNULL(AttachmentPath, '') AS AttachmentPath FROM WeeklyPlanAttachments WHERE WeeklyPlanID = @ID", conn);
                    cmdAl.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    List<string> uploadedFiles = new List<string>();
                    // rdrAl is closed before cmd runs because a SqlConnection allows only one open
                    // reader at a time unless multiple active result sets are enabled.
                    SqlDataReader rdrAl = cmdAl.ExecuteReader();
                    while (rdrAl.Read())
                    {
                        // Rows whose path is null or empty are skipped, so only real paths are
                        // passed to File.Delete.
                        if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(rdrAl, "AttachmentPath", "")))
                        {
                            uploadedFiles.Add(jsonObj.jsonObj.getString(rdrAl, "AttachmentPath", ""));
                        }
                    }
                    rdrAl.Close();

                    cmd = new SqlCommand("web_Delete_WeeklyPlan", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // ExecuteScalar returns the first column of the first row; a null result makes
                    // ToString throw and a non-numeric value makes int.Parse throw, and the outer
                    // catch reports both.
                    int rowsAffected = int.Parse(cmd.ExecuteScalar().ToString());

                    // Only negative values count as failure, so a result of 0 is reported as
                    // success with Result 0; the save methods treat anything below 1 as failure.
                    if (rowsAffected < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = rowsAffected;
                        response.Result = "Could not delete weekly plan";
                    }
                    else
                    {
                        response.Result = rowsAffected;

                        //Delete uploaded images from weekly plans
                        try
                        {
                            foreach (string _image in uploadedFiles)
                            {
                                // The paths are mapped to disk with getWCFPath and deleted one by
                                // one, and the first failure stops the rest without affecting the
                                // response.
                                File.Delete(Utils.getWCFPath(_image));
                            }
                        }
                        catch (Exception) { }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005072", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        public Stream web_updateWeeklyPlanStatus(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                // Arg is a JSON object; only its Status and ID keys are used.
                Dictionary<string, object> parameters = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The command starts empty, and its text is set only after the SET list and
                    // its parameters are known.
                    cmd = new SqlCommand();
                    // Holds the SET clauses; Status is the only column this method can change.
                    List<string> set = new List<string>();

                    // Without a Status key the list stays empty, and the query becomes "UPDATE
                    // WeeklyPlans SET  WHERE ID = @ID", which SQL Server rejects, so the request
                    // ends in the outer catch.
                    if (parameters.ContainsKey("Status"))
                    {
                        set.Add("Status = @Status");
                        cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(parameters, "Status", 0)));
                    }
                    // With Status 2 the query is "UPDATE WeeklyPlans SET Status = @Status WHERE ID
                    // = @ID" and @Status is 2; the values travel only as parameters.
                    string setStr = string.Join(",", set);
                    string updateQuery = "UPDATE WeeklyPlans SET " + setStr + " WHERE ID = @ID";
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));

                    cmd.Connection = conn;
                    cmd.CommandText = updateQuery;

                    // No matching ID gives 0 rows affected, which is reported as an error with
                    // ErrorNumber 0.
                    int rowsAffected = cmd.ExecuteNonQuery();

                    if (rowsAffected < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = rowsAffected;
                        response.Result = "Could not update status";
                    }
                    else
                    {
                        // Success is reported as a boolean, while the save methods report 1 and
                        // the delete methods report a count.
                        response.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005079", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        //Daily Plans

        public Stream web_saveDailyPlans()
        {
            // Follows the same steps as the weekly save, but uses the DailyPlanUploads folders,
            // the DailyPlanAttachments table, a single @Date instead of a date range, and the
            // EnableDailyPlanNotifications switch.
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                System.Web.HttpFileCollection files = System.Web.HttpContext.Current.Request.Files;
                // Missing "params" gives an empty dictionary, so ID defaults to 0 and the other
                // fields take their defaults.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));
                string attachments = "";
                Dictionary<string, string> allfiles = new Dictionary<string, string>();

                if (files != null && files.Count > 0)
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        System.Web.HttpPostedFile hpFile = files[i];
                        string pathToWatch = Path.Combine(Utils.getWCFPath("Uploads"), "DailyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(pathToWatch))
                        {
                            Directory.CreateDirectory(pathToWatch);
                        }
                        string fileTmpLocation = Path.Combine(Utils.getWCFPath("tmp"), "DailyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(fileTmpLocation))
                        {
                            Directory.CreateDirectory(fileTmpLocation);
                        }
                        // A file name without a dot throws here and fails the whole request.
                        string ext = hpFile.FileName.Substring(hpFile.FileName.LastIndexOf("."));
                        if (Utils.isServerScript(ext))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        // Names come from the timestamp, so two files are told apart only by the
                        // time they were processed.
                        string filename = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;
                        string fileNoTmpLocation = "/Uploads/DailyPlanUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + filename;
                        pathToWatch = Path.Combine(pathToWatch, filename);
                        fileTmpLocation = Path.Combine(fileTmpLocation, filename);
                        hpFile.SaveAs(fileTmpLocation);
                        Utils.ResizeFile(fileTmpLocation, 768);
                        // Separator characters are removed from the client name, which keeps each
                        // record as exactly one "name,path;".
                        attachments += hpFile.FileName.Replace(",", "").Replace(";", "") + "," + fileNoTmpLocation + ";";
                        // Throws on a duplicate temp path, which would abort the request before
                        // the database is touched.
                        allfiles.Add(fileTmpLocation, pathToWatch);
                        Thread.Sleep(1);
                    }
                }

                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Existing paths are read before the save, and only paths in this set can be
                    // deleted afterwards.
                    storedAttachments = Utils.getAttachmentPaths(conn, "DailyPlanAttachments", "DailyPlanID", jsonObj.jsonObj.getInt(parameters, "ID", 0));
                    cmd = new SqlCommand("web_Save_DailyPlan", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;

                    Dictionary<string, object> sysPrms = SystemParameters.GetInstance().GetSystemParameters();

                    int approved = 0; //default to save for parents 
                    // Notifications are considered only when Approved is 1.
                    approved = jsonObj.jsonObj.getInt(parameters, "Approved", 0); //save for teacher

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(parameters, "UserID")));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    // A single day is sent as a string, and the procedure converts it.
                    cmd.Parameters.Add(new SqlParameter("@Date", jsonObj.jsonObj.getString(parameters, "Date")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        // A status below 1 marks failure, and the raw value becomes ErrorNumber.
                        if ((int)rdr.GetValue(0) < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = (int)rdr.GetValue(0);
                            response.Result = "Could not save daily plan";
                        }

                        else
                        {
                            //Send push notification
                            if (jsonObj.jsonObj.getBool(sysPrms, "EnableDailyPlanNotifications", false) && approved == 1)
                            {
                                try
                                {
                                    new Thread(delegate ()
                                    {
                                        try
                                        {
                                        // The background thread uses its own connection,
                                        // independent of the request's conn.
                                        using (SqlConnection conn1 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn1.Open();

                                            //Generic data
                                            PushNotification pushNot = new PushNotification();
                                            pushNot.Title = "New Daily Plan";
                                            pushNot.Message = "A new daily plan has been added";
                                            pushNot.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                                            string spName1 = "web_DeviceTokensWithBadges";
                                            SqlCommand cmd1 = new SqlCommand(spName1, conn1);
                                            cmd1.CommandTimeout = 0;
                                            cmd1.CommandType = CommandType.StoredProcedure;

                                            cmd1.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                                            cmd1.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                                            cmd1.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));

                                            SqlDataReader rdr1 = cmd1.ExecuteReader();
                                            string baseMessage = pushNot.Message;

                                            while (rdr1.Read())
                                            {
                                                pushNot.Badge = jsonObj.jsonObj.getInt(rdr1, "Badge", 0);
                                                // Each device's message is rebuilt from the base
                                                // text with that row's school and class names.
                                                pushNot.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(rdr1, "SchoolName") + Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(rdr1, "ClassName");
                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdr1, "Platform"));
                                                device.Token = jsonObj.jsonObj.getString(rdr1, "Token");

                                                // Devices are sent to in sequence, and a send
                                                // exception ends the loop and is logged.
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(pushNot, device, "default");
                                            }
                                            rdr1.Close();
                                            conn1.Close();
                                        }
                                        }
                                        catch (Exception threadEx)
                                        {
                                            Utils.writeToErrorLog(threadEx.Message);
                                        }
                                    }).Start();
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    rdr.Close();
                    conn.Close();
                }

                //If there were no errors move the files to the attachment path and delete old ones
                if (!response.Error)
                {

                    // Success always yields Result 1 here.
                    response.Result = 1;

                    //COPY THE ALL FILES FROM TMP TO PERMANENT PATH
                    try
                    {
                        foreach (string tmp_location in allfiles.Keys)
                        {
                            // Moves stop at the first failure, leaving later files in tmp, and the
                            // error is ignored.
                            File.Move(tmp_location, allfiles[tmp_location]);
                        }
                    }
                    catch (Exception) { }

                    //DELETE OLD FILES
                    try
                    {
                        string[] _deletedAttachments = jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "").Split(';');
                        foreach (string _attachment in _deletedAttachments)
                        {
                            try
                            {
                                // Entries with no comma, including the empty one after a trailing
                                // semicolon, throw here and are skipped.
                                string _path = _attachment.Split(',')[1];
                                if (!string.IsNullOrEmpty(_path) && storedAttachments.Contains(_path))
                                {
                                    string _fullPath = Utils.getWCFPath(_path);
                                    // Deletion also requires the resolved path to lie inside
                                    // Uploads.
                                    if (isInsideFolder(_fullPath, Utils.getWCFPath("Uploads")))
                                    {
                                        File.Delete(_fullPath);
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-006080", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        public Stream web_deleteDailyPlans(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The paths are collected first, so the files can be removed once the delete
                    // procedure reports success.
                    SqlCommand cmdAl = new SqlCommand("SELECT ISNULL(AttachmentPath, '') AS AttachmentPath FROM DailyPlanAttachments WHERE DailyPlanID = @ID", conn);
                    cmdAl.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    List<string> uploadedFiles = new List<string>();
                    SqlDataReader rdrAl = cmdAl.ExecuteReader();
                    while (rdrAl.Read())
                    {
                        if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(rdrAl, "AttachmentPath", "")))
                        {
                            uploadedFiles.Add(jsonObj.jsonObj.getString(rdrAl, "AttachmentPath", ""));
                        }
                    }
                    // This reader must be closed before the delete command runs on the same
                    // connection.
                    rdrAl.Close();

                    cmd = new SqlCommand("web_Delete_DailyPlan", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // A null or non-numeric scalar throws and is reported by the outer catch.
                    int rowsAffected = int.Parse(cmd.ExecuteScalar().ToString());

                    // Zero is success here; only negative results are errors.
                    if (rowsAffected < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = rowsAffected;
                        response.Result = "Could not delete daily plan";
                    }
                    else
                    {
                        response.Result = rowsAffected;

                        //Delete uploaded images from daily plans
                        try
                        {
                            foreach (string _image in uploadedFiles)
                            {
                                // The first failed delete stops the remaining ones, and the
                                // response is unaffected.
                                File.Delete(Utils.getWCFPath(_image));
                            }
                        }
                        catch (Exception) { }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-006081", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        public Stream web_updateDailyPlanStatus(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    List<string> set = new List<string>();

                    // Status is the only settable column; without it the generated SQL is invalid
                    // and the update fails.
                    if (parameters.ContainsKey("Status"))
                    {
                        set.Add("Status = @Status");
                        cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(parameters, "Status", 0)));
                    }
                    string setStr = string.Join(",", set);
                    // With Status 1 the query is "UPDATE DailyPlans SET Status = @Status WHERE ID
                    // = @ID".
                    string updateQuery = "UPDATE DailyPlans SET " + setStr + " WHERE ID = @ID";
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));

                    cmd.Connection = conn;
                    cmd.CommandText = updateQuery;

                    int rowsAffected = cmd.ExecuteNonQuery();

                    // Zero rows, meaning no plan with that ID, is reported as an error.
                    if (rowsAffected < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = rowsAffected;
                        response.Result = "Could not update status";
                    }
                    else
                    {
                        response.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-006082", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the other sections of the same class whose DailyHomeworks rows share the entry
        /// date, Given and Required values, as dictionaries of ID, ClassID, TeacherID and SchoolID.
        /// Coordinators see such sections for any teacher, while others are limited to teacherID.
        /// Any exception yields an empty list, so a caller cannot tell an error from no matches.
        /// </summary>
        private List<object> getDailyHomeworksCopies(int classID, int sectionID, int teacherID, string entryDate, string given, string required, bool isCoordinator)
        {
            List<object> lst = new List<object>();
            Dictionary<string, object> item = new Dictionary<string, object>();

            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();
                    string sqlQuery = "";
                    // The coordinator query drops the sc.TeacherID = @TeacherID filter; both
                    // queries still join homework to the view on class, school and teacher.
                    if (isCoordinator)
                    {
                        // CONVERT(DATE, …) compares only the calendar day, so entries at different
                        // times on the same day match; entryDate is a string converted by SQL
                        // Server.
                        sqlQuery = @"SELECT DISTINCT sc.* FROM web_vwSections_Classes_Coordinator sc INNER JOIN DailyHomeworks dh
                                    ON sc.ClassID = dh.ClassID AND sc.SchoolID = dh.SchoolID AND sc.TeacherID = dh.TeacherID
                                    WHERE dh.ClassID = @ClassID AND sc.ID <> @SectionID AND CONVERT(DATE, dh.EntryDate) = CONVERT(DATE, @EntryDate) AND Given = @Given AND [Required] = @Required";
                    }
                    else
                    {
                        sqlQuery = @"SELECT DISTINCT sc.* FROM web_vwSections_Classes sc INNER JOIN DailyHomeworks dh
                                    ON sc.ClassID = dh.ClassID AND sc.SchoolID = dh.SchoolID AND sc.TeacherID = dh.TeacherID
                                    WHERE dh.ClassID = @ClassID AND sc.ID <> @SectionID AND sc.TeacherID = @TeacherID AND CONVERT(DATE, dh.EntryDate) = CONVERT(DATE, @EntryDate) AND Given = @Given AND [Required] = @Required";
                        // @TeacherID is added only in this branch because only the non-coordinator
                        // query references it.
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", teacherID));
                    }
                    cmd.Connection = conn;
                    cmd.CommandText = sqlQuery;
                    cmd.Parameters.Add(new SqlParameter("@ClassID", classID));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", sectionID));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", entryDate));
                    cmd.Parameters.Add(new SqlParameter("@Given", given));
                    cmd.Parameters.Add(new SqlParameter("@Required", required));

                    // DISTINCT in the query keeps a section from appearing once per matching
                    // homework row.
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // A new dictionary for each row keeps the list entries independent of one
                        // another.
                        item = new Dictionary<string, object>();
                        // ID is the view's ID column, the same column compared against sectionID
                        // to exclude the caller's own section.
                        item["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                        item["ClassID"] = jsonObj.jsonObj.getInt(rdr, "ClassID", 0);
                        item["TeacherID"] = jsonObj.jsonObj.getInt(rdr, "TeacherID", 0);
                        item["SchoolID"] = jsonObj.jsonObj.getInt(rdr, "SchoolID", 0);
                        lst.Add(item);
                    }
                    rdr.Close();
                    conn.Close();
                }
            }
            catch (Exception)
            {
                // Swallows the exception and returns a fresh empty list; the finally block still
                // disposes the SQL objects.
                return lst = new List<object>();
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }
            return lst;
        }
    }
}
