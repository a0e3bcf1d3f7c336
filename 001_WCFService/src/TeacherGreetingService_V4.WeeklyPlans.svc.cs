/*
 * Handles the weekly-plan endpoints: saving a plan with uploaded attachments, deleting a plan
 * along with its stored files, and three filtered listings of advanced weekly plans. The save path
 * has four stages in order. It stages the uploaded files in a temporary folder, saves the record
 * through a stored procedure, starts push notifications on background threads, and then, only if
 * no error was recorded, moves the staged files into the uploads folder and deletes the
 * attachments the request removed. Each method opens its own connection and reports failures
 * through Utils.handleException with its own error code. Each then returns the Response serialized
 * as a JSON stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using WCF.Service.jsonObj;
using System.Data;
using Google.Apis.Auth;
using System.Threading;
using System.Web;
using System.IO;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using GemBox.Document;
using System.ServiceModel.Activation;
using jsonObject = WCF.Service.jsonObj.jsonObj;


namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        #region Weekly Plans

        /// <summary>
        /// Reads a multipart request in which the "params" form field holds the plan fields as JSON
        /// and the posted files are new attachments. On success, Result is a ReturnedSaveData built
        /// from the procedure's row; otherwise it is an error message. Files are touched on disk in
        /// two phases, staged before the save and finalized after it, so that nothing reaches the
        /// uploads folder unless the save succeeded.
        /// </summary>
        public Stream weeklyPlans_web_saveWeeklyPlans()
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                #region Save Attachment

                var files = HttpContext.Current.Request.Files;
                // A missing "params" field falls back to "{}", so every later getter returns its
                // default (0 or "") instead of failing.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObject.getString(HttpContext.Current.Request.Form, "params", "{}"));
                string attachment = "";
                var attachments = new Dictionary<string, string>();
                if (files != null && files.Count > 0)
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        var postedFile = files[i];
                        // Entries without a file name are skipped and add nothing to the
                        // attachment string.
                        if (postedFile == null || string.IsNullOrEmpty(postedFile.FileName))
                        {
                            continue;
                        }
                        // Final and staging folders are grouped by the current day and created on
                        // demand, so the first upload of a day creates both folders.
                        string serverPath = Path.Combine(Utils.getWCFPath("Uploads"), "WeeklyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(serverPath))
                        {
                            Directory.CreateDirectory(serverPath);
                        }
                        string tmpPath = Path.Combine(Utils.getWCFPath("tmp"), "WeeklyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tmpPath))
                        {
                            Directory.CreateDirectory(tmpPath);
                        }
                        // The extension includes the dot and comes from the last dot, so
                        // "notes.v2.pdf" gives ".pdf"; a name with no dot gives an empty
                        // extension.
                        int dotIndex = postedFile.FileName.LastIndexOf(".");
                        string ext = dotIndex >= 0 ? postedFile.FileName.Substring(dotIndex) : "";
                        // Files whose extension Utils.isServerScript flags are dropped without
                        // notice; they are neither saved nor listed in @Attachments.
                        if (Utils.isServerScript(ext))
                        {
                            continue;
                        }
                        // The stored name is a timestamp down to ten-thousandths of a second plus
                        // the extension, so the original name survives only inside the attachment
                        // string.
                        string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ext;
                        // The web path is the form saved in the database. It is the same form
                        // later checked against storedAttachments and resolved with
                        // Utils.getWCFPath when files are deleted.
                        string webPath = "/Uploads/WeeklyPlanUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;
                        serverPath = Path.Combine(serverPath, fileName);
                        tmpPath = Path.Combine(tmpPath, fileName);

                        // The file is written to the staging path and resized there by
                        // Utils.ResizeFile with 768; it reaches the final folder only in the move
                        // step after a successful save.
                        postedFile.SaveAs(tmpPath);

                        Utils.ResizeFile(tmpPath, 768);
                        // Commas and semicolons are stripped from the original name because they
                        // separate fields and entries. For example, "week,1.pdf" becomes
                        // "week1.pdf,/Uploads/WeeklyPlanUploads/<day>/<stamp>.pdf;".
                        attachment += postedFile.FileName.Replace(",", "").Replace(";", "") + "," + webPath + ";";
                        // Keys are staging paths and values are final paths. Because the names are
                        // timestamp-based, the keys differ from file to file, which Dictionary.Add
                        // requires.
                        attachments.Add(tmpPath, serverPath);

                        // The short pause between files means the next file's timestamp-based name
                        // is taken at a later moment.
                        Thread.Sleep(1);
                    }
                }

                #endregion


                WCF.Service.TeacherGreetingService_V4.ReturnedSaveData result = new WCF.Service.TeacherGreetingService_V4.ReturnedSaveData();
                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The plan's attachment paths are read before the save runs. Later deletions
                    // are accepted only for paths the plan already owned before this request.
                    storedAttachments = Utils.getAttachmentPaths(conn, "WeeklyPlanAttachments", "WeeklyPlanID", jsonObject.getInt(parameters, "ID", 0));
                    cmd = new SqlCommand("web_Save_WeeklyPlan", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                    // When approval is disabled in the system parameters, the plan is saved as
                    // approved (1) whatever the request says. Otherwise the request's "Approved"
                    // value is used, defaulting to 0.
                    int approved = 0;
                    if (jsonObject.getBool(systemParameters, "EnableWeeklyPlanApproval"))
                    {
                        approved = jsonObject.getInt(parameters, "Approved", 0);
                    }
                    else
                    {
                        approved = 1;
                    }


                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObject.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObject.getString(parameters, "Title", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObject.getString(parameters, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObject.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObject.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObject.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObject.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObject.getString(parameters, "UserID", "")));
                    // @Attachments carries only the files uploaded in this request; removals
                    // travel separately in @DeletedAttachments.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachment));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObject.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromDate", jsonObject.getString(parameters, "FromDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", jsonObject.getString(parameters, "ToDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    reader = cmd.ExecuteReader();
                    // Each row returned by the procedure is handled separately, and notifications
                    // are started once per row.
                    while (reader.Read())
                    {
                        result.ID = jsonObject.getInt(reader, "ID", 0);
                        // An ID below 1 marks failure, and that value becomes the error number;
                        // for example, a returned ID of -3 gives ErrorNumber -3 and the message
                        // "Could not save weekly plan".
                        if (result.ID < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = jsonObject.getInt(reader, "ID", 0);
                            response.Result = "Could not save weekly plan";
                        } else
                        {


                            // Get Class Sections
                            string classEName = jsonObject.getString(reader, "ClassEName", "");
                            string ClassAName = jsonObject.getString(reader, "ClassAName", "");
                            // The subject names are always empty in this method; only the class
                            // and section names come from the procedure row.
                            string subjectEName = "";
                            string subjectAName = "";
                            string sectionName = jsonObject.getString(reader, "SectionName", "");

                            // These locals are declared inside the loop body. Each notification
                            // thread started for this row therefore captures this row's ID and
                            // names, not those of a later row.
                            int weeklyPlanId = result.ID;

                            result.ClassEName = classEName;
                            result.ClassAName = ClassAName;
                            result.SubjectEName = subjectEName;
                            result.SubjectAName = subjectAName;
                            result.SectionName = sectionName;

                            // The same ReturnedSaveData instance is updated for every row, so
                            // after the loop the response holds the values of the last row read.
                            response.Result = result;

                            // ===================== PARENT =====================
                            if (jsonObject.getBool(systemParameters, "EnableWeeklyPlanNotifications", false) && approved == 1)
                            {
                                try
                                {
                                    // Sending runs on a separate thread with its own connection,
                                    // so the HTTP response does not wait for it. Any exception
                                    // inside the thread is swallowed and never reaches the
                                    // response.
                                    new Thread(() =>
                                    {
                                        try
                                        {
                                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn2.Open();

                                            string sProc = "web_DeviceTokensWithBadges";

                                            SqlCommand cmd2 = new SqlCommand(sProc, conn2);
                                            // A timeout of 0 lets this command run without a time
                                            // limit.
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;

                                            // Target devices are chosen by the school, class and
                                            // section taken from the request parameters, not from
                                            // the saved row.
                                            cmd2.Parameters.Add(new SqlParameter("@SchoolID", jsonObject.getInt(parameters, "SchoolID", 0)));
                                            cmd2.Parameters.Add(new SqlParameter("@ClassID", jsonObject.getInt(parameters, "ClassID", 0)));
                                            cmd2.Parameters.Add(new SqlParameter("@SectionID", jsonObject.getInt(parameters, "SectionID", 0)));

                                            SqlDataReader dr2 = cmd2.ExecuteReader();
                                            while (dr2.Read())
                                            {
                                                PushNotification pushNotification = new PushNotification();
                                                pushNotification.Title = "New Weekly Plan";
                                                pushNotification.Message = "A new weekly plan has been added";
                                                // The payload's ID comes from the request
                                                // parameters, while the approver notifications below
                                                // use the ID returned by the save.
                                                pushNotification.Data = new Dictionary<string, object>()
                                                {
                                                    {"NotificationID", 0},
                                                    {"ID", jsonObject.getInt(parameters, "ID", 0)},
                                                    {"Type", "WeeklyPlan"}
                                                };
                                                pushNotification.Badge = jsonObject.getInt(dr2, "Badge", 0);
                                                // The message is extended per device row with that
                                                // row's school and class names, so different
                                                // recipients can see different text.
                                                pushNotification.Message = pushNotification.Message + Environment.NewLine + "School: " + jsonObject.getString(dr2, "SchoolName", "") + Environment.NewLine + "Class: " + jsonObject.getString(dr2, "ClassName", "");

                                                PushDevice pushDevice = new PushDevice();
                                                pushDevice.Platform = PushDevice.GetPlatform(jsonObject.getString(dr2, "Platform", ""));
                                                pushDevice.Token = jsonObject.getString(dr2, "Token", "");

                                                // One notification is sent per device row through
                                                // the "parent" instance.
                                                PushNotifications.GetInstance("parent").SendPushNotificationToDevice(pushNotification, pushDevice, "parent");
                                            }
                                            dr2.Close();

                                            conn2.Close();
                                        }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }).Start();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // ===================== TEACHER APPROVERS =====================
                            if (jsonObject.getBool(systemParameters, "EnableWeeklyPlanNotifications_Teacher", false) &&
                                (jsonObject.getInt(parameters, "SectionID", 0) != 0 || jsonObject.getBool(systemParameters, "SendWeeklyPlanNotificationForEachSection_Teacher", false)) &&
                                approved == 0)
                            {
                                try
                                {
                                    new Thread(() =>
                                    {
                                        try
                                        {
                                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn2.Open();

                                            string sProc = "DeviceTokensWithBadges_Approvals";

                                            SqlCommand cmd2 = new SqlCommand(sProc, conn2);
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;

                                            // Approver devices are looked up by the saved plan's
                                            // ID and the "WeeklyPlan" type.
                                            cmd2.Parameters.Add(new SqlParameter("@ID", weeklyPlanId));
                                            cmd2.Parameters.Add(new SqlParameter("@Type", "WeeklyPlan"));

                                            using (SqlDataReader dr2 = cmd2.ExecuteReader())
                                            {
                                                while (dr2.Read())
                                                {
                                                    PushNotification pushNotification = new PushNotification()
                                                    {
                                                        Title = "New Weekly Plan to Approve",
                                                        Message = classEName + " " + sectionName,
                                                        Badge = jsonObject.getInt(dr2, "Badge", 0),
                                                        Data = new Dictionary<string, object>()
                                                    {
                                                        {"Type", "WeeklyPlan"},
                                                        {"ID", weeklyPlanId},
                                                        {"ClassEName", classEName},
                                                        {"SectionName", sectionName}
                                                    }
                                                    };
                                                    PushDevice pushDevice = new PushDevice()
                                                    {
                                                        Platform = PushDevice.GetPlatform(jsonObject.getString(dr2, "Platform", "")),
                                                        Token = jsonObject.getString(dr2, "Token", "")
                                                    };

                                                    // Approver notifications go through the "default"
                                                    // instance, while parent ones use "parent".
                                                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(pushNotification, pushDevice, "default");
                                                }
                                            }

                                            conn2.Close();
                                        }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }).Start();
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    // This block is the counterpart of the per-row approver block: with
                    // notifications enabled, the per-section setting off, no section and an
                    // unapproved plan, one batch is sent after all rows are read.
                    if (jsonObject.getBool(systemParameters, "EnableWeeklyPlanNotifications_Teacher", false) &&
                            !jsonObject.getBool(systemParameters, "SendWeeklyPlanNotificationForEachSection_Teacher", false) &&
                            jsonObject.getInt(parameters, "SectionID", 0) == 0 &&
                            approved == 0)
                    {
                        try
                        {
                            // The closure captures the result object and reads result.ID when the
                            // thread runs. The object is not changed after the loop, so this is
                            // the ID of the last row read.
                            new Thread(() =>
                            {
                                try
                                {
                                using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                {
                                    conn2.Open();

                                    string sProc = "DeviceTokensWithBadges_Approvals";

                                    SqlCommand cmd2 = new SqlCommand(sProc, conn2);
                                    cmd2.CommandTimeout = 0;
                                    cmd2.CommandType = CommandType.StoredProcedure;

                                    cmd2.Parameters.Add(new SqlParameter("@ID", result.ID));
                                    cmd2.Parameters.Add(new SqlParameter("@Type", "WeeklyPlan"));

                                    SqlDataReader dr2 = cmd2.ExecuteReader();
                                    while (dr2.Read())
                                    {
                                        PushNotification pushNotification = new PushNotification();
                                        pushNotification.Title = "New Weekly Plans to Approve";
                                        // The message is the plan title from the request rather
                                        // than the class and section names used in the per-row
                                        // block.
                                        pushNotification.Message = jsonObject.getString(parameters, "Title", "");
                                        pushNotification.Badge = jsonObject.getInt(dr2, "Badge", 0);
                                        pushNotification.Data = new Dictionary<string, object>()
                                            {
                                                {"Type", "WeeklyPlan"},
                                                {"ID", result.ID}
                                            };
                                        PushDevice pushDevice = new PushDevice();
                                        pushDevice.Platform = PushDevice.GetPlatform(jsonObject.getString(dr2, "Platform", ""));
                                        pushDevice.Token = jsonObject.getString(dr2, "Token", "");

                                        PushNotifications.GetInstance("default").SendPushNotificationToDevice(pushNotification, pushDevice, "default");
                                    }
                                    dr2.Close();
                                    conn2.Close();
                                }
                                }
                                catch (Exception)
                                {
                                }
                            }).Start();
                        }
                        catch (Exception e)
                        {
                            // Only a failure to create or start the thread reaches the response
                            // here, and it uses the same error code as the outer handler.
                            Utils.handleException(e, "4-wp-0000004", response);

                        }
                    }

                    // The reader is closed after the notification threads have started; the
                    // threads use their own connections, not this one.
                    reader.Close();

                    conn.Close();
                }

                // The file steps run only when no error was recorded, so a failed save leaves the
                // final folder and the existing attachments untouched.
                if (!response.Error)
                {
                    try
                    {
                        // One try wraps the whole loop, so the first failed move stops the
                        // remaining moves, and the failure is not reported in the response.
                        foreach (var attach in attachments.Keys)
                        {
                            File.Move(attach, attachments[attach]);
                        }
                    }
                    catch (Exception)
                    {

                    }

                    try
                    {
                        // Each entry has the same "name,webPath" form as the attachment string,
                        // separated by ";". A trailing empty entry has no second field, throws in
                        // the inner try and is skipped.
                        string[] arrDeletedAttachments = jsonObject.getString(parameters, "DeletedAttachments", "").Split(';');
                        foreach (var attach in arrDeletedAttachments)
                        {
                            try
                            {
                                var attachmentValue = attach.Split(',')[1];
                                // A file is deleted only if its web path was stored for this plan
                                // before the save and it resolves to a location inside the
                                // WeeklyPlanUploads folder.
                                if (!string.IsNullOrEmpty(attachmentValue) && storedAttachments.Contains(attachmentValue))
                                {
                                    string attachmentPath = Utils.getWCFPath(attachmentValue);
                                    if (isInWeeklyPlanUploads(attachmentPath))
                                    {
                                        File.Delete(attachmentPath);
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            catch (Exception e)
            {

                // Any exception outside the inner handlers, including a database failure during
                // the save, is recorded in the response under this code. It also skips the file
                // steps, since they sit inside the same try.
                Utils.handleException(e, "4-wp-0000004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Resolves both paths to absolute form, which removes ".." segments, and tests the path
        /// with a case-insensitive prefix match. For example,
        /// "&lt;uploads&gt;\WeeklyPlanUploads\..\x.txt" resolves to "&lt;uploads&gt;\x.txt" and
        /// returns false.
        /// </summary>
        private static bool isInWeeklyPlanUploads(string path)
        {
            string baseFolder = Path.GetFullPath(Path.Combine(Utils.getWCFPath("Uploads"), "WeeklyPlanUploads"));
            // The trailing separator keeps a sibling folder whose name merely starts with
            // "WeeklyPlanUploads", such as "WeeklyPlanUploadsOld", from passing the prefix test.
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Arg is a JSON object whose "ID" names the plan to delete. The attachment files are
        /// removed only after the delete procedure reports success.
        /// </summary>
        public Stream weeklyPlans_web_deleteWeeklyPlans(string Arg)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {

                Dictionary<string, object> parameters = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Attachment paths are collected before the delete procedure runs, so they are
                    // still known when the files are removed afterwards. NULL and empty paths are
                    // dropped here.
                    SqlCommand cmdAttach = new SqlCommand("SELECT ISNULL(AttachmentPath, '') AS AttachmentPath FROM WeeklyPlanAttachments WHERE WeeklyPlanID = @ID", conn);
                    cmdAttach.Parameters.Add(new SqlParameter("@ID", jsonObject.getInt(parameters, "ID", 0)));
                    List<string> attachments = new List<string>();
                    SqlDataReader drAttach = cmdAttach.ExecuteReader();
                    while (drAttach.Read())
                    {
                        if (!string.IsNullOrEmpty(jsonObject.getString(drAttach, "AttachmentPath", "")))
                        {
                            attachments.Add(jsonObject.getString(drAttach, "AttachmentPath", ""));
                        }
                    }
                    drAttach.Close();

                    cmd = new SqlCommand("web_Delete_WeeklyPlan", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObject.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The procedure's scalar is parsed as an int. A negative value is an error
                    // code returned as ErrorNumber, for example -1, and 0 or more is returned as
                    // Result.
                    int rowsAffected = int.Parse(cmd.ExecuteScalar().ToString());
                    if (rowsAffected < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = rowsAffected;
                        response.Result = "Could not delete weekly plan";
                    } else
                    {
                        response.Result = rowsAffected;
                        try
                        {
                            // Each stored path is resolved with Utils.getWCFPath and deleted. One
                            // try wraps the whole loop, so the first failure stops the remaining
                            // deletions without being reported.
                            foreach (var attach in attachments)
                            {
                                File.Delete(Utils.getWCFPath(attach));
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    

                    conn.Close();
                }
            }
            catch (Exception e)
            {

                // Database or parsing failures are recorded in the response under this code.
                Utils.handleException(e, "5-wp-0000005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }


        
        /// <summary>
        /// Lists the caller's advanced weekly plans that still await approval for a semester. Each
        /// row becomes a dictionary keyed by column name.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetUnapprovedAdvancedWeeklyPlans(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                var json = Utils.parseObject(args);
                var garnevoGetUnapprovedAdvancedWeeklyPlans = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Rows of the view are grouped per plan, and the count of distinct SubjectID
                    // values becomes NoOfSubjects. Plans with status 0 are excluded, and the
                    // newest FromDate comes first.
                    cmd = new SqlCommand(@"SELECT WeeklyPlanID,WeeklyPlanDescription,WeeklyPlanTitle,WeeklyPlanStatus,WeeklyPlanFromDate,
                                           WeeklyPlanToDate,SchoolID,SchoolAName,schoolEName,ClassID,ClassAName,ClassEName,SectionID,SectionAName,
                                           SectionEName,SectionCode,SemesterID,SemesterAName,SemesterEName,WeeklyPlanTypeAName,WeeklyPlanTypeEName,
                                           WeeklyPlanTypeID,WeekID,WeekAName,WeekEName,WeekCode ,COUNT(DISTINCT SubjectID) AS NoOfSubjects
                                           FROM web_vwUnapprovedAdvancedWeeklyPlans 
                                           WHERE UserID = @UserID AND SemesterID = @SemesterID AND WeeklyPlanStatus <> 0
                                           GROUP BY WeeklyPlanID,WeeklyPlanDescription,WeeklyPlanTitle,WeeklyPlanStatus,WeeklyPlanFromDate,
                                           WeeklyPlanToDate,SchoolID,SchoolAName,schoolEName,ClassID,ClassAName,ClassEName,SectionID,SectionAName,
                                           SectionEName,SectionCode,SemesterID,SemesterAName,SemesterEName,WeeklyPlanTypeAName,WeeklyPlanTypeEName,
                                           WeeklyPlanTypeID,WeekID,WeekAName,WeekEName,WeekCode
                                           ORDER BY WeeklyPlanFromDate DESC, ClassID DESC,SectionID DESC
                                           ", conn);
                    // Both filters are required; when UserID or SemesterID is missing, the
                    // defaults "" and 0 are compared literally.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObject.getString(json, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObject.getInt(json, "SemesterID", 0)));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            // Every column of the row is copied under its own column name, so the
                            // result shape follows whatever the query selects.
                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                object o = reader.GetValue(x);
                                // Values whose runtime type is DateTime are turned into strings
                                // with a day-first, 24-hour format, for example "07/03/2024
                                // 14:05:00". All other values are kept as read.
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = string.Format("{0:dd/MM/yyyy HH:mm:ss}", o);
                                }
                                row[reader.GetName(x)] = o;
                            }
                            garnevoGetUnapprovedAdvancedWeeklyPlans.Add(row);
                        }
                    } else
                    {
                        response.Result = "-404";
                    }
                    reader.Close();

                    conn.Close();
                    response.Result = garnevoGetUnapprovedAdvancedWeeklyPlans;

                }
            }
            catch (Exception e)
            {
                // Errors are recorded with this method's own code, so a caller can tell which
                // listing failed.
                Utils.handleException(e, "1-awp-000001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists advanced weekly plans for the caller in which every filter except UserID is
        /// optional, so a coordinator can widen or narrow the query.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansCoordinator(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                var json = Utils.parseObject(args);
                var garnevoGetAdvancedWeeklyPlansCoordinator = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Each filter is skipped when its parameter holds the sentinel: 0 for the IDs,
                    // -1 for Approved and Status, and an empty string for the dates. For example,
                    // ClassID 0 with Approved 1 returns only approved plans of every class.
                    cmd = new SqlCommand(@"select * from web_vw_Teacher_AdvancedWeeklyPlans 
                                            WHERE UserID= @UserID 
                                            AND (@SemesterID=0 OR SemesterID = @SemesterID)
                                            AND (@ClassID=0 OR ClassID= @ClassID)
                                            AND (@SchoolID=0 OR SchoolID=@SchoolID) 
                                            AND (@SectionID = 0 OR SectionID=@SectionID)
                                            AND (@Approved = -1 OR Approved = @Approved)
                                            AND (@Status= -1 OR Status = @Status)
                                            AND (@FromDate='' OR FromDate = @FromDate)
                                            AND (@ToDate='' OR ToDate= @ToDate)
                                            ORDER BY FromDate DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObject.getString(json, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObject.getInt(json, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObject.getInt(json, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObject.getInt(json, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObject.getInt(json, "SchoolID", 0)));
                    // Approved and Status default to -1, so a request that leaves them out matches
                    // every value.
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObject.getInt(json, "Approved", -1)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObject.getInt(json, "Status", -1)));
                    // Dates are passed as strings and compared directly with the view's columns
                    // when not empty.
                    cmd.Parameters.Add(new SqlParameter("@FromDate", jsonObject.getString(json, "FromDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", jsonObject.getString(json, "ToDate", "")));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                object o = reader.GetValue(x);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = string.Format("{0:dd/MM/yyyy HH:mm:ss}", o);
                                }
                                row[reader.GetName(x)] = o;
                            }
                            garnevoGetAdvancedWeeklyPlansCoordinator.Add(row);
                        }
                    } else
                    {
                        response.Result = "-404";
                    }
                    reader.Close();

                    conn.Close();
                    response.Result = garnevoGetAdvancedWeeklyPlansCoordinator;

                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "2-awp-000002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }


        /// <summary>
        /// Same listing as the coordinator method, except that the school filter is mandatory and
        /// the dates are converted to date before comparison.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansTeacher(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                var json = Utils.parseObject(args);
                var garnevoGetAdvancedWeeklyPlansTeacher = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand(@"select * from web_vw_Teacher_AdvancedWeeklyPlans 
                                            WHERE  UserID= @UserID 
                                            AND (@SemesterID=0 OR SemesterID = @SemesterID)
                                            AND (@ClassID=0 OR ClassID= @ClassID)
                                            AND SchoolID=@SchoolID 
                                            AND (@SectionID = 0 OR SectionID=@SectionID)
                                            AND (@Approved = -1 OR Approved = @Approved)
                                            AND (@Status= -1 OR Status = @Status)
                                            AND (@FromDate='' OR FromDate = CONVERT(date,@FromDate))
                                            AND (@ToDate='' OR ToDate= CONVERT(date,@ToDate))
                                            ORDER BY FromDate DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObject.getString(json, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObject.getInt(json, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObject.getInt(json, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObject.getInt(json, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObject.getInt(json, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObject.getInt(json, "Approved", -1)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObject.getInt(json, "Status", -1)));
                    cmd.Parameters.Add(new SqlParameter("@FromDate", jsonObject.getString(json, "FromDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", jsonObject.getString(json, "ToDate", "")));
                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                object o = reader.GetValue(x);
                                if (o.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    o = string.Format("{0:dd/MM/yyyy HH:mm:ss}", o);
                                }
                                row[reader.GetName(x)] = o;
                            }
                            garnevoGetAdvancedWeeklyPlansTeacher.Add(row);
                        }
                    } else
                    {
                        response.Result = "-404";
                    }
                    reader.Close();

                    conn.Close();
                    response.Result = garnevoGetAdvancedWeeklyPlansTeacher;

                }
            }
            catch (Exception e)
            {
                // Errors are recorded with this method's own code.
                Utils.handleException(e, "3-awp-000003", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }

    }
    #endregion
}
