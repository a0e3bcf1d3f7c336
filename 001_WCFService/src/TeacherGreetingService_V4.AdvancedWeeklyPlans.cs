/*
 * Serves the advanced weekly plan endpoints of the teacher service. Each method that takes a JSON
 * argument string reads typed values from it with jsonObj.jsonObj getters that fall back to 0, an
 * empty string or false. Most methods then run a stored procedure or inline SQL on the CONN_MAIN
 * connection and wrap the outcome in a Response that Utils.json serializes into the returned
 * Stream. The generic read loops turn each result row into a dictionary keyed by column name and
 * rewrite DateTime values as day/month/year strings. The write methods read one integer status and
 * map failure values onto Response.Error and ErrorNumber. Failures inside each try go to
 * Utils.handleException with a code string specific to the method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel.Activation;
using System.ServiceModel;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
    {
        /// <summary>
        /// Returns the rows of the web_getAdvancedWeeklyPlansDetails procedure for one class,
        /// school, weekly plan and section as a list of column-name dictionaries in
        /// Response.Result. The caller's user ID and user type are taken from Utils rather than
        /// from the request.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansDetails(string args)
        {
            Response response = new Response();
            SqlConnection sqlConn = null;
            SqlDataReader reader = null;
            SqlCommand sqlCmd = null;
            List<object> rows = new List<object>();
            Dictionary<string, object> row = null;

            // This runs before the try block, so an exception thrown while parsing args leaves the
            // method without passing through Utils.handleException and without a JSON response.
            Dictionary<string, object> req = Utils.parseObject(args);

            try
            {
                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();
                    SqlCommand sqlCmd1 = new SqlCommand("web_getAdvancedWeeklyPlansDetails", sqlConn);
                    // A missing key falls back to 0, so a request without ClassID still runs the
                    // procedure, with @ClassID = 0, instead of failing here.
                    sqlCmd1.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(req, "ClassID", 0)));
                    sqlCmd1.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(req, "SchoolID", 0)));
                    sqlCmd1.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(req, "WeeklyPlanID", 0)));
                    sqlCmd1.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(req, "SectionID", 0)));
                    sqlCmd1.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    sqlCmd1.Parameters.Add(new SqlParameter("@CurrentGarnevoUserType", Utils.getCurrentGarnevoUserType()));
                    // The command text is only run as a procedure name with these named parameters
                    // because CommandType is set to StoredProcedure before ExecuteReader.
                    sqlCmd1.CommandType = CommandType.StoredProcedure;
                    reader = sqlCmd1.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i);
                            // Comparing with DateTime.Now's type is a check for System.DateTime.
                            // Such values become date-only dd/MM/yyyy strings, unlike the other
                            // generic readers in this class, which keep HH:mm:ss. The '/' in a
                            // custom .NET date pattern stands for the current culture's date
                            // separator. Every other value, including DBNull for NULL columns, is
                            // stored unchanged.
                            if (value.GetType() == DateTime.Now.GetType())
                                row[reader.GetName(i)] = String.Format("{0:dd/MM/yyyy}", value);
                            else
                                row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        // Each row is a fresh dictionary keyed by column name. If the procedure
                        // returns two columns with the same name, the indexer assignment lets the
                        // later one overwrite the earlier one.
                        rows.Add(row);
                    }
                    // The reader is closed before the connection. The using block disposes the
                    // connection in any case, and the finally still passes all three objects to
                    // Utils.disposeSQL.
                    reader.Close();
                    sqlConn.Close();
                }

                // Result is set only after every row has been read. When an exception interrupts
                // the loop, the collected rows are not assigned and the catch hands the response
                // to handleException.
                response.Result = rows;
            }
            catch (Exception ex) { Utils.handleException(ex, "4-awp-000004", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns every row and column of the WeeklyPlanHeader table, with no filter and no
        /// request arguments. DateTime columns are formatted as dd/MM/yyyy HH:mm:ss strings.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetWeeklyPlanHeader()
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand sqlCmd = null;
            SqlConnection sqlConn = null;
            SqlDataReader reader = null;

            try
            {
                List<object> rows = new List<object>();

                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();

                    sqlCmd = new SqlCommand($@"select * from WeeklyPlanHeader", sqlConn);

                    reader = sqlCmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);

                                // With the 24-hour HH pattern, a value at five past two in the
                                // afternoon with nine seconds renders its time part as 14:05:09.
                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                    value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", value);

                                row[reader.GetName(i)] = value;
                            }
                            rows.Add(row);
                        }
                    }
                    else
                        response.Result = "-404";

                    reader.Close();
                    sqlConn.Close();

                    // The collected list is what Result ends up holding, so a table with no rows
                    // yields an empty list.
                    response.Result = rows;
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "5-awp-000005", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Saves one cell of an advanced weekly plan through
        /// web_save_cellDetails_AdvancedWeeklyPlansDetails and returns the integer the procedure
        /// produces. Values of 1 or more go into Result. Anything below 1 is reported with Error
        /// set and the same value in both ErrorNumber and Result.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoSaveModalCellDetailsAdvancedWeeklyPlan(string args)
        {
            Response response = new Response();
            // This connection is not managed by a using block, so the finally disposes it whenever
            // it was created, whether or not the call succeeded.
            SqlConnection conner = null;
            try
            {
                var req = Utils.parseObject(args);

                SqlCommand sqlCmd = null;
                // The connection is created inside the try, so a failure in getConnection is also
                // caught. It is opened only after all parameters are built and closed right after
                // the scalar call.
                conner = Utils.getConnection(CONN_MAIN);
                sqlCmd = new SqlCommand("web_save_cellDetails_AdvancedWeeklyPlansDetails", conner);

                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(req, "ID", 0)));
                sqlCmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(req, "WeeklyPlanID", 0)));
                sqlCmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(req, "TeacherID", 0)));
                sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(req, "SubjectID", 0)));
                // FromDate and ToDate are passed as the raw request strings, and a missing value
                // sends an empty string. Any conversion to a date happens on the database side, so
                // the client's format must be one the server accepts.
                sqlCmd.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(req, "FromDate", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(req, "ToDate", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(req, "Title", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(req, "Notes", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@SubjectHeader1Title", jsonObj.jsonObj.getString(req, "SubjectHeader1Title", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@SubjectHeader2Title", jsonObj.jsonObj.getString(req, "SubjectHeader2Title", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@SubjectHeader3Title", jsonObj.jsonObj.getString(req, "SubjectHeader3Title", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@SubjectHeader4Title", jsonObj.jsonObj.getString(req, "SubjectHeader4Title", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@SubjectHeader5Title", jsonObj.jsonObj.getString(req, "SubjectHeader5Title", "")));
                sqlCmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                // Environment.MachineName is the name of the machine running this service, not the
                // client's computer.
                sqlCmd.Parameters.Add(new SqlParameter("@CurrentComputer", Environment.MachineName));
                // HasExam defaults to false when the key is absent.
                sqlCmd.Parameters.Add(new SqlParameter("@HasExam", jsonObj.jsonObj.getBool(req, "HasExam", false)));
                sqlCmd.Parameters.Add(new SqlParameter("@CurrentGarnevoUserType", Utils.getCurrentGarnevoUserType()));

                conner.Open();
                // ExecuteScalar returns the first column of the first row. If the procedure
                // returns no row, ToString on null throws. If the value is not an integer,
                // int.Parse throws. Both cases end in the catch below.
                int newID = int.Parse(sqlCmd.ExecuteScalar().ToString());
                conner.Close();
                // The test is below 1, so 0 counts as an error here, while the approval update
                // further down treats only negative values as errors.
                if (newID < 1)
                {
                    response.Error = true;
                    response.ErrorNumber = newID;
                    response.Result = newID;
                }
                else
                {
                    response.Result = newID;
                }

            }
            catch (Exception ex) { Utils.handleException(ex, "6-awp-000006", response); }
            finally { if (conner != null) conner.Dispose(); }

            return Utils.json(response);
        }

        /// <summary>
        /// For one subject and date range of a weekly plan, loads the header definitions that apply
        /// to the class and the matching WeeklyPlansDetails rows. It returns them together as a
        /// dictionary with the keys headers and data.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetCellDetailsIDinAdvancedWeeklyPlansDetails(string args)
        {
            SqlCommand sqlCmd = null;
            Response response = new Response();
            SqlConnection sqlConn = null;
            SqlDataReader reader = null;
            List<object> rows = new List<object>();
            Dictionary<string, object> rowRequirement = null;

            // As in the first method, parsing happens outside the try, so an exception from it is
            // not turned into a JSON error response.
            var req = Utils.parseObject(args);

            List<object> headersTitle = new List<object>();
            Dictionary<string, object> row;
            Dictionary<string, object> rowTitle = new Dictionary<string, object>();

            int newID = 0;
            try
            {
                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();

                    // Headers are chosen through the class's WeeklyPlanTypeID in SchoolClasses, so
                    // classes of the same school can get different header sets. Ordering by
                    // TitleOrder fixes the order in which the client receives them.
                    sqlCmd = new SqlCommand(@"SELECT Name,EName,TitleOrder,IsExam,Color
                                            FROM WeeklyPlanHeader WPH INNER JOIN SchoolClasses SC
                                            ON WPH.TypeID = SC.WeeklyPlanTypeID
                                            WHERE SC.SchoolID = @SchoolID AND SC.ClassID = @ClassID
                                            ORDER BY TitleOrder", sqlConn);

                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(req, "SchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(req, "ClassID", 0)));

                    reader = sqlCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // A new dictionary is needed on every pass. Reusing one instance would
                        // make every entry in headersTitle point to the same object holding the
                        // last row's values.
                        rowTitle = new Dictionary<string, object>();
                        // Each header entry carries exactly these five keys, read by column name
                        // with an explicit fallback value.
                        rowTitle["Name"] = jsonObj.jsonObj.getString(reader, "Name", "");
                        rowTitle["EName"] = jsonObj.jsonObj.getString(reader, "EName", "");
                        rowTitle["TitleOrder"] = jsonObj.jsonObj.getInt(reader, "TitleOrder", 0);
                        rowTitle["IsExam"] = jsonObj.jsonObj.getBool(reader, "IsExam", false);
                        rowTitle["Color"] = jsonObj.jsonObj.getString(reader, "Color", "");
                        headersTitle.Add(rowTitle);
                    }

                    // The first reader must be closed before the second ExecuteReader on the same
                    // connection. A SqlConnection allows only one open reader unless multiple
                    // active result sets are enabled.
                    reader.Close();

                    // This matches on exact FromDate and ToDate, so the request dates must equal
                    // the stored values, not merely overlap them.
                    sqlCmd = new SqlCommand(@"SELECT * from WeeklyPlansDetails where WeeklyPlanID=@WeeklyPlanID and SubjectID=@SubjectID and FromDate =@FromDate and ToDate =@ToDate", sqlConn);

                    sqlCmd.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(req, "FromDate", "")));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(req, "ToDate", "")));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(req, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(req, "WeeklyPlanID", 0)));

                    reader = sqlCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        // Only these thirteen fields are returned, whatever other columns
                        // WeeklyPlansDetails has. SubjectHeader1 to 5 are read as integers and
                        // their Title counterparts as strings.
                        row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                        row["Notes"] = jsonObj.jsonObj.getString(reader, "Notes", "");
                        row["SubjectHeader1Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader1Title", "");
                        row["SubjectHeader2Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader2Title", "");
                        row["SubjectHeader3Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader3Title", "");
                        row["SubjectHeader4Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader4Title", "");
                        row["SubjectHeader5Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader5Title", "");
                        row["SubjectHeader1"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader1", 0);
                        row["SubjectHeader2"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader2", 0);
                        row["SubjectHeader3"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader3", 0);
                        row["SubjectHeader4"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader4", 0);
                        row["SubjectHeader5"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader5", 0);
                        newID = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        rows.Add(row);
                    }

                    reader.Close();
                    sqlConn.Close();
                }

                // Both lists are returned even when empty. An empty data list only means the
                // second query matched no detail row for that plan, subject and range.
                response.Result = new Dictionary<string, object> { { "headers", headersTitle }, { "data", rows } };
            }
            catch (Exception ex) { Utils.handleException(ex, "7-awp-000007", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the same subject's details for the same week in the other sections of the class. A
        /// section appears only if the current user has a rights row for it, and the section named
        /// in the request is excluded.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansCellDetails(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand sqlCmd = null;
            SqlConnection sqlConn = null;
            SqlDataReader reader = null;

            try
            {
                var req = Utils.parseObject(args);
                List<object> rows = new List<object>();
                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();
                    var rights = "Teacher_Rights";
                    var userId = Utils.getCurrentUser();
                    var garnevoUserType = Utils.getCurrentGarnevoUserType();
                    // Admins are checked against Coordinator_Rights and everyone else against
                    // Teacher_Rights. The name is concatenated into the SQL because a table name
                    // cannot be a SQL parameter, and it only ever takes one of these two literal
                    // values.
                    if (garnevoUserType == (int)GARNEVO_USER_TYPE.ADMIN)
                    {
                        rights = "Coordinator_Rights";
                    }
                    // Section labels are built in SQL from fixed Arabic and English prefixes. Only
                    // active plans with TypeID 3 are considered. The rights join, through
                    // r.UserID, limits results to sections and subjects granted to the caller.
                    // DISTINCT collapses duplicates that appear when several rights rows match the
                    // same detail.
                    string sql = @"SELECT DISTINCT  s.ID AS ID,
	                                            'الشعبة ' + s.Name AS AName,
	                                            'Section ' + s.EName AS EName,
	                                            d.SubjectHeader1Title AS SubjectHeader1Title,
	                                            d.SubjectHeader2Title AS SubjectHeader2Title,
	                                            d.SubjectHeader3Title AS SubjectHeader3Title,
	                                            d.SubjectHeader4Title AS SubjectHeader4Title,
	                                            d.SubjectHeader5Title AS SubjectHeader5Title,
	                                            d.Notes AS Notes,
	                                            d.FromDate AS Date FROM WeeklyPlans m 
                                                INNER JOIN WeeklyPlansDetails d 
                                                ON m.ID=d.WeeklyPlanID 
                                                INNER JOIN MainSections s 
                                                ON m.SectionID=s.ID
                                                INNER JOIN "+ rights +@" r ON m.SchoolID = r.SchoolID
                                                AND m.ClassID = r.ClassID AND m.SectionID = r.MainSectionID 
                                                AND d.SubjectID = r.SubjectMID
                                                WHERE m.ClassID = @ClassID
	                                            AND m.SchoolID = @SchoolID
	                                            AND m.SectionID <> @SectionID
	                                            AND m.IsActive = 1
	                                            AND m.TypeID = 3
	                                            AND d.SubjectID = @SubjectID
	                                            AND m.WeekID = @WeekID
	                                            AND r.UserID = @UserID;";
                    sqlCmd = new SqlCommand(sql, sqlConn);

                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(req, "ClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(req, "SchoolID", 0)));
                    // This SectionID is used for exclusion (m.SectionID <> @SectionID). With the
                    // default of 0, no section is skipped unless a section has ID 0.
                    sqlCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(req, "SectionID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(req, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@WeekID", jsonObj.jsonObj.getInt(req, "WeekID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@UserID", userId));

                    reader = sqlCmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);

                                // d.FromDate comes back under the column name Date and passes
                                // through this check, so the client receives it as a dd/MM/yyyy
                                // HH:mm:ss string.
                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                    value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", value);

                                row[reader.GetName(i)] = value;
                            }
                            rows.Add(row);
                        }
                    }
                    else
                        response.Result = "-404";

                    reader.Close();
                    sqlConn.Close();

                    response.Result = rows;
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "8-awp-000008", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Returns the active weeks defined for one school, newest FromDate first, each with Name,
        /// EName, FromDate and ToDate. DISTINCT removes weeks that repeat with identical values in
        /// all four columns.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetWeeklyPlansWeeks(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand sqlCmd = null;
            SqlConnection sqlConn = null;
            SqlDataReader reader = null;

            try
            {
                var req = Utils.parseObject(args);
                List<object> rows = new List<object>();
                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();
                    sqlCmd = new SqlCommand(@"SELECT DISTINCT Name, EName, FromDate,ToDate 
                                                FROM WeeklyPlansWeeks 
                                                WHERE SchoolID = @SchoolID and IsActive = 1
                                                Order by FromDate DESC", sqlConn);
                    // SchoolID defaults to 0, so a request without it asks for the weeks of school
                    // 0.
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(req, "SchoolID", 0)));

                    reader = sqlCmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);

                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                    value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", value);

                                row[reader.GetName(i)] = value;
                            }
                            rows.Add(row);
                        }
                    }
                    else
                        response.Result = "-404";

                    reader.Close();
                    sqlConn.Close();

                    response.Result = rows;
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "9-awp-000009", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Changes the approval status of one subject within a weekly plan through
        /// web_ChangeWeeklyPlanSubjectApproval. A negative scalar is reported as an error with a
        /// fixed message. Zero or a positive value becomes Result = 1, so the procedure's actual
        /// value is not passed back on success.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoUpdateAdvancedWeeklyPlanSubjectApproval(string args)
        {
            Response response = new Response();
            SqlConnection sqlConn = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                var req = Utils.parseObject(args);

                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();
                    sqlCmd = new SqlCommand($@"web_ChangeWeeklyPlanSubjectApproval", sqlConn);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(req, "WeeklyPlanID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(req, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ApprovalStatus", jsonObj.jsonObj.getInt(req, "ApprovalStatus", 0)));
                    // RejectionReason is sent as an empty string when the request does not include
                    // it.
                    sqlCmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(req, "RejectionReason", "")));
                    sqlCmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // The same parsing rules as in the save method apply. A missing row or a
                    // non-integer value throws and is handled by the catch.
                    int newID = int.Parse(sqlCmd.ExecuteScalar().ToString());

                    if (newID < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = newID;
                        response.Result = "Could not change subject approval";
                    }
                    else
                    {
                        response.Result = 1;
                    }

                    sqlConn.Close();
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "10-awp-00010", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the other weekly plans of the same week, type, class and semester that the current
        /// user can access. The plan whose ID is given is excluded, and results are ordered by
        /// section.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlans(string args)
        {
            Response response = new Response();
            Dictionary<string, object> row = null;
            SqlCommand sqlCmd = null;
            SqlConnection sqlConn = null;
            SqlDataReader reader = null;

            try
            {
                var req = Utils.parseObject(args);
                List<object> rows = new List<object>();
                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();
                    var rights = "Teacher_Rights";
                    var userId = Utils.getCurrentUser();
                    var garnevoUserType = Utils.getCurrentGarnevoUserType();
                    if (garnevoUserType == (int)GARNEVO_USER_TYPE.ADMIN)
                    {
                        rights = "Coordinator_Rights";
                    }
                    // Status <> 0 drops plans with status 0. Unlike the cell-details query, this
                    // rights join matches on school, class and section only, not on subject.
                    string sql = @"SELECT DISTINCT
	                                wp.ID AS ID,
	                                wp.WeekName AS WeekName,
	                                wp.WeekEName AS WeekEName,
	                                wp.Title AS Title,
	                                wp.Description AS Description,
	                                wp.ClassID AS ClassID,
	                                wp.ClassName AS ClassName,
	                                wp.ClassEName AS ClassEName,
	                                wp.SectionID AS SectionID,
	                                wp.SectionName AS SectionName,
	                                wp.SectionEName AS SectionEName
                                    FROM web_vwAdvancedWeeklyPlans wp 
                                    INNER JOIN " + rights + @" r 
                                    ON wp.SchoolID = r.SchoolID
                                    AND wp.ClassID = r.ClassID 
                                    AND wp.SectionID = r.MainSectionID
                                    WHERE wp.WeekID = @WeekID 
                                    AND wp.TypeID = @TypeID
                                    AND wp.ClassID = @ClassID
                                    AND wp.SemesterID = @SemesterID
                                    AND wp.ID <> @ID
                                    AND Status <> 0
                                    AND r.UserID = @UserID
                                    ORDER BY SectionID
                                    ";
                    sqlCmd = new SqlCommand(sql, sqlConn);

                    // Missing keys default to 0. For example, omitting SemesterID filters on
                    // SemesterID = 0 and usually matches nothing.
                    sqlCmd.Parameters.Add(new SqlParameter("@WeekID", jsonObj.jsonObj.getInt(req, "WeekID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@TypeID", jsonObj.jsonObj.getInt(req, "TypeID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(req, "ClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(req, "SemesterID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(req, "ID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@UserID", userId));

                    reader = sqlCmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);

                                if (value.GetType().Equals(DateTime.Now.GetType()))
                                    value = String.Format("{0:dd/MM/yyyy HH:mm:ss}", value);

                                row[reader.GetName(i)] = value;
                            }
                            rows.Add(row);
                        }
                    }
                    else
                        response.Result = "-404";

                    reader.Close();
                    sqlConn.Close();

                    response.Result = rows;
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "11-awp-000011", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Copies one subject's content from one weekly plan to another through
        /// web_copyAdvancedWeeklyPlan. It reports either the positive ID or the error that the
        /// procedure returns.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoCopyAdvancedWeeklyPlan(string args)
        {
            Response response = new Response();
            SqlConnection sqlConn = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                var req = Utils.parseObject(args);

                using (sqlConn = Utils.getConnection(CONN_MAIN))
                {
                    sqlConn.Open();
                    sqlCmd = new SqlCommand($@"web_copyAdvancedWeeklyPlan", sqlConn);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@FromWeeklyPlanID", jsonObj.jsonObj.getInt(req, "FromWeeklyPlanID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToWeeklyPlanID", jsonObj.jsonObj.getInt(req, "ToWeeklyPlanID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(req, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // ExecuteReader is used instead of ExecuteScalar because the procedure can
                    // return an ErrorMessage column next to ID. Each row read overwrites Result,
                    // so with several rows the last one decides the outcome. With no rows, nothing
                    // is set on the response.
                    reader = sqlCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int newID = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        if (newID < 0)
                        {
                            response.Error = true;
                            response.ErrorNumber = newID;
                            response.Result = "Could not copy weekly plan";
                            // -401 is the only code whose text comes from the procedure's
                            // ErrorMessage column. Other negative IDs keep the fixed message.
                            if (newID == -401)
                            {
                                response.Result = jsonObj.jsonObj.getString(reader, "ErrorMessage", "");
                            }
                        }
                        else {
                            response.Result = newID;
                        }
                    }

                    reader.Close();
                    sqlConn.Close();
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "12-awp-000012", response); }
            finally { Utils.disposeSQL(sqlConn, sqlCmd, reader); }

            return Utils.json(response);
        }

        /// <summary>
        /// Builds a PDF of the advanced weekly plan grid through
        /// generateAdvancedWeeklyPlansGridPdfAPI and returns whatever path string the generator
        /// produces.
        /// </summary>
        public Stream advancedWeeklyPlans_garnevoPreviewWeeklyPlan(string args)
        {
            Response response = new Response();

            try
            {
                var req = Utils.parseObject(args);

                // "Uploads" is passed as the first argument, the ReportVariables string is
                // forwarded as received, and the user type comes from Utils rather than from the
                // request.
                var pdfPath = generateAdvancedWeeklyPlansGridPdfAPI("Uploads", jsonObj.jsonObj.getString(req, "ReportVariables", ""), jsonObj.jsonObj.getInt(req, "SchoolID", 0), jsonObj.jsonObj.getInt(req, "ClassID", 0), jsonObj.jsonObj.getInt(req, "SectionID", 0), jsonObj.jsonObj.getInt(req, "ID", 0), Utils.getCurrentGarnevoUserType());

                // A result counts as success only when it is not blank and does not start with
                // "false". The generator's string goes into Result either way, so on failure the
                // client gets that text with ErrorNumber 500.
                if (!string.IsNullOrEmpty(pdfPath) && !string.IsNullOrWhiteSpace(pdfPath) && !pdfPath.StartsWith("false"))
                {
                    response.Result = pdfPath;
                }
                else {
                    response.Error = true;
                    response.ErrorNumber = 500;
                    response.Result = pdfPath;
                }
            }
            catch (Exception ex) { Utils.handleException(ex, "13-awp-000013", response); }

            return Utils.json(response);
        }
    }
}
