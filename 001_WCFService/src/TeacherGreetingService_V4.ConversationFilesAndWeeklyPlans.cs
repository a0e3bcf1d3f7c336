/*
 * Serves three groups of operations on the main connection. A conversation reply stages its posted
 * files under tmp, saves through a stored procedure, then moves the files into Uploads, reads the
 * saved row back and pushes the receiver's devices on a separate thread. A test push goes to the
 * caller's own devices, and two assignment-corrected pushes are sent. Weekly plans and their
 * attachments are looked up by filter. Each public operation fills a Response, turns an exception
 * into an error through Utils.handleException with its own code, and returns it as JSON through
 * Utils.json. The reply and assignment pushes go through sendToDevices, which opens its own
 * connection and hands the whole device list to PushNotifications.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Web;

namespace WCF.Service
{
    /// <summary>
    /// The members of ITeacherGreetingService_V4 that no other part holds, and the assignment
    /// notifications that TeacherGreetingService_V4.AssignmentSubmissions.svc.cs calls.
    /// </summary>
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        #region Conversations

        /*
         * Save a comm reply with files: the form field "params" holds the fields of
         * comm/garnevo_saveConversationReply, and each posted file goes to
         * Uploads/ConversationUploads/<date>, handed to the procedure as "name,url;" in @Attachments.
         * The files leave tmp only once the reply is saved.
         */
        public Stream saveConversationReplyWithAttachments()
        {
            // Result keeps ErrorNumber 0 unless the procedure returns a negative id or an
            // exception sets it; conn, cmd and dr are declared outside the try so the finally
            // block can release whatever was opened.
            Response result = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            Dictionary<string, object> msg = new Dictionary<string, object>();
            try
            {
                // With no "params" form field the JSON "{}" is parsed, so every procedure
                // parameter below takes its default (0, "" or false).
                HttpFileCollection files = HttpContext.Current.Request.Files;
                Dictionary<string, object> p = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                // attachments collects one "name,url;" entry per file; tempToFinal maps each
                // staged tmp path to its final Uploads path, for the move after a successful save.
                string attachments = "";
                Dictionary<string, string> tempToFinal = new Dictionary<string, string>();
                for (int i = 0; i < files.Count; i++)
                {
                    HttpPostedFile file = files[i];
                    // The final and staging folders share the same date-named subfolder;
                    // CreateDirectory does nothing when the folder already exists.
                    string day = DateTime.Now.ToString("yyyy-MM-dd");
                    string dirPath = Path.Combine(Utils.getWCFPath("Uploads"), "ConversationUploads", day);
                    string tmpPath = Path.Combine(Utils.getWCFPath("tmp"), "ConversationUploads", day);
                    Directory.CreateDirectory(dirPath);
                    Directory.CreateDirectory(tmpPath);

                    int extIndex = file.FileName.LastIndexOf(".");
                    // The check runs on the client's file name before anything of this file is
                    // written, so a name such as "page.aspx" ends the whole request in the catch
                    // below with code 2-communication-001002, and the procedure never runs.
                    if (Utils.isServerScript(file.FileName))
                    {
                        throw new Exception("File type is not allowed");
                    }
                    // The stored name is a timestamp plus the client's extension: "report.pdf"
                    // keeps ".pdf" and a name with no dot gets none, so the client's own name
                    // never reaches the disk.
                    string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + (extIndex >= 0 ? file.FileName.Substring(extIndex) : "");
                    file.SaveAs(Path.Combine(tmpPath, fileName));
                    // Images are shrunk in place so neither side exceeds 768 pixels; ResizeFile
                    // returns false for a non-image and leaves the file as saved.
                    Utils.ResizeFile(Path.Combine(tmpPath, fileName), 768);

                    // Commas and semicolons are stripped from the display name because they
                    // separate the name from the URL and one entry from the next; e.g. "a;b.pdf"
                    // stored as X.pdf adds "ab.pdf,/Uploads/ConversationUploads/<day>/X.pdf;".
                    attachments += file.FileName.Replace(",", "").Replace(";", "") + ",/Uploads/ConversationUploads/" + day + "/" + fileName + ";";
                    // Dictionary.Add throws on a duplicate key, so two files given the same
                    // timestamp name would end the request here.
                    tempToFinal.Add(Path.Combine(tmpPath, fileName), Path.Combine(dirPath, fileName));
                    // Pausing a millisecond gives the clock time to move on before the next file's
                    // timestamp name is built.
                    Thread.Sleep(1);
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_comm_SaveConversation", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(p, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(p, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(p, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(p, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(p, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(p, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(p, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(p, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(p, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@NoteID", jsonObj.jsonObj.getInt(p, "NoteID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageLimit", jsonObj.jsonObj.getInt(p, "MessageLimit", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // The procedure's scalar is the new reply's ID; a negative value is its
                    // failure code, passed on as ErrorNumber, e.g. -2 gives Error true and
                    // ErrorNumber -2. A null scalar throws here and lands in the catch.
                    int insertedId = Int32.Parse(cmd.ExecuteScalar().ToString());
                    if (insertedId < 0)
                    {
                        result.Error = true;
                        result.ErrorNumber = insertedId;
                        result.Result = "Could not save reply";
                    }
                    else
                    {
                        // Files move to Uploads only after a successful save, so a failed save
                        // leaves them in tmp; a failing move is swallowed and the reply stays
                        // saved.
                        try
                        {
                            foreach (string tmp in tempToFinal.Keys)
                            {
                                File.Move(tmp, tempToFinal[tmp]);
                            }
                        }
                        catch (Exception)
                        { }

                        // The saved row, read back from the view of the receiver's side, and the
                        // receiver's devices notified, as comm/garnevo_saveConversationReply does.
                        bool toParent = !jsonObj.jsonObj.getInt(p, "ParentID", 0).Equals(0);
                        // A non-zero ParentID makes the parent the receiver, otherwise the student
                        // is; e.g. ParentID 0 and StudentID 15 read the students' view and push to
                        // DeviceTokens rows with StudentID 15, while with both 0 nothing is read
                        // or sent.
                        int receiverID = jsonObj.jsonObj.getInt(p, toParent ? "ParentID" : "StudentID", 0);
                        if (!receiverID.Equals(0))
                        {
                            cmd = new SqlCommand(toParent ? "SELECT * FROM garnevo_comm_vw_ConversationDetails_Parents WHERE ID = @ID" : "SELECT * FROM comm_vw_ConversationDetails_Students WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", insertedId));
                            dr = cmd.ExecuteReader();
                            // Every column becomes a key of msg, DateTime values as dd/MM/yyyy
                            // HH:mm:ss text; should the view return several rows for the ID, the
                            // last row's values win.
                            while (dr.Read())
                            {
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    object cell = dr.GetValue(i);
                                    msg[dr.GetName(i)] = cell is DateTime ? String.Format("{0:dd/MM/yyyy HH:mm:ss}", cell) : cell;
                                }
                            }
                            // The reader is closed before the connection is used again; disposeSQL
                            // in the finally covers it on the exception path.
                            dr.Close();

                            // The push title is the row's TeacherName column, "" when absent, and
                            // the message is the reply's own text.
                            PushNotification notification = new PushNotification
                            {
                                Title = jsonObj.jsonObj.getString(msg, "TeacherName", ""),
                                Message = jsonObj.jsonObj.getString(p, "Message", ""),
                            };
                            // The push runs on its own thread so the reply returns without waiting
                            // for it; sendToDevices opens its own connection because conn is
                            // disposed once this method returns, and exceptions are swallowed
                            // because an unhandled one on a thread ends the process.
                            new Thread(() =>
                            {
                                try
                                {
                                    sendToDevices(toParent ? "SELECT * FROM DeviceTokens WHERE FatherID = @ID" : "SELECT * FROM DeviceTokens WHERE StudentID = @ID", receiverID, "parent", notification);
                                }
                                catch (Exception)
                                { }
                            }).Start();
                        }
                        // Result is the read-back row, or an empty object when there was no
                        // receiver or no row matched.
                        result.Result = msg;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Any failure above, including the script-type rejection, becomes Error true,
                // ErrorNumber 500 and the text "2-communication-001002 - <message>".
                Utils.handleException(e, "2-communication-001002", result);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(result);
        }

        #endregion

        #region Push Notification Service

        /*
         * Sends a test notification to the devices of the signed-in user's teacher (DeviceTokens by
         * TeacherID, as sendNotification) and answers with what each send returned.
         */
        public Stream Test_Notif()
        {
            // sent collects the return value of each send in the order the devices are read; with
            // no matching device Result is an empty list.
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> sent = new List<object>();
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The join picks the devices of the teacher linked to the current user; the
                    // ISNULL test drops users whose TeacherID is null or 0, so device rows with
                    // TeacherID 0 are never matched.
                    cmd = new SqlCommand("SELECT DT.* FROM DeviceTokens DT INNER JOIN Users U ON DT.TeacherID = U.TeacherID WHERE U.ID = @UserID AND ISNULL(U.TeacherID, 0) <> 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PushDevice device = new PushDevice();
                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform", ""));
                        device.Token = jsonObj.jsonObj.getString(reader, "Token", "");
                        PushNotification notification = new PushNotification();
                        notification.Title = "Test";
                        notification.Message = "Test Notification";
                        // Each device gets its own send on the "default" instance, where
                        // sendToDevices hands the whole list over at once.
                        sent.Add(PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default"));
                    }
                    reader.Close();
                    conn.Close();
                    response.Result = sent;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-push-002002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /*
         * Case 4) of assignments_garnevoSaveAssignmentSubmissionGrade: the student's own devices get
         * "Your assignment is corrected.". The caller's connection is closed once its thread starts,
         * so the devices are read on a connection of their own.
         */
        private void SendHostBAssignmentNotification(SqlConnection conn, int userID, int schoolID, int classID, int sectionID, int subjectID, int assignmentID, int semesterType, int studentID)
        {
            sendToDevices("SELECT * FROM DeviceTokens WHERE StudentID = @ID", studentID, "parent",
                assignmentCorrected("Your assignment is corrected.", schoolID, classID, sectionID, subjectID, assignmentID, semesterType, studentID));
        }

        /*
         * Case 5): the devices of the student's father get "Your child assignment is corrected.".
         */
        private void SendAssignmentNotification(SqlConnection conn, int userID, int schoolID, int classID, int sectionID, int subjectID, int assignmentID, int semesterType, int studentID)
        {
            // The join only matches FatherID through web_vwStudents, so every device row of that
            // father receives it, whatever StudentID the row carries.
            sendToDevices("SELECT DT.* FROM DeviceTokens DT INNER JOIN web_vwStudents S ON DT.FatherID = S.FatherID WHERE S.StudentID = @ID", studentID, "parent",
                assignmentCorrected("Your child assignment is corrected.", schoolID, classID, sectionID, subjectID, assignmentID, semesterType, studentID));
        }

        /// <summary>
        /// Both corrected pushes share this payload and differ only in message; Data carries the
        /// assignment under "ID" with Type "Assignment", plus its school, class, section, subject,
        /// semester and student, and NotificationID is always 0.
        /// </summary>
        private static PushNotification assignmentCorrected(string message, int schoolID, int classID, int sectionID, int subjectID, int assignmentID, int semesterType, int studentID)
        {
            return new PushNotification
            {
                Title = "Assignment Corrected",
                Message = message,
                Data = new Dictionary<string, object>
                {
                    { "NotificationID", 0 },
                    { "Type", "Assignment" },
                    { "ID", assignmentID },
                    { "SchoolID", schoolID },
                    { "ClassID", classID },
                    { "SectionID", sectionID },
                    { "SubjectID", subjectID },
                    { "SemesterType", semesterType },
                    { "StudentID", studentID },
                }
            };
        }

        /// <summary>
        /// Sends the notification to each device (Platform, Token) that the query returns for @ID.
        /// </summary>
        private void sendToDevices(string query, int id, string appName, PushNotification notification)
        {
            // All devices are read and the connection closed before any send, so the connection is
            // not held while the push service works; an empty list is still handed on.
            List<PushDevice> devices = new List<PushDevice>();
            using (SqlConnection connPush = Utils.getConnection(CONN_MAIN))
            {
                connPush.Open();
                SqlCommand cmdPush = new SqlCommand(query, connPush);
                // Each query names its key @ID, whichever column it matches.
                cmdPush.Parameters.Add(new SqlParameter("@ID", id));
                using (SqlDataReader reader = cmdPush.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PushDevice device = new PushDevice();
                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform", ""));
                        device.Token = jsonObj.jsonObj.getString(reader, "Token", "");
                        devices.Add(device);
                    }
                }
            }
            // appName picks the PushNotifications instance and is passed again as the send's third
            // argument.
            PushNotifications.GetInstance(appName).SendPushNotificationToDevices(notification, devices, appName);
        }

        #endregion

        #region Teacher WeeklyPlans

        /*
         * The weekly plans of the coordinator's rights (web_vwWeeklyPlans_Coordinators, the view of
         * the coordinator's weekly plans approval badge).
         */
        public Stream weeklyPlans_garnevoGetWeeklyPlansCoordinator(string args)
        {
            return getWeeklyPlans(args, "web_vwWeeklyPlans_Coordinators", "6-wp-0000006");
        }

        /*
         * The weekly plans of the teacher's rights (web_vwWeeklyPlans_Teachers).
         */
        public Stream weeklyPlans_garnevoGetWeeklyPlansTeacher(string args)
        {
            return getWeeklyPlans(args, "web_vwWeeklyPlans_Teachers", "7-wp-0000007");
        }

        /// <summary>
        /// Rows of the view for UserID with Rights ("1" unless given); SchoolID, ClassID, SectionID
        /// and WeeklyPlanID narrow it when not 0, Approved when not -1. Newest first.
        /// </summary>
        private Stream getWeeklyPlans(string args, string view, string errorCode)
        {
            Response response = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                var json = Utils.parseObject(args);
                var weeklyPlans = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Each filter is a parameter whose 0 (or -1 for Approved, since 0 is itself an
                    // approval value and NULL counts as 0) turns the test off; e.g.
                    // {"UserID":"12","SchoolID":3,"Approved":0} returns user 12's rights-1 plans
                    // of school 3 that are unapproved or never marked, newest ID first.
                    cmd = new SqlCommand(@"SELECT DISTINCT * FROM " + view + @"
                                            WHERE UserID = @UserID AND Rights = @Rights
                                            AND (@SchoolID = 0 OR SchoolID = @SchoolID)
                                            AND (@ClassID = 0 OR ClassID = @ClassID)
                                            AND (@SectionID = 0 OR SectionID = @SectionID)
                                            AND (@Approved = -1 OR ISNULL(Approved, 0) = @Approved)
                                            AND (@WeeklyPlanID = 0 OR ID = @WeeklyPlanID)
                                            ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(json, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@Rights", jsonObj.jsonObj.getString(json, "Rights", "1")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(json, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(json, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(json, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(json, "Approved", -1)));
                    cmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(json, "WeeklyPlanID", 0)));
                    reader = cmd.ExecuteReader();

                    // Each row becomes a dictionary of every column, DateTime values as dd/MM/yyyy
                    // HH:mm:ss text, so the reply follows whatever columns the view has.
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int x = 0; x < reader.FieldCount; x++)
                        {
                            object o = reader.GetValue(x);
                            row[reader.GetName(x)] = o is DateTime ? string.Format("{0:dd/MM/yyyy HH:mm:ss}", o) : o;
                        }
                        weeklyPlans.Add(row);
                    }
                    reader.Close();
                    conn.Close();
                    response.Result = weeklyPlans;
                }
            }
            catch (Exception e)
            {
                // errorCode tells the two entry points apart in the error text and log.
                Utils.handleException(e, errorCode, response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Lists the attachments of one weekly plan (WeeklyPlanID from args, 0 when absent), newest
        /// first, with only ID, WeeklyPlanID, Attachment and AttachmentPath per row; errors carry
        /// code 8-wp-0000008.
        /// </summary>
        public Stream weeklyPlans_garnevoGetWeeklyPlansAttachments(string args)
        {
            Response response = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(args);
                List<object> list = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT * FROM WeeklyPlanAttachments WHERE WeeklyPlanID = @WeeklyPlanID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(parameters, "WeeklyPlanID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["WeeklyPlanID"] = jsonObj.jsonObj.getInt(reader, "WeeklyPlanID", 0);
                        row["Attachment"] = jsonObj.jsonObj.getString(reader, "Attachment", "");
                        row["AttachmentPath"] = jsonObj.jsonObj.getString(reader, "AttachmentPath", "");
                        list.Add(row);
                    }
                    reader.Close();
                    conn.Close();
                    response.Result = list;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "8-wp-0000008", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        #endregion
    }
}
