/*
 * Serves a per-call WCF web endpoint whose public methods return JSON streams built from SQL
 * Server queries about users, their section rights and session validity. Private helpers write
 * activity log rows and reshape query rows into chart payloads. Each public method builds a
 * Response and asks the shared Authentication object to validate the caller, returning the session
 * error at once on failure. Otherwise it opens a connection, fills res.Result, reports exceptions
 * through Utils.handleException with its own code, and releases SQL objects in finally. Rights
 * flow from getUserInfo to getUserRights to getRights, which expands a rights string into named
 * flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel.Activation;
using System.Web;
using VBSecurity;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public partial class GreetingService : IGreetingService
    {
        VBEncryption encryption = new VBEncryption();
        /// <summary>
        /// Assigned in the constructor. Because InstanceContextMode is PerCall, each request gets a
        /// new service instance and so its own Authentication object, and nothing in this field
        /// carries over between calls.
        /// </summary>
        Authentication authentication = null;


        /// <summary>
        /// Runs for every request because of the PerCall instance mode, so the TLS setting, the
        /// Authentication object and the push-notification lookup below are redone on each call.
        /// ServicePointManager.SecurityProtocol is process-wide, so this assignment also affects
        /// outgoing connections made by other code in the same AppDomain.
        /// </summary>
        public GreetingService()
        {
            /* Set the minimum protocol support for secure communications in every new request to the service */
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            authentication = new Authentication(CONN_MAIN, "Users", "UserAuthentication");

            //Initializes push notifications connection for the device of type 'default'
            //This is a singleton controller that controls whether the connection of type 'default' exists or not. If not, create one.
            PushNotifications.GetInstance("default");
        }

        //Required for POST requests
        public void HANDLE_OPTIONS_REQUEST()
        {
            // Answers a CORS preflight by allowing any request header, then flushes so the headers
            // go to the client at this point. HttpContext.Current is available only when ASP.NET
            // compatibility is enabled in the host configuration, which the class attribute allows
            // but does not force.
            HttpContext.Current.Response.Headers.Add("Access-Control-Allow-Headers", "*");
            HttpContext.Current.Response.Flush();
        }





        /// <summary>
        /// Has the same shape as the public endpoints: authenticate, open a connection scope, map
        /// exceptions to an error code and dispose in finally. The using block runs no statements,
        /// so an authenticated call gets back the Response as created.
        /// </summary>
        public Stream templateFunction()
        {
            Response res = new Response();

            //authentication
            if (!authentication.AuthenticateUser(""))
            {
                // A failed check ends the call here, before any database work, with
                // handleSessionError filling res.
                Utils.handleSessionError(res);
                return Utils.json(res);
            }



            // Declared outside the try so that finally can pass them to disposeSQL. They stay null
            // if a failure occurs before they are assigned.
            SqlConnection mySQLConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gen-005001", res);
            }
            finally
            {
                // Runs on success and on failure, so the SQL objects are released even after
                // handleException has recorded an error into res.
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }

            return Utils.json(res);
        }




        /// <summary>
        /// Inserts one LogFile row that records an action together with details of the calling
        /// device. A database failure while writing is sent to the error log and not rethrown, so
        /// the caller continues.
        /// </summary>
        private void writeLogFile(string TransType, string FileType, string Note, string Username, string ComputerName)
        {
            // Collected before the try block, so an exception from getDeviceInfo reaches the
            // caller instead of the error log.
            DeviceInfo deviceInfo = Utils.getDeviceInfo();

            SqlConnection mySQLConnection = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                    mySQLConnection.Open();
                    cmd = new SqlCommand();
                    // Every value travels as a SqlParameter, so text from the caller or from the
                    // device, such as notes or browser strings, is never spliced into the SQL.
                    // Parameters are matched by name, so the order of the Add calls need not
                    // follow the column list.
                    string insertSQL = @"INSERT INTO LogFile(userName, computerName, transDate, transType, fileType, note, OS, Browser, DeviceModel, DeviceType, MobilePlatform, Resolution, OSPlatform, BrowserSource,BrowserVersion, IPAddress, Token)
                                     VALUES(@Username, @ComputerName, @TransDate, @TransType, @FileType, @Note, @OS, @Browser, @DeviceModel, @DeviceType, @MobilePlatform, @Resolution,@OSPlatform, @BrowserSource,@BrowserVersion, @IPAddress, @Token)";
                    cmd.Parameters.Add(new SqlParameter("@Username", Username));
                    cmd.Parameters.Add(new SqlParameter("@ComputerName", ComputerName));
                    cmd.Parameters.Add(new SqlParameter("@TransDate", Utils.getSQLDateTime("")));
                    cmd.Parameters.Add(new SqlParameter("@TransType", TransType));
                    cmd.Parameters.Add(new SqlParameter("@FileType", FileType));
                    cmd.Parameters.Add(new SqlParameter("@Note", Note));
                    cmd.Parameters.Add(new SqlParameter("@Browser", deviceInfo.Browser));
                    cmd.Parameters.Add(new SqlParameter("@OS", deviceInfo.OS));
                    cmd.Parameters.Add(new SqlParameter("@DeviceModel", deviceInfo.DeviceModel));
                    cmd.Parameters.Add(new SqlParameter("@DeviceType", deviceInfo.DeviceType));
                    cmd.Parameters.Add(new SqlParameter("@MobilePlatform", deviceInfo.MobilePlatform));
                    cmd.Parameters.Add(new SqlParameter("@Resolution", deviceInfo.Resolution));
                    cmd.Parameters.Add(new SqlParameter("@OSPlatform", deviceInfo.OSPlatform));
                    cmd.Parameters.Add(new SqlParameter("@BrowserSource", deviceInfo.BrowserSource));
                    cmd.Parameters.Add(new SqlParameter("@BrowserVersion", deviceInfo.BrowserVersion));
                    cmd.Parameters.Add(new SqlParameter("@IPAddress", deviceInfo.IPAddress));
                    cmd.Parameters.Add(new SqlParameter("@Token", deviceInfo.Token));
                    cmd.Connection = mySQLConnection;
                    cmd.CommandText = insertSQL;
                    cmd.ExecuteNonQuery();
                    mySQLConnection.Close();

                }
            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog("Error while writing log: " + ex.Message, null);
            }
            finally
            {
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }
        }

        /// <summary>
        /// Consumes every remaining row of reader and reshapes it into the structure a given chart
        /// library expects, returning chartData plus chartHeaders, the x-axis labels in row order.
        /// outputFields names the columns that become series or values. xAxis names the label
        /// column, and an empty xAxis gives labels 1, 2, 3. A non-empty labelFormat reformats the
        /// label as a date, keeping the raw text if parsing fails. Empty cells become "0". The
        /// reader is read but not closed.
        /// </summary>
        private Dictionary<string, object> getChartData(SqlDataReader reader, string chartType, ArrayList outputFields, string xAxis, string labelFormat, bool multiColor = false)
        {
            /// Javascript charts usually use a 2-dimensional array and accepts all strings, kendo charts use an object array and accepts Boolean, Integer and String and require the object to contain keys matching the chart configs
            List<object> outputArray = new List<object>();
            Dictionary<string, object> response = new Dictionary<string, object>();

            List<string> chartHeaders = new List<string>();

            string field = "";
            string xField = "";
            // Counts processed rows. Only the pie/donut branch and the default branch advance it,
            // and there it offsets the color index so that consecutive rows get different theme
            // colors.
            int rowIndex = 0;

            // ToLower makes the match case-insensitive. A null chartType throws before any row is
            // read.
            switch (chartType.ToLower())
            {
                // Creates one list per output field. Each row appends an [x, value] pair to every
                // list, with the value parsed by float.Parse, so a non-numeric cell throws out of
                // this method.
                case "flot":
                    for (var i = 0; i < outputFields.Count; i++)
                    {
                        outputArray.Add(new List<object>());
                    }

                    while (reader.Read())
                    {
                        if (xAxis != "")
                        {
                            if (labelFormat != "")
                            {
                                try{
                                    DateTime formattedDateTime = DateTime.Parse(reader[xAxis].ToString());
                                    xField = formattedDateTime.ToString(labelFormat);
                                }catch(Exception e){
                                    xField = reader[xAxis].ToString(); 
                                }

                            }
                            else
                            {
                                xField = reader[xAxis].ToString();
                            }
                        }
                        else
                        {
                            // With no x-axis column, the label is this row's 1-based position,
                            // taken from the length of the first series before this row is added.
                            // outputFields must not be empty here, or outputArray[0] throws.
                            int count = ((List<object>)outputArray[0]).Count + 1;
                            xField = count.ToString();
                        }
                        // An empty label, for example from a NULL x-axis cell, becomes "0".
                        xField = xField == "" ? "0" : xField;
                        chartHeaders.Add(xField);
                        for (var i = 0; i < outputArray.Count; i++)
                        {
                            List<object> tempArr = new List<object>();
                            field = reader[outputFields[i].ToString()].ToString();
                            field = field == "" ? "0" : field;
                            int number = 0;
                            //Check whether xField is a number or not
                            if (!int.TryParse(xField, out number))
                            {
                                // Flot pairs need a numeric x, so a label that is not an integer
                                // is replaced by the row position, while chartHeaders keeps the
                                // original text. Example: on row one, label "Jan" becomes "1"
                                // because series 0 is still empty; series 1 then sees "1", which
                                // parses, so both series use x = 1. On row two the label becomes
                                // "2".
                                int count = ((List<object>)outputArray[0]).Count + 1;
                                xField = count.ToString();
                            }
                            tempArr.Add(xField);
                            // float.Parse follows the server's current culture, so the decimal
                            // separator in the data must match that culture.
                            tempArr.Add(float.Parse(field));

                            ((List<object>)outputArray[i]).Add(tempArr);
                        }
                    }
                    response["chartData"] = outputArray;
                    break;
                // Each output field gets a list of {category, value, color} objects, one per row,
                // and value stays a string. The color index rowIndex + i shifts by row: with two
                // fields, row 0 uses colors 0 and 1 and row 1 uses colors 1 and 2. The theme
                // number comes from the ChartTheme system parameter and defaults to 0.
                case "kendopie":
                case "kendopiechart":
                case "kendodonut":
                case "kendodonutchart":
                    for (var i = 0; i < outputFields.Count; i++)
                    {
                        outputArray.Add(new List<object>());
                    }
                    while (reader.Read())
                    {
                        if (xAxis != "")
                        {
                            if (labelFormat != "")
                            {
                                try
                                {
                                    DateTime formattedDateTime = DateTime.Parse(reader[xAxis].ToString());
                                    xField = formattedDateTime.ToString(labelFormat);
                                }
                                catch (Exception e)
                                {
                                    xField = reader[xAxis].ToString();
                                }

                            }
                            else
                            {
                                xField = reader[xAxis].ToString();
                            }
                        }
                        else
                        {
                            int count = ((List<object>)outputArray[0]).Count + 1;
                            xField = count.ToString();
                        }
                        xField = xField == "" ? "0" : xField;
                        chartHeaders.Add(xField);
                        for (var i = 0; i < outputArray.Count; i++)
                        {
                            field = reader[outputFields[i].ToString()].ToString();
                            field = field == "" ? "0" : field;

                            Dictionary<string, object> valuesObj = new Dictionary<string, object>();
                            valuesObj["category"] = xField;

                            valuesObj["value"] = field;
                            valuesObj["color"] = new ChartThemeManager().getColor(rowIndex + i, WCF.Service.jsonObj.jsonObj.getInt(SystemParameters.GetInstance().GetSystemParameters(), "ChartTheme", 0));
                            ((List<object>)outputArray[i]).Add(valuesObj);
                        }
                        rowIndex++;
                    }
                    response["chartData"] = outputArray;
                    break;
                // Produces one series object {name, color, data} per output field. name is the
                // column name, color depends only on the series index, and data receives one value
                // per row, so every series stays aligned with chartHeaders. Values are kept as
                // strings.
                case "kendobar":
                case "kendobarchart":
                case "kendoarea":
                case "kendoareachart":
                case "kendoline":
                case "kendolinechart":
                case "kendoradar":
                case "kendoradarchart":
                    for (var i = 0; i < outputFields.Count; i++)
                    {
                        outputArray.Add(new Dictionary<string, object>());
                    }
                    while (reader.Read())
                    {
                        if (xAxis != "")
                        {
                            if (labelFormat != "")
                            {
                                try
                                {
                                    DateTime formattedDateTime = DateTime.Parse(reader[xAxis].ToString());
                                    xField = formattedDateTime.ToString(labelFormat);
                                }
                                catch (Exception e)
                                {
                                    xField = reader[xAxis].ToString();
                                }

                            }
                            else
                            {
                                xField = reader[xAxis].ToString();
                            }
                        }
                        else
                        {
                            // The row position comes from chartHeaders here because outputArray
                            // holds series dictionaries, and their Count is a number of keys, not
                            // a number of rows.
                            int count = chartHeaders.Count + 1;
                            xField = count.ToString();
                        }
                        xField = xField == "" ? "0" : xField;
                        chartHeaders.Add(xField);
                        for (var i = 0; i < outputFields.Count; i++)
                        {
                            Dictionary<string, object> series = (Dictionary<string, object>)outputArray[i];
                            series["name"] = outputFields[i].ToString();
                            series["color"] = new ChartThemeManager().getColor(i, WCF.Service.jsonObj.jsonObj.getInt(SystemParameters.GetInstance().GetSystemParameters(), "ChartTheme", 0));
                            // data is created on the first row only. name and color are reassigned
                            // with the same values on every row.
                            if (!series.ContainsKey("data"))
                            {
                                series["data"] = new List<object>();
                            }
                            field = reader[outputFields[i].ToString()].ToString();
                            field = field == "" ? "0" : field;

                            List<object> seriesData = (List<object>)series["data"];
                            // With multiColor, each point becomes {value, colorValue}, and its
                            // color comes from its position in the series, so the first, second
                            // and third points of a series get theme colors 0, 1 and 2.
                            if (multiColor)
                            {
                                seriesData.Add(new Dictionary<string, object>() { { "value", field }, { "colorValue", new ChartThemeManager().getColor(seriesData.Count, WCF.Service.jsonObj.jsonObj.getInt(SystemParameters.GetInstance().GetSystemParameters(), "ChartTheme", 0)) } });
                            }
                            else
                            {
                                seriesData.Add(field);
                            }
                        }


                    }
                    response["chartData"] = outputArray;
                    break;
                case "kendopolararea":
                case "kendopolarareachart":
                    break;
                // Builds one {Title, Value} object per row, with Title the x label and no date
                // formatting. Every output field writes to the same two keys, so with several
                // fields the object holds the last field's value. The fallback label counts the
                // objects already added, giving 1, 2, 3.
                case "kendofunnel":
                case "kendofunnelchart":
                    while (reader.Read())
                    {
                        Dictionary<string, object> funnelObj = new Dictionary<string, object>();
                        if (xAxis != "")
                        {
                            xField = reader[xAxis].ToString();
                        }
                        else
                        {
                            int count = outputArray.Count + 1;
                            xField = count.ToString();
                        }
                        xField = xField == "" ? "0" : xField;
                        chartHeaders.Add(xField);
                        for (var i = 0; i < outputFields.Count; i++)
                        {
                            funnelObj["Title"] = xField;
                            field = reader[outputFields[i].ToString()].ToString();
                            funnelObj["Value"] = float.Parse(field == "" ? "0" : field);
                        }
                        outputArray.Add(funnelObj);
                    }
                    response["chartData"] = outputArray;
                    break;
                // Each row becomes one flat object keyed by the output field names. Example:
                // fields [Quarter, Sales] with xAxis Quarter, no format and a row ("Q1", "12.5")
                // yield {Quarter: "Q1", Sales: 12.5}.
                case "amchart":
                    while (reader.Read())
                    {
                        if (xAxis != "")
                        {
                            if (labelFormat != "")
                            {
                                try
                                {
                                    DateTime formattedDateTime = DateTime.Parse(reader[xAxis].ToString());
                                    xField = formattedDateTime.ToString(labelFormat);
                                }
                                catch (Exception e)
                                {
                                    xField = reader[xAxis].ToString();
                                }

                            }
                            else
                            {
                                xField = reader[xAxis].ToString();
                            }
                        }
                        else
                        {
                            int count = outputArray.Count + 1;
                            xField = count.ToString();
                        }
                        xField = xField == "" ? "0" : xField;
                        chartHeaders.Add(xField);
                        Dictionary<string, object> dataObj = new Dictionary<string, object>();

                        for (var i = 0; i < outputFields.Count; i++)
                        {
                            field = reader[outputFields[i].ToString()].ToString();
                            //Check whether field is a decimal number or not
                            float number = 0;
                            if (outputFields[i].ToString().ToLower() == xAxis.ToLower() && labelFormat != "")
                            { //check whether field ... is the x-axis and labelFormat is not empty. If not empty, parse to a datetime object and convert into an specific format
                                try
                                {
                                    dataObj[outputFields[i].ToString()] = DateTime.Parse(reader[xAxis].ToString()).ToString(labelFormat);
                                }
                                catch (Exception e)
                                {
                                    dataObj[outputFields[i].ToString()] = reader[xAxis].ToString();
                                }
                            }
                            else
                            {
                                // TryParse tests the cell first, so text such as a name is kept as
                                // a string instead of making float.Parse throw.
                                if (float.TryParse(field, out number))
                                {
                                    dataObj[outputFields[i].ToString()] = float.Parse(reader[outputFields[i].ToString()].ToString());
                                }
                                else
                                {
                                    dataObj[outputFields[i].ToString()] = reader[outputFields[i].ToString()].ToString();
                                }

                            }
                        }


                        outputArray.Add(dataObj);
                    }
                    response["chartData"] = outputArray;
                    response["chartHeaders"] = chartHeaders;
                    break;
                // Handles any other chartType. chartData holds one list of string values per
                // output field, and chartColors is a parallel list of colors indexed by rowIndex +
                // i, as in the pie branch.
                default:
                    List<object> chartColors = new List<object>();
                    for (var i = 0; i < outputFields.Count; i++)
                    {
                        outputArray.Add(new List<object>());
                        chartColors.Add(new List<object>());
                    }

                    while (reader.Read())
                    {
                        if (xAxis != "")
                        {
                            if (labelFormat != "")
                            {
                                try{
                                    DateTime formattedDateTime = DateTime.Parse(reader[xAxis].ToString());
                                    xField = formattedDateTime.ToString(labelFormat);
                                }catch(Exception e){
                                    xField = reader[xAxis].ToString(); 
                                }

                            }
                            else
                            {
                                xField = reader[xAxis].ToString();
                            }
                        }
                        else
                        {
                            int count = ((List<object>)outputArray[0]).Count + 1;
                            xField = count.ToString();
                        }
                        xField = xField == "" ? "0" : xField;
                        chartHeaders.Add(xField);
                        for (var i = 0; i < outputArray.Count; i++)
                        {
                            field = reader[outputFields[i].ToString()].ToString();

                            field = field == "" ? "0" : field;
                            ((List<object>)outputArray[i]).Add(field);
                            ((List<object>)chartColors[i]).Add(new ChartThemeManager().getColor(rowIndex + i, WCF.Service.jsonObj.jsonObj.getInt(SystemParameters.GetInstance().GetSystemParameters(), "ChartTheme", 0)));
                        }
                        rowIndex++;
                    }
                    response["chartData"] = outputArray;
                    response["chartColors"] = chartColors;
                    break;

            }
            // Set after the switch so that every branch returns the labels. The amchart branch has
            // already stored this same list.
            response["chartHeaders"] = chartHeaders;
            return response;
        }

        /// <summary>
        /// Maps each DBRights enum name, in declaration order, to the character at the same
        /// position of Rights converted by Utils.getBool. A position past the end of Rights throws
        /// inside the try, and that right is recorded as false. Example: with Rights "10", the
        /// first name gets getBool("1"), the second getBool("0") and every later name false. Rights
        /// must not be null, because ToCharArray runs outside the try.
        /// </summary>
        private Dictionary<string, object> getRights(string Rights)
        {
            Dictionary<string, object> rightsDict = new Dictionary<string, object>();
            char[] rightsList = Rights.ToCharArray();
            string[] arrNames = Enum.GetNames(typeof(DBRights));
            for (int i = 0; i < arrNames.Length; i++)
            {
                try
                {
                    rightsDict[arrNames[i]] = Utils.getBool(rightsList[i].ToString());
                }
                catch (Exception e)
                {
                    rightsDict[arrNames[i]] = false;
                }
            }
            return rightsDict;
        }

        /// <summary>
        /// Returns the display name and per-section rights of the given user or of the current
        /// user. With no UserID it resolves one from the session token in the request header, and
        /// it returns null when the header carries no token. A failure is caught and returns
        /// whatever was built so far, usually an empty dictionary, so callers must handle null,
        /// empty and filled results.
        /// </summary>
        private Dictionary<string, object> getUserInfo(string UserID = "")
        {
            Dictionary<string, object> response = new Dictionary<string, object>();
            SqlDataReader reader = null;
            SqlConnection mySQLConnection = null;
            SqlCommand cmd = null;
            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                    mySQLConnection.Open();
                    //Get UserID from the session if UserID is empty
                    if (String.IsNullOrEmpty(UserID))
                    {
                        String sessionToken = WCF.Service.jsonObj.jsonObj.getString(HttpContext.Current.Request.Headers, Authentication.AUTHORIZATION_KEY, "");
                        if (String.IsNullOrEmpty(sessionToken))
                        {
                            mySQLConnection.Close();
                            return null;
                        }

                        cmd = new SqlCommand(@"SELECT ISNULL(UserID, '') AS UserID FROM Auth_Users WHERE Token = @Token", mySQLConnection);
                        cmd.Parameters.Add(new SqlParameter("@Token", sessionToken));

                        // ExecuteScalar returns null when no user has this token. The ToString
                        // call then throws into the catch below, leaving response empty.
                        UserID = cmd.ExecuteScalar().ToString();
                    }
                    cmd = new SqlCommand(@"SELECT * FROM Users WHERE ID = @UserID", mySQLConnection);
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserID));
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        response["Name"] = WCF.Service.jsonObj.jsonObj.getString(reader, "FullName", "");
                        // getUserRights opens its own connection, so it can run while this reader
                        // still occupies the current one.
                        response["Rights"] = getUserRights(WCF.Service.jsonObj.jsonObj.getString(reader, "ID", ""));
                    }
                    reader.Close();
                    mySQLConnection.Close();
                }

            }
            catch (Exception e)
            {

            }
            finally
            {
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }
            return response;
        }

        /// <summary>
        /// Builds a dictionary from section ID to the flags getRights produces from the user's
        /// stored rights string. A section is included only where User_Rights has a row for the
        /// user and IsOtherOption is 0, 1 or 2. A repeated section ID keeps the last row, and an
        /// exception leaves the rows read so far.
        /// </summary>
        private Dictionary<string, object> getUserRights(string UserID)
        {
            Dictionary<string, object> response = new Dictionary<string, object>();
            SqlDataReader reader = null;
            SqlConnection mySQLConnection = null;
            SqlCommand cmd = null;

            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                    mySQLConnection.Open();
                    string sql = @"SELECT s.ID, s.Name, s.RightsMask, r.Rights
                                    FROM Sections s
                                    INNER JOIN User_Rights r
                                    ON r.SectionID = s.ID
                                    WHERE s.IsOtherOption IN (0,1,2)
                                    AND r.UserID = @UserID";
                    cmd = new SqlCommand(sql, mySQLConnection);
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserID));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        response[WCF.Service.jsonObj.jsonObj.getString(reader, "ID", "")] = getRights(WCF.Service.jsonObj.jsonObj.getString(reader, "Rights", ""));
                    }
                }
            }
            catch (Exception e)
            {

            }
            finally
            {
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }
            return response;
        }


        /// <summary>
        /// Answers whether a user holds one right in one section. A true AllRights flag on the user
        /// overrides the per-section string; otherwise the single character at the right's position
        /// decides. With no matching User_Rights row, or on any exception, the result is false.
        /// </summary>
        private Boolean checkUserRight(string userID, String sectionID, DBRights dbRight = DBRights.ENTER)
        {
            Boolean response = false;
            SqlDataReader reader = null;
            SqlConnection mySQLConnection = null;
            SqlCommand cmd = null;

            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                    mySQLConnection.Open();
                    // SQL SUBSTRING counts from 1, so the enum's integer value is used directly as
                    // a 1-based position: a right whose value is 3 reads the third character. A
                    // position past the end of the string gives an empty string for HasRight.
                    string sql = @"SELECT ISNULL(u.AllRights, 0) AS AllRights, SUBSTRING(ur.Rights, @rightIndex, 1) AS HasRight
                                    FROM User_Rights ur
                                    INNER JOIN Users u
                                    ON ur.UserID = u.ID
                                    WHERE ur.UserID = @UserID AND ur.SectionID = @SectionID";

                    cmd = new SqlCommand(sql, mySQLConnection);
                    cmd.Parameters.Add(new SqlParameter("@rightIndex", (int)dbRight));
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", sectionID));
                    reader = cmd.ExecuteReader();
                    // If several rows match, the last one decides the result.
                    while (reader.Read())
                    {
                        if (WCF.Service.jsonObj.jsonObj.getBool(reader, "AllRights", false))
                        {
                            response = true;
                        }
                        else
                        {
                            response = WCF.Service.jsonObj.jsonObj.getBool(reader, "HasRight", false);
                        }
                    }
                    reader.Close();
                    mySQLConnection.Close();
                }

            }
            catch (Exception e)
            {

            }
            finally
            {
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }
            return response;
        }

        /// <summary>
        /// Returns the outcome of the check as a boolean Result instead of a session error, so an
        /// invalid token still gets a normal Response with Result false.
        /// </summary>
        public Stream web_checkSession(string token)
        {
            Response res = new Response();
            var isValid = authentication.AuthenticateUser(token);
            res.Result = isValid;

            return Utils.json(res);
        }

        /// <summary>
        /// Lists the Users rows whose IsOwner equals 0. Rows where IsOwner is NULL fail that
        /// comparison in SQL and are left out as well.
        /// </summary>
        public Stream web_getUsers()
        {
            Response res = new Response();
            /// Authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            List<object> responseList = new List<object>();
            Dictionary<string, object> tempDict = null;

            SqlCommand cmd = null;
            SqlConnection mySQLConnection = null;
            SqlDataReader reader = null;

            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                    mySQLConnection.Open();
                    cmd = new SqlCommand(@"SELECT * FROM Users WHERE IsOwner= 0", mySQLConnection);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        tempDict = new Dictionary<string, object>();
                        tempDict["ID"] = WCF.Service.jsonObj.jsonObj.getString(reader, "ID", "");
                        tempDict["FullName"] = WCF.Service.jsonObj.jsonObj.getString(reader, "FullName", "");
                        tempDict["AllRights"] = WCF.Service.jsonObj.jsonObj.getBool(reader, "AllRights", false);
                        tempDict["IsGroup"] = WCF.Service.jsonObj.jsonObj.getBool(reader, "IsGroup", false);
                        // LastLogin is passed to Utils.getAppDateTime as raw text, so a NULL
                        // column reaches it as the empty string that DBNull.ToString returns.
                        tempDict["LastLogin"] = Utils.getAppDateTime(reader["LastLogin"].ToString());
                        tempDict["IsActive"] = WCF.Service.jsonObj.jsonObj.getBool(reader, "IsActive", false);
                        tempDict["picture"] = WCF.Service.jsonObj.jsonObj.getString(reader, "picture", "");
                        tempDict["GroupID"] = WCF.Service.jsonObj.jsonObj.getString(reader, "GroupID", "");

                        responseList.Add(tempDict);
                    }

                    res.Result = responseList;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gen-005002", res);
            }
            finally
            {
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }


            return Utils.json(res);
        }
        /// <summary>
        /// Returns sections filtered by IsOtherOption, with each section's rights string split into
        /// named one-character flags. Without a UserID the flags come from the section's RightsMask
        /// with '#' replaced by '0', and AllRights is 0. With a UserID, the user's stored rights
        /// replace the mask wherever a User_Rights row exists.
        /// </summary>
        public Stream web_getSections(String IsOtherOption, String UserID)
        {
            Response res = new Response();
            //authentication
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            SqlCommand cmd = null;
            SqlDataReader reader = null;
            SqlConnection mySQLConnection = null;

            try
            {
                using (mySQLConnection = Utils.getConnection(CONN_MAIN))
                {
                    List<object> sectionList = new List<object>();
                    Dictionary<object, object> section = null;

                    String sql = "";
                    cmd = new SqlCommand();
                    if (String.IsNullOrEmpty(UserID))
                    {
                        sql = "SELECT ID, Name , REPLACE(RightsMask, '#', '0') AS RightsMask, IsOtherOption,0 as AllRights from Sections WHERE ISNULL(IsOtherOption,0)=@IsOtherOption ORDER BY ItemOrder ";
                        cmd.Parameters.Add(new SqlParameter("@IsOtherOption", IsOtherOption));
                    }
                    else
                    {
                        // The right outer joins keep every section even when the user has no
                        // User_Rights row for it. The UserID filter sits in the join condition
                        // rather than in WHERE so that those sections are not dropped. For such a
                        // section Rights and Users.AllRights come back NULL, and the zeroed mask
                        // is used instead.
                        sql = "SELECT Sections.ID, Sections.Name,ISNULL(User_Rights.Rights, REPLACE(Sections.RightsMask, '#', '0')) AS RightsMask ,Sections.IsOtherOption,Users.AllRights FROM Users RIGHT OUTER JOIN  User_Rights ON Users.ID = User_Rights.UserID RIGHT OUTER JOIN  Sections ON User_Rights.SectionID = Sections.ID AND User_Rights.UserID =@UserID WHERE ISNULL(IsOtherOption,0)=@IsOtherOption ORDER BY sections.IsOtherOption, Sections.[ItemOrder]";
                        cmd.Parameters.Add(new SqlParameter("@UserID", UserID));
                        cmd.Parameters.Add(new SqlParameter("@IsOtherOption", IsOtherOption));
                    }
                    cmd.Connection = mySQLConnection;
                    cmd.CommandText = sql;
                    mySQLConnection.Open();
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        section = new Dictionary<object, object>();
                        section["ID"] = WCF.Service.jsonObj.jsonObj.getString(reader, "ID", "");
                        section["Name"] = WCF.Service.jsonObj.jsonObj.getString(reader, "Name", "");
                        try
                        {
                            // Each flag is one character at a fixed position of RightsMask. When
                            // the string is too short, Substring throws and the flag becomes "-".
                            // Example: "1101" gives A=1, N=1, E=0, D=1 and "-" for P, PO, CP and
                            // H.
                            section["A"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(0, 1);
                        }
                        catch (Exception e)
                        {
                            section["A"] = "-";
                        }
                        try
                        {
                            section["N"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(1, 1);
                        }
                        catch (Exception e)
                        {
                            section["N"] = "-";
                        }
                        try
                        {
                            section["E"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(2, 1);
                        }
                        catch (Exception e)
                        {
                            section["E"] = "-";
                        }
                        try
                        {
                            section["D"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(3, 1);
                        }
                        catch (Exception e)
                        {
                            section["D"] = "-";
                        }
                        try
                        {
                            section["P"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(4, 1);
                        }
                        catch (Exception e)
                        {
                            section["P"] = "-";
                        }
                        try
                        {
                            section["PO"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(5, 1);
                        }
                        catch (Exception e)
                        {
                            section["PO"] = "-";
                        }
                        try
                        {
                            section["CP"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(6, 1);
                        }
                        catch (Exception e)
                        {
                            section["CP"] = "-";
                        }
                        try
                        {
                            section["H"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "").Substring(7, 1);
                        }
                        catch (Exception e)
                        {
                            section["H"] = "-";
                        }

                        // The full string is returned alongside the split flags, including any
                        // characters past the eighth position.
                        section["RightsMask"] = WCF.Service.jsonObj.jsonObj.getString(reader, "RightsMask", "");
                        section["AllRights"] = WCF.Service.jsonObj.jsonObj.getBool(reader, "AllRights", false);
                        section["IsOtherOption"] = WCF.Service.jsonObj.jsonObj.getString(reader, "IsOtherOption", "");
                        sectionList.Add(section);
                    }

                    res.Result = sectionList;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-gen-005003", res);
            }
            finally
            {
                Utils.disposeSQL(mySQLConnection, cmd, reader);
            }

            return Utils.json(res);
        }

    }
}
