/*
 * Serves lesson-plan data for a JSON-based service: two read methods return filtered rows from
 * database views, and a save method passes a plan's fields to a stored procedure. Every endpoint
 * follows the same path: parse the JSON args into a dictionary, open a connection named by the
 * static CONN_MAIN, run the command, put rows or an error into a Response, and serialize it with
 * Utils.json. The remaining helpers build a weekly-plan grid of subject rows by five day columns,
 * order subjects with per-class keyword groups, clean cell HTML and format day headers. A push
 * routine sends one notification per device row for a message and then stores the device count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using WCF.Service.jsonObj;
using AdvancedStringBuilder;
using System.Threading.Tasks;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web;
using System.Data.OleDb;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GemBox.Document;
using System.Drawing.Imaging;
using System.ComponentModel;
using OfficeOpenXml;
using System.Web.Configuration;
using System.ServiceModel.Activation;
using FirebaseAdmin;
using Google.Apis.Auth.OAuth2;
using System.Data.Common;
using System.Runtime;
using System.ServiceModel.Channels;
using System.Globalization;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {



        #region Presentation Manger

        /// <summary>
        /// Each view row becomes one dictionary of column name to value, and the list of them is
        /// returned as the JSON Result. Every numeric filter left out of args defaults to 0, which
        /// turns that filter off.
        /// </summary>
        public Stream lessonPlans_garnevoGetTeacherLessonPlans(string args)
        {
            // Holds either the row list or the error details written by Utils.handleException; the
            // final return serializes it on both paths.
            Response response = new Response();

            List<object> List = new List<object>();
            Dictionary<string, object> Item = null;
            // These are declared outside the try so the finally block can still pass them to
            // Utils.disposeSQL after an exception.
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand command = null;
            try
            {
                // A missing key is later read with a default value, so an args object with no
                // filters lists every plan in the view.
                Dictionary<string, object> _args = Utils.parseObject(args);
                // conn is assigned in the using header so the finally block below can see the same
                // instance.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Each "@X = 0 OR ..." pair makes a filter optional; for example TeacherID 7
                    // with every other filter 0 returns only teacher 7's plans, newest ID first. A
                    // non-empty Topic matches any plan whose topic contains it.
                    var sql = @"SELECT *
                                    FROM vw_LessonPlans 
                                    WHERE (@TeacherID = 0 OR TeacherID = @TeacherID) AND (@SubjectID = 0 OR  SubjectID = @SubjectID) 
                                    AND (@ClassID = 0 OR ClassID = @ClassID) AND (@SectionID = 0 OR SectionID = @SectionID ) AND (@SchoolID = 0 OR	SchoolID= @SchoolID)
                                    AND (@SemesterID= 0 OR	SemesterID= @SemesterID)
                                    AND (@Topic = '' OR Topic LIKE '%' + @Topic + '%')
                                    ORDER BY ID DESC
                                    ";
                    command = new SqlCommand(sql, conn);
                    // A non-zero value narrows the result to that exact ID; 0 matches every row.
                    command.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(_args, "TeacherID", 0)));
                    command.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(_args, "SubjectID", 0)));
                    command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(_args, "ClassID", 0)));
                    command.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(_args, "SectionID", 0)));
                    command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(_args, "SchoolID", 0)));
                    command.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(_args, "SemesterID", 0)));
                    // Any % or _ inside the Topic value keeps its LIKE wildcard meaning, because
                    // it is concatenated into the pattern on the SQL side.
                    command.Parameters.Add(new SqlParameter("@Topic", jsonObj.jsonObj.getString(_args, "Topic", "")));
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Item = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object col = reader.GetValue(i);
                            // Only DateTime values are turned into strings, which drops the time
                            // part; NULL columns arrive as DBNull and pass through unchanged.
                            if (col.GetType().Equals(new DateTime().GetType()))
                            {
                                // In a custom format string the slash is the current culture's
                                // date separator, so the output follows the server culture.
                                col = string.Format("{0:dd/MM/yyyy}", col);
                            }
                            // If the view returns two columns with the same name, the later one
                            // overwrites the earlier in this dictionary.
                            Item[reader.GetName(i)] = col;
                        }
                        List.Add(Item);
                    }
                    reader.Close();
                    conn.Close();
                }
                // With no matching rows this is an empty list and not an error.
                response.Result = List;
            }
            catch (Exception e)
            {
                // The code string is passed to the shared handler, which fills the response, so a
                // failed query still produces a JSON reply.
                Utils.handleException(e, "1-lp-000001", response);
            }
            finally
            {
                // Runs on both the success path and the failure path, so resources are released
                // even when the query throws.
                Utils.disposeSQL(conn, command, reader);
            }
            return Utils.json(response);
        }


        /// <summary>
        /// Same read path as the teacher listing, but over the coordinator view and keyed by a
        /// string coordinator ID.
        /// </summary>
        public Stream lessonPlans_garnevoGetCoordinatorLessonPlans(string args)
        {
            Response response = new Response();


            List<object> List = new List<object>();
            Dictionary<string, object> Item = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand command = null;
            try
            {
                Dictionary<string, object> _args = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // DISTINCT drops rows that are identical in every column, which a join view
                    // can produce more than once. An empty CoordinatorID turns off the coordinator
                    // filter.
                    var sql = @"SELECT DISTINCT *
                                    FROM vw_lessonPlans_Coordinator 
                                    WHERE (@CoordinatorID = '' OR CoordinatorID = @CoordinatorID) AND (@SubjectID = 0 OR  SubjectID = @SubjectID) 
                                    AND (@ClassID = 0 OR ClassID = @ClassID) AND (@SectionID = 0 OR SectionID = @SectionID ) AND (@SchoolID = 0 OR	SchoolID= @SchoolID)
                                    AND (@Topic = '' OR Topic LIKE '%' + @Topic + '%')
                                    ORDER BY ID DESC
                                    ";
                    command = new SqlCommand(sql, conn);
                    // Read as a string, so the empty default matches the '' test in the query and
                    // not the 0 test the numeric filters use.
                    command.Parameters.Add(new SqlParameter("@CoordinatorID", jsonObj.jsonObj.getString(_args, "CoordinatorID", "")));
                    command.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(_args, "SubjectID", 0)));
                    command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(_args, "ClassID", 0)));
                    command.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(_args, "SectionID", 0)));
                    command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(_args, "SchoolID", 0)));
                    command.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(_args, "SemesterID", 0)));
                    command.Parameters.Add(new SqlParameter("@Topic", jsonObj.jsonObj.getString(_args, "Topic", "")));
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Item = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object col = reader.GetValue(i);
                            if (col.GetType().Equals(new DateTime().GetType()))
                            {
                                col = string.Format("{0:dd/MM/yyyy}", col);
                            }
                            Item[reader.GetName(i)] = col;
                        }
                        List.Add(Item);
                    }
                    reader.Close();
                    conn.Close();
                }
                response.Result = List;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "2-lp-000002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, command, reader);
            }
            return Utils.json(response);
        }


        /// <summary>
        /// Insert, update and similar operations all go through one stored procedure; the Action
        /// string chooses which one, and its meaning is decided inside the procedure.
        /// </summary>
        public Stream lessonPlans_garnevoSaveLessonPlan(string args)
        {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand command = null;
            
            try
            {
                Dictionary<string, object> _args = Utils.parseObject(args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                        command = new SqlCommand();

                        // Every field from args is sent as a parameter; a missing text field is
                        // sent as an empty string, never as NULL.
                        string procedureName = "web_save_LessonPlans";
                        command.CommandText = procedureName;
                        command.Connection = conn;
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.Add(new SqlParameter("@Action", jsonObj.jsonObj.getString(_args, "Action", "")));
                        // ID defaults to 0 when args does not provide it.
                        command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(_args, "ID", 0)));
                        // The entry user comes from the server side and not from args, so the
                        // client cannot set it.
                        command.Parameters.Add(new SqlParameter("@EntryUser", Utils.getCurrentUser()));
                        command.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(_args, "TeacherID", 0)));
                        command.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(_args, "SemesterID", 0)));
                        command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(_args, "SchoolID", 0)));
                        command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(_args, "ClassID", 0)));
                        command.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(_args, "SectionID", 0)));
                        command.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(_args, "SubjectID", 0)));
                        command.Parameters.Add(new SqlParameter("@HasMultipleDays", jsonObj.jsonObj.getInt(_args, "HasMultipleDays", 0)));
                        // Dates are passed through as raw strings, so their format must be one
                        // that the procedure can convert.
                        command.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(_args, "FromDate", "")));
                        command.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(_args, "ToDate", "")));
                        command.Parameters.Add(new SqlParameter("@Topic", jsonObj.jsonObj.getString(_args, "Topic", "")));
                        command.Parameters.Add(new SqlParameter("@Objectives", jsonObj.jsonObj.getString(_args, "Objectives", "")));
                        command.Parameters.Add(new SqlParameter("@LinkToRealLife", jsonObj.jsonObj.getString(_args, "LinkToRealLife", "")));
                        command.Parameters.Add(new SqlParameter("@LinkToSchoolEthics", jsonObj.jsonObj.getString(_args, "LinkToSchoolEthics", "")));
                        command.Parameters.Add(new SqlParameter("@VerticalAlignment", jsonObj.jsonObj.getString(_args, "VerticalAlignment", "")));
                        command.Parameters.Add(new SqlParameter("@HorizontalAlignment", jsonObj.jsonObj.getString(_args, "HorizontalAlignment", "")));
                        command.Parameters.Add(new SqlParameter("@Engage", jsonObj.jsonObj.getString(_args, "Engage", "")));
                        command.Parameters.Add(new SqlParameter("@Explore", jsonObj.jsonObj.getString(_args, "Explore", "")));
                        command.Parameters.Add(new SqlParameter("@Explain", jsonObj.jsonObj.getString(_args, "Explain", "")));
                        command.Parameters.Add(new SqlParameter("@Elaborate", jsonObj.jsonObj.getString(_args, "Elaborate", "")));
                        command.Parameters.Add(new SqlParameter("@AssessmentAndClosure", jsonObj.jsonObj.getString(_args, "AssessmentAndClosure", "")));
                        command.Parameters.Add(new SqlParameter("@ResourcesMaterial", jsonObj.jsonObj.getString(_args, "ResourcesMaterial", "")));
                        command.Parameters.Add(new SqlParameter("@HomeworksAndAssignments", jsonObj.jsonObj.getString(_args, "HomeworksAndAssignments", "")));
                        command.Parameters.Add(new SqlParameter("@DiffInst_OnLevel", jsonObj.jsonObj.getString(_args, "DiffInst_OnLevel", "")));
                        command.Parameters.Add(new SqlParameter("@DiffInst_Advanced", jsonObj.jsonObj.getString(_args, "DiffInst_Advanced", "")));
                        command.Parameters.Add(new SqlParameter("@DiffInst_EslAsl", jsonObj.jsonObj.getString(_args, "DiffInst_EslAsl", "")));


                    // The first column of the first result row is used only when it is a boxed
                    // int; NULL, no rows or any other type such as decimal becomes -1999, which
                    // falls into the error branch below.
                    int result = Convert.ToInt32(command.ExecuteScalar() is int res ? res : -1999);


                    conn.Close();

                    // A negative value is treated as a failure code and is sent back to the client
                    // as ErrorNumber.
                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not save request";
                    }
                    else
                    {
                        // Any value of zero or more is returned as is, with Error left unset.
                        response.Result = result;
                    }



                    conn.Close();



                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-lp-000003", response);
            }
            finally
            {
                // There is no reader here because ExecuteScalar opens and closes its own.
                Utils.disposeSQL(conn, command, null);
            }
            return Utils.json(response);
        }




        /// <summary>
        /// Flattens the rows of every table in the set into one list in table order, so rows from
        /// different tables can have different key sets.
        /// </summary>
        public List<Dictionary<string, object>> ConvertDataSetToList(DataSet dataSet)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

            foreach (DataTable table in dataSet.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    Dictionary<string, object> dict = new Dictionary<string, object>();

                    foreach (DataColumn col in table.Columns)
                    {
                        // Values are copied as they are stored, so NULL cells stay DBNull.Value
                        // and are not turned into null.
                        dict[col.ColumnName] = row[col];
                    }

                    list.Add(dict);
                }
            }

            return list;
        }

        /// <summary>
        /// Builds a single table whose columns are typed object, so values of mixed types can share
        /// a column.
        /// </summary>
        public DataSet ConvertToDataSet(List<Dictionary<string, object>> list)
        {
            DataSet dataSet = new DataSet();
            DataTable dataTable = new DataTable();

            // Add columns to DataTable based on keys from the first dictionary
            if (list.Count == 0) return dataSet;


            // The column set is taken only from the first dictionary.
            foreach (var key in list[0].Keys)
            {
                dataTable.Columns.Add(key, typeof(object)); // Using object to accommodate any data type
            }

            // Add rows to DataTable
            foreach (var dict in list)
            {
                DataRow row = dataTable.NewRow();
                foreach (var key in dict.Keys)
                {
                    // A key that the first dictionary lacks has no column, and this assignment
                    // throws; keys it has but this dictionary lacks stay DBNull.
                    row[key] = dict[key];
                }
                dataTable.Rows.Add(row);
            }

            // An empty input list returns early, before this line, as a DataSet with no tables at
            // all.
            dataSet.Tables.Add(dataTable);
            return dataSet;
        }

        /// <summary>
        /// Returns the index of the first keyword group for the class in which any keyword occurs
        /// inside subName. Earlier groups win, so a name that matches groups 2 and 7 gets 2.
        /// </summary>
        private int GetCustomOrderIndex(string subName, int ClassID)
        {
            var order = GetWeeklyPlanSubjectsOrder(ClassID);
            for (int i = 0; i < order.Count; i++)
            {
                foreach (var keyword in order[i])
                {
                    // The check is a case-insensitive substring search, so a keyword only has to
                    // appear somewhere in the subject name.
                    if (subName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        return i;
                }
            }

            // Used as a sort key, int.MaxValue places subjects that match no keyword, or that
            // belong to a class with no order list, after every matched subject.
            return int.MaxValue;
        }




        /// <summary>
        /// Carries an ID with the English and Arabic class and subject names and a section name as
        /// public fields; it has no behavior of its own.
        /// </summary>
        public class ReturnedSaveData
        {
            public int ID;
            public string ClassEName;
            public string ClassAName;
            public string SectionName;
            public string SubjectEName;
            public string SubjectAName;

        }


        /// <summary>
        /// res is used both as the message ID for the two stored procedures and as the ID placed in
        /// each notification's data. The method has no catch, so a database or send failure
        /// surfaces through the returned Task after the connection is disposed.
        /// </summary>
        private async Task sendPushNotificationPortal(int res, Dictionary<string, object> args)
        {
            int devices = 0;
            SqlCommand cmdPush;
            SqlDataReader readerPush;
            SqlCommand cmdDevices;
            // The connection is created outside the try so the finally block can dispose it even
            // if Open fails.
            var connPush = Utils.getConnection(CONN_MAIN);


            try
            {
                connPush.Open();

                // Each row this procedure returns describes one device to notify, together with
                // the student and school details shown in the message.
                cmdPush = new SqlCommand("web_Generate_PushParents", connPush);
                cmdPush.Parameters.Add(new SqlParameter("@MessageID", res));
                cmdPush.CommandType = CommandType.StoredProcedure;
                readerPush = cmdPush.ExecuteReader();
                if (readerPush.HasRows)
                {
                    while (readerPush.Read())
                    {
                        // Counts rows, not successful sends, and this count is what
                        // web_Update_MessageData records.
                        devices++;
                        int inboxBadge = jsonObj.jsonObj.getInt(readerPush, "InboxBadge", 0);
                        int announcementsBadge = jsonObj.jsonObj.getInt(readerPush, "AnnouncementsBadge", 0);

                        PushNotification notification = new PushNotification();
                        notification.Title = jsonObj.jsonObj.getString(args, "Message", "");
                        notification.Message = "";
                        // Each context line is added only when its field is non-empty; for example
                        // a row with only StudentName X gives "Student: X", a newline, then a
                        // blank line and the Description.
                        if (jsonObj.jsonObj.getString(readerPush, "StudentName", "") != "")
                            notification.Message += "Student: " + jsonObj.jsonObj.getString(readerPush, "StudentName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "SchoolName", "") != "")
                            notification.Message += "School: " + jsonObj.jsonObj.getString(readerPush, "SchoolName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "StageName", "") != "")
                            notification.Message += "Key Stage: " + jsonObj.jsonObj.getString(readerPush, "StageName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "ClassName", "") != "")
                            notification.Message += "Class: " + jsonObj.jsonObj.getString(readerPush, "ClassName", "") + Environment.NewLine;
                        if (jsonObj.jsonObj.getString(readerPush, "SectionName", "") != "")
                            notification.Message += "Section: " + jsonObj.jsonObj.getString(readerPush, "SectionName", "") + Environment.NewLine;

                        notification.Message += Environment.NewLine + jsonObj.jsonObj.getString(args, "Description", "");
                        // The badge is the total of both counters, so 3 inbox and 2 announcement
                        // items show as 5.
                        notification.Badge = inboxBadge + announcementsBadge;
                        // The same message ID is stored under four keys, with the type fixed to
                        // Inbox.
                        notification.Data = new Dictionary<string, object>
                                    {
                                        { "NotificationID", res },
                                        { "MessageID", res },
                                        { "Type", "Inbox" },
                                        { "ID", res }
                                    };

                        PushDevice device = new PushDevice();
                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", ""));
                        device.Token = jsonObj.jsonObj.getString(readerPush, "Token", "");

                        // Sends are made one device at a time inside the read loop, so a slow or
                        // failing send holds up or ends the rest of the batch.
                        PushNotifications.GetInstance("parent").SendPushNotificationToDevice(notification, device, "parent");
                    }
                }
                // The reader must be closed before another command runs on the same connection,
                // because ADO.NET allows only one open reader per connection unless MARS is
                // enabled.
                readerPush.Close();

                // Runs even when no rows came back, and then records a device count of 0.
                cmdDevices = new SqlCommand("web_Update_MessageData", connPush);
                cmdDevices.CommandType = CommandType.StoredProcedure;
                cmdDevices.Parameters.Add(new SqlParameter("@MessageID", res));
                cmdDevices.Parameters.Add(new SqlParameter("@DeviceCount", devices));
                cmdDevices.ExecuteScalar();

                connPush.Close();
            }
            finally
            {
                connPush?.Dispose();
            }
        }


        /// <summary>
        /// The machine name is used as the key passed to Utils.getConnection, so which database is
        /// used depends on the host this service runs on.
        /// </summary>
        public static string CONN_MAIN = Environment.MachineName;
        private static short encrKey = 105;

        /// <summary>
        /// Returns the third comma-separated field as an int, or -1 when the record is null, blank,
        /// has fewer than three fields or that field is not an integer.
        /// </summary>
        internal static int ParseThirdField(string record)
        {
          
            try
            {
                if (string.IsNullOrWhiteSpace(record))
                    return -1;

                // split and check format
                var fields = record.Split(',');
                // For example "a,b,12" gives 12 and "a,b, 12" also gives 12 because int.TryParse
                // accepts leading and trailing spaces; "a,b" and "a,b,x" give -1.
                return (fields.Length >= 3 && int.TryParse(fields[2], out var n)) ? n : -1;
            }
            catch
            {
                // The catch turns any unexpected exception into the same -1 used for a bad format.
                return -1; 
            }
        }

        /// <summary>
        /// Builds a grid with a Subject column and Day1 to Day5. Its first row holds the formatted
        /// dates from the RowType 0 entry, and each later row is a RowType 1 subject with its
        /// titles for those dates.
        /// </summary>
        public DataSet ConvertToDataSetAdvancedWeeklyPlansGrid(List<Dictionary<string, object>> result)
        {
            // Create a new DataSet and DataTable
            DataSet dataSet = new DataSet();
            // Every column is a string; a day column with no matching date key is left as DBNull
            // in every row.
            DataTable dataTable = new DataTable("Table");

            // Add columns to the DataTable
            dataTable.Columns.Add("Subject", typeof(string));

            // Dynamically add day columns
            for (int i = 1; i <= 5; i++)
            {
                dataTable.Columns.Add($"Day{i}", typeof(string));
            }

            // Find the dictionary where RowType is 0
            var daysRow = result.FirstOrDefault(x => x["RowType"].ToString() == "0");

            // Only the first RowType 0 entry is used; a dictionary without a RowType key throws
            // KeyNotFoundException inside FirstOrDefault.
            if (daysRow == null)
            {
                throw new Exception("No data found for days.");
            }

            // Extract date keys (Date1, Date2, etc.)
            var dateKeys = daysRow.Keys
                .Where(k => k.StartsWith("Date"))
                .Take(5)
                .ToList();

            // Add the first row (days of the week)
            DataRow firstRow = dataTable.NewRow();
            firstRow["Subject"] = "Subject / Day"; // The first column will always be "Subject"

            // Date keys are the first five keys starting with "Date", taken in the dictionary's
            // enumeration order, and that order decides which date goes into Day1 through Day5.
            for (int i = 0; i < dateKeys.Count; i++)
            {
                // FormatDateWithName throws on any value not in dd/MM/yyyy form, which aborts the
                // whole grid.
                firstRow[$"Day{i + 1}"] = FormatDateWithName(daysRow[dateKeys[i]].ToString()); // Add the day values
            }

            dataTable.Rows.Add(firstRow);








            // Now process the rest of the rows (dynamically based on the keys)
            foreach (var rowData in result)
            {
                // Only subject rows are added; the days row and any other RowType are skipped.
                if (rowData["RowType"].ToString() != "1") continue;

                DataRow newRow = dataTable.NewRow();
                newRow["Subject"] = rowData["SubName"].ToString(); // First column is "Subject"


                // Stays false unless some day has a title that is not just whitespace, and a row
                // left false is not added.
                bool isthereContent = false;
                // Dynamically insert data from Day1 to DayN
                int day = 1;
                foreach (var dateKey in dateKeys)
                {
                    // Adjust key name to "Title" as dateKey contains "Date"
                    var titleKey = dateKey.Replace("Date", "Title");
                    // The matching title key is the date key with "Date" replaced, so Date3 reads
                    // Title3. A missing or null title becomes a single space before it is cleaned.
                    newRow[$"Day{day}"] = rowData.ContainsKey(titleKey) ? RemoveDivsWithClass(rowData[titleKey]?.ToString() ?? " ") : " "; // Access the title, if available
                    
                    // This test looks at the raw title and not the cleaned cell, because the
                    // cleaned cell always gains the padding div and so is never empty.
                    if (rowData.ContainsKey(titleKey) && (rowData[titleKey]?.ToString() ?? " ").Trim().Length > 0) isthereContent = true;
                    day++;
                }
                // Subjects with no content in any of the five days are left out of the grid.
                if (isthereContent) dataTable.Rows.Add(newRow);
            }

            // Add the DataTable to the DataSet
            dataSet.Tables.Add(dataTable);

            // The DataSet holds exactly one table, named "Table".
            return dataSet;
        }

        /// <summary>
        /// Returns ordered keyword groups for a class ID; a subject is placed at the first group in
        /// which any keyword is a substring of its name. Cases that share a body return the same
        /// order, and an unknown class gets an empty list.
        /// </summary>
        public List<string[]> GetWeeklyPlanSubjectsOrder(int ClassID)
        {
            // Each call builds a new list, so a caller may change the result without affecting
            // later calls.
            switch (ClassID)
            {
                case 3: // الحلقة الاولى 2 أ
                case 5: // الحلقة الاولى 2 ب
                case 7: // الحلقة الاولى 4 أ
                case 9: // الحلقة الاولى 4 ب
                case 11: // الحلقة الاولى 6 أ
                case 12: // الحلقة الاولى 6 ب
                    // Group order is the display order, so moving a group changes where its
                    // subjects appear; a broad keyword placed early also captures names that a
                    // later, more specific group was meant to match.
                    return new List<string[]>
            {
                new[] { "سلامي" },
                new[] { "عربي" },
                new[] { "نجليزي" },
                new[] { "رياضيات" },
                new[] { "جتماعية", "وطنية" },
                new[] { "تاريخ" },
                new[] { "جغرافيا" },
                new[] { "تربي", "وطني" },
                new[] { "تربي", "وطني", "جتماع" },
                new[] { "علوم" },
                new[] { "موسيقى", "فنية", "ناشيد" },
                new[] { "رياضي", "تربي" },
                new[] { "مهني" },
                new[] { "حاسوب" },
                new[] { "فرنسي" },
                new[] { "مسيحي" },
                new[] { "science" }
            };
                case 15: // الصف 7
                    return new List<string[]>
            {
                new[] { "سلام" },
                new[] { "عربي" },
                new[] { "نجليزي" },
                new[] { "رياضيات" },
                new[] { "تاريخ" },
                new[] { "الجغرافيا" },
                new[] { "وطني", "تربي" },
                new[] { "وطني", "جتماع", "تربي" },
                new[] { "علوم" },
                new[] { "رياضي", "تربية" },
                new[] { "ناشيد", "موسيقى", "فني" },
                new[] { "مالي", "ثقاف" },
                new[] { "مهني" },
                new[] { "حاسوب" },
                new[] { "فرنسي" },
                new[] { "مسيحي" },
                new[] { "science" }
            };
                case 17: // الصف 8
                    return new List<string[]>
            {
                new[] { "سلام" },
                new[] { "عربي" },
                new[] { "نجليزي" },
                new[] { "رياضيات" },
                new[] { "تاريخ" },
                new[] { "وطني", "تربي" },
                new[] { "الجغرافيا" },
                new[] { "وطني", "جتماع", "تربي" },
                new[] { "علوم" },
                new[] { "ناشيد", "موسيقى", "فني" },
                new[] { "رياضي", "تربية" },
                new[] { "مهني" },
                new[] { "حاسوب" },
                new[] { "مالي", "ثقاف" },
                new[] { "فرنسي" },
                new[] { "مسيحي" },
                new[] { "science" }
            };
                case 19:
                case 22: // الصف 9-10
                    return new List<string[]>
            {
                new[] { "سلام" },
                new[] { "عربي" },
                new[] { "نجليزي" },
                new[] { "رياضيات" },
                new[] { "تاريخ" },
                new[] { "الجغرافيا" },
                new[] { "وطني", "تربي" },
                new[] { "وطني", "جتماع", "تربي" },
                new[] { "فيزياء" },
                new[] { "حياء" },
                new[] { "كيمياء" },
                new[] { "علوم", "رض", "بيئ" },
                new[] { "علوم" },
                new[] { "رياضي", "تربية" },
                new[] { "ناشيد", "موسيقى", "فني" },
                new[] { "مهني" },
                new[] { "حاسوب" },
                new[] { "مالي", "ثقاف" },
                new[] { "فرنسي" },
                new[] { "مسيحي" },
                new[] { "science" }
            };
                case 26:
                case 30: // التوجيهي
                    return new List<string[]>
            {
                new[] { "سلام" },
                new[] { "عربي" },
                new[] { "نجليزي" },
                new[] { "تاريخ" },
                new[] { "رياضي", "تربية" },
                new[] { "رياضيات" },
                new[] { "عربي", "تخصص" },
                new[] { "علوم", "حاسوب" },
                new[] { "عرب", "تاريخ" },
                new[] { "جغرافيا" },
                new[] { "مالي" },
                new[] { "مسيحي" }
            };
                case 25:
                case 29: // العلمي
                    return new List<string[]>
            {
                new[] { "سلام" },
                new[] { "عربي" },
                new[] { "نجليزي" },
                new[] { "رياضي", "تربية" },
                new[] { "تاريخ" },
                new[] { "رياضيات" },
                new[] { "فيزياء" },
                new[] { "كيمياء" },
                new[] { "علوم", "حياتي" },
                new[] { "علوم", "حاسوب" },
                new[] { "علوم", "رض", "بيئ" },
                new[] { "مسيحي" }
            };
            }

            // Default is empty
            return new List<string[]>();
        }

        /// <summary>
        /// Strips every div with class exactly "wp-block-title" and then appends a fixed padding
        /// div to the cell. Because Regex.Replace does not accept null input, callers pass a space
        /// in place of null.
        /// </summary>
        public string RemoveDivsWithClass(string input)
        {
            // The lazy match stops at the first closing tag, so a div nested inside a title div
            // would leave the outer closing tag behind. Singleline lets a title span line breaks,
            // and the attribute must use double quotes to match.
            string pattern = @"<div\s+class=""wp-block-title"">.*?</div>";
            string result = Regex.Replace(input, pattern, string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // The text is white so the padding spaces stay invisible, and it is added even when
            // the input was empty.
            result += @"<div style=""color: white;"">&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</div>";
            // Makes the cell large, as the content does not have this height

            return result;
        }

        /// <summary>
        /// Accepts only exactly ten characters in dd/MM/yyyy form and returns the English day name,
        /// a space, a newline, a space and the same date. The invariant culture fixes both the day
        /// names and the slash separator.
        /// </summary>
        public static string FormatDateWithName(string input)
        {
            // Check if the input matches the expected format "dd/MM/yyyy"
            if (input.Length != 10 || !DateTime.TryParseExact(input, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                // A value without leading zeros, such as 5/3 with a four-digit year, fails the
                // length check and throws before parsing.
                throw new ArgumentException("Input must be in 'dd/MM/yyyy' format");
            }

            // Convert to 'day name \n dd/MM/yyyy'
            return date.ToString("dddd \n dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
