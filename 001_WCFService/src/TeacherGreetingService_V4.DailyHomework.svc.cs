/*
 * Serves the daily homework endpoints of the teacher service: listing a class section's homework
 * for a day, listing one homework's attachments, saving homework with or without uploaded files,
 * and deleting homework, plus one endpoint listing a teacher's student conversations. Each
 * endpoint parses its JSON arguments, opens its own connection on CONN_MAIN, runs a query or
 * stored procedure, and returns a serialized Response whose Result holds either the data or an
 * error value. The two save paths share the same parameter set and, when the
 * EnableDailyHomeworkNotifications system parameter is on, start a background thread that sends a
 * push notification to each device token returned for the school, class and section. The upload
 * path stages files in a tmp folder and moves them into Uploads only after the save succeeds, then
 * deletes removed attachments whose paths the database already held and that resolve inside
 * Uploads.
 */
using GemBox.Document;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Web.UI.HtmlControls;
using System.Net.Mail;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using System.Threading;
using WCF.Service.jsonObj;
using Google.Apis.Auth.OAuth2;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using System.Security.AccessControl;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        #region Daily Homework
        /// <summary>
        /// Returns every homework row for one school, class and section whose entry date falls on
        /// the requested day, newest ID first, as a list of dictionaries under Result.
        /// </summary>
        public Stream dailyHomework_getDailyHomework(string args)
        {
            Response res = new Response();
            SqlConnection conn = null; SqlCommand cmd = null; SqlDataReader r = null;
            // dh collects one dictionary per row; resultItem is replaced on each Read so entries
            // already added are not overwritten.
            List<object> dh = new List<object>(); Dictionary<string, object> resultItem = null;

            try
            {
                Dictionary<string, object> Args = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // SubjectANameText and SubjectENameText add a suffix only when MultiTeachers
                    // is 1: with IsReligion 1, TeacherIDType 1 or 2 picks a religion suffix,
                    // otherwise 1 or 2 picks a gender suffix, and any other type keeps the plain
                    // name. For example MultiTeachers=1, IsReligion=0, TeacherIDType=2 yields the
                    // name followed by ' - ' and the female suffix. AttachmentsDelimited packs all
                    // attachments as "id,name,path;" entries ordered by attachment ID, and ISNULL
                    // turns the no-attachment case into an empty string.
                    string select = @"SELECT *,
                                    Case WHEN ISNULL(MultiTeachers,0) =1 THEN 
                                    Case WHEN ISNULL(IsReligion,0) =1 THEN 
	                                Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectAName+' - مسيحي' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectAName+' - اسلامي' ELSE SubjectAName END 
                                    ELSE Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectAName+' - ذكر' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectAName+' - انثى' ELSE SubjectAName END  END 
                                    ELSE SubjectAName END AS SubjectANameText,
                                    Case WHEN ISNULL(MultiTeachers,0) =1 THEN 
                                    Case WHEN ISNULL(IsReligion,0) =1 THEN 
	                                Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectEName+' - مسيحي' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectEName+' - اسلامي' ELSE SubjectEName END 
                                    ELSE Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectEName+' - ذكر' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectEName+' - انثى' ELSE SubjectEName END  END 
                                    ELSE SubjectEName END AS SubjectENameText,
                                    ISNULL(STUFF((SELECT CAST(DailyHomeworkAttachments.ID AS VARCHAR(50)) + ',' + DailyHomeworkAttachments.AttachmentName + ',' + DailyHomeworkAttachments.AttachmentPath + ';' FROM DailyHomeworkAttachments WHERE DailyHomeworkID = VwDailyHomework.ID ORDER BY DailyHomeworkAttachments.ID FOR XML PATH('')), 1, 0, ''), '') AS AttachmentsDelimited
                                    FROM web_vwDailyHomeworks AS VwDailyHomework
                                    WHERE ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND CONVERT(DATE, EntryDate) = CONVERT(DATE, @EntryDate) ORDER BY ID DESC";

                    cmd = new SqlCommand(select, conn);
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Args, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Args, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Args, "SchoolID", 0)));
                    // EntryDate is converted by Utils.getSQLDate, and the query compares both
                    // sides as DATE, so any time of day on the stored row does not affect the
                    // match.
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(Args, "EntryDate", "").ToString())));

                    r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        resultItem = new Dictionary<string, object>();
                        // Each field is read with a fallback value, 0 for integers and an empty
                        // string for text, supplied as the last argument.
                        resultItem["ID"] = jsonObj.jsonObj.getInt(r, "ID", 0);
                        resultItem["Given"] = jsonObj.jsonObj.getString(r, "Given", "");
                        resultItem["Required"] = jsonObj.jsonObj.getString(r, "Required", "");
                        resultItem["ClassID"] = jsonObj.jsonObj.getInt(r, "ClassID", 0);
                        resultItem["ClassCode"] = jsonObj.jsonObj.getString(r, "ClassCode", "");
                        resultItem["ClassAName"] = jsonObj.jsonObj.getString(r, "ClassAName", "");
                        resultItem["ClassEName"] = jsonObj.jsonObj.getString(r, "ClassEName", "");
                        resultItem["SectionID"] = jsonObj.jsonObj.getInt(r, "SectionID", 0);
                        resultItem["SectionCode"] = jsonObj.jsonObj.getString(r, "SectionCode", "");
                        resultItem["SectionName"] = jsonObj.jsonObj.getString(r, "SectionName", "");
                        resultItem["SubjectID"] = jsonObj.jsonObj.getInt(r, "SubjectID", 0);
                        resultItem["SubjectCode"] = jsonObj.jsonObj.getString(r, "SubjectCode", "");
                        // The public SubjectAName and SubjectEName keys carry the suffixed text
                        // columns computed in the query, not the raw subject names.
                        resultItem["SubjectAName"] = jsonObj.jsonObj.getString(r, "SubjectANameText", "");
                        resultItem["SubjectEName"] = jsonObj.jsonObj.getString(r, "SubjectENameText", "");
                        resultItem["TeacherID"] = jsonObj.jsonObj.getInt(r, "TeacherID", 0);
                        resultItem["TeacherCode"] = jsonObj.jsonObj.getString(r, "TeacherCode", "");
                        resultItem["TeacherName"] = jsonObj.jsonObj.getString(r, "TeacherName", "");
                        resultItem["TeacherEName"] = jsonObj.jsonObj.getString(r, "TeacherEName", "");
                        resultItem["SchoolID"] = jsonObj.jsonObj.getInt(r, "SchoolID", 0);
                        resultItem["SchoolCode"] = jsonObj.jsonObj.getString(r, "SchoolCode", "");
                        resultItem["SchoolName"] = jsonObj.jsonObj.getString(r, "SchoolName", "");
                        // Dates are sent as dd/MM/yyyy text; a NULL column formats as an empty
                        // string because DBNull renders as empty.
                        resultItem["EntryDate"] = string.Format("{0:dd/MM/yyyy}", r["EntryDate"]);
                        resultItem["RequiredDate"] = string.Format("{0:dd/MM/yyyy}", r["RequiredDate"]);
                        resultItem["TeacherIDType"] = jsonObj.jsonObj.getInt(r, "TeacherIDType", 0);
                        resultItem["AttachmentsDelimited"] = jsonObj.jsonObj.getString(r, "AttachmentsDelimited", "");
                        // Each item starts with an empty _additionalClasses list, which this
                        // method never fills.
                        resultItem["_additionalClasses"] = new List<object>();

                        dh.Add(resultItem);
                    }
                    r.Close();
                    conn.Close();
                }
                // An empty day still succeeds, with Result set to an empty list.
                res.Result = dh;
            }
            catch (Exception e)
            {
                // Any parse, connection or query failure is handed to Utils.handleException with
                // this site's tag, and that call is what fills res with the error details.
                Utils.handleException(e, "1-dh-001002", res);
            }
            finally
            {
                // Runs whether or not an exception occurred, so the reader, command and connection
                // are released even when the using block was never entered.
                Utils.disposeSQL(conn, cmd, r);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Returns the attachments of one homework, identified by DailyHomeworkID, newest first,
        /// with AttachmentName exposed under the key Name.
        /// </summary>
        public Stream dailyHomework_getDailyHomeworkAttachments(string args)
        {
            Response res = new Response();
            Dictionary<string, object> resultItem = null;
            SqlCommand cmd = null; SqlConnection conn = null; SqlDataReader r = null;

            try
            {
                Dictionary<string, object> Args = Utils.parseObject(args);

                List<object> dailyHomeworkAttachments = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("SELECT * FROM DailyHomeworkAttachments WHERE DailyHomeworkID = @DailyHomeworkID ORDER BY ID DESC", conn);

                    cmd.Parameters.Add(new SqlParameter("@DailyHomeworkID", jsonObj.jsonObj.getInt(Args, "DailyHomeworkID", 0)));

                    r = cmd.ExecuteReader();
                    // When the reader has no rows Result is briefly set to "-404", but the
                    // assignment after the reader closes replaces it with the empty list, so
                    // callers receive an empty list in that case.
                    if (r.HasRows)
                    {
                        while (r.Read())
                        {
                            resultItem = new Dictionary<string, object>();

                            resultItem["ID"] = jsonObj.jsonObj.getInt(r, "ID", 0);
                            resultItem["DailyHomeworkID"] = jsonObj.jsonObj.getInt(r, "DailyHomeworkID", 0);
                            resultItem["Name"] = jsonObj.jsonObj.getString(r, "AttachmentName", "");
                            resultItem["AttachmentPath"] = jsonObj.jsonObj.getString(r, "AttachmentPath", "");

                            dailyHomeworkAttachments.Add(resultItem);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    r.Close(); conn.Close();
                    // This assignment runs on both branches and decides the final Result.
                    res.Result = dailyHomeworkAttachments;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "2-dh-001002", res);
            }
            finally
            {

                Utils.disposeSQL(conn, cmd, r);
            }

            return Utils.json(res);
        }
        /// <summary>
        /// Saves a homework without files through the web_Save_DailyHomework procedure; an ID of 0
        /// is passed through as given, and the procedure's scalar result is the saved ID or a value
        /// below 1 on failure.
        /// </summary>
        public Stream dailyHomework_saveDailyHomework(string args)
        {
            Response res = new Response();
            SqlConnection conn = null; SqlCommand cmd = null; SqlDataReader r = null;

            // The school, class, section and subject IDs are copied into locals so the
            // notification thread can put them into its payload after this method has returned.
            int result = 0; int SchoolID = 0; int ClassID = 0; int SectionID = 0; int SubjectID = 0;

            try
            {
                Dictionary<string, object> Args = Utils.parseObject(args);

                SchoolID = jsonObj.jsonObj.getInt(Args, "SchoolID", 0);
                ClassID = jsonObj.jsonObj.getInt(Args, "ClassID", 0);
                SectionID = jsonObj.jsonObj.getInt(Args, "SectionID", 0);
                SubjectID = jsonObj.jsonObj.getInt(Args, "SubjectID", 0);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Save_DailyHomework", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Given", jsonObj.jsonObj.getString(Args, "Given", "")));
                    cmd.Parameters.Add(new SqlParameter("@Required", jsonObj.jsonObj.getString(Args, "Required", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Args, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Args, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Args, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(Args, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(Args, "EntryDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@RequiredDate", Utils.getSQLDate(jsonObj.jsonObj.getString(Args, "RequiredDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(Args, "TeacherIDType", 0)));
                    // CurrentComputer is always sent as an empty string from this endpoint.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // ExecuteScalar's first column is converted through ToString and int.Parse; a
                    // null or non-numeric result throws and is reported by the outer catch instead
                    // of the result check.
                    result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // A result of 0 or a negative code is returned both as ErrorNumber and with
                    // the generic message, so the caller can tell which procedure outcome
                    // occurred.
                    if (result < 1)
                    {
                        res.Error = true; res.ErrorNumber = result;
                        res.Result = "Could not save daily homework";
                    }
                    else
                    {
                        res.Result = result;

                        // The notification switch is read from the shared SystemParameters
                        // instance on every save, so changing the parameter affects the next save
                        // without restarting anything.
                        Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                        bool EnableDailyHomeworkNotifications = jsonObj.jsonObj.getBool(systemParameters, "EnableDailyHomeworkNotifications", false);

                        #region Push Notifications
                        if (EnableDailyHomeworkNotifications)
                        {
                            try
                            {
                                // Notifications are sent on a new thread so the HTTP response does
                                // not wait for device delivery; the lambda captures Args, result
                                // and the ID locals, and uses its own connection because conn is
                                // disposed when this method returns.
                                new Thread(new ThreadStart(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection connPush = Utils.getConnection(CONN_MAIN))
                                    {
                                        connPush.Open();

                                        // web_DeviceTokensWithBadges supplies one row per device
                                        // to notify, with its token, platform, badge count and
                                        // school and class display names.
                                        string selectTokens = "web_DeviceTokensWithBadges";
                                        SqlCommand cmdPushTokens = new SqlCommand(selectTokens, connPush);
                                        cmdPushTokens.CommandType = CommandType.StoredProcedure;

                                        cmdPushTokens.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Args, "SchoolID", 0)));
                                        cmdPushTokens.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Args, "ClassID", 0)));
                                        cmdPushTokens.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Args, "SectionID", 0)));

                                        SqlDataReader readerPushTokens = cmdPushTokens.ExecuteReader();

                                        while (readerPushTokens.Read())
                                        {
                                            // Push Notification
                                            PushNotification pushRequest = new PushNotification();
                                            pushRequest.Title = "New Daily Planner";
                                            // The data payload lets the app open the saved
                                            // homework: the type is DailyPlanner, ID is the new
                                            // homework ID, and NotificationID is always 0 here.
                                            pushRequest.Data = new Dictionary<string, object>
                                            {
                                                { "NotificationID", 0},
                                                { "Type", "DailyPlanner"},
                                                { "ID", result},
                                                { "SchoolID", SchoolID},
                                                { "ClassID", ClassID},
                                                { "SectionID", SectionID},
                                                { "SubjectID", SubjectID},
                                            };
                                            // Badge comes from the device's own row, so each
                                            // device gets its own count rather than a shared
                                            // value.
                                            pushRequest.Badge = jsonObj.jsonObj.getInt(readerPushTokens, "Badge", 0);
                                            pushRequest.Message = "A new Daily Planner has been added" + Environment.NewLine +
                                                "School: " + jsonObj.jsonObj.getString(readerPushTokens, "SchoolName", "") + Environment.NewLine +
                                                "Class: " + jsonObj.jsonObj.getString(readerPushTokens, "ClassName", "");

                                            PushDevice pushDevice = new PushDevice();
                                            pushDevice.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPushTokens, "Platform", ""));
                                            pushDevice.Token = jsonObj.jsonObj.getString(readerPushTokens, "Token", "");

                                            // The parent channel instance sends to one device at a
                                            // time; a failure here ends the loop and the remaining
                                            // devices in the reader are not reached.
                                            PushNotifications.GetInstance("parent").SendPushNotificationToDevice(pushRequest, pushDevice, "parent");
                                        }

                                        readerPushTokens.Close();
                                        connPush.Close();
                                    }

                                    }
                                    catch (Exception threadEx)
                                    {
                                        // Exceptions inside the thread cannot reach res, which has
                                        // already been returned, so only their message is written
                                        // to the error log.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                            })).Start();
                            }
                            catch (Exception)
                            { }
                        }
                        #endregion
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, r);
            }

            return Utils.json(res);
        }
        /// <summary>
        /// Saves a homework from a multipart form: the JSON fields come from the params form value
        /// and files come from the request's file collection, each file being staged, listed in
        /// AttachmentsDelimited and later moved into place.
        /// </summary>
        public Stream dailyHomework_saveDailyHomework_WithAttachments()
        {
            Response res = new Response();
            SqlConnection conn = null; SqlCommand cmd = null; SqlDataReader r = null;

            int result = 0; int SchoolID = 0; int ClassID = 0; int SectionID = 0; int SubjectID = 0;

            try
            {
                // The request is read from HttpContext.Current, so this endpoint depends on the
                // ASP.NET request context being available on the current thread.
                HttpFileCollection hfc = HttpContext.Current.Request.Files;

                // A missing params value is parsed as "{}", so every field then takes its
                // fallback, for example ID 0 and empty Given text.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                SchoolID = jsonObj.jsonObj.getInt(parameters, "SchoolID", 0);
                ClassID = jsonObj.jsonObj.getInt(parameters, "ClassID", 0);
                SectionID = jsonObj.jsonObj.getInt(parameters, "SectionID", 0);
                SubjectID = jsonObj.jsonObj.getInt(parameters, "SubjectID", 0);

                string AttachmentsDelimited = "";
                // Maps each staged tmp path to its final Uploads path; the moves happen only after
                // the database save reports success.
                Dictionary<string, string> tempToFinalFolder = new Dictionary<string, string>();

                if (hfc != null && hfc.Count > 0)
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile hpf = hfc[i];

                        #region New welnefen
                        // Both folders are dated per day; for example a file posted on 2 March
                        // lands under DailyHomeworkUploads/yyyy-MM-dd for that day in both the tmp
                        // and Uploads roots.
                        string SchoolRoot = Utils.getWCFPath("Uploads", null);
                        string dirPath = Path.Combine(SchoolRoot, @"DailyHomeworkUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(dirPath))
                        {
                            Directory.CreateDirectory(dirPath);
                        }

                        string TempFolder = Path.Combine(Utils.getWCFPath("tmp", null), @"DailyHomeworkUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(TempFolder))
                        {
                            Directory.CreateDirectory(TempFolder);
                        }

                        // The extension is everything from the last dot, so "notes.final.pdf"
                        // gives ".pdf" and a name with no dot gives an empty extension.
                        int extentionIndex = hpf.FileName.LastIndexOf(".");
                        string Extention = extentionIndex >= 0 ? hpf.FileName.Substring(extentionIndex) : "";
                        // Rejecting the extension throws, which aborts the whole request before
                        // any database call; files already staged for earlier items stay in tmp.
                        if (Utils.isServerScript(Extention))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        // The stored name is a timestamp to a ten-thousandth of a second plus the
                        // original extension, so the uploaded name never appears on disk;
                        // NewFileURL is the matching site-relative path that goes into the
                        // database.
                        string NewFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + Extention;
                        string NewFileURL = "/Uploads/DailyHomeworkUploads/" +
                            DateTime.Now.ToString("yyyy-MM-dd") + "/" + NewFileName;

                        // dirPath and TempFolder are reassigned from folder paths to full file
                        // paths here, so their meanings change after this point.
                        dirPath = Path.Combine(dirPath, NewFileName);
                        TempFolder = Path.Combine(TempFolder, NewFileName);

                        hpf.SaveAs(TempFolder);
                        // The staged file is passed to Utils.ResizeFile with 768 before it is
                        // recorded, so what is later moved is the processed file.
                        Utils.ResizeFile(TempFolder, 768);

                        // Commas and semicolons are removed from the original name because they
                        // are the field and entry separators; two files "a,b.jpg" and "c.pdf" give
                        // "ab.jpg,/Uploads/...jpg;c.pdf,/Uploads/...pdf;".
                        AttachmentsDelimited += hpf.FileName.Replace(",", "").Replace(";", "") + "," + NewFileURL + ";";
                        // Dictionary.Add throws on a repeated key, so two files that received the
                        // same timestamp name would fail the request through the outer catch.
                        tempToFinalFolder.Add(TempFolder, dirPath);
                        // The short pause lets the clock advance before the next file's timestamp
                        // name is taken.
                        Thread.Sleep(1);
                        #endregion
                    }
                }

                HashSet<string> storedAttachments = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The paths already stored for this homework are read before the save, so the
                    // set reflects rows as they were before the procedure applies
                    // DeletedAttachments; a new homework with ID 0 is looked up with 0.
                    storedAttachments = Utils.getAttachmentPaths(conn, "DailyHomeworkAttachments", "DailyHomeworkID", jsonObj.jsonObj.getInt(parameters, "ID", 0));

                    // This procedure receives the same fields as the plain save plus
                    // DeletedAttachments and the new AttachmentsDelimited list, and returns the
                    // saved ID or a value below 1.
                    cmd = new SqlCommand("web_garnevo_Save_DailyHomework", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Given", jsonObj.jsonObj.getString(parameters, "Given", "")));
                    cmd.Parameters.Add(new SqlParameter("@Required", jsonObj.jsonObj.getString(parameters, "Required", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(parameters, "EntryDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@RequiredDate", Utils.getSQLDate(jsonObj.jsonObj.getString(parameters, "RequiredDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(parameters, "TeacherIDType", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@AttachmentsDelimited", AttachmentsDelimited));

                    // As in the plain save, a null or non-numeric scalar throws here and is
                    // reported through handleException, leaving staged files in tmp.
                    result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // On failure the staged files are neither moved nor deleted and no attachment
                    // is removed from disk.
                    if (result < 1)
                    {
                        res.Error = true; res.ErrorNumber = result;
                        res.Result = "Could not save daily homework";
                    }
                    else
                    {
                        res.Result = result;

                        #region Successful upload, move file
                        try
                        {
                            // All moves share one try, so the first failing move stops the rest
                            // and the error is swallowed; the response still reports success with
                            // the saved ID.
                            foreach (string key in tempToFinalFolder.Keys)
                            {
                                File.Move(key, tempToFinalFolder[key]);
                            }
                        }
                        catch (Exception)
                        { }
                        #endregion

                        #region Delete deleted attachments
                        try
                        {
                            // DeletedAttachments is split into ';' entries and each entry's second
                            // comma field is taken as the path; a trailing ';' yields an empty
                            // entry whose missing field throws and is skipped by the inner catch.
                            string[] attachments = jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "").Split(';');
                            string uploadsRoot = Utils.getWCFPath("Uploads", null);
                            foreach (string attachment in attachments)
                            {
                                try
                                {
                                    string attachmentPath = attachment.Split(',')[1];
                                    // A file is deleted only when its path was among the stored
                                    // attachment paths and, after resolving, lies under the
                                    // Uploads root; any other path in the request is ignored.
                                    if (!String.IsNullOrEmpty(attachmentPath) && storedAttachments.Contains(attachmentPath))
                                    {
                                        string attachmentFile = Utils.getWCFPath(attachmentPath, null);
                                        if (IsInsideFolder(attachmentFile, uploadsRoot))
                                            File.Delete(attachmentFile);
                                    }
                                }
                                catch (Exception)
                                {
                                    // A failure on one entry moves on to the next, so one bad
                                    // entry does not stop the other deletions.
                                    continue;
                                }
                            }
                        }
                        catch (Exception)
                        { }
                        #endregion

                        // From here the notification step matches the plain save, using the parsed
                        // params dictionary instead of Args.
                        Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                        bool EnableDailyHomeworkNotifications = jsonObj.jsonObj.getBool(systemParameters, "EnableDailyHomeworkNotifications", false);

                        #region Push Notifications
                        if (EnableDailyHomeworkNotifications)
                        {
                            try
                            {
                                // The thread captures parameters, result and the ID locals and
                                // opens connPush itself, since the request's connection is closed
                                // by the time it runs.
                                new Thread(new ThreadStart(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection connPush = Utils.getConnection(CONN_MAIN))
                                    {
                                        connPush.Open();

                                        string selectTokens = "web_DeviceTokensWithBadges";
                                        SqlCommand cmdPushTokens = new SqlCommand(selectTokens, connPush);
                                        cmdPushTokens.CommandType = CommandType.StoredProcedure;

                                        cmdPushTokens.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                                        cmdPushTokens.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                                        cmdPushTokens.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));

                                        SqlDataReader readerPushTokens = cmdPushTokens.ExecuteReader();

                                        while (readerPushTokens.Read())
                                        {
                                            // Push Notification
                                            PushNotification pushRequest = new PushNotification();
                                            pushRequest.Title = "New Daily Planner";
                                            pushRequest.Data = new Dictionary<string, object>
                                            {
                                                { "NotificationID", 0},
                                                { "Type", "DailyPlanner"},
                                                { "ID", result},
                                                { "SchoolID", SchoolID},
                                                { "ClassID", ClassID},
                                                { "SectionID", SectionID},
                                                { "SubjectID", SubjectID},
                                            };
                                            // Each device row provides its own badge number,
                                            // school name and class name for the message.
                                            pushRequest.Badge = jsonObj.jsonObj.getInt(readerPushTokens, "Badge", 0);
                                            pushRequest.Message = "A new Daily Planner has been added" + Environment.NewLine +
                                                "School: " + jsonObj.jsonObj.getString(readerPushTokens, "SchoolName", "") + Environment.NewLine +
                                                "Class: " + jsonObj.jsonObj.getString(readerPushTokens, "ClassName", "");

                                            PushDevice pushDevice = new PushDevice();
                                            pushDevice.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPushTokens, "Platform", ""));
                                            pushDevice.Token = jsonObj.jsonObj.getString(readerPushTokens, "Token", "");

                                            PushNotifications.GetInstance("parent").SendPushNotificationToDevice(pushRequest, pushDevice, "parent");
                                        }

                                        readerPushTokens.Close();
                                        connPush.Close();
                                    }

                                    }
                                    catch (Exception threadEx)
                                    {
                                        // Errors raised on the background thread are only logged,
                                        // because the response has already been returned.
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                })).Start();
                            }
                            catch (Exception)
                            { }
                        }
                        #endregion
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-0010031", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, r);
            }

            return Utils.json(res);
        }
        /// <summary>
        /// Tells whether path resolves to a location strictly under baseFolder, comparing the full
        /// paths without regard to case. The root always gets exactly one trailing separator so a
        /// sibling folder with a longer name does not match: with base C:\Site\Uploads,
        /// C:\Site\Uploads\a.jpg gives true while C:\Site\Uploads2\a.jpg gives false.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.GetFullPath resolves ".." segments first, so C:\Site\Uploads\..\web.config
            // becomes C:\Site\web.config and fails the prefix test.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Deletes one homework through garnevo_Delete_DailyHomework, passing the homework ID, the
        /// teacher ID and the current user; the procedure's scalar result decides success.
        /// </summary>
        public Stream dailyHomework_deleteDailyHomework(string args)
        {
            Response res = new Response();
            SqlConnection conn = null; SqlCommand cmd = null; SqlDataReader r = null;

            try
            {
                Dictionary<string, object> Args = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_Delete_DailyHomework", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // As in the save methods, the scalar must parse as an integer, otherwise the
                    // exception path reports the failure.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (result < 1)
                    {
                        res.Error = true; res.ErrorNumber = result;
                        // The failure message includes the returned code, so for example a result
                        // of -2 produces "Could not delete daily homework (-2)" with ErrorNumber
                        // -2.
                        res.Result = "Could not delete daily homework (" + result + ")";
                    }
                    else
                    {
                        // Only the database row is handled here; attachment files on disk are not
                        // touched by this endpoint.
                        res.Result = result;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, r);
            }

            return Utils.json(res);
        }
        #endregion

        #region Communication
        /// <summary>
        /// Lists the student conversations for one teacher from
        /// comm_vw_ConversationsMaster_Students as dictionaries under Result.
        /// </summary>
        public Stream comm_getStudentsConversationsByTeacherId(string args)
        {
            Response res = new Response();
            Dictionary<string, object> resultItem = null;
            SqlCommand cmd = null; SqlConnection conn = null; SqlDataReader r = null;

            try
            {
                Dictionary<string, object> Args = Utils.parseObject(args);

                List<object> conversations = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Rows with a higher NotifyTeacher value come first, and within each value the
                    // newest Date comes first.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);

                    // The request key is TeacherID while the SQL parameter is named @ID; a missing
                    // key queries teacher 0 and returns an empty list.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Args, "TeacherID", 0)));

                    r = cmd.ExecuteReader();
                    if (r.HasRows)
                    {
                        while (r.Read())
                        {
                            resultItem = new Dictionary<string, object>();

                            resultItem["ID"] = jsonObj.jsonObj.getInt(r, "ID", 0);
                            resultItem["ClassID"] = jsonObj.jsonObj.getInt(r, "ClassID", 0);
                            resultItem["Avatar"] = jsonObj.jsonObj.getString(r, "Avatar", "");
                            resultItem["StudentName"] = jsonObj.jsonObj.getString(r, "StudentName", "");
                            resultItem["ClassEName"] = jsonObj.jsonObj.getString(r, "ClassEName", "");
                            resultItem["ClassCode"] = jsonObj.jsonObj.getString(r, "ClassCode", "");
                            resultItem["StudentID"] = jsonObj.jsonObj.getInt(r, "StudentID", 0);
                            resultItem["ClassAName"] = jsonObj.jsonObj.getString(r, "ClassAName", "");
                            resultItem["TeacherID"] = jsonObj.jsonObj.getInt(r, "TeacherID", 0);
                            // Date is sent as dd/MM/yyyy text with no time part.
                            resultItem["Date"] = string.Format("{0:dd/MM/yyyy}", r["Date"]);
                            resultItem["TeacherName"] = jsonObj.jsonObj.getString(r, "TeacherName", "");
                            resultItem["UserName"] = jsonObj.jsonObj.getString(r, "UserName", "");
                            resultItem["Title"] = jsonObj.jsonObj.getString(r, "Title", "");

                            conversations.Add(resultItem);
                        }
                    }
                    else
                    {
                        // As in the attachments list, this "-404" is overwritten after the reader
                        // closes, so an empty result reaches the caller as an empty list.
                        res.Result = "-404";
                    }

                    r.Close(); conn.Close();
                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                // The tag passed here identifies this conversation query in the error details that
                // handleException writes into res.
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {

                Utils.disposeSQL(conn, cmd, r);
            }

            return Utils.json(res);
        }
        #endregion
    }
}
