/*
 * Serves the assignment endpoints of a teacher-facing service, and each endpoint returns a
 * Response object serialized to a JSON stream. Saving takes a multipart form, in which a "params"
 * JSON object carries the assignment fields and any posted files are attachments. The save stages
 * the files in a temp folder, calls a stored procedure, may start a background thread that sends
 * push notifications, and only then moves the staged files and deletes the attachments marked for
 * removal. The read endpoints run one query each with parameters parsed from a JSON argument
 * string, map every row into a dictionary and return the list. The delete endpoint returns the
 * procedure's scalar result. Every endpoint reports failures through Utils.handleException with
 * its own code string and releases its SQL objects in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading;
using System.Web;
using System.ServiceModel.Activation;
using WCF.Service.jsonObj;
using static WCF.Service.jsonObj.jsonObj;
using static WCF.Service.Utils;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Takes its input from the current HTTP request rather than a parameter: the files come
        /// from Request.Files and the fields from the "params" form value, which falls back to "{}"
        /// so that missing params give an empty dictionary and every field its default. Files are
        /// first written to a dated temp folder and are moved into the dated Uploads folder only if
        /// the save reports no error.
        /// </summary>
        public Stream assignments_garnevoSaveAssignment()
        {
            Response response = new Response();
            // Declared outside the try so that the finally block can pass them to Utils.disposeSQL
            // whether the save succeeds or throws.
            SqlConnection conn = null;
            SqlDataReader read = null;
            SqlCommand cmd = null;

            try
            {
                HttpFileCollection uploadFiles = HttpContext.Current.Request.Files;
                Dictionary<string, object> parameters = Utils.parseObject(getString(HttpContext.Current.Request.Form, "params", "{}"));

                string filesNames = "";
                Dictionary<string, string> uploadedFiles = new Dictionary<string, string>();

                if (uploadFiles != null && uploadFiles.Count > 0)
                {
                    for (int i = 0; i < uploadFiles.Count; i++)
                    {
                        var filePosted = uploadFiles[i];

                        // The final folder is Uploads/AssignmentUploads/<day>, named by the
                        // current date in yyyy-MM-dd form, and it is created on demand.
                        var saveTo = Path.Combine(Utils.getWCFPath("Uploads"), "AssignmentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(saveTo))
                        {
                            Directory.CreateDirectory(saveTo);
                        }

                        // The staging folder mirrors the final layout under tmp, so a staged file
                        // and its destination share the same relative name.
                        var saveFrom = Path.Combine(Utils.getWCFPath("tmp"), "AssignmentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(saveFrom))
                        {
                            Directory.CreateDirectory(saveFrom);
                        }

                        // The extension includes the dot (for example ".pdf"). A file name with no
                        // dot makes LastIndexOf return -1, so Substring throws and the whole
                        // request goes to the outer catch before anything is saved to the
                        // database.
                        string fileExt = filePosted.FileName.Substring(filePosted.FileName.LastIndexOf("."));
                        // A rejected extension aborts the whole request, including files already
                        // staged in this loop and the database save.
                        if (Utils.isServerScript(fileExt))
                        {
                            throw new Exception("File type not allowed");
                        }
                        // The stored name is a timestamp down to ten-thousandths of a second plus
                        // the original extension, so the client's file name never reaches the file
                        // system.
                        string _FileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + fileExt;
                        // This is the web-relative path that is stored in the database and that a
                        // later deletion request sends back. It matches the folder structure under
                        // Uploads built above.
                        string _path = "/Uploads/AssignmentUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + _FileName;

                        saveTo = Path.Combine(saveTo, _FileName);
                        saveFrom = Path.Combine(saveFrom, _FileName);

                        //##### Save File At TMP Folder, Then Resize It To 768px
                        filePosted.SaveAs(saveFrom);
                        // The resize runs on the staged copy, so the file that is later moved into
                        // Uploads is the resized one.
                        Utils.ResizeFile(saveFrom, 768);

                        // Builds entries of the form "original,path;" for the stored procedure,
                        // for example "a,b.pdf" becomes
                        // "ab.pdf,/Uploads/AssignmentUploads/<day>/<stamp>.pdf;". Commas and
                        // semicolons are removed from the original name because they are the field
                        // and record separators.
                        filesNames += filePosted.FileName.Replace(",", "").Replace(";", "") + "," + _path + ";";
                        // Maps each staged path to its final path for the move step after the
                        // save.
                        uploadedFiles.Add(saveFrom, saveTo);

                        // Pauses at least one millisecond so that the next file's timestamp name
                        // differs from this one.
                        Thread.Sleep(1);
                    }
                }

                // System-wide settings decide both the approval state and whether notifications
                // are sent.
                Dictionary<string, object> sPara = SystemParameters.GetInstance().GetSystemParameters();
                int Approved = 0;
                // When approval is enabled, the client's Approved value is used, defaulting to 0.
                // Otherwise every saved assignment is marked approved (1), which also allows the
                // notification check further down.
                if (getBool(sPara, "EnableAssignmentApproval", false))
                {
                    Approved = getInt(parameters, "Approved", 0);
                }
                else
                {
                    Approved = 1;
                }
                // An empty or missing DueDate becomes the placeholder 01/01/1900 before it is
                // converted by Utils.getSQLDate.
                string resDueDate = "01/01/1900";
                if (!string.IsNullOrEmpty(getString(parameters, "DueDate", "")))
                {resDueDate = getString(parameters, "DueDate", "");}

                //##### Save The Action.
                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Read before the procedure runs, so the set holds the attachment paths on
                    // record for this assignment before this save's deletions are applied. The
                    // delete loop at the end removes only files whose path is in this set.
                    storedAttachments = Utils.getAttachmentPaths(conn, "AssignmentAttachments", "AssignmentID", getInt(parameters, "ID", 0));
                    cmd = new SqlCommand("web_Save_Assignment", conn)
                    {
                        CommandTimeout = 60,
                        CommandType = CommandType.StoredProcedure
                    };
                    // An ID of 0, the default, is sent when the client gives none. The
                    // notification text later treats 0 as a new assignment and a positive ID as an
                    // update.
                    cmd.Parameters.Add(new SqlParameter("@ID", getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", getString(parameters, "Title", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", getString(parameters, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", getInt(parameters, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DueDate", Utils.getSQLDate(resDueDate.ToString())));
                    cmd.Parameters.Add(new SqlParameter("@Grade", getFloat(parameters, "Grade", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Link", getString(parameters, "Link", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link2", getString(parameters, "Link2", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link3", getString(parameters, "Link3", "")));
                    // Carries only the files uploaded in this request, in the "name,path;" format
                    // built above. The string is empty when no files were posted.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", filesNames));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", Approved));
                    cmd.Parameters.Add(new SqlParameter("@IsActivity", getBool(parameters, "IsActivity", false)));
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", getInt(parameters, "ActivityID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", getBool(parameters, "ScheduleToAssignInTheFuture", false)));
                    cmd.Parameters.Add(new SqlParameter("@PostDate", getString(parameters, "PostDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@PostTime", getString(parameters, "PostTime", "")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", getInt(parameters, "GenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", getInt(parameters, "ReligionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectUnitID", getInt(parameters, "SubjectUnitID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", getBool(parameters, "CustomStudents", false)));
                    // The procedure parameter is filled from the "StrCustomStudentsDetails" key,
                    // not from a key named CustomStudentsDetails.
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", getString(parameters, "StrCustomStudentsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", getString(parameters, "DeletedCustomStudents", "")));
                    // ShowInCalendar defaults to 1 when absent, unlike the other flags here, which
                    // default to 0 or false.
                    cmd.Parameters.Add(new SqlParameter("@ShowInCalendar", getInt(parameters, "ShowInCalendar", 1)));
                    cmd.Parameters.Add(new SqlParameter("@GroupUID", getString(parameters, "GroupUID", "")));
                    cmd.Parameters.Add(new SqlParameter("@IncludeInGradeBook", getBool(parameters, "IncludeInGradeBook", false)));
                    cmd.Parameters.Add(new SqlParameter("@SubSubjectID", getInt(parameters, "SubSubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamID", getInt(parameters, "ExamID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DirectSubmit", getBool(parameters, "DirectSubmit", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The procedure's result rows carry an ID column. A value below 1 is treated
                    // as a failure code, and any other value is the saved assignment's ID.
                    read = cmd.ExecuteReader();
                    while (read.Read())
                    {
                        int res = getInt(read, "ID", 0);
                        // The failure code is passed through as ErrorNumber. Setting Error also
                        // stops the file move and attachment deletion after the database block.
                        if (res < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = res;
                            response.Result = "Could not save Resource";
                        }
                        else
                        {
                            response.Result = res;
                            //##### Send Notification
                            if (getBool(sPara, "EnableAssignmentNotifications", false) && Approved == 1 && !getBool(parameters, "IsActivity", false) && !getBool(parameters, "ScheduleToAssignInTheFuture", false))
                            {
                                try
                                {
                                    // Runs the notification work on a separate thread so the
                                    // response does not wait for it. The thread opens its own
                                    // connection because the request's connection is closed and
                                    // disposed when the using block ends. It reads the captured
                                    // parameters and the saved ID res.
                                    Thread thrd = new Thread(delegate ()
                                    {
                                        try
                                        {
                                        using (SqlConnection c = Utils.getConnection(CONN_MAIN))
                                        {
                                            c.Open();

                                            PushNotification PushNotificationData = new PushNotification();

                                            string cmdText = "web_DeviceTokensWithBadgesCustom";
                                            SqlCommand cmdd = new SqlCommand(cmdText, c);
                                            // A timeout of 0 lets this device query run with no
                                            // time limit on the background thread.
                                            cmdd.CommandTimeout = 0;
                                            cmdd.CommandType = CommandType.StoredProcedure;

                                            cmdd.Parameters.Add(new SqlParameter("@SchoolID", getInt(parameters, "SchoolID", 0)));
                                            cmdd.Parameters.Add(new SqlParameter("@ClassID", getInt(parameters, "ClassID", 0)));
                                            cmdd.Parameters.Add(new SqlParameter("@SectionID", getInt(parameters, "SectionID", 0)));
                                            cmdd.Parameters.Add(new SqlParameter("@SubjectID", getInt(parameters, "SubjectID", 0)));
                                            // GenderID defaults to -1 here, while the save above
                                            // defaults it to 0, so a missing value reaches the two
                                            // procedures differently.
                                            cmdd.Parameters.Add(new SqlParameter("@GenderID", getInt(parameters, "GenderID", -1)));
                                            cmdd.Parameters.Add(new SqlParameter("@ReligionID", getInt(parameters, "ReligionID", 0)));
                                            // The ID just returned by the save is sent as the
                                            // item, so the procedure can compute per-device data
                                            // for it.
                                            cmdd.Parameters.Add(new SqlParameter("@ItemID", res));
                                            cmdd.Parameters.Add(new SqlParameter("@TypeID", int.Parse("1")));
                                            cmdd.Parameters.Add(new SqlParameter("@CustomStudents", getBool(parameters, "CustomStudents", false)));

                                            SqlDataReader reads = cmdd.ExecuteReader();

                                            // Each row represents one device token to notify, with
                                            // its badge count and the school, class and subject
                                            // names for the message.
                                            while (reads.Read())
                                            {
                                                // The title and base message are reset on every row,
                                                // which keeps the school/class/subject lines
                                                // appended below from piling up across devices.
                                                if (getInt(parameters, "ID", 0) == 0)
                                                {
                                                    PushNotificationData.Title = "New Assignment ";
                                                    PushNotificationData.Message = "New assignment (" + getString(parameters, "Title", "") + ") has been added";
                                                }
                                                else if (getInt(parameters, "ID", 0) > 0)
                                                {
                                                    PushNotificationData.Title = "Update assignment";
                                                    PushNotificationData.Message = "Assignment (" + getString(parameters, "Title", "") + ") has been updated";
                                                }
                                                PushNotificationData.Data = new Dictionary<string, object>();
                                                PushNotificationData.Data.Add("NotificationID", 0);
                                                // Appends three lines, for school, class and
                                                // subject, taken from the current device row, so the
                                                // same assignment can read differently for each
                                                // recipient.
                                                PushNotificationData.Message += Environment.NewLine + "School: " + getString(reads, "SchoolName", "") + Environment.NewLine + "Class: " + getString(reads, "ClassName", "") + Environment.NewLine + "Subject: " + getString(reads, "SubjectName", "");
                                                PushNotificationData.Badge = getInt(reads, "Badge", 0);
                                                PushDevice PushDeviceData = new PushDevice();
                                                // Converts the row's platform string into the value
                                                // that PushDevice expects. The send goes through the
                                                // "default" notification instance.
                                                PushDeviceData.Platform = PushDevice.GetPlatform(getString(reads, "Platform", ""));
                                                PushDeviceData.Token = getString(reads, "Token", "");
                                                PushNotifications.GetInstance("default").SendPushNotificationToDevice(PushNotificationData, PushDeviceData, "default");
                                            }
                                            reads.Close();

                                            c.Close();
                                        }
                                        }
                                        catch (Exception threadException)
                                        {
                                        }
                                    });
                                    // Starting the thread is guarded separately, and nothing waits
                                    // for it, so the save's result does not depend on whether
                                    // notifications are delivered.
                                    thrd.Start();
                                }
                                catch (Exception Exceptions)
                                {
                                }
                            }
                        }
                    }
                    // Closes the reader before the connection, since a connection cannot be reused
                    // while a reader is open on it.
                    read.Close();
                    conn.Close();
                }

                // File work follows the database result: the staged files are moved and the
                // removed attachments deleted only when the save succeeded. On an error the staged
                // files stay in tmp.
                if (!response.Error)
                {
                    try
                    {
                        // Moves each staged file to the path that was stored in the database. The
                        // moves run in order inside one try, so an exception stops the remaining
                        // moves without affecting the response.
                        foreach (string saveFrom in uploadedFiles.Keys)
                        {
                            File.Move(saveFrom, uploadedFiles[saveFrom]);
                        }
                    }
                    catch (Exception dontCare)
                    {
                    }

                    try
                    {
                        // Expects "name,path;" records, the same format as the uploaded list. For
                        // "a.pdf,/Uploads/x/1.pdf;" the split gives the record and a trailing
                        // empty string.
                        string[] deletedFiles = getString(parameters, "DeletedAttachments", "").Split(';');

                        foreach (string deletedFile in deletedFiles)
                        {
                            try
                            {
                                // Takes the path field of each record. A record with no comma,
                                // such as the trailing empty string, throws here, and the inner
                                // catch skips just that record.
                                string attachmentPath = deletedFile.Split(',')[1];
                                // A file is deleted only if its path was among the assignment's
                                // attachments read before the save, so client-supplied paths
                                // outside that set are ignored.
                                if (!String.IsNullOrEmpty(attachmentPath) && storedAttachments.Contains(attachmentPath))
                                {
                                    string attachmentFile = Utils.getWCFPath(attachmentPath);
                                    // A second check: the resolved file must also lie under the
                                    // Uploads folder on disk.
                                    if (IsInsideFolder(attachmentFile, Utils.getWCFPath("Uploads")))
                                    {
                                        File.Delete(attachmentFile);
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
            catch (Exception exception)
            {
                // Any unhandled failure, including rejected file types and badly named files, is
                // recorded into the response under this code instead of being thrown to the
                // caller.
                Utils.handleException(exception, "3-asmnt-001003", response);
            }
            finally
            {
                // Runs whether or not an exception occurred, releasing the reader, the command and
                // the connection that were declared before the try.
                Utils.disposeSQL(conn, cmd, read);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Tells whether path resolves to a location under baseFolder. Both are made absolute with
        /// Path.GetFullPath, so ".." segments are resolved before the comparison.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            // The trailing separator keeps a sibling such as "C:\site\Uploads2\f.txt" from
            // matching the base "C:\site\Uploads", because it must start with "C:\site\Uploads\".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, which fits file systems that treat paths
            // case-insensitively.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the attachment rows of one assignment from the AssignmentAttachments table, newest
        /// ID first. The AssignmentID defaults to 0 when absent.
        /// </summary>
        public Stream assignments_garnevoGetAssignmentAttachments(string args)
        {
            Response response = new Response();
            Dictionary<string, object> sc = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader read = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);
                List<object> res = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The assignment ID is passed as a SQL parameter rather than built into the
                    // query text.
                    cmd = new SqlCommand(@"SELECT * FROM AssignmentAttachments WHERE AssignmentID = @AssignmentID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", getInt(parameters, "AssignmentID", 0)));

                    read = cmd.ExecuteReader();
                    if (read.HasRows)
                    {
                        while (read.Read())
                        {
                            // Each row maps to four fields: the row ID, the assignment ID, the
                            // original attachment name and its stored path.
                            sc = new Dictionary<string, object>();
                            sc["ID"] = getInt(read, "ID", 0);
                            sc["AssignmentID"] = getInt(read, "AssignmentID", 0);
                            sc["Attachment"] = getString(read, "Attachment", "");
                            sc["AttachmentPath"] = getString(read, "AttachmentPath", "");
                            res.Add(sc);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    read.Close();
                    conn.Close();

                    // The list is assigned after the reader has been read through, so the response
                    // holds a list that may be empty.
                    response.Result = res;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-asmnt-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, read);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Deletes one assignment through a stored procedure and returns the procedure's scalar
        /// result.
        /// </summary>
        public Stream assignments_garnevoDeleteAssignment(string args)
        {
            Response response = new Response();
            Dictionary<string, object> sc = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader read = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);
                List<object> res = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The procedure receives the assignment ID and the current user's identity.
                    // The computer name is always sent as an empty string.
                    cmd = new SqlCommand("web_Delete_Assignment", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // ExecuteScalar takes the first column of the first row. Its text is parsed as
                    // an int, so a result that is not numeric throws and is reported through the
                    // outer catch.
                    int sres = int.Parse(cmd.ExecuteScalar().ToString());

                    // Negative results are failure codes and are copied into ErrorNumber. Zero or
                    // positive values are returned as the result.
                    if (sres < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = sres;
                        response.Result = "Could not delete assignment";
                    }
                    else
                    {
                        response.Result = sres;
                    }
                    conn.Close();
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-asmnt-001006", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, read);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the students of a school, class and section, together with whether each one is
        /// already in the custom student list of an assignment.
        /// </summary>
        public Stream assignments_garnevoGetCustomStudentsList(string args)
        {
            Response response = new Response();
            List<Object> res = new List<object>();
            Dictionary<string, object> sc = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader read = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The LEFT JOIN keeps every matching student, and ResourceCustomStudentID is
                    // filled only for students listed in AssignmentsCustomStudents for this
                    // assignment. A SectionID of 0 takes all sections of the class. Rows are
                    // limited to the given UserID, to IsNotActive and the three Ikaf flags all
                    // being 0, and to WhichYear other than 2. The results are ordered by the
                    // StudentName column.
                    string cmdText = @"SELECT DISTINCT s.StudentID, s.StudentCode, s.StudentName StudentAName, s.EFullName StudentEName, s.SchoolID, s.SchoolName SchoolAName, s.schoolEName SchoolEName, s.ClassID, s.ClassName ClassAName, s.EClassName ClassEName, s.SectionID, s.SectionName SectionAName, s.SectionEName, rcs.ID ResourceCustomStudentID
                                    FROM web_vwStudents s LEFT OUTER JOIN (
	                                    SELECT ID, AssignmentID, StudentID FROM AssignmentsCustomStudents
	                                    WHERE AssignmentID = @AssignmentID
                                    ) rcs ON s.StudentID = rcs.StudentID
                                    WHERE s.UserID = @UserID AND s.SchoolID = @SchoolID AND s.ClassID = @ClassID AND (s.SectionID = @SectionID OR @SectionID = 0)
                                    AND s.IsNotActive = 0 AND s.IkafFirst = 0 AND s.IkafSecond = 0 AND s.IkafThird = 0 AND s.WhichYear <> 2
                                    ORDER BY s.StudentName";

                    cmd = new SqlCommand(cmdText, conn);
                    // UserID falls back to the current user when the caller does not supply one.
                    cmd.Parameters.Add(new SqlParameter("@UserID", getString(parameters, "UserID", Utils.getCurrentUser())));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", getInt(parameters, "AssignmentID", 0)));

                    read = cmd.ExecuteReader();
                    if (read.HasRows)
                    {
                        while (read.Read())
                        {
                            sc = new Dictionary<string, object>();
                            // Copies every column under its own name, so the response fields
                            // follow the SELECT aliases above.
                            for (int i = 0; i < read.FieldCount; i++)
                            {
                                object obj = read.GetValue(i);

                                // Only DateTime values are reformatted, as dd/MM/yyyy HH:mm:ss.
                                // DBNull values, such as a missing ResourceCustomStudentID, have a
                                // different type and are stored as they are.
                                if (obj.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    obj = string.Format("{0:dd/MM/yyyy HH:mm:ss}", obj);
                                }
                                sc[read.GetName(i)] = obj;
                            }
                            res.Add(sc);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    read.Close();
                    conn.Close();

                    response.Result = res;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-asmnt-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, read);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the activity log of one assignment for a school, class and section through a
        /// stored procedure, copying every returned column.
        /// </summary>
        public Stream assignments_garnevoGetAssignmentActivityLog(string args)
        {
            Response response = new Response();
            List<Object> res = new List<object>();
            Dictionary<string, object> sc = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader read = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("garnevo_asmnt_GetAssignmentActivityLog", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // All four filters default to 0 when absent, and the procedure decides what 0
                    // means for each.
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", getInt(parameters, "AssignmentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", getInt(parameters, "SectionID", 0)));

                    read = cmd.ExecuteReader();
                    if (read.HasRows)
                    {
                        while (read.Read())
                        {
                            sc = new Dictionary<string, object>();
                            // Uses the same generic row copy as the custom students list, so the
                            // JSON fields follow whatever columns the procedure returns, with
                            // dates in dd/MM/yyyy HH:mm:ss form.
                            for (int i = 0; i < read.FieldCount; i++)
                            {
                                object obj = read.GetValue(i);

                                if (obj.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    obj = string.Format("{0:dd/MM/yyyy HH:mm:ss}", obj);
                                }
                                sc[read.GetName(i)] = obj;
                            }
                            res.Add(sc);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    read.Close();
                    conn.Close();

                    response.Result = res;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-asmnt-001003", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, read);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists, for one assignment, each student's submission summary as returned by a stored
        /// procedure.
        /// </summary>
        public Stream assignments_garnevoGetStudentsAssignmentsSubmitions(string Arg)
        {
            Response response = new Response();
            Dictionary<string, object> sc = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader read = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);
                List<object> res = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_GetStudents_SubmitAssigments", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", getInt(parameters, "AssignmentID", 0)));

                    read = cmd.ExecuteReader();

                    // No HasRows check is needed here: an empty result just leaves res as an empty
                    // list.
                    while (read.Read())
                    {
                        sc = new Dictionary<string, object>();
                        sc["StudentID"] = getInt(read, "StudentID", 0);
                        sc["StudentCode"] = getString(read, "StudentCode", "");
                        sc["StudentName"] = getString(read, "StudentName", "");
                        sc["StudentEName"] = getString(read, "StudentEName", "");
                        sc["StudentEFamily"] = getString(read, "StudentEFamily", "");
                        sc["StdPicture"] = getString(read, "StdPicture", "");
                        // The column names are mapped to the names the client expects:
                        // LastUploadDate becomes "Date" and Total becomes "_total". Missing or
                        // null values take the given defaults.
                        sc["Date"] = getString(read, "LastUploadDate", "");
                        sc["Grade"] = getFloat(read, "Grade", 0);
                        sc["_total"] = getInt(read, "Total", 0);
                        sc["NoOfAttachments"] = getInt(read, "NoOfAttachments", 0);
                        // IsCheckedFromTeacher and NotSeen are passed through as they are
                        // returned, with NotSeen read as a number rather than a flag.
                        sc["IsCheckedFromTeacher"] = getBool(read, "IsCheckedFromTeacher", false);
                        sc["NotSeen"] = getInt(read, "NotSeen", 0);
                        res.Add(sc);
                    }
                    read.Close();
                    response.Result = res;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-asmnt-001008", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, read);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns one student's submissions for one assignment that carry an attachment or a link,
        /// copying every column from the view.
        /// </summary>
        public Stream assignments_garnevoGetStudentsSubmitionsAttachments(string Args)
        {
            Response response = new Response();
            List<Object> res = new List<object>();
            Dictionary<string, object> sc = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader read = null;

            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Rows must not be deleted and must have a non-empty Attachment or LINK value,
                    // with NULL counted as empty through ISNULL. DISTINCT drops rows that are
                    // exact duplicates, and the results are ordered from the earliest Date.
                    string cmdText = @"SELECT DISTINCT *  FROM web_vwStudents_Assigments
	                                    WHERE AssignmentID = @AssignmentID AND StudentID = @StudentID AND IsDeleted = 0 AND (ISNULL(Attachment,'') <> '' OR ISNULL(LINK,'') <> '')
                                    ORDER BY Date ASC";

                    cmd = new SqlCommand(cmdText, conn);
                    cmd.Parameters.Add(new SqlParameter("@AssignmentID", getInt(parameters, "AssignmentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", getInt(parameters, "StudentID", 0)));

                    read = cmd.ExecuteReader();
                    if (read.HasRows)
                    {
                        while (read.Read())
                        {
                            sc = new Dictionary<string, object>();
                            // Uses the same generic column copy as the other list endpoints, with
                            // DateTime values written as dd/MM/yyyy HH:mm:ss.
                            for (int i = 0; i < read.FieldCount; i++)
                            {
                                object obj = read.GetValue(i);

                                if (obj.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    obj = string.Format("{0:dd/MM/yyyy HH:mm:ss}", obj);
                                }
                                sc[read.GetName(i)] = obj;
                            }
                            res.Add(sc);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    read.Close();
                    conn.Close();
                    response.Result = res;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-asmnt-001009", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, read);
            }

            // Serializes the response, whose result is either the list of rows or the error
            // details set by handleException.
            return Utils.json(response);
        }
    }
}
