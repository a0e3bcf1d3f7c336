/*
 * Builds weekly plan PDFs and handles plan, resource and assignment approvals for the teacher
 * service. For a PDF, the plan's rows and header titles are read from the database, sorted and
 * reshaped, then posted as JSON to an external report maker that writes the file into a dated
 * upload folder. The status update endpoint ties this together: publishing (Status 0) generates
 * the PDF first, then updates the plan row, rebuilds student badge rows, replaces the plan's
 * attachment record and may push notifications on a separate thread. The other endpoints add a
 * resource approval log row, set an assignment's approval flag with optional notifications, and
 * collect four approval counts. Each Stream endpoint parses its JSON argument string with
 * Utils.parseObject, fills a Response, returns it through Utils.json and passes exceptions to
 * Utils.handleException with its own code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using WCF.Service.jsonObj;
using System.Data.Common;
using System.Xml.Serialization;
using System.Net;
using System.Threading;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /// <summary>
        /// Builds the advanced weekly plan PDF. On success it returns the web path, with a leading
        /// slash and forward slashes. On failure it returns a string starting with "false", which
        /// callers test with StartsWith. If any argument is missing or not positive, nothing runs
        /// and the result is "false " with a trailing space.
        /// </summary>
        public string generateAdvancedWeeklyPlansGridPdfAPI(string rootPath, string ReportVariables, int SchoolID, int ClassID, int SectionID, int WeeklyPlanID, int CurrentGarnevoUserType)
        {
            string res = "false ";
            // An empty rootPath falls back to Uploads, so the returned path then starts with
            // /Uploads/.
            if (string.IsNullOrEmpty(rootPath))
            {
                rootPath = "Uploads";
            }
            // ReportVariables must hold non-whitespace text, and all four IDs and the user type
            // must be above zero.
            if (!string.IsNullOrEmpty(ReportVariables) && !string.IsNullOrWhiteSpace(ReportVariables) && SchoolID > 0
                && ClassID > 0 && SectionID > 0 && WeeklyPlanID > 0 && CurrentGarnevoUserType > 0)
            {
                // Holds one dictionary per stored procedure row, keyed by column name; these rows
                // become the PDF grid.
                List<Dictionary<string, object>> liWeeklyPlan = new List<Dictionary<string, object>>();
                Dictionary<string, object> obWeeklyPlan = null;
                // Holds the rows of WeeklyPlanHeader, which are sent to the report maker as
                // headerList without further change.
                List<Dictionary<string, object>> liHeader = new List<Dictionary<string, object>>();
                Dictionary<string, object> obHeader = null;
                try
                {
                    // The file name is the local time down to ten-thousandths of a second, and a
                    // folder named for the current day groups the files.
                    string targetFileName = DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".pdf";
                    // For rootPath Uploads this gives
                    // Uploads\WeeklyPlanUploads\<yyyy-MM-dd>\<stamp>.pdf. The relative part is
                    // built first, so the returned web path and the physical path end the same
                    // way.
                    string relativeOutputFilePath = Path.Combine("WeeklyPlanUploads", DateTime.Now.ToString("yyyy-MM-dd"), targetFileName);
                    string outputFilePath = Path.Combine(rootPath, relativeOutputFilePath);
                    // Utils.getWCFPath maps the path to the physical location the report maker is
                    // told to write to. Its directory is created here so that it exists before the
                    // file path is handed over.
                    string outputFilePathToWCF = Utils.getWCFPath(outputFilePath);
                    if (!Directory.Exists(new FileInfo(outputFilePathToWCF).Directory.FullName))
                    {
                        Directory.CreateDirectory(new FileInfo(outputFilePathToWCF).Directory.FullName);
                    }


                    Dictionary<string, dynamic> dicReportVariablesObj = new Dictionary<string, dynamic>();
                    if (!string.IsNullOrEmpty(ReportVariables))
                    {
                        // The caller's variables become the base of the JSON body posted to the
                        // report maker.
                        dicReportVariablesObj = Utils.parseObject(ReportVariables);
                        if (!string.IsNullOrEmpty(dicReportVariablesObj.getString("ImagePath", ""))
                            && !string.IsNullOrWhiteSpace(dicReportVariablesObj.getString("ImagePath", "")))
                        {
                            // ImagePath goes through the same Utils.getWCFPath mapping as the
                            // output file. A blank value is left as it is.
                            dicReportVariablesObj["ImagePath"] = Utils.getWCFPath(dicReportVariablesObj.getString("ImagePath", ""));
                        }
                    }

                    // The stored procedure web_getAdvancedWeeklyPlansDetails supplies the plan
                    // rows, filtered by the IDs, the current user and the user type.
                    using (SqlConnection conn = Utils.getConnection(CONN_MAIN))
                    {
                        conn.Open();
                        using (SqlCommand cmd = new SqlCommand("web_getAdvancedWeeklyPlansDetails", conn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;

                            cmd.Parameters.Add(new SqlParameter("@ClassID", ClassID));
                            cmd.Parameters.Add(new SqlParameter("@SchoolID", SchoolID));
                            cmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", WeeklyPlanID));
                            cmd.Parameters.Add(new SqlParameter("@SectionID", SectionID));
                            cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                            cmd.Parameters.Add(new SqlParameter("@CurrentGarnevoUserType", CurrentGarnevoUserType));
                            using (SqlDataReader rs = cmd.ExecuteReader())
                            {
                                while (rs.Read())
                                {
                                    obWeeklyPlan = new Dictionary<string, object>();
                                    for (int i = 0; i < rs.FieldCount; i++)
                                    {
                                        object value = rs.GetValue(i);
                                        // DateTime values are turned into dd/MM/yyyy text, which
                                        // drops the time. All other values, DBNull included, are
                                        // stored as read.
                                        if (value.GetType()
                                            == DateTime.Now.GetType())
                                        {
                                            obWeeklyPlan[rs.GetName(i)] = string.Format("{0:dd/MM/yyyy}", rs.GetValue(i));
                                        }
                                        else
                                        {
                                            obWeeklyPlan[rs.GetName(i)] = rs.GetValue(i);
                                        }

                                    }
                                    liWeeklyPlan.Add(obWeeklyPlan);
                                }
                                rs.Close();
                                conn.Close();
                            }
                        }
                    }

                    using (SqlConnection conn = Utils.getConnection(CONN_MAIN))
                    {
                        conn.Open();
                        // All header titles are read in TitleOrder, with no filter on school or
                        // plan. The same date formatting is applied to them.
                        using (SqlCommand cmd = new SqlCommand(@"SELECT * FROM WeeklyPlanHeader ORDER BY TitleOrder", conn))
                        {
                            using (SqlDataReader rs = cmd.ExecuteReader())
                            {
                                while (rs.Read())
                                {
                                    obHeader = new Dictionary<string, object>();
                                    for (int i = 0; i < rs.FieldCount; i++)
                                    {
                                        object value = rs.GetValue(i);
                                        if (value.GetType()
                                            == DateTime.Now.GetType())
                                        {
                                            obHeader[rs.GetName(i)] = string.Format("{0:dd/MM/yyyy}", rs.GetValue(i));
                                        }
                                        else
                                        {
                                            obHeader[rs.GetName(i)] = rs.GetValue(i);
                                        }

                                    }
                                    liHeader.Add(obHeader);
                                }
                                rs.Close();
                                conn.Close();
                            }
                        }
                    }

                    // Rows are ordered by the index GetCustomOrderIndex returns for each row's
                    // SubName and the class. LINQ OrderBy is stable, so rows with an equal index
                    // keep the stored procedure's order. A row without a SubName column throws
                    // here and ends in the catch below.
                    var sortedLi = liWeeklyPlan.OrderBy(item => GetCustomOrderIndex(item["SubName"].ToString(), ClassID)).ToList();

                    // The sorted rows pass through ConvertToDataSetAdvancedWeeklyPlansGrid and
                    // come back as a list of dictionaries from ConvertDataSetToList; that list is
                    // what gets sent as list.
                    List<Dictionary<string, dynamic>> li = ConvertDataSetToList(ConvertToDataSetAdvancedWeeklyPlansGrid(sortedLi));
                    // The keys outputFilePath, list and headerList overwrite any keys of the same
                    // name that the caller put in ReportVariables.
                    dicReportVariablesObj["outputFilePath"] = outputFilePathToWCF;
                    dicReportVariablesObj["list"] = li;
                    dicReportVariablesObj["headerList"] = liHeader;

                    // The endpoint's base address comes from the reports_maker_url setting.
                    string apiUrl = Utils.getConfiguration("reports_maker_url") + "/api/Reports/generateAdvancedWeeklyPlanPdf";
                    Dictionary<string, dynamic> obj = CallPostApiRawJson(apiUrl, dicReportVariablesObj);
                    // If the reply's Error flag is true, the result is "false , " plus the reply's
                    // Result text.
                    if(obj.getBool("Error", false))
                    {
                        res = "false , " + obj.getString("Result", "");
                    }
                    else
                    {
                        // Success returns the path under rootPath, not the physical path, with
                        // backslashes turned into slashes. For example,
                        // Uploads\WeeklyPlanUploads\d\f.pdf becomes
                        // /Uploads/WeeklyPlanUploads/d/f.pdf.
                        res = "/" + outputFilePath.Replace("\\", "/");
                    }

                }
                catch (Exception x)
                {
                    // Any exception, whether from the database, the directory or a missing key, is
                    // returned as "false , " plus its message instead of being thrown.
                    res = "false , " + x.Message;
                }
            }
            return res;
        }

        /// <summary>
        /// Posts the dictionary as JSON and returns the JSON reply parsed into a dictionary.
        /// Failures are not thrown; they come back as a dictionary whose Error key holds the
        /// exception message. GetResponse throws WebException on error HTTP status codes, so those
        /// also take the catch path and the error reply's body is not read.
        /// </summary>
        public Dictionary<string, dynamic> CallPostApiRawJson(string uri, Dictionary<string, dynamic> data)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // The same JavaScriptSerializer writes the request and reads the reply, so nested
                // lists and dictionaries in data become JSON arrays and objects.
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var requestData = serializer.Serialize(data);
                // Each call writes the URL, the full request body and the reply text to the error
                // log.
                Utils.writeToErrorLog(uri);
                Utils.writeToErrorLog(requestData);
                // The body must be written and the writer disposed before GetResponse sends the
                // request.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(requestData);
                    streamWriter.Flush();
                }
                using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        Utils.writeToErrorLog("PostAPIResponse:::" + result);
                        return serializer.Deserialize<Dictionary<string, dynamic>>(result);
                    }
                }
            }
            catch (Exception x)
            {
                return new Dictionary<string, dynamic>() { { "Error", x.Message } };
            }
        }

        /// <summary>
        /// Publishes or unpublishes a weekly plan from JSON holding ID, Status, SchoolID, ClassID,
        /// SectionID, CurrentGarnevoUserType, ReportVariables and AttachmentName. Status 0 means
        /// publish: the PDF is generated first, and if that fails the method throws before the plan
        /// row is touched. Any other Status, or none at all, sets Approved to 0.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoUpdateWeeklyPlanStatus(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            // approved becomes 1 only for Status 0, and status stays -1 when Status is absent.
            int approved = 0;
            int status = -1;
            string attachmentPath = "";
            try
            {
                Dictionary<string, dynamic> Args = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    // SET clauses are collected here and joined into the UPDATE later. A parameter
                    // is added to cmd each time its clause is chosen.
                    List<string> setArr = new List<string>();

                    // Status is written only when the caller sends it, but Approved is written on
                    // every call.
                    if (Args.ContainsKey("Status"))
                    {
                        status = Args.getInt("Status", -1);
                        setArr.Add("Status = @Status");
                        cmd.Parameters.Add(new SqlParameter("@Status", status));

                        if (status.Equals(0))
                        {
                            approved = 1;
                        }

                    }

                    // Status 0 gives SET Status = @Status,Approved = @Approved with Approved 1.
                    // Status 2 gives the same clauses with Approved 0. No Status gives SET
                    // Approved = @Approved with 0.
                    setArr.Add("Approved = @Approved");
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));

                    // The log entry is written before PDF generation and before the update, so it
                    // is recorded even when either of those later steps fails. Type is PUBLISH
                    // only for Status 0; -1 and every other value log UNPUBLISH.
                    SqlCommand cmdLog = new SqlCommand("AddToLog");
                    cmdLog.Connection = conn;
                    cmdLog.CommandType = CommandType.StoredProcedure;
                    cmdLog.Parameters.Add(new SqlParameter("@User", Utils.getCurrentUser()));
                    cmdLog.Parameters.Add(new SqlParameter("@ComputerName", ""));
                    cmdLog.Parameters.Add(new SqlParameter("@Type", status == 0 ? "PUBLISH" : "UNPUBLISH"));
                    cmdLog.Parameters.Add(new SqlParameter("@FileType", "WeeklyPlans"));
                    cmdLog.Parameters.Add(new SqlParameter("@Note", $@"Publish PlanID {Args.getInt("ID", 0)} set approved = " + approved.ToString()));
                    cmdLog.ExecuteNonQuery();

                    // rootPath is passed empty, so the PDF is placed under Uploads. The plan ID
                    // from Args is used as WeeklyPlanID.
                    if (status.Equals(0))
                    {
                        attachmentPath = generateAdvancedWeeklyPlansGridPdfAPI("",
                            Args.getString("ReportVariables", ""),
                            Args.getInt("SchoolID", 0),
                            Args.getInt("ClassID", 0),
                            Args.getInt("SectionID", 0),
                            Args.getInt("ID", 0),
                            Args.getInt("CurrentGarnevoUserType", 0));
                        // A blank result, or one starting with false, stops here. The throw
                        // reaches handleException, so the plan row, the badges and the attachment
                        // stay unchanged.
                        if (string.IsNullOrEmpty(attachmentPath) || string.IsNullOrWhiteSpace(attachmentPath)
                            || attachmentPath.StartsWith("false"))
                        {
                            throw new Exception("Could not generate weekly plan attachment (" + attachmentPath + ")");
                        }

                    }

                    // Clauses are joined with commas. Values stay in parameters, and only the
                    // fixed clause text is concatenated.
                    string query = "UPDATE WeeklyPlans SET " + string.Join(",", setArr);
                    query += " WHERE ID = @ID";
                    cmd.Parameters.Add(new SqlParameter("@ID", Args.getInt("ID", 0)));
                    cmd.Connection = conn;
                    cmd.CommandText = query;
                    int count = cmd.ExecuteNonQuery();

                    // An ID that matches nothing gives count 0. This is reported as an error with
                    // ErrorNumber 0 and skips the badge, attachment and notification steps below.
                    if (count < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = count;
                        res.Result = "Could not update status";
                    }
                    else
                    {
                        res.Result = true;
                    }
                    conn.Close();
                }


                    if (!res.Error)
                    {
                        // Badge rows are rebuilt on a second connection, opened after the first
                        // one is closed.
                        using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                        {
                            conn2.Open();
                            // Existing badge rows for this plan are removed whatever the status,
                            // so unpublishing leaves the plan with no badges.
                            SqlCommand cmdBadges = new SqlCommand(@"DELETE StudentBadges WHERE ItemID = @ID AND IsWeeklyPlan = 1", conn2);
                            cmdBadges.Parameters.Add(new SqlParameter("@ID", Args.getInt("ID", 0)));
                            cmdBadges.ExecuteNonQuery();

                            if (status == 0)
                            {
                                // On publish, one badge row is inserted for each student in the
                                // school, class and section who passes the query's activity,
                                // WhichYear and Ikaf filters.
                                cmdBadges = new SqlCommand(
                                    @"INSERT INTO StudentBadges(StudentID, ItemID, IsWeeklyPlan) " +
                                    "SELECT ID, @ID, 1 FROM Students WHERE ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND IsNotActive = 0 AND WhichYear <> 2 AND IkafFirst = 0 AND IkafSecond = 0 AND IkafThird = 0"
                                    , conn2);
                                cmdBadges.Parameters.Add(new SqlParameter("@ID", Args.getInt("ID", 0)));
                                cmdBadges.Parameters.Add(new SqlParameter("@ClassID", Args.getInt("ClassID", 0)));
                                cmdBadges.Parameters.Add(new SqlParameter("@SectionID", Args.getInt("SectionID", 0)));
                                cmdBadges.Parameters.Add(new SqlParameter("@SchoolID", Args.getInt("SchoolID", 0)));
                                cmdBadges.ExecuteNonQuery();
                            }

                            conn2.Close();
                        }
                    }

                    if (!res.Error && status == 0)
                    {
                        if (!string.IsNullOrEmpty(attachmentPath) && !string.IsNullOrWhiteSpace(attachmentPath) && !attachmentPath.StartsWith("false"))
                        {
                            using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                            {
                                // The plan keeps a single attachment row: one batch deletes the
                                // old row and inserts the new PDF path.
                                string query2 = @"
                                                DELETE FROM WeeklyPlanAttachments WHERE WeeklyPlanID=@WPID;
                                                INSERT INTO WeeklyPlanAttachments(Attachment,AttachmentPath,WeeklyPlanID) VALUES(@Attachment,@AttachmentPath,@WPID);
                                                ";
                                conn2.Open();
                                using (SqlCommand cmdAttachment = new SqlCommand(query2, conn2))
                                {
                                    // The attachment's name comes from AttachmentName, or is empty
                                    // if that key is missing. The stored path is the web path the
                                    // PDF generator returned.
                                    cmdAttachment.Parameters.Add(new SqlParameter("@Attachment", Args.getString("AttachmentName", "")));
                                    cmdAttachment.Parameters.Add(new SqlParameter("@AttachmentPath", attachmentPath));
                                    cmdAttachment.Parameters.Add(new SqlParameter("@WPID", Args.getInt("ID", 0)));
                                    cmdAttachment.ExecuteNonQuery();

                                    conn2.Close();
                                }
                            }
                        }

                        // Notifications depend on the EnableWeeklyPlanNotifications system
                        // parameter, which counts as off when it is missing.
                        Dictionary<string, dynamic> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                        if (systemParameters.getBool("EnableWeeklyPlanNotifications", false))
                        {
                            try
                            {
                                // Sending runs on a new thread that is started without being
                                // waited for, so the endpoint can return before the pushes finish.
                                // Errors on that thread are only logged and do not change res.
                                Thread notificationThread = new Thread(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                    {
                                        conn2.Open();
                                        string query2 = "web_DeviceTokensWithBadges";
                                        SqlCommand cmd2 = new SqlCommand(query2, conn2);
                                        // CommandTimeout 0 lets the token query run with no time
                                        // limit.
                                        cmd2.CommandTimeout = 0;
                                        cmd2.CommandType = CommandType.StoredProcedure;
                                        cmd2.Parameters.Add(new SqlParameter("@SchoolID", Args.getInt("SchoolID", 0)));
                                        cmd2.Parameters.Add(new SqlParameter("@ClassID", Args.getInt("ClassID", 0)));
                                        cmd2.Parameters.Add(new SqlParameter("@SectionID", Args.getInt("SectionID", 0)));
                                        SqlDataReader rs2 = cmd2.ExecuteReader();
                                        // Each row is one device token. The message takes the
                                        // school and class names from the row, and the badge count
                                        // comes from its Badge column.
                                        while (rs2.Read())
                                        {
                                            PushNotification fm = new PushNotification();
                                            fm.Title = "New Weekly Plan";
                                            fm.Message = "";
                                            fm.Data = new Dictionary<string, dynamic>() {
                                                                        { "NotificationID", 0 },
                                                                        { "ID", Args.getInt("ID", 0) },
                                                                        { "Type", "WeeklyPlan" }
                                                                    };
                                            fm.Badge = rs2.getInt("Badge", 0);
                                            fm.Message = "A new weekly plan has been added" + Environment.NewLine +
                                                         "School: " + rs2.getString("SchoolName", "") + Environment.NewLine +
                                                         "Class: " + rs2.getString("ClassName", "");
                                            PushDevice device = new PushDevice();
                                            device.Platform = PushDevice.GetPlatform(rs2.getString("Platform", ""));
                                            device.Token = rs2.getString("Token", "");

                                            //mobile app
                                            PushNotifications.GetInstance("parent").SendPushNotificationToDevice(fm, device, "parent");
                                        }
                                        rs2.Close();
                                        conn2.Close();
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                });
                                notificationThread.Start();

                            }
                            catch (Exception) { }

                        }
                    }

            }
            catch (Exception x)
            {
                // Exceptions from parsing, logging, PDF generation or the update are passed to
                // handleException with this code.
                Utils.handleException(x, "14-awp-000014", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Inserts one row into TeacherResourcesApprovedLog from the ResourceType, ResourceID,
        /// Description and Approved values in the JSON args. The row is stamped with the current
        /// user, marked unread, and gets Date and EntryDate from Utils.getSQLDateTime. Missing keys
        /// fall back to empty text or 0.
        /// </summary>
        public Stream web_saveTeacherResourcesApprovedLog(string Args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, dynamic> args = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();


                    string query = @"INSERT INTO TeacherResourcesApprovedLog(ResourceType, ResourceID, Date, Description,IsRead,EntryDate,EntryUser, Approved) VALUES(@ResourceType, @ResourceID, @Date, @Description,@IsRead,@EntryDate,@EntryUser,@Approved)";

                    cmd = new SqlCommand(query, conn);
                    cmd.Parameters.Add(new SqlParameter("@ResourceType", args.getString("ResourceType", "")));
                    cmd.Parameters.Add(new SqlParameter("@ResourceID", args.getInt("ResourceID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime("")));
                    cmd.Parameters.Add(new SqlParameter("@Description", args.getString("Description", "")));
                    // Every new entry starts with IsRead set to 0.
                    cmd.Parameters.Add(new SqlParameter("@IsRead", int.Parse("0")));
                    cmd.Parameters.Add(new SqlParameter("@EntryUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDateTime("")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", args.getInt("Approved", 0)));

                    int count = cmd.ExecuteNonQuery();
                    // An insert that affects no rows is reported through res as an error instead
                    // of being thrown.
                    if (count < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = count;
                        res.Result = "Could not save log file";
                    }
                    else
                    {
                        res.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "1-aprvl-000001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Sets an assignment's Approved flag by ID. When Approved is 1 and
        /// EnableAssignmentNotifications is on, it also pushes a notice to each device returned by
        /// web_DeviceTokensWithBadgesCustom. A count below 1, such as for an unknown ID, is
        /// reported as an error and nothing is sent.
        /// </summary>
        public Stream web_approveAssignment(string Args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, dynamic> args = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();


                    string query = @"UPDATE Assignments SET Approved = @Approved WHERE ID = @ID";

                    cmd = new SqlCommand(query, conn);
                    cmd.Parameters.Add(new SqlParameter("@Approved", args.getInt("Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ID", args.getInt("ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", args.getString("Title", "")));
                    int count = cmd.ExecuteNonQuery();
                    if (count < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = count;
                        res.Result = "Could not approve assignment";
                    }
                    else
                    {
                        res.Result = true;

                        Dictionary<string, dynamic> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                        // Only an approval value of 1 sends notifications; any other value,
                        // including the default 0, only updates the flag.
                        if (args.getInt("Approved", 0) == 1 && systemParameters.getBool("EnableAssignmentNotifications", false))
                        {
                            try
                            {
                                // The thread reads args after this method may have returned. It
                                // opens its own connection and logs its own errors.
                                Thread notificationThread = new Thread(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                    {
                                        conn2.Open();
                                        string query2 = "web_DeviceTokensWithBadgesCustom";
                                        SqlCommand cmdNotifications = new SqlCommand(query2, conn2);
                                        cmdNotifications.CommandTimeout = 0;
                                        cmdNotifications.CommandType = CommandType.StoredProcedure;
                                        cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", args.getInt("SchoolID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", args.getInt("ClassID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", args.getInt("SectionID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@SubjectID", args.getInt("SubjectID", 0)));
                                        // GenderID defaults to -1, while SchoolID, ClassID,
                                        // SectionID, SubjectID and ReligionID default to 0. TypeID
                                        // is fixed at 2 and ItemID is the assignment ID.
                                        cmdNotifications.Parameters.Add(new SqlParameter("@GenderID", args.getInt("GenderID", -1)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@ReligionID", args.getInt("ReligionID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@ItemID", args.getInt("ID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@TypeID", int.Parse("2")));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@CustomStudents", args.getBool("CustomStudents", false)));
                                        SqlDataReader rsNotifications = cmdNotifications.ExecuteReader();
                                        while (rsNotifications.Read())
                                        {
                                            PushNotification fm = new PushNotification();
                                            fm.Title = "New Assignment";
                                            // The Title from args goes into the message. The
                                            // school, class and subject names are added from each
                                            // row.
                                            fm.Message = "A new assignment (" + args.getString("Title", "") + ") has been added";
                                            fm.Data = new Dictionary<string, dynamic>() {
                                                                        { "NotificationID", 0 },
                                                                        { "ID", args.getInt("ID", 0) },
                                                                        { "Type", "Assignment" }
                                                                    };
                                            fm.Badge = rsNotifications.getInt("Badge", 0);
                                            fm.Message += Environment.NewLine +
                                                         "School: " + rsNotifications.getString("SchoolName", "") + Environment.NewLine +
                                                         "Class: " + rsNotifications.getString("ClassName", "") + Environment.NewLine +
                                                         "Subject: " + rsNotifications.getString("SubjectName", "");
                                            PushDevice device = new PushDevice();
                                            device.Platform = PushDevice.GetPlatform(rsNotifications.getString("Platform", ""));
                                            device.Token = rsNotifications.getString("Token", "");

                                            //mobile app
                                            PushNotifications.GetInstance("parent").SendPushNotificationToDevice(fm, device, "parent");
                                        }
                                        rsNotifications.Close();
                                        conn2.Close();
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        Utils.writeToErrorLog(threadEx.Message);
                                    }
                                });
                                notificationThread.Start();

                            }
                            catch (Exception) { }

                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "2-aprvl-00002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Builds the approval dashboard counts for UserID and IsCoordinator. getApprovalBadge is
        /// called once per category, and each string it returns is parsed as an integer. Messages
        /// is fixed at 0.
        /// </summary>
        public Stream getApprovalBadges(string Args)
        {
            Response res = new Response();
            Dictionary<string, dynamic> dashboardContent = new Dictionary<string, dynamic>();
            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, dynamic> args = Utils.parseObject(Args);

                // int.Parse throws on empty or non-numeric text. That exception reaches
                // handleException before res.Result is set, so partial counts are never returned.
                dashboardContent["Assignments"] = int.Parse(getApprovalBadge(args.getString("UserID", ""), args.getBool("IsCoordinator", false), "Assignments"));
                dashboardContent["WeeklyPlans"] = int.Parse(getApprovalBadge(args.getString("UserID", ""), args.getBool("IsCoordinator", false), "WeeklyPlans"));
                dashboardContent["DailyPlans"] = int.Parse(getApprovalBadge(args.getString("UserID", ""), args.getBool("IsCoordinator", false), "DailyPlans"));
                dashboardContent["Resources"] = int.Parse(getApprovalBadge(args.getString("UserID", ""), args.getBool("IsCoordinator", false), "Resources"));
                dashboardContent["Messages"] = 0;

                res.Result = dashboardContent;
            }
            catch (Exception x)
            {
                Utils.handleException(x, "3-aprvl-000003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }
            return Utils.json(res);
        }
    }
}
