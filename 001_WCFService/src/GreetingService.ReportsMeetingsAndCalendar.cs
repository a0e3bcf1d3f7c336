/*
 * Serves a set of web operations on the shared GreetingService partial class: it renders Crystal
 * Reports templates to PDF or Excel files under the service's tmp folder, picks the least-loaded
 * BigBlueButton streaming server, records meeting state from BigBlueButton webhook posts, and
 * reads, saves and deletes school calendar events in SQL Server. Each public operation builds a
 * Response, parses its JSON argument with Utils.parseObject where it takes one, and works against
 * CONN_MAIN. It returns the Response, or for webhook the event data, serialized by Utils.json.
 * Most operations first call authentication.AuthenticateUser and return a session error when it
 * fails. webhook drives the two private update helpers, and both report operations rely on
 * isInsideFolder to keep output inside tmp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using System.Data.SqlClient;
using WCF.Service.jsonObj;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using System.Collections.Specialized;
using Newtonsoft.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;
using System.Web.Script.Serialization;
using System.IO;
using GemBox.Document;
using GemBox.Pdf;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using RestSharp;
using CrystalDecisions.Shared;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Returns the Base64 form of an HMAC-SHA512 digest of Text. This is a one-way keyed hash,
        /// so the same Text always gives the same string and the input cannot be recovered from it.
        /// </summary>
        private string decryptString(string Text, int key)
        {
            string res = "";
            // The HMAC key is the ASCII bytes of this fixed string, so every call in the process
            // hashes with the same key.
            string test = "105";
            var encoding = new System.Text.ASCIIEncoding();
            byte[] keyByte = encoding.GetBytes(test);
            byte[] messageBytes = encoding.GetBytes(Text);
            // The class used here is HMACSHA512, so the digest is 64 bytes whatever the local
            // variable is called.
            using (var hmacsha256 = new HMACSHA512(keyByte))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
                // A 64-byte digest encodes to 88 Base64 characters (22 groups of 3 bytes rounded
                // up, times 4), including padding.
                res = Convert.ToBase64String(hashmessage);
            }
            return res;
        }

        /// <summary>
        /// Reports whether path resolves to a location strictly below folder, after both are turned
        /// into absolute paths, so ".." segments and rooted paths are judged by where they actually
        /// end up.
        /// </summary>
        private static bool isInsideFolder(string path, string folder)
        {
            string fullPath = Path.GetFullPath(path);
            // Trailing separators are trimmed and exactly one is added back. Without this, a
            // folder "C:\app\tmp" would also match "C:\app\tmp2\x.pdf" in the prefix test below.
            // It also means the folder itself, without a file name, does not count as inside.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // The comparison ignores case. For example "C:\App\TMP\a.pdf" is accepted for folder
            // "c:\app\tmp", which matches how Windows file paths behave.
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        #region Custom Reports

        /// <summary>
        /// Builds a ROW_NUMBER based paging query. The inner select numbers rows by
        /// orderByStatement, and the outer select keeps one page of them. The statement arguments
        /// are pasted in verbatim, so they must carry their own keywords, such as "ORDER BY Name",
        /// "WHERE ..." and "GROUP BY ...".
        /// </summary>
        private string generatePagingQuery(string tableName, string returnFields, string orderByStatement, string groupByStatement,
            string whereStatement, int page, int size)
        {
            string query = "SELECT *";
            if (String.IsNullOrEmpty(returnFields))
                returnFields = "*";
            // The default order needs the table to have an ID column. Without any ORDER BY, the
            // OVER clause would have nothing to number by.
            if (String.IsNullOrEmpty(orderByStatement))
                orderByStatement = "ORDER BY ID"; // default

            // The outer SELECT * also returns the generated rn column alongside returnFields.
            query = query + " FROM (SELECT ROW_NUMBER() OVER (" + orderByStatement + ") AS rn, " + returnFields;
            query = query + " FROM " + tableName;

            // WHERE is appended before GROUP BY, the order SQL requires. Passing them in the other
            // order by mixing up the arguments would produce invalid SQL.
            if (!String.IsNullOrEmpty(whereStatement))
                query = query + " " + whereStatement;
            if (!String.IsNullOrEmpty(groupByStatement))
                query = query + " " + groupByStatement;
            // Worked example: page 3, size 20 gives start 40 and end 60, so rows 41 to 60 are
            // returned. Page 1 gives rows 1 to size. Page 0 gives start -20, clamped to 0, and end
            // 0, so no rows are returned.
            int start = (page - 1) * size;
            if (start < 0)
                start = 0;
            int end = page * size;
            // A negative end, from a negative page or an int overflow of page * size, is forced to
            // 1. The filter then keeps at most the first row.
            if (end < 0)
                end = 1;
            // The bounds are exclusive below and inclusive above, which matches rn starting at 1.
            query = query + ") AS SUB WHERE rn > " + (start) + " AND rn <= " + (end);
            return query;
        }
        #endregion // Custom Reports

        /// <summary>
        /// This function generates a crystal report from a report file (.rpt) and an SQL query,
        /// using the main connection string.
        /// 
        /// The output file is written to the 'tmp' directory. If OutputFilePath is not passed,
        /// a name is generated from the current time.
        /// 
        /// Input parameters:
        /// ReportPath - The path of the report, relative to the service
        /// OutputFilePath - The name of the output file inside 'tmp'
        /// Query - The SQL query to get the data from the database
        /// QueryType - the type of query
        /// QueryParams - parameters that can be passed to the query
        /// ReportVariables - values for variables in the report
        /// 
        /// Returns the relative path of the output file.
        /// </summary>
        public Stream generateCrystalReport(string Args)
        {
            Response res = new Response();
            // The empty argument is passed to AuthenticateUser as is. On failure the caller gets a
            // session error response and no file is written.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                // ReportPath is resolved through Utils.getWCFPath, and any doubled backslashes in
                // the result are collapsed before the report is loaded.
                string reportPath = Utils.getWCFPath(jsonObj.jsonObj.getString(data, "ReportPath", ""), null);
                reportPath = reportPath.Replace("\\\\", "\\"); // replace double slashes if any
                string outputFilePath = jsonObj.jsonObj.getString(data, "OutputFilePath", "");
                if (String.IsNullOrEmpty(outputFilePath))
                {
                    // The default name is 18 digits (year, month, day, hour, minute, second and
                    // four fractional-second digits) plus ".pdf". Two requests within the same
                    // ten-thousandth of a second would get the same name.
                    outputFilePath = DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".pdf";
                }
                // temporaryFilePath stays relative, for example "tmp\report.pdf", and is what the
                // caller receives. outputFilePath becomes the full path used for writing.
                string temporaryFilePath = System.IO.Path.Combine("tmp", outputFilePath);
                outputFilePath = Utils.getWCFPath(temporaryFilePath, null);
                // If the caller passes "..\x.pdf" or a rooted path, Path.Combine and full-path
                // resolution put the target outside tmp. The request is then refused with error -1
                // before any report work starts.
                if (!isInsideFolder(outputFilePath, Utils.getWCFPath("tmp", null)))
                {
                    res.Error = true;
                    res.ErrorNumber = -1;
                    res.Result = "Invalid output file path";
                    return Utils.json(res);
                }
                string connectionString = "";

                // Reports always read from the main connection string; the arguments cannot choose
                // another database.
                connectionString = CONN_MAIN;
                string query = jsonObj.jsonObj.getString(data, "Query", "");
                string queryType = jsonObj.jsonObj.getString(data, "QueryType", "");
                // QueryParams and ReportVariables arrive as JSON text inside the arguments and are
                // parsed separately. They stay null when absent or empty, and the CrystalReport
                // call receives that null.
                Dictionary<string, object> queryParams = null;
                if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(data, "QueryParams", "")))
                {
                    queryParams = Utils.parseObject(jsonObj.jsonObj.getString(data, "QueryParams", ""));
                }
                Dictionary<string, object> reportVariables = null;
                if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(data, "ReportVariables", "")))
                {
                    reportVariables = Utils.parseObject(jsonObj.jsonObj.getString(data, "ReportVariables", ""));
                }
                // CrystalReport does the rendering and file writing. This method only validates
                // inputs and maps the CrystalResult into the Response.
                CrystalReport cr = new CrystalReport();
                CrystalReport.CrystalResult cRes = cr.generateCrystalReport(reportPath, outputFilePath, connectionString, 
                    query, queryType, queryParams, reportVariables);

                // On failure the CrystalResult message is passed through with error -1. On success
                // the relative path is returned with forward slashes, for example
                // "tmp/report.pdf", for use as a URL path.
                if (cRes.Error)
                {
                    res.Error = true;
                    res.ErrorNumber = -1;
                    res.Result = cRes.Result;
                }
                else
                    res.Result = temporaryFilePath.Replace("\\", "/");
            }
            catch (Exception e)
            {
                // Any exception, including one from parsing Args or from the report engine, is
                // turned into an error response by Utils.handleException rather than propagating.
                Utils.handleException(e, res);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// This function generates an Excel crystal report from a report file (.rpt) and an SQL query.
        /// 
        /// The output file is written to the 'tmp' directory. If OutputFilePath is not passed,
        /// a name is generated from the current time.
        /// 
        /// Input parameters:
        /// ReportPath - The path of the report, relative to the service
        /// OutputFilePath - The name of the output file inside 'tmp'
        /// Query - The SQL query to get the data from the database
        /// QueryType - the type of query
        /// QueryParams - parameters that can be passed to the query
        /// ReportVariables - values for variables in the report
        /// 
        /// Returns the relative path of the output file.
        /// </summary>
        public Stream generateCrystalReportExcel(string Args)
        {
            // Same flow as generateCrystalReport, including the tmp containment check and error
            // mapping. It differs only in the ".xls" default extension and in calling the Excel
            // variant of CrystalReport.
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                string reportPath = Utils.getWCFPath(jsonObj.jsonObj.getString(data, "ReportPath", ""), null);
                reportPath = reportPath.Replace("\\\\", "\\"); // replace double slashes if any
                string outputFilePath = jsonObj.jsonObj.getString(data, "OutputFilePath", "");
                if (String.IsNullOrEmpty(outputFilePath))
                {
                    // The timestamp name has the same 18-digit format as the PDF variant, with
                    // ".xls" in place of ".pdf".
                    outputFilePath = DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".xls";
                }
                string temporaryFilePath = System.IO.Path.Combine("tmp", outputFilePath);
                outputFilePath = Utils.getWCFPath(temporaryFilePath, null);
                if (!isInsideFolder(outputFilePath, Utils.getWCFPath("tmp", null)))
                {
                    res.Error = true;
                    res.ErrorNumber = -1;
                    res.Result = "Invalid output file path";
                    return Utils.json(res);
                }
                string connectionString = CONN_MAIN;
                string query = jsonObj.jsonObj.getString(data, "Query", "");
                string queryType = jsonObj.jsonObj.getString(data, "QueryType", "");
                Dictionary<string, object> queryParams = null;
                if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(data, "QueryParams", "")))
                {
                    queryParams = Utils.parseObject(jsonObj.jsonObj.getString(data, "QueryParams", ""));
                }
                Dictionary<string, object> reportVariables = null;
                if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(data, "ReportVariables", "")))
                {
                    reportVariables = Utils.parseObject(jsonObj.jsonObj.getString(data, "ReportVariables", ""));
                }
                CrystalReport cr = new CrystalReport();
                // Output format is decided by which CrystalReport method is called, not by the
                // extension of OutputFilePath.
                CrystalReport.CrystalResult cRes = cr.generateCrystalReportExcel(reportPath, outputFilePath, connectionString, query, queryType, queryParams, reportVariables);

                if (cRes.Error)
                {
                    res.Error = true;
                    res.ErrorNumber = -1;
                    res.Result = cRes.Result;
                }
                else
                    res.Result = temporaryFilePath.Replace("\\", "/");
            }
            catch (Exception e)
            {
                Utils.handleException(e, res);
            }
            return Utils.json(res);
        }
        #region BBB
        /// <summary>
        /// Chooses the BigBlueButton server with the fewest participants. It loads every row of
        /// StreamingServers, asks each server for its meetings, drops servers that fail or whose
        /// load cannot be read, and returns the remaining server with the lowest count. No
        /// authentication check is made here.
        /// </summary>
        public Stream bbb_getFreeServer(string Args)
        {
            Response res = new Response();
            List<BBBServer> servers = new List<BBBServer>(); 
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // All rows are read and the connection is closed before any HTTP calls, so the
                    // database connection is not held during network requests.
                    command = new SqlCommand("SELECT * FROM StreamingServers", conn);
                    conn.Open();

                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        BBBServer s = new BBBServer();
                        s.name = jsonObj.jsonObj.getString(reader, "Name", "");
                        s.url = jsonObj.jsonObj.getString(reader, "URL", "");
                        s.key = jsonObj.jsonObj.getString(reader, "Key", "");

                        // 1000 is used as a marker for "load unknown". Any server still at 1000
                        // after its check is dropped, and that includes a server that genuinely
                        // reports 1000 participants.
                        s.numberOfUsers = 1000;
                        servers.Add(s);
                    }
                    reader.Close();
                    conn.Close();
                }
                // The loop walks a copy made by ToList so that servers can be removed from the
                // original list inside it. Removing from the list being enumerated would throw
                // InvalidOperationException.
                foreach (BBBServer ser in servers.ToList())
                {
                    try
                    {
                        var client = new RestClient(ser.url);
                        string thisCall = "getMeetings";
                        var passedQueryParams = "";
                        // The checksum is computed over the escaped call name and query string
                        // together with the server's stored key, via BBBServer.getCheckSUM, as the
                        // BigBlueButton API requires for each request.
                        var rn = Uri.EscapeDataString(thisCall + passedQueryParams);
                        var cs = BBBServer.getCheckSUM(rn, ser.key);
                        // With no query parameters the path becomes
                        // "/bigbluebutton/api/getMeetings?checksum=...". The "&" is only inserted
                        // when parameters are present.
                        string postPath = String.Format("/bigbluebutton/api/{0}?{1}" + (passedQueryParams.Length > 0 ? "&" : "") + "checksum={2}", thisCall, passedQueryParams, cs);

                        var request = new RestRequest(postPath, Method.GET);
                        request.Method = Method.GET;
                        request.AddHeader("Accept", "text/xml");

                        var response = client.Execute(request);
                        // An HTTP failure or unreachable server removes that server from the
                        // candidates; the loop then moves on.
                        if (!response.IsSuccessful)
                        {
                            servers.Remove(ser);
                            continue;
                        }

                        // Newlines and escaped slashes are stripped before the XML is handed to
                        // Xml2Json, which is indexed by "response" below.
                        var content = response.Content.Replace("\n", "").Replace("\\/", "/");
                        var result = Xml2Json(content);
                        var result1 = (Dictionary<string, object>)result["response"];
                        // A BigBlueButton returncode other than SUCCESS also removes the server.
                        if (jsonObj.jsonObj.getString(result1, "returncode", "") != "SUCCESS")
                        {
                            servers.Remove(ser);
                            continue;
                        }

                        int numberOfUsersInServer = 1000;
                        Dictionary<string, object> meetings = (result1["meetings"] as Dictionary<string, object>);
                        if (meetings != null)
                        {
                            // The count is read only when "meeting" converts to a dictionary. If
                            // it is anything else, the count stays at 1000 and the server is
                            // dropped below. A missing "meeting" key throws and is handled by the
                            // inner catch.
                            Dictionary<string, object> meeting = (meetings["meeting"] as Dictionary<string, object>);
                            if (meeting != null)
                            {
                                numberOfUsersInServer = jsonObj.jsonObj.getInt(meeting, "participantCount", 1000);
                            }
                        }
                        else
                        {
                            // With no meetings element, only the noMeetings message key marks the
                            // server as empty (0 users). Any other message leaves the 1000 marker.
                            if (jsonObj.jsonObj.getString(result1, "messageKey", "") == "noMeetings")
                            {
                                numberOfUsersInServer = 0;
                            }
                        }
                        // Example: a server reporting 12 participants keeps 12 and stays a
                        // candidate. One whose count could not be read stays at 1000 and is
                        // removed here.
                        if (numberOfUsersInServer == 1000)
                        {
                            servers.Remove(ser);
                            continue;
                        }
                        ser.numberOfUsers = numberOfUsersInServer;
                    }
                    catch (Exception e)
                    {
                        // An exception for one server is recorded in res and the loop continues.
                        // That server remains in the list with its count of 1000, so it is chosen
                        // only if no server with a lower count is left.
                        Utils.handleException(e, "1-bbb-00002", res);
                    }
                }
                if (servers.Count > 0)
                {
                    // OrderBy is stable, so when servers tie, the one read first from
                    // StreamingServers wins.
                    var serWithLessUsers = servers.OrderBy(d => d.numberOfUsers).ToList()[0];
                    res.Result = serWithLessUsers;
                }
                else
                {
                    res.Error = true;
                    // Error number 100 signals that no candidate survived the checks.
                    res.ErrorNumber = 100;
                    res.Result = "Could not find any servers";
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-bbb-00002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Handles BigBlueButton webhook posts. It reads the form field "event" as a JSON array and
        /// uses the first element's "data" object. For events it maps the event id to an update of
        /// the meeting's running or recordings flag, keyed by the external meeting id. It then
        /// echoes the data object back.
        /// </summary>
        public Stream webhook()
        {
            NameValueCollection myForm = HttpContext.Current.Request.Form;
            string se = jsonObj.jsonObj.getString(myForm, "event", "");
            // There is no authentication or try block here. A missing field, an empty array or a
            // wrong shape throws out of the method instead of producing an error Response.
            List<Dictionary<string, object>> result = Utils.parseObjectList<Dictionary <string, object>>(se);
            var data = result[0]["data"] as Dictionary<string, object>;

            // Only payloads whose data.type is "event" cause updates; anything else is echoed back
            // without database changes.
            if (jsonObj.jsonObj.getString(data, "type", "").Equals("event"))
            {
                var atts = (data["attributes"] as Dictionary<string, object>)["meeting"] as Dictionary<string, object>;
                string ime = jsonObj.jsonObj.getString(atts, "internal-meeting-id", "");
                string me = jsonObj.jsonObj.getString(atts, "external-meeting-id", "");
                // Event ids not listed below are ignored silently. The recording flag is cleared
                // when post-publish starts and set when it ends, so it reads 1 only after
                // processing has finished.
                switch (jsonObj.jsonObj.getString(data, "id",""))
                {
                    case "meeting-created":
                        updateMeetingRunningStatus(me, 1);
                        break;
                    case "meeting-ended":
                        updateMeetingRunningStatus(me, 0);
                        break;
                    case "rap-post-publish-started":
                        updateMeetingHasRecordings(me, 0);
                        break;
                    case "rap-post-publish-ended":
                        updateMeetingHasRecordings(me, 1);
                        break;
                }
            }
            // The echoed value is the raw data dictionary, not a Response wrapper.
            return Utils.json(data);
        }
        /// <summary>
        /// Sets IsRunning for every MeetingsBroadcast row with the given MeetingID. An id that
        /// matches no row changes nothing and raises no error.
        /// </summary>
        private void updateMeetingRunningStatus(string meetingID, int status)
        {
            SqlConnection conn = null;
            SqlCommand command = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // Status 0 means the meeting ended, so EndDate is stamped along with the flag.
                    // Any other status only changes IsRunning.
                    if (status == 0) //meeting ended
                    {
                        command = new SqlCommand("UPDATE MeetingsBroadcast SET IsRunning = @Status,EndDate=@EndDate WHERE MeetingID = @MeetingID", conn);
                        command.Parameters.Add(new SqlParameter("@Status", status));
                        command.Parameters.Add(new SqlParameter("@MeetingID", meetingID));
                        command.Parameters.Add(new SqlParameter("@EndDate", Utils.getSQLDateTime("")));
                    }
                    else
                    {
                        command = new SqlCommand("UPDATE MeetingsBroadcast SET IsRunning = @Status WHERE MeetingID = @MeetingID", conn);
                        command.Parameters.Add(new SqlParameter("@Status", status));
                        command.Parameters.Add(new SqlParameter("@MeetingID", meetingID));
                    }
                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Failures are only logged and never rethrown, so the webhook still returns
                // normally when the database update fails.
                Utils.writeToErrorLog("Webhook Exception (updateMeetingRunningStatus " + meetingID + "): " + e.Message, null);
            }
            finally
            {
                Utils.disposeSQL(conn, command, null);
            }
        }

        /// <summary>
        /// Sets HasRecordings for every MeetingsBroadcast row with the given MeetingID. Like the
        /// running-status helper, errors are logged and swallowed.
        /// </summary>
        private void updateMeetingHasRecordings(string meetingID, int hasRecordings)
        {
            SqlConnection conn = null;
            SqlCommand command = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    command = new SqlCommand("UPDATE MeetingsBroadcast SET HasRecordings = @HasRecordings WHERE MeetingID = @MeetingID", conn);
                    command.Parameters.Add(new SqlParameter("@HasRecordings", hasRecordings));
                    command.Parameters.Add(new SqlParameter("@MeetingID", meetingID));
                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.writeToErrorLog("Webhook Exception (updateMeetingRunningStatus " + meetingID + "): " + e.Message, null);
            }
            finally
            {
                Utils.disposeSQL(conn, command, null);
            }
        }

        #endregion // BBB
        /// <summary>
        /// Returns calendar events visible to the caller's role as a list of dictionaries. Each one
        /// includes display dates as dd/MM/yyyy, "/Date(ms)/" start and end values for script
        /// clients, and a colour for the first six events.
        /// </summary>
        public Stream web_getCalendarEvents(string Args)
        {
            Response res = new Response();
            List<object> resList = new List<object>();
            Dictionary<string, object> dataCur = null;
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader reader = null;

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    command = new SqlCommand();

                    string strSQL = "";
                    // The role flags are checked in order: coordinator, teacher, parent, student.
                    // The first one that is true decides the query, so a request with both
                    // IsTeacher and IsParent gets the teacher view. With none set, every event is
                    // returned.
                    if (jsonObj.jsonObj.getBool(data, "IsCoordinator", false))
                    {
                        // A coordinator sees events for schools where Coordinator_Rights has
                        // Rights '1' for the user. Events with SchoolID 0 or NULL are shared by
                        // all schools and are always included.
                        strSQL = @"SELECT Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, Location,
                        StartTime,EndTime,IsPrivate
                        FROM  dbo.CalendarEvents left  join
                        (SELECT SchoolID FROM dbo.Coordinator_Rights WHERE  UserID = @UserID and Rights = '1' group by SchoolID ) AS A 
                        ON dbo.CalendarEvents.SchoolID = A.SchoolID 
                        left outer join Schools on CalendarEvents.SchoolID = Schools.ID 
                        WHERE A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL";
                        command.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(data, "UserID", "")));
                    }
                    else if (jsonObj.jsonObj.getBool(data, "IsTeacher", false))
                    {
                        // A teacher sees the same school-scoped and shared events, but the inner
                        // join keeps only events that have a user-type row. The filter on
                        // @UserType then keeps the matching type, or every type when it is 0. With
                        // 0, an event linked to several types appears once per type.
                        strSQL = @"SELECT  Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartTime,EndTime, Location,
                        CalendarEventsUserTypeTrans.CalendarEventUserTypeID,IsPrivate
                        FROM  dbo.CalendarEvents INNER JOIN
                        dbo.CalendarEventsUserTypeTrans ON dbo.CalendarEvents.ID = dbo.CalendarEventsUserTypeTrans.CalendarEventID LEFT JOIN
                        (SELECT SchoolID FROM dbo.Teacher_Rights WHERE  UserID = @UserID and Rights = '1' group by SchoolID ) AS A 
                        ON dbo.CalendarEvents.SchoolID = A.SchoolID
                        left outer join Schools on CalendarEvents.SchoolID = Schools.ID 
                        Where (A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL) AND
                        (CalendarEventsUserTypeTrans.CalendarEventUserTypeID = @UserType OR @UserType=0) ";
                        // UserType defaults to 2 when the argument is missing.
                        command.Parameters.Add(new SqlParameter("@UserType", jsonObj.jsonObj.getInt(data, "UserType", 2)));
                        command.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(data, "UserID", "")));
                    }
                    else if (jsonObj.jsonObj.getBool(data, "IsParent", false))
                    {
                        // A parent sees events for schools of their children who are recorded
                        // under FatherID, are active, and pass the Ikaf and WhichYear filters,
                        // plus shared events.
                        strSQL = @"SELECT Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, 
                        Location,StartTime,EndTime,IsPrivate FROM CalendarEvents LEFT OUTER JOIN Schools on CalendarEvents.SchoolID = Schools.ID
                        LEFT JOIN(SELECT SchoolID FROM dbo.Students WHERE  FatherID  = @ParentID and IsNotActive <> 1
                        AND IkafFirst <> 1 AND IkafSecond <> 1AND WhichYear <> 2 GROUP BY SchoolID ) AS A
                        ON A.SchoolID = CalendarEvents.SchoolID
                        WHERE A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL";
                        command.Parameters.Add(new SqlParameter("@isPrivate", jsonObj.jsonObj.getBool(data, "IsPrivate", false)));
                        command.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(data, "ParentID", 0)));
                    }
                    else if (jsonObj.jsonObj.getBool(data, "IsStudent", false))
                    {
                        // A student sees events for the school of their own student record under
                        // the same activity filters, plus shared events.
                        strSQL = @"SELECT Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, 
                        Location,StartTime,EndTime,IsPrivate FROM CalendarEvents LEFT OUTER JOIN Schools on CalendarEvents.SchoolID = Schools.ID
                        LEFT JOIN(SELECT SchoolID FROM dbo.Students WHERE  ID  = @StudentID and IsNotActive <> 1
                        AND IkafFirst <> 1 AND IkafSecond <> 1AND WhichYear <> 2 GROUP BY SchoolID ) AS A
                        ON A.SchoolID = CalendarEvents.SchoolID
                        WHERE (isPrivate = @isPrivate OR @isPrivate = -1) AND A.SchoolID IS NOT NULL OR dbo.CalendarEvents.SchoolID = 0 OR dbo.CalendarEvents.SchoolID IS NULL";
                        command.Parameters.Add(new SqlParameter("@isPrivate", jsonObj.jsonObj.getBool(data, "IsPrivate", false)));
                        command.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(data, "StudentID", 0)));
                    }
                    else
                    {
                        // Without a role flag there is no filter or parameter, so all events of
                        // all schools are returned.
                        strSQL = @"SELECT Schools.Name SchoolName,CalendarEvents.SchoolID,CalendarEvents.ID,StartDate,EndDate,Title,Notes,StartDate,EndDate, Location,
                        StartTime,EndTime,IsPrivate
                        FROM  dbo.CalendarEvents 
                        left outer join Schools on CalendarEvents.SchoolID = Schools.ID ";
                    }
                    command.Connection = conn;
                    command.CommandText = strSQL;

                    // Colours are handed out by position in the result: the first event gets
                    // "#000000", the second "#333333", and so on through the sixth.
                    List<string> colors = new List<string>() { "#000000", "#333333", "#666666", "#999999", "#CCCCCC", "#FFFFFF" };
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        dataCur = new Dictionary<string, object>();
                        dataCur["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        dataCur["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                        dataCur["Notes"] = jsonObj.jsonObj.getString(reader, "Notes", "");
                        dataCur["Location"] = jsonObj.jsonObj.getString(reader, "Location", "");
                        // Dates are formatted straight from the reader values as day/month/year,
                        // for example 05/03/2024 becomes "05/03/2024"; a NULL column gives an
                        // empty string.
                        dataCur["StartDate"] = String.Format("{0:dd/MM/yyyy}", reader["StartDate"]);
                        dataCur["EndDate"] = String.Format("{0:dd/MM/yyyy}", reader["EndDate"]);
                        dataCur["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        dataCur["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");

                        dataCur["StartTime"] = jsonObj.jsonObj.getString(reader, "StartTime", "");
                        dataCur["EndTime"] = jsonObj.jsonObj.getString(reader, "EndTime", "");
                        dataCur["IsPrivate"] = (jsonObj.jsonObj.getBool(reader, "IsPrivate", false) ? 1 : 0);

                        // The Start and End values take the column text through
                        // Utils.getActualDate and Utils.toJSDate and wrap it in the "/Date(...)/"
                        // form used by ASP.NET JSON dates.
                        dataCur["Start"] = "/Date(" + Utils.toJSDate(Utils.getActualDate(jsonObj.jsonObj.getString(reader, "StartDate", ""))) + ")/";
                        dataCur["End"] = "/Date(" + Utils.toJSDate(Utils.getActualDate(jsonObj.jsonObj.getString(reader, "EndDate", ""))) + ")/";
                        try
                        {
                            // From the seventh event on, the index passes the end of the colour
                            // list. The exception is swallowed, so those events simply have no
                            // Color key.
                            dataCur["Color"] = colors[resList.Count];
                        }
                        catch (Exception e1)
                        {
                        }
                        resList.Add(dataCur);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = resList;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, reader);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Inserts or updates a calendar event through the web_Save_CalendarEvents stored procedure
        /// and returns the code the procedure selects. Codes of 1 or more count as success, and
        /// anything lower is returned as the error number.
        /// </summary>
        public Stream web_saveCalendarEvents(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlCommand command = null;

            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The procedure decides whether to insert or update, presumably from @ID; this
                    // method adds no logic of its own beyond mapping arguments.
                    command = new SqlCommand("web_Save_CalendarEvents", conn);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "ID", 0)));
                    command.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(data, "Title", "")));
                    command.Parameters.Add(new SqlParameter("@Location", jsonObj.jsonObj.getString(data, "Location", "")));
                    command.Parameters.Add(new SqlParameter("@StartDate", Utils.getSQLDate(jsonObj.jsonObj.getString(data, "StartDate", ""))));
                    command.Parameters.Add(new SqlParameter("@EndDate", Utils.getSQLDate(jsonObj.jsonObj.getString(data, "EndDate", ""))));
                    command.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(data, "Notes", "")));
                    command.Parameters.Add(new SqlParameter("@IsPrivate", jsonObj.jsonObj.getInt(data, "IsPrivate", 0)));
                    command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID", 0)));
                    command.Parameters.Add(new SqlParameter("@StartTime", jsonObj.jsonObj.getString(data, "StartTime", "")));
                    command.Parameters.Add(new SqlParameter("@EndTime", jsonObj.jsonObj.getString(data, "EndTime", "")));
                    // The event-type and user-type detail and deletion lists are passed as plain
                    // strings, with their format defined by the stored procedure.
                    command.Parameters.Add(new SqlParameter("@EventTypesDetails", jsonObj.jsonObj.getString(data, "StrEventTypesDetails", "")));
                    command.Parameters.Add(new SqlParameter("@DeletedEventTypes", jsonObj.jsonObj.getString(data, "DeletedEventTypes", "")));
                    command.Parameters.Add(new SqlParameter("@UserTypesDetails", jsonObj.jsonObj.getString(data, "StrUserTypesDetails", "")));
                    command.Parameters.Add(new SqlParameter("@DeletedUserTypes", jsonObj.jsonObj.getString(data, "DeletedUserTypes", "")));
                    // The acting user comes from Utils.getCurrentUser rather than from the request
                    // arguments.
                    command.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // AllowTimeClash defaults to false and is passed for the procedure to decide
                    // how overlapping events are handled.
                    command.Parameters.Add(new SqlParameter("@AllowTimeClash", jsonObj.jsonObj.getBool(data, "AllowTimeClash", false)));
                    // CurrentComputer is the server's machine name, not the client's.
                    command.Parameters.Add(new SqlParameter("@CurrentComputer", Environment.MachineName));

                    // The first column of the first row must parse as an int. A null or
                    // non-numeric scalar throws and ends in the catch below with code
                    // 1-shr-001002.
                    int resultCode = int.Parse(command.ExecuteScalar().ToString());
                    // For example, a result of 0 or -2 becomes an error response with that number,
                    // and a result of 57 is returned as the Result.
                    if (resultCode < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = resultCode;
                        res.Result = "Could not save calendar event";
                    }
                    else
                    {
                        res.Result = resultCode;
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, null);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Deletes a calendar event through the web_Delete_CalendarEvents stored procedure, using
        /// the same result-code convention as the save operation: a code below 1 is an error.
        /// </summary>
        public Stream web_deleteCalendarEvents(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            SqlConnection conn = null;
            SqlCommand command = null;

            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    command = new SqlCommand("web_Delete_CalendarEvents", conn);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "ID", 0)));
                    // Here the acting user is read from the request's CurrentUser argument,
                    // defaulting to an empty string, whereas the save operation uses
                    // Utils.getCurrentUser.
                    command.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(data, "CurrentUser", "")));
                    command.Parameters.Add(new SqlParameter("@CurrentComputer", Environment.MachineName));

                    // A null or non-numeric scalar throws and is reported with code 1-shr-001003.
                    // A code below 1 is returned as the error number with a fixed message.
                    int resultCode = int.Parse(command.ExecuteScalar().ToString());
                    if (resultCode < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = resultCode;
                        res.Result = "Could not delete calendar event";
                    }
                    else
                    {
                        res.Result = resultCode;
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, command, null);
            }
            return Utils.json(res);
        }

    }
}
