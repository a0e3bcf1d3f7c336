/*
 * Saves an assignment sent as a multipart form, lists its stored attachments, deletes it, lists
 * the students who can be picked for it and reads its activity log, with each endpoint returning a
 * Response object serialized by Utils.json. The save path copies uploaded files to a per-day temp
 * folder, passes their names and paths to the web_Save_Assignment procedure, then moves the files
 * into Uploads and removes deleted attachments only if the save reported no error. When the save
 * returns a valid ID, push notifications to parents or approving staff go out on separate threads,
 * each with its own connection. Every endpoint opens a connection from CONN_MAIN inside a using
 * block, reports failures through Utils.handleException with its own code, and releases the
 * command, reader and connection in a finally block.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using WCF.Service.jsonObj;
using System.Threading;
using System.Web;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /// <summary>
        /// Reads uploads from HttpContext.Current.Request.Files and the JSON in the "params" form
        /// field, not from method arguments. The response Result is a ReturnedSaveData holding the
        /// new or updated ID and the class, subject and section names when the save succeeds. When
        /// the save fails, Result is an error message and ErrorNumber is the ID the procedure
        /// returned.
        /// </summary>
        public Stream assignments_garnevoSaveAssignment()
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            // Filled from the procedure's result row; the notification threads also read it after
            // this method may have returned.
            ReturnedSaveData result = new ReturnedSaveData();

            // Copied from result.ID only on a successful save; the per-section approval
            // notification puts it in the notification data.
            int assignmentId = 0;

            try
            {
                HttpFileCollection files = HttpContext.Current.Request.Files;

                // A missing "params" field parses as "{}", so every lookup below falls back to its
                // default, such as ID 0, which is treated as a new assignment.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                // Built as "originalName,webPath;" for each kept file, for example "a,b;c.pdf"
                // becomes "abc.pdf,/Uploads/AssignmentUploads/2020-01-31/<stamp>.pdf;" after
                // commas and semicolons are stripped from the name.
                string attachmentsText = "";

                // Maps each temp file to its final Uploads path; the files are moved only after
                // the save succeeds, so a failed save leaves nothing under Uploads.
                Dictionary<string, string> tempFilePaths = new Dictionary<string, string>();

                if (files != null && files.Count > 0)
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        HttpPostedFile file = files[i];

                        // The day folder name is taken from DateTime.Now for each file, so a
                        // request that runs past midnight could spread its files over two folders.
                        string serverPath = Path.Combine(Utils.getWCFPath("Uploads"), "AssignmentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(serverPath)) { Directory.CreateDirectory(serverPath); }

                        string tempPath = Path.Combine(Utils.getWCFPath("tmp"), "AssignmentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tempPath)) { Directory.CreateDirectory(tempPath); }

                        // Only the text after the last dot counts, so "report.final.docx" gives
                        // ".docx" and a name with no dot gives an empty extension.
                        int dotIndex = file.FileName.LastIndexOf(".");
                        string extension = dotIndex >= 0 ? file.FileName.Substring(dotIndex) : "";
                        // Files whose extension Utils.isServerScript flags are skipped and are not
                        // saved, listed in attachmentsText or moved.
                        if (Utils.isServerScript(extension)) { continue; }

                        // The stored name is a timestamp down to ten-thousandths of a second plus
                        // the original extension; the user's file name is kept only in
                        // attachmentsText.
                        string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + extension;

                        // The web-relative path stored in the database, which the
                        // deleted-attachment step later resolves back to disk with
                        // Utils.getWCFPath.
                        string filePath = "/Uploads/AssignmentUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;

                        serverPath = Path.Combine(serverPath, fileName);

                        tempPath = Path.Combine(tempPath, fileName);

                        file.SaveAs(tempPath);

                        // The file is resized in place in the temp folder before it is moved; the
                        // boolean result is not used.
                        if (Utils.ResizeFile(tempPath, 768)) { }

                        attachmentsText += file.FileName.Replace(",", "").Replace(";", "") + "," + filePath + ";";

                        // A second file that produced the same temp path would make Add throw, and
                        // the outer catch would then report the whole request as failed.
                        tempFilePaths.Add(tempPath, serverPath);

                        // Pauses one millisecond so the next file's timestamp-based name is less
                        // likely to match this one.
                        Thread.Sleep(1);
                    }
                }

                Dictionary<string, object> orgSystemParams = SystemParameters.GetInstance().GetSystemParameters();

                int approved = 0;

                // With approval enabled the client supplies the Approved flag; otherwise every
                // save is approved (1). This value decides below which kind of notification is
                // sent.
                if (jsonObj.jsonObj.getBool(orgSystemParams, "EnableAssigmentApproval", false))
                {
                    approved = jsonObj.jsonObj.getInt(parameters, "Approved", 0);
                }
                else
                { approved = 1; }

                // An empty or missing DueDate is sent as 01/01/1900 through Utils.getSQLDate.
                string DueDateVal = "01/01/1900";
                if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(parameters, "DueDate", "")))
                {
                    DueDateVal = jsonObj.jsonObj.getString(parameters, "DueDate", "");
                }

                // Read before the save procedure runs, so it holds the attachment paths stored for
                // this assignment before this request. Only paths in this set are deleted from
                // disk afterwards.
                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // For a new assignment the ID is 0, so the set is probably empty and no file
                    // can be deleted.
                    storedAttachments = Utils.getAttachmentPaths(conn, "AssignmentAttachments", "AssignmentID", jsonObj.jsonObj.getInt(parameters, "ID", 0));

                    cmd = new SqlCommand("web_Save_Assignment", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DueDate", Utils.getSQLDate(DueDateVal.ToString())));
                    cmd.Parameters.Add(new SqlParameter("@Grade", jsonObj.jsonObj.getFloat(parameters, "Grade", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Link", jsonObj.jsonObj.getString(parameters, "Link", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link2", jsonObj.jsonObj.getString(parameters, "Link2", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link3", jsonObj.jsonObj.getString(parameters, "Link3", "")));
                    // Passes only the files kept from this upload; existing attachments are not
                    // re-sent.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachmentsText));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@IsActivity", jsonObj.jsonObj.getBool(parameters, "IsActivity", false)));
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(parameters, "ActivityID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false)));
                    cmd.Parameters.Add(new SqlParameter("@PostDate", jsonObj.jsonObj.getString(parameters, "PostDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@PostTime", jsonObj.jsonObj.getString(parameters, "PostTime", "")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectUnitID", jsonObj.jsonObj.getInt(parameters, "SubjectUnitID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents", false)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", jsonObj.jsonObj.getString(parameters, "StrCustomStudentsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", jsonObj.jsonObj.getString(parameters, "DeletedCustomStudents", "")));
                    cmd.Parameters.Add(new SqlParameter("@ShowInCalendar", jsonObj.jsonObj.getInt(parameters, "ShowInCalendar", 1)));
                    cmd.Parameters.Add(new SqlParameter("@GroupUID", jsonObj.jsonObj.getString(parameters, "GroupUID", "")));
                    cmd.Parameters.Add(new SqlParameter("@IncludeInGradeBook", jsonObj.jsonObj.getBool(parameters, "IncludeInGradeBook", false)));
                    cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(parameters, "SubSubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(parameters, "ExamID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DirectSubmit", jsonObj.jsonObj.getBool(parameters, "DirectSubmit", false)));
                    // Every optional field defaults to 0, false or an empty string, except
                    // ShowInCalendar, which defaults to 1.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    rdr = cmd.ExecuteReader();
                    // The procedure is expected to return a row with ID; an ID below 1 is its
                    // error code and becomes ErrorNumber.
                    while (rdr.Read())
                    {
                        result.ID = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                        if (result.ID < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = result.ID;
                            response.Result = "Could not save Resource";
                        }
                        else
                        {
                            // These names are captured as locals so the teacher-approval thread
                            // can use them after the reader has moved on or been closed.
                            string classEName = jsonObj.jsonObj.getString(rdr, "ClassEName", "");
                            string className = jsonObj.jsonObj.getString(rdr, "ClassAName", "");
                            string subjectEName = jsonObj.jsonObj.getString(rdr, "SubjectEName", "");
                            string subjectName = jsonObj.jsonObj.getString(rdr, "SubjectAName", "");
                            string section = jsonObj.jsonObj.getString(rdr, "SectionName", "");

                            assignmentId = result.ID;
                            result.ClassEName = classEName;
                            result.ClassAName = className;
                            result.SubjectEName = subjectEName;
                            result.SubjectAName = subjectName;
                            result.SectionName = section;
                            response.Result = result;

                            // Parents are notified only for approved, non-activity assignments
                            // that are not scheduled for a later post date, and only when the
                            // organization setting EnableAssignmentNotifications is on.
                            if (jsonObj.jsonObj.getBool(orgSystemParams, "EnableAssignmentNotifications", false) && approved == 1 &&
                                !jsonObj.jsonObj.getBool(parameters, "IsActivity", false) && !jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false))
                            {
                                try
                                {
                                    // Runs on a new thread so sending pushes does not delay the
                                    // response. The lambda captures parameters and result, which
                                    // the request thread doesn't change after the loop.
                                    Thread th = new Thread(() =>
                                    {
                                        try
                                        {
                                        // Opens a separate connection because the request's
                                        // connection is closed and disposed when the outer using
                                        // block ends, which can happen before this thread runs.
                                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn2.Open();
               
                                            // If ClassID or SectionID or SubjectID exist, we do not forget to add the SchoolID
                                            // As the ClassID, SectionID and SubjectID are unique across schools.
                                            string q = "web_DeviceTokensWithBadgesCustom";
                                            SqlCommand cmd2 = new SqlCommand(q, conn2);
                                            // A timeout of 0 lets the device-token query run
                                            // without a time limit, since no caller is waiting on
                                            // it.
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;
                                            cmd2.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                                            cmd2.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                                            cmd2.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                                            cmd2.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                                            // GenderID falls back to -1 here but to 0 in the save
                                            // call, so a missing GenderID reaches the two
                                            // procedures as different values.
                                            cmd2.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID", -1)));
                                            cmd2.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID", 0)));
                                            cmd2.Parameters.Add(new SqlParameter("@ItemID", result.ID));
                                            // TypeID 1 is passed along with the assignment ID in
                                            // @ItemID.
                                            cmd2.Parameters.Add(new SqlParameter("@TypeID", int.Parse("1")));
                                            cmd2.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents", false)));
                                            SqlDataReader rdr2 = cmd2.ExecuteReader();
                                            while (rdr2.Read())
                                            {
                                                // Builds one notification per device row, with the
                                                // badge count taken from that row.
                                                PushNotification notification = new PushNotification();

                                                // ID 0 in the request means the save created the
                                                // assignment; a positive ID means an existing one
                                                // was edited.
                                                if (jsonObj.jsonObj.getInt(parameters, "ID", 0) == 0)
                                                {
                                                    notification.Title = "New Assignment ";
                                                    notification.Message = "New assignment (" + jsonObj.jsonObj.getString(parameters, "Title", "") + ") has been added";
                                                }
                                                else if (jsonObj.jsonObj.getInt(parameters, "ID", 0) > 0)
                                                {
                                                    notification.Title = "Update assignment";
                                                    notification.Message = "Assignment (" + jsonObj.jsonObj.getString(parameters, "Title", "") + ") has been updated";
                                                }

                                                // The data payload carries the type and saved ID for
                                                // the app that receives the push.
                                                notification.Data = new Dictionary<string, object>() {
                                                    {"Type", "Assignment"},
                                                    {"ID", result.ID}
                                                };

                                                notification.Message += Environment.NewLine + "School: " + jsonObj.jsonObj.getString(rdr2, "SchoolName", "");
                                                notification.Message += Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(rdr2, "ClassName", "");
                                                notification.Message += Environment.NewLine + "Subject: " + jsonObj.jsonObj.getString(rdr2, "SubjectName", "");

                                                notification.Badge = jsonObj.jsonObj.getInt(rdr2, "Badge", 0);

                                                PushDevice device = new PushDevice();
                                                device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdr2, "Platform", ""));
                                                device.Token = jsonObj.jsonObj.getString(rdr2, "Token", "");
                                                // Each device is sent through the "parent" push
                                                // instance one at a time inside the reader loop.
                                                PushNotifications.GetInstance("parent").SendPushNotificationToDevice(notification, device, "parent");
                                            }
                                            rdr2.Close();

                                            conn2.Close();
                                        }
                                        }
                                        catch (Exception) { /* Do nothing */ }

                                    });
                                    th.Start();
                                }
                                catch (Exception)
                                {
                                }
                            } // === End if add/update assigment notification === //

                            

                            // Approvers are notified here, once per saved row, when the assignment
                            // is unapproved and has a section or the per-section setting is on.
                            // The block after the reader loop covers the remaining case, where
                            // there is no section and that setting is off.
                            if (jsonObj.jsonObj.getBool(orgSystemParams, "EnableAssignmentNotifications_Teacher", false)
                            && (jsonObj.jsonObj.getInt(parameters, "SectionID", 0) != 0 || jsonObj.jsonObj.getBool(orgSystemParams, "SendAssignmentNotificationForEachSection_Teacher", false))
                            && approved == 0 && !jsonObj.jsonObj.getBool(parameters, "IsActivity", false)
                            && !jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false))
                            {
                                try
                                {
                                    // A separate thread with its own connection, like the parent
                                    // branch; it reads the captured assignmentId and name locals.
                                    Thread th = new Thread(() =>
                                    {
                                        try
                                        {
                                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                        {
                                            conn2.Open();
                                            string q = "DeviceTokensWithBadges_Approvals";
                                            SqlCommand cmd2 = new SqlCommand(q, conn2);
                                            // No time limit, as in the parent branch.
                                            cmd2.CommandTimeout = 0;
                                            cmd2.CommandType = CommandType.StoredProcedure;
                                            cmd2.Parameters.Add(new SqlParameter("@ID", assignmentId));
                                            cmd2.Parameters.Add(new SqlParameter("@Type", "Assignment"));

                                            using (SqlDataReader rdr2 = cmd2.ExecuteReader())
                                            {
                                                while (rdr2.Read())
                                                {
                                                    PushNotification notification = new PushNotification();
                                                    notification.Title = "New Assignment to Approve";
                                                    // Example: class "Grade 5", section "A" and subject
                                                    // "Math" give the message "Grade 5 A Math".
                                                    notification.Message = classEName + " " + section + " " + subjectEName;

                                                    notification.Badge = jsonObj.jsonObj.getInt(rdr2, "Badge", 0);
                                                    // Unlike the parent push, the payload also carries
                                                    // the class, section and subject names so the
                                                    // approver app can show them without another lookup.
                                                    notification.Data = new Dictionary<string, object>() {
                                                        {"Type", "Assignment"},
                                                        {"ID", assignmentId},
                                                        {"ClassEName", classEName},
                                                        {"SectionName", section},
                                                        {"SubjectEName", subjectEName}
                                                    };

                                                    PushDevice device = new PushDevice() {
                                                        Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdr2, "Platform", "")),
                                                        Token = jsonObj.jsonObj.getString(rdr2, "Token", "")
                                                    };
                                                    // Sent through the "default" push instance, not the
                                                    // "parent" one.
                                                    PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                                                }
                                            }

                                            conn2.Close();
                                        }

                                        }
                                        catch (Exception threadEx)
                                        {
                                            // Failures here are written to the error log, unlike
                                            // the parent branch, which drops them.
                                            Utils.writeToErrorLog(threadEx.Message);
                                        }
                                    });
                                    th.Start();
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    // The mirror of the per-section condition above: settings on, per-section
                    // sending off, no SectionID, unapproved, not an activity and not scheduled. It
                    // runs once per request after all result rows are read, so approvers get a
                    // single push titled with the assignment title.
                    if (jsonObj.jsonObj.getBool(orgSystemParams, "EnableAssignmentNotifications_Teacher", false) && !jsonObj.jsonObj.getBool(orgSystemParams, "SendAssignmentNotificationForEachSection_Teacher", false)
                    && jsonObj.jsonObj.getInt(parameters, "SectionID", 0) == 0 && approved == 0 && !jsonObj.jsonObj.getBool(parameters, "IsActivity", false)
                    && !jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false))
                    {

                        try
                        {
                            // This lambda captures result and assignmentId; both hold the saved ID
                            // after a successful save.
                            Thread th = new Thread(() =>
                            {
                                try
                                {
                                using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                {
                                    conn2.Open();
                                    string q = "DeviceTokensWithBadges_Approvals";
                                    SqlCommand cmd2 = new SqlCommand(q, conn2);
                                    cmd2.CommandTimeout = 0;
                                    cmd2.CommandType = CommandType.StoredProcedure;
                                    // Passes the ID from the result row to the approvals
                                    // procedure; the push data below uses assignmentId.
                                    cmd2.Parameters.Add(new SqlParameter("@ID", result.ID));
                                    cmd2.Parameters.Add(new SqlParameter("@Type", "Assignment"));
                                    SqlDataReader rdr2 = cmd2.ExecuteReader();
                                    while (rdr2.Read())
                                    {
                                        PushNotification notification = new PushNotification();
                                        notification.Title = "New Assignments to Approve";
                                        // The message is the assignment's title from the request,
                                        // not the class and subject names used in the per-section
                                        // push.
                                        notification.Message = jsonObj.jsonObj.getString(parameters, "Title", "");

                                        notification.Badge = jsonObj.jsonObj.getInt(rdr2, "Badge", 0);
                                        notification.Data = new Dictionary<string, object>() {
                                            {"Type", "Assignment"},
                                            {"ID", assignmentId}
                                        };

                                        PushDevice device = new PushDevice();
                                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdr2, "Platform", ""));
                                        device.Token = jsonObj.jsonObj.getString(rdr2, "Token", "");
                                        PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                                    }
                                    rdr2.Close();

                                    conn2.Close();
                                }

                                }
                                catch (Exception threadEx)
                                {
                                    Utils.writeToErrorLog(threadEx.Message);
                                }
                            });
                            th.Start();
                        }
                        catch (Exception ex)
                        {
                            // A failure to start this thread marks the whole response as an error
                            // through handleException. That error also stops the file moves and
                            // attachment deletions below.
                            Utils.handleException(ex, "3-asmnt-001003", response);
                        }
                    }

                    // The reader is closed before the connection; the threads started above use
                    // their own connections and are not affected.
                    rdr.Close();

                    conn.Close();
                }

                // Files move into Uploads and old attachments are removed only when the save and
                // notification setup reported no error. On an error the uploads stay in the temp
                // folder.
                if (!response.Error)
                {
                    try
                    {
                        // Moves each temp file to its dated Uploads path; an exception stops the
                        // remaining moves and is ignored, so the saved rows can point at files
                        // that are not there.
                        foreach (var v in tempFilePaths.Keys)
                        {
                            File.Move(v, tempFilePaths[v]);
                        }
                    }
                    catch (Exception) { /* Do nothing */ }

                    try
                    {
                        // DeletedAttachments uses the same "name,path;" format as attachmentsText,
                        // so each item's second comma field is the web path.
                        string[] deletedAttachments = jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "").Split(';');
                        string uploadsFolder = Utils.getWCFPath("Uploads");
                        foreach (string item in deletedAttachments)
                        {
                            try
                            {
                                // An item without a comma, such as the empty entry after a
                                // trailing semicolon, throws here and is skipped by the inner
                                // catch.
                                string path = item.Split(',')[1];
                                // A path is deleted only if it was stored for this assignment
                                // before the save, so paths the client names that were never
                                // stored are ignored.
                                if (!String.IsNullOrEmpty(path) && storedAttachments.Contains(path))
                                {
                                    string fullPath = Utils.getWCFPath(path);
                                    // After the path is resolved to disk, it must still fall under
                                    // the Uploads folder before it is deleted.
                                    if (IsAttachmentInsideFolder(fullPath, uploadsFolder))
                                    {
                                        File.Delete(fullPath);
                                    }
                                }
                            }
                            catch (Exception) { /* Do nothing */ }
                        }
                    }
                    catch (Exception) { /* Do nothing */ }
                }
                

            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including parsing, uploads or the save
                // procedure, is turned into an error response with this code.
                Utils.handleException(ex, "3-asmnt-001003", response);
            }
            finally {
                // Releases whatever of the connection, command and reader was created, even when
                // an exception skipped their Close calls.
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath and checks whether the folder path is a
        /// case-insensitive prefix. Giving the folder exactly one trailing separator means
        /// "C:\site\Uploads" matches "C:\site\Uploads\a.pdf" but not "C:\site\UploadsOld\a.pdf". A
        /// path such as "C:\site\Uploads\..\web.config" resolves to "C:\site\web.config" and gives
        /// false.
        /// </summary>
        private static bool IsAttachmentInsideFolder(string path, string folder)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns every AssignmentAttachments row for the AssignmentID in args, newest ID first,
        /// as a list of dictionaries holding ID, AssignmentID, Attachment and AttachmentPath.
        /// </summary>
        public Stream assignments_garnevoGetAssignmentAttachments(string args)
        {
            Response response = new Response();

            Dictionary<string, object> ddr = null;
            List<object> list = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {
                // args is a JSON string; a missing AssignmentID is sent as 0.
                Dictionary<string, object> parameters = Utils.parseObject(args);

                list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The assignment ID is bound as a parameter, not concatenated into the SQL.
                    string q = "SELECT * FROM AssignmentAttachments WHERE AssignmentID = @AssignmentID ORDER BY ID DESC";

                    cmd = new SqlCommand(q, conn);
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(parameters, "AssignmentID", 0)));
                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            ddr = new Dictionary<string, object>();

                            // Each missing or null column falls back to 0 or an empty string
                            // through the jsonObj getters.
                            ddr["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                            ddr["AssignmentID"] = jsonObj.jsonObj.getInt(rdr, "AssignmentID", 0);
                            ddr["Attachment"] = jsonObj.jsonObj.getString(rdr, "Attachment", "");
                            ddr["AttachmentPath"] = jsonObj.jsonObj.getString(rdr, "AttachmentPath", "");

                            list.Add(ddr);
                        }
                    }
                    else {
                        response.Result = "-404";
                    }

                    rdr.Close();
                    conn.Close();

                    // Result ends up as the row list, which is empty when nothing matched.
                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                // Any database failure here is reported with code 3-asmnt-001002 through
                // handleException.
                Utils.handleException(ex, "3-asmnt-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Deletes the assignment with the ID in args through web_Delete_Assignment and returns the
        /// procedure's single scalar value. A value of -303 and any other negative value become
        /// error responses with different messages; any other value is returned as Result.
        /// </summary>
        public Stream assignments_garnevoDeleteAssignment(string args)
        {
            Response response = new Response();

            Dictionary<string, object> ddr = null;
            List<object> list = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);

                list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    string q = "web_Delete_Assignment";

                    cmd = new SqlCommand(q, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A missing ID is sent as 0; how the procedure handles it depends on
                    // web_Delete_Assignment.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The scalar is parsed from its string form; a null or non-numeric value
                    // throws, and the catch below reports it with code 3-asmnt-001006.
                    int returnedValue = int.Parse(cmd.ExecuteScalar().ToString());
                    // -303 is checked before the general negative case so it gets its own message
                    // about students who already submitted or marked the assignment as done.
                    if (returnedValue == -303)
                    {
                        response.Error = true;
                        response.ErrorNumber = returnedValue;
                        response.Result = "Some students have already submitted or marked this assignment as done";
                    }
                    else if (returnedValue < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = returnedValue;
                        response.Result = "Could not delete assignment";
                    }
                    else
                    {
                        response.Result = returnedValue;
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-asmnt-001006", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the active students that the current or given user can see in one class, and
        /// optionally one section, for choosing a custom student group. Each row also carries
        /// ResourceCustomStudentID, which is non-null for students already attached to the given
        /// assignment.
        /// </summary>
        public Stream assignments_garnevoGetCustomStudentsList(string args)
        {
            Response response = new Response();
            List<object> list = new List<object>();
            Dictionary<string, object> ddr = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);
                

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The LEFT JOIN keeps every matching student and fills ResourceCustomStudentID
                    // only for students already in AssignmentsCustomStudents for @AssignmentID.
                    // With AssignmentID 0, no student is marked in practice. SectionID 0 removes
                    // the section filter, and the remaining conditions leave out inactive rows,
                    // rows with an Ikaf flag set and rows where WhichYear is 2.
                    string q = @"SELECT DISTINCT s.StudentID, s.StudentCode, s.StudentName StudentAName, s.EFullName StudentEName, s.SchoolID, s.SchoolName SchoolAName, s.schoolEName SchoolEName, s.ClassID, s.ClassName ClassAName, s.EClassName ClassEName, s.SectionID, s.SectionName SectionAName, s.SectionEName, rcs.ID ResourceCustomStudentID
                                    FROM web_vwStudents s LEFT OUTER JOIN (
	                                    SELECT ID, AssignmentID, StudentID FROM AssignmentsCustomStudents
	                                    WHERE AssignmentID = @AssignmentID
                                    ) rcs ON s.StudentID = rcs.StudentID
                                    WHERE s.UserID = @UserID AND s.SchoolID = @SchoolID AND s.ClassID = @ClassID AND (s.SectionID = @SectionID OR @SectionID = 0)
                                    AND s.IsNotActive = 0 AND s.IkafFirst = 0 AND s.IkafSecond = 0 AND s.IkafThird = 0 AND s.WhichYear <> 2
                                    ORDER BY s.StudentName";
                    cmd = new SqlCommand(q, conn);
                    // UserID defaults to the current user when args omits it.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(parameters, "UserID", Utils.getCurrentUser())));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(parameters, "AssignmentID", 0)));
                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            ddr = new Dictionary<string, object>();

                            // Copies every column under its SQL alias, so the client sees names
                            // such as StudentAName and ClassEName and not the view's column names.
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                Object obj = rdr.GetValue(i);

                                // DateTime values become "dd/MM/yyyy HH:mm:ss" strings; for
                                // example 5 March at 14:07:09 becomes "05/03/<year> 14:07:09".
                                // Other types, including DBNull, are stored unchanged.
                                if (obj.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    obj = string.Format("{0:dd/MM/yyyy HH:mm:ss}", obj);
                                }
                                ddr[rdr.GetName(i)] = obj;
                            }
                            list.Add(ddr);
                        }
                    }
                    else {
                        response.Result = "-404";
                    }

                    rdr.Close();
                    conn.Close();
                    // Result is the list of row dictionaries, which is empty when no students
                    // match.
                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-asmnt-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the rows of the garnevo_asmnt_GetAssignmentActivityLog procedure for an
        /// assignment, optionally narrowed by school, class and section, as a list of dictionaries
        /// keyed by column name.
        /// </summary>
        public Stream assignments_garnevoGetAssignmentActivityLog(string args)
        {
            Response response = new Response();
            List<object> list = new List<object>();
            Dictionary<string, object> ddr = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_asmnt_GetAssignmentActivityLog", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Every filter defaults to 0 when args omits it; what 0 means is up to the
                    // procedure.
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(parameters, "AssignmentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    rdr = cmd.ExecuteReader();

                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            ddr = new Dictionary<string, object>();

                            // Same column-by-column copy as the custom student list, so the shape
                            // of the output follows whatever columns the procedure returns.
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                Object obj = rdr.GetValue(i);

                                // Date columns are formatted as "dd/MM/yyyy HH:mm:ss" text with a
                                // 24-hour clock.
                                if (obj.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    obj = string.Format("{0:dd/MM/yyyy HH:mm:ss}", obj);
                                }
                                ddr[rdr.GetName(i)] = obj;
                            }
                            list.Add(ddr);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    rdr.Close();
                    conn.Close();
                    // Result is the list of row dictionaries, which is empty when the log has no
                    // rows.
                    response.Result = list;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-asmnt-001003", response);
            }
            finally
            {
                // Closes the reader, command and connection whether the query succeeded or threw.
                Utils.disposeSQL(conn, cmd, rdr);
            }

            return Utils.json(response);
        }

    }


}
