using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    /// <summary>
    /// The shared helpers of the REST services: request parsing and JSON replies, connections from
    /// config, error filling, paths and logs under the web application's root, dates in the app's
    /// (dd/MM/yyyy) and SQL's (MM/dd/yyyy) forms, and the outgoing SMS and e-mail.
    /// </summary>
    public static partial class Utils
    {
        private static string CONN_MAIN = Environment.MachineName;
        private const string APP_DATE = "dd/MM/yyyy", SQL_DATE = "MM/dd/yyyy";
        private static readonly string[] APP_FORMATS = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy hh:mm tt", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };
        private static readonly DateTime NULL_DATE = new DateTime(1900, 1, 1);
        private static readonly Random random = new Random();

        #region Requests, replies and errors

        private static JavaScriptSerializer serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>The reply of a REST operation: the JSON of obj, sent as application/json.</summary>
        public static Stream json(object obj)
        {
            if (WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            }
            return new MemoryStream(Encoding.UTF8.GetBytes(serializer().Serialize(obj)));
        }

        /// <summary>A JSON object as a dictionary: nested objects are dictionaries, arrays ArrayLists.</summary>
        public static Dictionary<string, object> parseObject(string json)
        {
            return serializer().Deserialize<Dictionary<string, object>>(json);
        }

        public static List<object> parseObjectList(string json)
        {
            return parseObjectList<object>(json);
        }

        public static List<T> parseObjectList<T>(string json)
        {
            return serializer().Deserialize<List<T>>(json);
        }

        /// <summary>"a,b;c,d" split by (',', ';') gives [[a, b], [c, d]], each row a List of string.</summary>
        public static List<object> split(string str, char fieldSeparator, char rowSeparator)
        {
            List<object> rows = new List<object>();
            foreach (string row in str.Split(new[] { rowSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                rows.Add(row.Split(fieldSeparator).ToList());
            }
            return rows;
        }

        public static void handleException(Exception ex, string errorCode, Response response)
        {
            response.Error = true;
            if (response.ErrorNumber == 0)
            {
                response.ErrorNumber = 500;
            }
            response.Result = errorCode + " - " + ex.Message;
            writeToErrorLog(errorCode + " - " + ex.Message + Environment.NewLine + ex.StackTrace);
        }

        public static void handleException(Exception ex, Response response)
        {
            handleException(ex, "", response);
        }

        /// <summary>Fills the response of a request whose token is missing or expired.</summary>
        public static void handleSessionError(Response response)
        {
            response.Error = true;
            response.ErrorNumber = 401;
            response.Result = "Invalid or expired session";
        }

        public static string getConfiguration(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>A new, unopened connection built from the connection string of that name.</summary>
        public static SqlConnection getConnection(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("No connection string named " + name);
            }
            return new SqlConnection(settings.ConnectionString);
        }

        /// <summary>Closes what it is given (any may be null); never throws.</summary>
        public static void disposeSQL(SqlConnection conn, SqlCommand cmd, SqlDataReader read = null)
        {
            try { read?.Close(); } catch (Exception) { }
            try { cmd?.Dispose(); } catch (Exception) { }
            try { conn?.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// The AttachmentPath values that table holds for the row whose keyField is id: a save reads
        /// them before its procedure drops the attachments that the client lists as deleted, and
        /// deletes the files of those alone.
        /// </summary>
        public static HashSet<string> getAttachmentPaths(SqlConnection conn, string table, string keyField, int id)
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqlCommand cmd = new SqlCommand("SELECT AttachmentPath FROM " + table + " WHERE " + keyField + " = @ID", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@ID", id));
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        paths.Add(reader.getString("AttachmentPath", ""));
                    }
                }
            }
            return paths;
        }

        private static string getHeader(string name)
        {
            return WebOperationContext.Current?.IncomingRequest.Headers[name] ?? "";
        }

        /// <summary>The user ID of the request's token (header Authentication.AUTHORIZATION_KEY), "-1" when none.</summary>
        public static string getCurrentUser()
        {
            Authentication authentication = new Authentication(CONN_MAIN, "Users", "UserAuthentication");
            return Convert.ToString(authentication.GetUserByToken(getHeader(Authentication.AUTHORIZATION_KEY)));
        }

        /// <summary>The GarnevoUserType of the current user in Users (1 admin, 2 teacher, 3 both), 0 when none.</summary>
        public static int getCurrentGarnevoUserType()
        {
            int userType = 0;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                using (conn = getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT ISNULL(GarnevoUserType, 0) FROM Users WHERE ID = @ID", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", getCurrentUser()));
                    userType = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch (Exception ex)
            {
                writeToErrorLog("getCurrentGarnevoUserType - " + ex.Message);
            }
            finally
            {
                disposeSQL(conn, cmd);
            }
            return userType;
        }

        /// <summary>The device fields that the client sends as request headers of the same names.</summary>
        public static DeviceInfo getDeviceInfo()
        {
            DeviceInfo info = new DeviceInfo();
            info.OS = getHeader("OS");
            info.Browser = getHeader("Browser");
            info.DeviceType = getHeader("DeviceType");
            info.MobilePlatform = getHeader("MobilePlatform");
            info.DeviceModel = getHeader("DeviceModel");
            info.Resolution = getHeader("Resolution");
            info.OSPlatform = getHeader("OSPlatform");
            info.BrowserSource = getHeader("User-Agent");
            info.BrowserVersion = getHeader("BrowserVersion");
            info.Token = getHeader(Authentication.AUTHORIZATION_KEY);
            object endpoint = null;
            OperationContext.Current?.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out endpoint);
            info.IPAddress = (endpoint as RemoteEndpointMessageProperty)?.Address ?? "";
            return info;
        }

        /// <summary>Where a saved item comes from: the request's DeviceType header (web, mobile...).</summary>
        public static string getSourceType()
        {
            return getDeviceInfo().DeviceType;
        }

        #endregion

        #region Paths and logs

        /// <summary>
        /// The web application's root folder: the web host's app domain starts there, as
        /// PushNotifications' Resources path takes it. (Reading HostingEnvironment outside a web host
        /// makes Mono drop the process's own config file.)
        /// </summary>
        public static string getRootDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The physical path of path ("Uploads", "/Uploads/a.png", "~/tmp") under the web
        /// application's root, mapped through context when a caller has one.
        /// </summary>
        public static string getWCFPath(string path, HttpContext context = null)
        {
            if (context != null)
            {
                return context.Server.MapPath("~/" + path.TrimStart('~', '/', '\\'));
            }
            path = path.Replace('\\', '/').TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(getRootDirectory(), path);
        }

        /// <summary>
        /// Whether a file name or extension is one that the web host runs as server code, once
        /// Windows drops a trailing dot or space and a ":stream" suffix: an upload is never saved so.
        /// </summary>
        public static bool isServerScript(string fileName)
        {
            string name = fileName.Split(':')[0].TrimEnd('.', ' ');
            int dot = name.LastIndexOf('.');
            return dot >= 0 && Array.IndexOf(new[] { ".asp", ".asa", ".aspx", ".asax", ".ascx", ".ashx", ".asmx", ".axd", ".cdx", ".cer", ".config",
                ".cshtml", ".vbhtml", ".master", ".rem", ".soap", ".svc", ".xamlx", ".shtml", ".shtm", ".stm" }, name.Substring(dot).ToLowerInvariant()) >= 0;
        }

        private static void writeToLog(string fileName, string message, HttpContext context)
        {
            try
            {
                string logPath = getWCFPath("App_Data/" + fileName, context);
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>Appends a line to App_Data/ErrorLog.txt under the web root; never throws.</summary>
        public static void writeToErrorLog(string message, HttpContext context = null)
        {
            writeToLog("ErrorLog.txt", message, context);
        }

        public static void writeToNotificationLog(string message, HttpContext context = null)
        {
            writeToLog("NotificationLog.txt", message, context);
        }

        #endregion

        #region Dates

        private static bool parseAppDate(string date, out DateTime result)
        {
            return DateTime.TryParseExact((date ?? "").Trim(), APP_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        /// <summary>Whether str is a date as the app writes it (dd/MM/yyyy or yyyy-MM-dd, with or without time).</summary>
        public static bool isDate(string str)
        {
            DateTime date;
            return parseAppDate(str, out date);
        }

        /// <summary>
        /// A date as text: a database value's text (current culture) or an app date; 01/01/1900,
        /// the empty date, when it is neither.
        /// </summary>
        public static DateTime getActualDate(string date)
        {
            DateTime result;
            if (DateTime.TryParse(date, out result) || parseAppDate(date, out result))
            {
                return result;
            }
            return NULL_DATE;
        }

        /// <summary>A date as SQL text gives it (yyyy-MM-dd first), otherwise as getActualDate reads it.</summary>
        public static DateTime getActualSQLDate(string date)
        {
            DateTime result;
            if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return getActualDate(date);
        }

        private static DateTime getClientDate(string date)
        {
            DateTime result;
            return parseAppDate(date, out result) ? result : getActualDate(date);
        }

        /// <summary>An app date (dd/MM/yyyy) as SQL takes it: MM/dd/yyyy, "01/01/1900" when empty.</summary>
        public static string getSQLDate(string date)
        {
            return getClientDate(date).ToString(SQL_DATE, CultureInfo.InvariantCulture);
        }

        /// <summary>A date and time for SQL (MM/dd/yyyy HH:mm:ss); an empty date means now.</summary>
        public static string getSQLDateTime(string date = "")
        {
            DateTime value = string.IsNullOrEmpty(date) ? DateTime.Now : getActualDate(date);
            return value.ToString(SQL_DATE + " HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>A database date as the app shows it: dd/MM/yyyy, "01/01/1900" when empty.</summary>
        public static string getAppDate(string date)
        {
            return getActualDate(date).ToString(APP_DATE, CultureInfo.InvariantCulture);
        }

        /// <summary>A date and time as the app shows it (dd/MM/yyyy HH:mm:ss); an empty date means now.</summary>
        public static string getAppDateTime(string date)
        {
            return getAppDateTime(string.IsNullOrEmpty(date) ? DateTime.Now : getActualDate(date));
        }

        public static string getAppDateTime(DateTime date)
        {
            return date.ToString(APP_DATE + " HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>The n of "/Date(n)/": milliseconds from 1970-01-01 to the date's wall-clock time.</summary>
        public static long toJSDate(DateTime date)
        {
            return (long)(date - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>Like toJSDate, for a local time converted to UTC first.</summary>
        public static long toJSDate2(DateTime date)
        {
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>Now as yyyyMMddHHmmssffff, for unique file names.</summary>
        public static string getTimeStamp()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssffff");
        }

        #endregion

        #region Values

        /// <summary>"1", "true" and "yes" in any case are true.</summary>
        public static bool getBool(string str)
        {
            str = (str ?? "").Trim().ToLower();
            return str == "1" || str == "true" || str == "yes";
        }

        /// <summary>A string of that many random digits.</summary>
        public static string getRandomNumber(int length)
        {
            StringBuilder sb = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < length; i++) sb.Append(random.Next(10));
            }
            return sb.ToString();
        }

        /// <summary>A string of that many random letters and digits.</summary>
        public static string getRandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            StringBuilder sb = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < length; i++) sb.Append(chars[random.Next(chars.Length)]);
            }
            return sb.ToString();
        }

        /// <summary>str cut to at most length characters.</summary>
        public static string LimitString(string str, int length)
        {
            return str == null || str.Length <= length ? str : str.Substring(0, length);
        }

        #endregion

        #region jsonObj's readers, for the files that call them by bare name (using static Utils)

        public static object getValue(Dictionary<string, object> dict, string key, object defaultValue = null) { return dict.getValue(key, defaultValue); }
        public static string getString(Dictionary<string, object> dict, string key, string defaultValue = "") { return dict.getString(key, defaultValue); }
        public static string getString(NameValueCollection dict, string key, string defaultValue = "") { return dict.getString(key, defaultValue); }
        public static string getString(SqlDataReader reader, string key, string defaultValue = "") { return reader.getString(key, defaultValue); }
        public static int getInt(Dictionary<string, object> dict, string key, int defaultValue = 0) { return dict.getInt(key, defaultValue); }
        public static int getInt(SqlDataReader reader, string key, int defaultValue = 0) { return reader.getInt(key, defaultValue); }
        public static float getFloat(Dictionary<string, object> dict, string key, float defaultValue = 0) { return dict.getFloat(key, defaultValue); }
        public static float getFloat(SqlDataReader reader, string key, float defaultValue = 0) { return reader.getFloat(key, defaultValue); }
        public static bool getBool(Dictionary<string, object> dict, string key, bool defaultValue = false) { return dict.getBool(key, defaultValue); }
        public static bool getBool(SqlDataReader reader, string key, bool defaultValue = false) { return reader.getBool(key, defaultValue); }

        #endregion

        #region Images

        /// <summary>Shrinks the image at path in place so that neither side exceeds maxSize; false when it is no image.</summary>
        public static bool ResizeFile(string path, int maxSize)
        {
            try
            {
                Image resized;
                ImageFormat format;
                using (Image image = Image.FromFile(path))
                {
                    format = image.RawFormat;
                    if (image.Width <= maxSize && image.Height <= maxSize)
                    {
                        return true;
                    }
                    resized = resizeImage(image, maxSize);
                }
                using (resized)
                {
                    resized.Save(path, format);
                }
                return true;
            }
            catch (Exception ex)
            {
                writeToErrorLog("ResizeFile " + path + " - " + ex.Message);
                return false;
            }
        }

        private static Image resizeImage(Image image, int maxSize)
        {
            double scale = Math.Min(1.0, Math.Min((double)maxSize / image.Width, (double)maxSize / image.Height));
            return new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
        }

        /// <summary>
        /// Saves a base64 image (a data URL or bare base64) to path and, when thumbnailPath is not
        /// empty, a copy of at most 200 pixels a side there; false when the data is no image.
        /// </summary>
        public static bool SaveByteArrayAsImage(string path, string thumbnailPath, string base64)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(base64.Substring(base64.IndexOf(',') + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
                if (!string.IsNullOrEmpty(thumbnailPath))
                {
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image image = Image.FromStream(ms))
                    using (Image thumbnail = resizeImage(image, 200))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(thumbnailPath));
                        thumbnail.Save(thumbnailPath, image.RawFormat);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                writeToErrorLog("SaveByteArrayAsImage " + path + " - " + ex.Message);
                return false;
            }
        }

        #endregion

        #region SMS and e-mail

        private static string post(string url, NameValueCollection values)
        {
            using (WebClient client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(url, values));
            }
        }

        /// <summary>Sends an SMS through the gateway at appSettings sms_url; false when the gateway fails.</summary>
        public static bool sendSMS(string sender, string username, string password, string to, string text)
        {
            try
            {
                post(getConfiguration("sms_url"), new NameValueCollection {
                    { "sender", sender }, { "username", username }, { "password", password }, { "to", to }, { "text", text } });
                return true;
            }
            catch (Exception ex)
            {
                writeToErrorLog("sendSMS " + to + " - " + ex.Message);
                return false;
            }
        }

        /// <summary>Sends an SMS through the NGT gateway at appSettings ngt_sms_url.</summary>
        public static bool sendSMS_NGT(string from, string username, string password, string to, string text)
        {
            try
            {
                post(getConfiguration("ngt_sms_url"), new NameValueCollection {
                    { "from", from }, { "username", username }, { "password", password }, { "to", to }, { "text", text } });
                return true;
            }
            catch (Exception ex)
            {
                writeToErrorLog("sendSMS_NGT " + to + " - " + ex.Message);
                return false;
            }
        }

        private static void send(string from, string to, string subject, string body, List<object> attachments, bool isHtml, NetworkCredential credential)
        {
            using (MailMessage message = new MailMessage(from, to, subject, body))
            using (SmtpClient client = new SmtpClient(getConfiguration("smtp_host"), int.Parse(getConfiguration("smtp_port"))))
            {
                message.IsBodyHtml = isHtml;
                foreach (object attachment in attachments ?? new List<object>())
                {
                    message.Attachments.Add(new Attachment(attachment.ToString()));
                }
                client.EnableSsl = getBool(getConfiguration("smtp_ssl"));
                if (credential != null)
                {
                    client.Credentials = credential;
                }
                client.Send(message);
            }
        }

        /// <summary>
        /// Sends an e-mail through the SMTP server of appSettings smtp_host/smtp_port, signed in as
        /// smtp_username when set; an empty from means email_from. attachments are file paths.
        /// </summary>
        public static void sendEmail(string from, string to, string subject, string body, List<object> attachments, bool isHtml)
        {
            string username = getConfiguration("smtp_username");
            send(string.IsNullOrEmpty(from) ? getConfiguration("email_from") : from, to, subject, body, attachments, isHtml,
                string.IsNullOrEmpty(username) ? null : new NetworkCredential(username, getConfiguration("smtp_password")));
        }

        /// <summary>Sends an e-mail from the given mail account, signed in with its password.</summary>
        public static void sendEmailWithAccount(string username, string password, string to, string subject, string body, List<object> attachments, bool isHtml)
        {
            send(username, to, subject, body, attachments, isHtml, new NetworkCredential(username, password));
        }

        #endregion

        #region Users' messages

        /// <summary>The comma-separated student IDs of a record of that type ("A": a StudentAssignments row).</summary>
        public static string getStudentUserIDs(int id, string type)
        {
            List<string> ids = new List<string>();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                if (type == "A")
                {
                    using (conn = getConnection(CONN_MAIN))
                    {
                        conn.Open();
                        cmd = new SqlCommand("SELECT StudentID FROM StudentAssignments WHERE ID = @ID", conn);
                        cmd.Parameters.Add(new SqlParameter("@ID", id));
                        reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            ids.Add(reader["StudentID"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeToErrorLog("getStudentUserIDs - " + ex.Message);
            }
            finally
            {
                disposeSQL(conn, cmd, reader);
            }
            return string.Join(",", ids);
        }

        /// <summary>A JSON object of strings as a dictionary; empty for empty text.</summary>
        public static Dictionary<string, string> getCustomData(string customData)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(customData))
            {
                foreach (KeyValuePair<string, object> pair in parseObject(customData))
                {
                    data[pair.Key] = Convert.ToString(pair.Value);
                }
            }
            return data;
        }

        /// <summary>Saves a users' message to Notifications (through web_Save_Notification); false when it fails.</summary>
        public static bool saveUsersMessage(string title, string description, string imageURL, string webURL, string applicationURL,
            string priority, string trackID, string trackType, string notificationCustomData, Dictionary<string, string> customData)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                using (conn = getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_Notification", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@Message", title));
                    cmd.Parameters.Add(new SqlParameter("@Description", description));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", description));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", imageURL));
                    cmd.Parameters.Add(new SqlParameter("@isPrivate", 1));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", ""));
                    return int.Parse(cmd.ExecuteScalar().ToString()) > 0;
                }
            }
            catch (Exception ex)
            {
                writeToErrorLog("saveUsersMessage - " + ex.Message);
                return false;
            }
            finally
            {
                disposeSQL(conn, cmd);
            }
        }

        #endregion
    }
}
