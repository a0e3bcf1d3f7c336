/*
 * Serves the weekly-plan and Excel-export calls of the partial GreetingService class. Each public
 * method first checks the session with authentication.AuthenticateUser, then runs a query or
 * stored procedure on a CONN_MAIN connection and returns a Response serialized by Utils.json. Most
 * methods read their inputs from the JSON argument through Utils.parseObject, and exceptions
 * inside the try blocks go to Utils.handleException with a per-method log tag. The weekly-plan
 * lookups cover a plan by school, class and week, its details, a single cell's details and the
 * header layout for the class's plan type, while save and delete pass the current user and machine
 * name to stored procedures. The export methods write .xlsx files under tmp/exports through
 * ExcelGenerator, return the relative path, and schedule the file's deletion five minutes later;
 * three private helpers read one Users row into a small profile dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using WCF.Service.jsonObj;
using ExcelUtils;
using System.Data;
using System.Timers;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        #region WeeklyPlans

        /// <summary>
        /// Looks up the weekly plan for the SchoolID, ClassID and WeekID in Arg. On a match, Result
        /// is a dictionary with ID, Title, Description, FromDate and ToDate. Otherwise the response
        /// is flagged as an error, with ErrorNumber and Result both set to the plan ID read, which
        /// is 0 when no plan exists.
        /// </summary>
        public System.IO.Stream web_GetAdvancedWeeklyPlans(string Arg)  
        {
            SqlDataReader reader = null;
            Dictionary<string, object> o;
            Response output = new Response();

            // The session check comes before any parsing, so an unauthenticated caller gets only
            // the session error response and no database work is done.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }

            try
            {
                Dictionary<string, object> data = Utils.parseObject(Arg);
                SqlCommand command = null;

                SqlConnection connection = Utils.getConnection(CONN_MAIN);
                
                // The batch always yields one result set: either the matching plan rows, or a
                // single row with ID 0 when none exist. The reader loop below tells "not found"
                // from a real plan by that ID value.
                command = new SqlCommand(
                " IF EXISTS (select  ID from WeeklyPlans WHERE SchoolID =@SchoolID AND ClassID=@ClassID AND WeekID =@WeekID) " +
                "BEGIN " +
                " select  ID,Title,Description,FromDate,ToDate from WeeklyPlans WHERE SchoolID =@SchoolID AND ClassID=@ClassID AND WeekID =@WeekID; " +
                "END " +
                "ELSE SELECT 0 AS ID ;", connection);


                command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID", 0)));
                command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(data, "ClassID", 0)));
                command.Parameters.Add(new SqlParameter("@WeekID", jsonObj.jsonObj.getInt(data, "WeekID", 0)));


                connection.Open();

                int weeklyplanid= 0;
                reader = command.ExecuteReader();

                // If several plans match, each row overwrites output.Result and weeklyplanid, so
                // the last row read wins.
                while (reader.Read())
                {
                    o = new Dictionary<string, object>();

                    // Only a positive ID records weeklyplanid. The else branch leaves it at 0, so
                    // the check after the loop turns the response into an error.
                    if (jsonObj.jsonObj.getInt(reader, "ID", 0) > 0)
                    {
                        o["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        o["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                        o["Description"] = jsonObj.jsonObj.getString(reader, "Description", "");
                        o["FromDate"] = jsonObj.jsonObj.getString(reader, "FromDate", "");
                        o["ToDate"] = jsonObj.jsonObj.getString(reader, "ToDate", "");
                        weeklyplanid = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        output.Result = o;
                    }
                    else
                    {
                        o["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        output.Result = o;
                    }
                }
                reader.Close();
                connection.Close();

                // Example: with no plan for the week, the batch returns the single row ID 0 and
                // weeklyplanid stays 0. The caller then receives Error true, ErrorNumber 0 and
                // Result 0, which replaces the {ID:0} dictionary set in the loop.
                if (weeklyplanid < 1)
                {
                    output.Error = true;
                    output.ErrorNumber = weeklyplanid;
                    output.Result = weeklyplanid;
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-22xes2ffw2223", output);
            }

            return Utils.json(output);
        }

        /// <summary>
        /// Runs the stored procedure web_getAdvancedWeeklyPlansDetails for ClassID, SchoolID and
        /// WeeklyPlanID and returns each row as a dictionary keyed by the procedure's column names.
        /// The shape of each row therefore follows the procedure, not this code. An empty result
        /// gives an empty list, not an error.
        /// </summary>
        public System.IO.Stream web_getAdvancedWeeklyPlansDetails(string Arg)  
        {
            Response output = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }

            SqlConnection connection = null;
            SqlDataReader reader = null;
            SqlCommand command = null;
            List<object> listData = new List<object>();
            Dictionary<string, object> resultRow = null;
            Dictionary<string, object> data = Utils.parseObject(Arg);

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand("web_getAdvancedWeeklyPlansDetails", connection);

                    
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(data, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(data, "WeeklyPlanID", 0)));
                    // Setting StoredProcedure makes the command text a procedure name and binds
                    // the parameters to it by name.
                    cmd.CommandType = CommandType.StoredProcedure;

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        resultRow = new Dictionary<string, object>();
                        // Columns are copied generically. DateTime values become day/month/year
                        // strings separated by slashes, and every other value, including DBNull
                        // for SQL NULL, is stored as the reader returns it.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i);
                            // GetValue returns DBNull.Value rather than null for NULL columns, so
                            // GetType is called on an object here. The comparison matches exactly
                            // System.DateTime, so other date-like types pass through unformatted.
                            if (value.GetType() == DateTime.Now.GetType())
                            {
                                resultRow[reader.GetName(i)] = String.Format("{0:dd/MM/yyyy}", value);
                            }
                            else
                            {
                                resultRow[reader.GetName(i)] = reader.GetValue(i);
                            }
                        }
                        listData.Add(resultRow);
                    }
                    reader.Close();
                    connection.Close();
                }
                // Result is assigned only after the using block has read every row, so a failure
                // while reading leaves it to handleException.
                output.Result = listData;

            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-activity-0s5d22d229", output);
            }

            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }
            return Utils.json(output);
        }

        /// <summary>
        /// Saves one cell of an advanced weekly plan through
        /// web_save_cellDetails_AdvancedWeeklyPlansDetails. It passes the cell ID, plan, teacher,
        /// subject, date range, title, notes and the five subject header titles, plus the current
        /// user and machine name. Integer keys use 0 and string keys use an empty string as their
        /// getInt and getString defaults.
        /// </summary>
        public System.IO.Stream web_save_modal_cellDetailsAdvancedWeeklyPlan(string Arg) 
        {
            Response output = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Arg);
                SqlCommand command = null;

                SqlConnection connection = Utils.getConnection(CONN_MAIN);
                
                command = new SqlCommand("web_save_cellDetails_AdvancedWeeklyPlansDetails", connection);

                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "ID", 0)));
                command.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(data, "WeeklyPlanID", 0)));
                command.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(data, "TeacherID", 0)));
                command.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(data, "SubjectID", 0)));
                command.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(data, "FromDate", "")));
                command.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(data, "ToDate", "")));
                command.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(data, "Title", ""))); 
                command.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(data, "Notes", "")));
                command.Parameters.Add(new SqlParameter("@SubjectHeader1Title", jsonObj.jsonObj.getString(data, "SubjectHeader1Title", "")));
                command.Parameters.Add(new SqlParameter("@SubjectHeader2Title", jsonObj.jsonObj.getString(data, "SubjectHeader2Title", "")));
                command.Parameters.Add(new SqlParameter("@SubjectHeader3Title", jsonObj.jsonObj.getString(data, "SubjectHeader3Title", "")));
                command.Parameters.Add(new SqlParameter("@SubjectHeader4Title", jsonObj.jsonObj.getString(data, "SubjectHeader4Title", "")));
                command.Parameters.Add(new SqlParameter("@SubjectHeader5Title", jsonObj.jsonObj.getString(data, "SubjectHeader5Title", "")));

                // The audit values are the user from Utils.getCurrentUser and the name of the
                // machine running this service, not the client's machine.
                command.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                command.Parameters.Add(new SqlParameter("@CurrentComputer", Environment.MachineName));
              
                connection.Open();

                // The procedure's first column of the first row must be an integer. A null scalar
                // throws on ToString and non-numeric text throws in int.Parse, and either way the
                // request ends in the catch block.
                int result = int.Parse(command.ExecuteScalar().ToString());
                connection.Close();

                // A value below 1 is treated as a failure code and echoed in both ErrorNumber and
                // Result. A positive value, for example 57, is returned as Result without setting
                // Error.
                if (result < 1)
                {
                    output.Error = true;
                    output.ErrorNumber = result;
                    output.Result = result;
                }
                else
                {
                    output.Result = result;
                }

            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-22x22xs2ffw223", output);
            }

            return Utils.json(output);
        }

        /// <summary>
        /// Deletes through web_deleteAdvancedWeeklyPlans using the ID and Code from Arg. The
        /// procedure's scalar is parsed as an integer and placed in Result as is; unlike the save
        /// call, a 0 or negative value is not turned into an error flag.
        /// </summary>
        public System.IO.Stream web_deleteCellDetailsAdvancedWeeklyPlans(string Arg)   
        {
            // Log tag passed to handleException when the deletion fails.
            string forLog = "1-del-3121sveVds31";
            string JSONString = Arg;

            Response response = new Response();
            SqlConnection connection = null;
            SqlCommand command = null;
            SqlDataReader dr = null;
            Dictionary<string, object> o = null;

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            try
            {
                Dictionary<string, object> data = Utils.parseObject(JSONString);
                int id = jsonObj.jsonObj.getInt(data, "ID", 0);
                string Code = jsonObj.jsonObj.getString(data, "Code", "");

               
                    // The using block disposes the connection even when ExecuteScalar or int.Parse
                    // throws, before the catch and finally blocks run.
                    using (connection = Utils.getConnection(CONN_MAIN))
                    {
                        command = new SqlCommand();

                        command.CommandText = "web_deleteAdvancedWeeklyPlans";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Connection = connection;
                        
                        command.Parameters.Add(new SqlParameter("@ID", id));
                        command.Parameters.Add(new SqlParameter("@Code", Code));
                        command.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        command.Parameters.Add(new SqlParameter("@CurrentComputer", Environment.MachineName));

                        connection.Open();
                    
                        // ExecuteScalar reads only the first column of the first row; a null
                        // scalar or non-numeric text throws here and is reported through
                        // handleException.
                        response.Result = int.Parse(command.ExecuteScalar().ToString());

                        connection.Close();
                    }
            }

            catch (Exception e)
            {
                Utils.handleException(e, forLog, response);
            }

            finally
            {
                Utils.disposeSQL(connection, command, dr);
            }

            return Utils.json(response);
        }
        #endregion end WeeklyPlan



        #region WeeklyPlans
        /// <summary>
        /// Fetches the detail row for one cell, matched on WeeklyPlanID, SubjectID, FromDate and
        /// ToDate. It returns the row in a list with ID, Title, Notes, the five subject header
        /// titles and the five SubjectHeader integer fields.
        /// </summary>
        public System.IO.Stream GetCellDetailsIDinAdvancedWeeklyPlansDetails(string Arg) 
        {
            SqlCommand command = null;
            Response output = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }

            SqlConnection connection = null;
            SqlDataReader reader = null;
            List<object> listData = new List<object>();
            Dictionary<string, object> resultRow = null;
            Dictionary<string, object> data = Utils.parseObject(Arg);
            int result = 0;

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    // FromDate and ToDate are sent as the strings taken unchanged from Arg. When
                    // no row matches, the ELSE branch returns a single 0 instead of detail rows.
                    command = new SqlCommand("if exists (SELECT ID from WeeklyPlansDetails where WeeklyPlanID=@WeeklyPlanID and SubjectID=@SubjectID and FromDate =@FromDate and ToDate =@ToDate) (SELECT * from WeeklyPlansDetails where WeeklyPlanID=@WeeklyPlanID and SubjectID=@SubjectID and FromDate =@FromDate and ToDate =@ToDate) else select 0", connection);

                    command.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(data, "FromDate", "")));
                    command.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(data, "ToDate", "")));
                    command.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(data, "SubjectID", 0)));
                    command.Parameters.Add(new SqlParameter("@WeeklyPlanID", jsonObj.jsonObj.getInt(data, "WeeklyPlanID", 0)));

                    
                    connection.Open();
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        resultRow = new Dictionary<string, object>();

                        resultRow["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        resultRow["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                        resultRow["Notes"] = jsonObj.jsonObj.getString(reader, "Notes", "");
                        resultRow["SubjectHeader1Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader1Title", "");
                        resultRow["SubjectHeader2Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader2Title", "");
                        resultRow["SubjectHeader3Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader3Title", "");
                        resultRow["SubjectHeader4Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader4Title", "");
                        resultRow["SubjectHeader5Title"] = jsonObj.jsonObj.getString(reader, "SubjectHeader5Title", "");
                        resultRow["SubjectHeader1"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader1", 0);
                        resultRow["SubjectHeader2"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader2", 0);
                        resultRow["SubjectHeader3"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader3", 0);
                        resultRow["SubjectHeader4"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader4", 0);
                        resultRow["SubjectHeader5"] = jsonObj.jsonObj.getInt(reader, "SubjectHeader5", 0);
                        // result keeps the ID of the last row read. Only a positive ID sends back
                        // listData; otherwise the response carries Error true with that number in
                        // ErrorNumber and Result.
                        result = jsonObj.jsonObj.getInt(reader, "ID", 0);

                        listData.Add(resultRow);
                    }
                    reader.Close();
                    connection.Close();
                   
                }
                if (result < 1)
                {
                    output.Error = true;
                    output.ErrorNumber = result;
                    output.Result = result;
                }
                else
                {
                    output.Result = listData;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-activity-20s5d22d229", output);
            }

            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }
            return Utils.json(output);
        }

        #endregion end WeeklyPlan



        #region Tasks project

       
        /// <summary>
        /// Returns the weekly plan header layout for a school class in two steps. It first reads
        /// WeeklyPlanTypeID from SchoolClasses for SchoolID and ClassID. For a positive type, it
        /// then returns the WeeklyPlanHeader rows of that type ordered by TitleOrder, each with
        /// TitleOrder, Name and EName.
        /// </summary>
        public System.IO.Stream GetWeeklyPlanTypePerSchoolClass(string Arg)   
        {             
            SqlCommand command = null; 
            Response output = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }

            SqlConnection connection = null;
            SqlDataReader reader = null;
            List<object> listData = new List<object>();
            List<object> listData1 = new List<object>();
            List<object> listData2 = new List<object>();
           
            Dictionary<string, object> resultRow = null;
            Dictionary<string, object> data = Utils.parseObject(Arg);
            int result = 0;

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    // The ELSE branch yields 0 when the class has no SchoolClasses row. If the row
                    // exists but WeeklyPlanTypeID is NULL, ExecuteScalar returns DBNull, whose
                    // text is empty, and int.Parse throws into the catch block.
                    command = new SqlCommand("if exists (select WeeklyPlanTypeID from SchoolClasses where SchoolID=@SchoolID and ClassID=@ClassID) " + "select (select WeeklyPlanTypeID from SchoolClasses where SchoolID=@SchoolID and ClassID=@ClassID) else select 0;", connection);

                    command.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID", 0)));
                    command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(data, "ClassID", 0)));
                    connection.Open();

                    int WeeklyPlanTypeID = int.Parse(command.ExecuteScalar().ToString());
                    // Result is set before the branch, so the early return for a type of 0 or less
                    // sends that number back with no error flag.
                    output.Result = WeeklyPlanTypeID;
                    // The connection is closed after the scalar and reopened below, before the
                    // reader runs on the same SqlConnection object.
                    connection.Close();


                    if (WeeklyPlanTypeID > 0)
                    {

                        command = new SqlCommand("SELECT Name,EName,TitleOrder FROM WeeklyPlanHeader WHERE TypeID=@TypeID  ORDER BY TitleOrder ", connection);

                        command.Parameters.Add(new SqlParameter("@TypeID", WeeklyPlanTypeID));
                    }
                    else
                    {
                        // Returning inside the using block still disposes the connection and still
                        // runs the finally block.
                        return Utils.json(output);
                    }
                    connection.Open();
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        resultRow = new Dictionary<string, object>();

                        resultRow["TitleOrder"] = jsonObj.jsonObj.getInt(reader, "TitleOrder", 0);
                        resultRow["Name"] = jsonObj.jsonObj.getString(reader, "Name", "");
                        resultRow["EName"] = jsonObj.jsonObj.getString(reader, "EName", "");


                       
                        listData2.Add(resultRow);
                        
                    }
                    // On success the header list replaces the type ID in Result; a type with no
                    // headers gives an empty list.
                    output.Result = listData2;
                    reader.Close();
                    connection.Close();

                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-activity-2w0s5d22dw229", output);
            }

            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }
            return Utils.json(output);
        }    


        #endregion





        /// <summary>
        /// Reads the Users row whose ID equals SupervisorID and returns SupervisorID from the
        /// User_ID column, an empty Code and Name from FullName. With no matching row the result is
        /// an empty dictionary. If the query fails, the dictionary holds only an "exception" entry
        /// with the message, so callers see failure through that key rather than an exception.
        /// </summary>
        private Dictionary<string, object> getSupervisorProfile(string SupervisorID)
        {

            Dictionary<string, object> row = new Dictionary<string, object>();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            SqlCommand command = null;

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    connection.Open();
                    command = new SqlCommand("SELECT * FROM Users WHERE ID = @SupervisorID", connection);
                    command.Parameters.Add(new SqlParameter("@SupervisorID", SupervisorID));
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {

                       
                        // A fresh dictionary for each row means that if several rows match, only
                        // the last one is returned.
                        row = new Dictionary<string, object>();
                        row["SupervisorID"] = jsonObj.jsonObj.getInt(reader, "User_ID", 0);
                        row["Code"] = "";
                        row["Name"] = jsonObj.jsonObj.getString(reader, "FullName", "");
                       
                    }
                }
            }
            catch (Exception e)
            {
                // Replacing row rather than adding to it drops any fields read before the failure.
                row = new Dictionary<string, object>();
                row["exception"] = e.Message;

            }
            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }
            return row;
        }

        /// <summary>
        /// Follows the same pattern as getSupervisorProfile for CoordinatorID. It returns
        /// CoordinatorID from User_ID, an empty Code and Name from FullName; no match gives an
        /// empty dictionary and a failed query gives a single "exception" entry.
        /// </summary>
        private Dictionary<string, object> getCoordinatorProfile(string CoordinatorID)
        {

            Dictionary<string, object> row = new Dictionary<string, object>();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            SqlCommand command = null;

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    connection.Open();
                    command = new SqlCommand("SELECT * FROM Users WHERE ID = @CoordinatorID", connection);
                    command.Parameters.Add(new SqlParameter("@CoordinatorID", CoordinatorID));
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        row["CoordinatorID"] = jsonObj.jsonObj.getInt(reader, "User_ID", 0);
                        row["Code"] = "";
                        row["Name"] = jsonObj.jsonObj.getString(reader, "FullName", "");
                    }
                }
            }
            catch (Exception e)
            {
                row = new Dictionary<string, object>();
                row["exception"] = e.Message;

            }
            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }
            return row;
        }

        /// <summary>
        /// Follows the same pattern for HeadOfDepartmentID, returning HeadOfDepartmentID from
        /// User_ID, an empty Code and Name from FullName. No match yields an empty dictionary, and
        /// a failure yields only the "exception" entry.
        /// </summary>
        private Dictionary<string, object> getHeadOfDepartmentProfile(string HeadOfDepartmentID)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            SqlConnection connection = null;
            SqlDataReader reader = null;
            SqlCommand command = null;

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    connection.Open();
                    command = new SqlCommand("SELECT * FROM Users WHERE ID = @HeadOfDepartmentID", connection);
                    command.Parameters.Add(new SqlParameter("@HeadOfDepartmentID", HeadOfDepartmentID));
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        row["HeadOfDepartmentID"] = jsonObj.jsonObj.getInt(reader, "User_ID", 0);
                        row["Code"] = "";
                        row["Name"] = jsonObj.jsonObj.getString(reader, "FullName", "");
                    }
                }
            }
            catch (Exception e)
            {
                row = new Dictionary<string, object>();
                row["exception"] = e.Message;

            }
            finally
            {
                Utils.disposeSQL(connection, command, reader);
            }
            return row;
        }
        #region ExportExcel

        /// <summary>
        /// Exports mobile-user statistics into one workbook. web_Get_MobileUserStatistics runs once
        /// for each Status value 1 to 4 with the current user, and the four open readers are passed
        /// with four sheet names to ExcelGenerator. Args is not read. On success, Result is the
        /// relative path of the file, which is deleted five minutes later.
        /// </summary>
        public Stream web_exportAppUsers(string Args) {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection connection = null;
            SqlCommand command = null, command2 = null, command3 = null, command4 = null;
            SqlDataReader reader = null, reader2 = null, reader3 = null, reader4 = null;
            try {
                using(connection = Utils.getConnection(CONN_MAIN)) {
                    connection.Open();
                    String commandText = "web_Get_MobileUserStatistics";
                    command = new SqlCommand(commandText, connection);
                    command.CommandType = CommandType.StoredProcedure;
                    // int.Parse("1") yields the integer 1; the four commands differ only in this
                    // Status value, 1 through 4.
                    command.Parameters.Add(new SqlParameter("@Status", int.Parse("1")));
                    command.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    String commandText2 = "web_Get_MobileUserStatistics";
                    command2 = new SqlCommand(commandText2, connection);
                    command2.CommandType = CommandType.StoredProcedure;
                    command2.Parameters.Add(new SqlParameter("@Status", int.Parse("2")));
                    command2.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    String commandText3 = "web_Get_MobileUserStatistics";
                    command3 = new SqlCommand(commandText3, connection);
                    command3.CommandType = CommandType.StoredProcedure;
                    command3.Parameters.Add(new SqlParameter("@Status", int.Parse("3")));
                    command3.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    String commandText4 = "web_Get_MobileUserStatistics";
                    command4 = new SqlCommand(commandText4, connection);
                    command4.CommandType = CommandType.StoredProcedure;
                    command4.Parameters.Add(new SqlParameter("@Status", int.Parse("4")));
                    command4.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    // All four readers are open on one connection at once, which SqlClient permits
                    // only when the connection string enables Multiple Active Result Sets. Without
                    // that, the second ExecuteReader throws and the export ends in the catch
                    // block.
                    reader = command.ExecuteReader();
                    reader2 = command2.ExecuteReader();
                    reader3 = command3.ExecuteReader();
                    reader4 = command4.ExecuteReader();
                    // The sheet names follow the same order as the readers list, so index 0 pairs
                    // "Active Mobile Users" with Status 1, up to index 3 with Status 4.
                    List<String> sheetsName = new List<String>() {
                        "Active Mobile Users",
                        "Inactive Mobile Users",
                        "Inactive Portal Parents",
                        "Inactive Mobile & Portal Parents"
                    };
                    List<SqlDataReader> readers = new List<SqlDataReader>() {
                        reader,
                        reader2,
                        reader3,
                        reader4
                    };
                    // The name is "app-users-" followed by eight digits for day, month and
                    // four-digit year, then ".xlsx".
                    String fileName = "app-users-" + DateTime.Now.ToString("ddMMyyyy") + ".xlsx";
                    String filePath = "tmp/exports/" + fileName;
                    // The path from getWCFPath is used for the directory check and for writing the
                    // file; the relative filePath is what goes back to the client in Result.
                    string absFilePath = Utils.getWCFPath(filePath);
                    string excelDir = new FileInfo(absFilePath).DirectoryName;
                    if (!Directory.Exists(excelDir))
                    {
                        //If No any such directory then creates the new one  
                        Directory.CreateDirectory(excelDir);
                    }
                    // Generation reads from the open readers. When ExcelResult.Error is set, its
                    // Result is passed back to the client as the error payload.
                    ExcelResult excelResult = new ExcelGenerator().generateExcel(absFilePath, readers, sheetsName);
                    reader.Close();
                    reader2.Close();
                    // No deletion timer is scheduled when generation reports an error.
                    if (excelResult.Error) {
                        response.Error = true;
                        response.Result = excelResult.Result;
                    } else {
                        response.Result = filePath;
                        // The timer fires after Interval milliseconds, and 300000 ms is 5 minutes.
                        // System.Timers.Timer repeats by default, so the handler calls Stop after
                        // deleting the file to make the deletion run once. The lambda captures
                        // absFilePath, so the path is still available after this method returns.
                        System.Timers.Timer deleteTmpTimer = new System.Timers.Timer();
                        deleteTmpTimer.Elapsed += new ElapsedEventHandler((object e, ElapsedEventArgs ev) =>
                        {
                            System.IO.File.Delete(absFilePath);
                            deleteTmpTimer.Stop();
                        });
                        deleteTmpTimer.Interval = 300000;
                        deleteTmpTimer.Start();
                    }
                    connection.Close();
                }
            } catch (Exception e) {
                // Any exception, including a failed directory creation or file write, is passed to
                // handleException with this method's log tag.
                Utils.handleException(e, "1-exp-001001", response); 
            } finally {
                // disposeSQL is called once for each command and reader pair, each time with the
                // shared connection.
                Utils.disposeSQL(connection, command, reader);
                Utils.disposeSQL(connection, command2, reader2);
                Utils.disposeSQL(connection, command3, reader3);
                Utils.disposeSQL(connection, command4, reader4);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Exports the student submissions for one assignment to an .xlsx file.
        /// web_GetStudents_SubmitAssigments runs with AssignmentID from Args and Type 1, and the
        /// reader goes to ExcelGenerator. On success Result holds the relative tmp/exports path,
        /// and the file is deleted five minutes later as in web_exportAppUsers.
        /// </summary>
        public Stream web_exportToExcel(string Args) {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection connection = null;
            SqlCommand command = null;
            SqlDataReader reader = null;
            try {
                using (connection = Utils.getConnection(CONN_MAIN)) {
                    connection.Open();
                    Dictionary<string, object> data = Utils.parseObject(Args);
                    String commandText = "web_GetStudents_SubmitAssigments";
                    command = new SqlCommand(commandText, connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(data, "AssignmentID", 0)));

                    command.Parameters.Add(new SqlParameter("@Type", int.Parse("1")));
                    reader = command.ExecuteReader();
                    // The file name is the ExcelTitle value with invalid file name characters
                    // replaced, directly followed by the date digits and ".xlsx". For example, the
                    // title "Term 1/Quiz" gives "Term 1_Quiz" plus day, month and year digits;
                    // without ExcelTitle, the getString default "export" is used.
                    String fileName = toFileNameSegment(jsonObj.jsonObj.getString(data, "ExcelTitle", "export")) + DateTime.Now.ToString("ddMMyyyy") + ".xlsx";
                    String targetUrl = "tmp/exports/" + fileName;
                    string absPath = Utils.getWCFPath(targetUrl);
                    string excelDir = new FileInfo(absPath).DirectoryName;
                    if (!Directory.Exists(excelDir)) {
                        //If No any such directory then creates the new one  
                        Directory.CreateDirectory(excelDir);
                    }
                    // This call uses the single-reader overload of generateExcel, with no sheet
                    // names.
                    ExcelResult excelResult = new ExcelGenerator().generateExcel(absPath, reader);
                    reader.Close();
                    if (excelResult.Error) {
                        response.Error = true;
                        response.Result = excelResult.Result;
                    } else {
                        response.Result = targetUrl;
                        // The same self-stopping five-minute timer as in web_exportAppUsers, here
                        // removing absPath.
                        System.Timers.Timer deleteTmpTimer = new System.Timers.Timer();
                        deleteTmpTimer.Elapsed += new ElapsedEventHandler((object e, ElapsedEventArgs ev) =>
                        {
                            System.IO.File.Delete(absPath);
                            deleteTmpTimer.Stop();
                        });
                        deleteTmpTimer.Interval = 300000;
                        deleteTmpTimer.Start();
                    }
                    connection.Close();
                }
            } catch (Exception e) {
                Utils.handleException(e, "1-exp-001002", response);
            } finally {
                Utils.disposeSQL(connection, command, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars reports for the running
        /// platform with an underscore and returns the result. Null or empty input is returned
        /// unchanged. The forward slash is in that set on every platform, so a title keeps to one
        /// path segment under tmp/exports.
        /// </summary>
        private static string toFileNameSegment(string name)
        {
            // With an empty title, the export file name consists of the date digits and ".xlsx"
            // alone.
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Characters are replaced one at a time; for example, on Windows "a:b?c" becomes
                // "a_b_c".
                name = name.Replace(c, '_');
            }
            return name;
        }

        #endregion
    }
}
