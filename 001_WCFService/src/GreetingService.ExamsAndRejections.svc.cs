/*
 * Exposes authenticated service operations for exam marks, audit logging, task messages, plan and
 * resource rejection, feature usage, a marks schedule and advanced weekly plans, each taking one
 * JSON string and returning the JSON serialization of a Response. Every operation follows the same
 * path: authenticate with authentication.AuthenticateUser, parse the argument with
 * Utils.parseObject, run a stored procedure or a parameterized UPDATE, turn the scalar, row count
 * or rows into the Response, and pass any exception to Utils.handleException with a per-method
 * code. Most methods hold no state between calls; the open and publish operations also read the
 * shared SystemParameters instance before touching the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Data.OleDb;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using WCF.Service.jsonObj;
using System.Net.Security;
using System.Web;
using AdvancedStringBuilder;
using WCF.Service;
using GemBox.Document;
using System.Threading.Tasks;
using GemBox.Pdf;
namespace WCF.Service { 
    public partial class GreetingService : IGreetingService
    {
        #region MARKS
        /// <summary>
        /// Opens marks by calling web_OpeningSemesters with the school, term, keystage, class,
        /// section, subject, mark and report identifiers from the JSON. A positive scalar from the
        /// procedure is returned as Result. A scalar below 1 is returned as both ErrorNumber and
        /// Result, with Error set.
        /// </summary>
        public Stream web_saveOpeningExam(string Arg)
        {
            Response resp = new Response();

            // Authentication runs before the parameter check and any database work, so a caller
            // without a session only ever gets the session error response.
            bool auth = authentication.AuthenticateUser("");
            if (!auth)
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            // The DisableOpenCloseMarks flag defaults to false when the parameter is absent. Only
            // the open and publish operations check it, so the flag blocks both while hidden-marks
            // saving still runs.
            var systemParas = SystemParameters.GetInstance().GetSystemParameters();
            if (jsonObj.jsonObj.getBool(systemParas, "DisableOpenCloseMarks", false))
            {
                resp.Error = true;
                // The fixed ErrorNumber -500 and the message text are what the client receives
                // when the flag is set; no database call is made.
                resp.ErrorNumber = -500;
                resp.Result = "This year is blocked";
                return Utils.json(resp);
            }
            // These are declared outside the try so that finally can hand them to
            // Utils.disposeSQL; the reader is never assigned in this method and goes in as null.
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                // Parsing is inside the try, so malformed JSON is reported through handleException
                // with this method's code rather than escaping the method.
                Dictionary<string, object> jsonObject = Utils.parseObject(Arg);
                // The using block disposes the connection when it ends, and finally then passes
                // the same connection to disposeSQL as well.
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    cmd = new SqlCommand("web_OpeningSemesters", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Every getInt call here falls back to 0 when the key is missing, so an
                    // omitted field reaches the procedure as 0 rather than failing on the server
                    // side.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jsonObject, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(jsonObject, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Keystage", jsonObj.jsonObj.getInt(jsonObject, "Keystage", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Class", jsonObj.jsonObj.getInt(jsonObject, "Class", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Section", jsonObj.jsonObj.getInt(jsonObject, "Section", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Subject", jsonObj.jsonObj.getInt(jsonObject, "Subject", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Mark", jsonObj.jsonObj.getInt(jsonObject, "Mark", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(jsonObject, "ReportID", 0)));
                    //Audit columns
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // The audit computer name is sent as an empty string here, while the advanced
                    // weekly plan methods send the server's machine name.
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    // ExecuteScalar yields the first column of the first row. A null result makes
                    // ToString throw, and a non-integer value makes int.Parse throw; both land in
                    // the catch below.
                    int returnValue = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // For example, a scalar of -2 gives Error true, ErrorNumber -2 and Result -2,
                    // and a scalar of 7 leaves Error at its default with Result 7. A scalar of 0
                    // is treated as a failure.
                    if (returnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = returnValue;
                        resp.Result = returnValue;
                    }
                    else
                    {
                        resp.Result = returnValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // handleException fills the error details into resp, and the code string tells
                // this method's failures apart from those of the others.
                Utils.handleException(ex, "2-lms-10006", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            // Every path that passes authentication ends here, so the client always gets a
            // serialized Response, whether it holds a result or an error.
            return Utils.json(resp);
        }

        /// <summary>
        /// Publishes or unpublishes marks using the same eight identifiers and the same scalar
        /// handling as the open operation. The Publish field only chooses which stored procedure
        /// runs.
        /// </summary>
        public Stream web_savePublishExam(string Arg)
        {
            Response resp = new Response();

            bool auth = authentication.AuthenticateUser("");
            if (!auth)
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            var systemParas = SystemParameters.GetInstance().GetSystemParameters();
            if (jsonObj.jsonObj.getBool(systemParas, "DisableOpenCloseMarks", false))
            {
                resp.Error = true;
                resp.ErrorNumber = -500;
                resp.Result = "This year is blocked";
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonObject = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    // A missing Publish field or a value of 0 selects web_UnpublishingSemesters.
                    // Any other value, such as 1 or -1, selects web_PublishingSemesters.
                    if (jsonObj.jsonObj.getInt(jsonObject, "Publish", 0) == 0)
                        cmd = new SqlCommand("web_UnpublishingSemesters", conn);
                    else
                        cmd = new SqlCommand("web_PublishingSemesters", conn);
                    // The command type and parameters are set after the branch, so both procedures
                    // must accept exactly this parameter list.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jsonObject, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(jsonObject, "Term", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Keystage", jsonObj.jsonObj.getInt(jsonObject, "Keystage", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Class", jsonObj.jsonObj.getInt(jsonObject, "Class", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Section", jsonObj.jsonObj.getInt(jsonObject, "Section", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Subject", jsonObj.jsonObj.getInt(jsonObject, "Subject", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Mark", jsonObj.jsonObj.getInt(jsonObject, "Mark", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(jsonObject, "ReportID", 0)));
                    //Audit columns
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    int returnValue = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (returnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = returnValue;
                        resp.Result = returnValue;
                    }
                    else
                    {
                        resp.Result = returnValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-lms-10005", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(resp);
        }

        /// <summary>
        /// Saves hidden-mark settings by passing a single Details string to
        /// web_SaveStudentsHideMarks. The content of Details is handed through unchanged and is
        /// interpreted only by the procedure.
        /// </summary>
        public Stream web_saveStudentsHideMarks(string Arg)
        {
            Response resp = new Response();

            bool auth = authentication.AuthenticateUser("");
            if (!auth)
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonObject = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveStudentsHideMarks", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A missing Details key sends an empty string, and the procedure decides what
                    // that means.
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(jsonObject, "Details", "")));
                    //Audit columns
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    // The scalar is mapped the same way as in the marks operations: below 1 it is
                    // an error number, otherwise it is the result.
                    int ReturnValue = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (ReturnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = ReturnValue;
                        resp.Result = ReturnValue;
                    }
                    else
                    {
                        resp.Result = ReturnValue;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Utils.handleException(ex, "2-lms-10008", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);
        }

        #region "Log History"

        /// <summary>
        /// Writes an audit entry through writeLogFile instead of the database, using the TransType,
        /// FileType and Note fields with the current user and machine. Result is never assigned, so
        /// a success response carries Response's default Result.
        /// </summary>
        public System.IO.Stream web_saveIntoLog(string Arg)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonObject = Utils.parseObject(Arg);
                string currentUser = Utils.getCurrentUser();
                // Environment.MachineName is the name of the host running this service, not of the
                // calling client.
                string currentComputer = System.Environment.MachineName;
                string transType = jsonObj.jsonObj.getString(jsonObject, "TransType", "");
                string fileType = jsonObj.jsonObj.getString(jsonObject, "FileType", "");
                string note = jsonObj.jsonObj.getString(jsonObject, "Note", "");

                // Any exception raised while writing the log is caught below and reported with
                // this method's code.
                writeLogFile(transType, fileType, note, currentUser, currentComputer);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-lms-100012", resp);
            }
            finally
            {
                // conn, cmd and dr are still null at this point because nothing in this method
                // assigns them.
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(resp);
        }

        #endregion
        #region Task Messages

        /// <summary>
        /// Updates a task message by ID through web_Update_Messages, sending both the plain
        /// Description and the DescriptionToHtml text exactly as the client supplied them.
        /// </summary>
        public System.IO.Stream web_updateMessages(string Arg)
        {
            Response resp = new Response();

            bool auth = authentication.AuthenticateUser("");
            if (!auth)
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonObject = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // When ID is missing, 0 is sent, and the procedure's scalar decides whether
                    // that counts as a failure.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonObject, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(jsonObject, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(jsonObject, "DescriptionToHtml", "")));
                    //Audit columns
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    // The same rule applies here as in the marks operations: a scalar below 1 sets
                    // Error and is echoed as ErrorNumber and Result.
                    int ReturnValue = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (ReturnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = ReturnValue;
                        resp.Result = ReturnValue;
                    }
                    else
                    {
                        resp.Result = ReturnValue;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Utils.handleException(ex, "2-lms-100050", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);

        }
        #endregion

        /// <summary>
        /// Rejects a daily plan with an inline UPDATE on DailyPlans that sets Approved and
        /// RejectionReason for one ID. Success depends on the affected row count, not on a
        /// procedure's return value.
        /// </summary>
        public Stream web_rejectDailyPlan(string Args)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            // update and sdr are never assigned in this method, so they stay null through to the
            // finally block.
            SqlCommand cmd = null,
                update = null;
            SqlDataReader sdr = null;
            try
            {
                var jsonObject = Utils.parseObject(Args);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    // Unlike the stored-procedure methods, this one opens the connection before it
                    // builds the command.
                    conn.Open();
                    // All values are bound as parameters; the variable holds an UPDATE statement
                    // even though it is named insertQuery.
                    string insertQuery = "UPDATE DailyPlans SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID";
                    cmd = new SqlCommand(insertQuery, conn);
                    // Approved comes from the client with a default of 0, so this method writes
                    // whatever approval value it is given alongside the reason.
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(jsonObject, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(jsonObject, "RejectionReason", "")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonObject, "ID", 0)));
                    // ExecuteNonQuery returns the number of rows the UPDATE touched. For example,
                    // an unknown ID, or a missing ID that becomes 0, gives 0 rows.
                    int returnValue = cmd.ExecuteNonQuery();
                    // When no row changed, ErrorNumber is the row count (0) and Result is a fixed
                    // message; when a row changed, Result is true.
                    if (returnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = returnValue;
                        resp.Result = "Could not reject daily plan";
                    }
                    else
                    {
                        resp.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001025", resp);
            }
            finally
            {
                // Two disposeSQL calls are made here; the first receives the connection with a
                // null command and a null reader.
                Utils.disposeSQL(conn, update, sdr);
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);
        }


        /// <summary>
        /// Does the same as the daily plan rejection against the WeeklyPlans table, with its own
        /// failure message and exception code.
        /// </summary>
        public Stream web_rejectWeeklyPlan(string Args)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null,
                update = null;
            SqlDataReader sdr = null;
            try
            {
                var jsonObject = Utils.parseObject(Args);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();
                    string insertQuery = "UPDATE WeeklyPlans SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID";
                    cmd = new SqlCommand(insertQuery, conn);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(jsonObject, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(jsonObject, "RejectionReason", "")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonObject, "ID", 0)));
                    // A weekly plan counts as rejected only when the UPDATE reports at least one
                    // affected row.
                    int returnValue = cmd.ExecuteNonQuery();
                    if (returnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = returnValue;
                        resp.Result = "Could not Reject weekly plan";
                    }
                    else
                    {
                        resp.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001018", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, update, sdr);
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);
        }

        /// <summary>
        /// Does the same as the daily plan rejection against the Assignments table, setting
        /// Approved and RejectionReason for the given ID.
        /// </summary>
        public Stream web_rejectAssignment(string Args)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null,
                update = null;
            SqlDataReader sdr = null;
            try
            {
                var jsonObject = Utils.parseObject(Args);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();
                    string insertQuery = "UPDATE Assignments SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID";
                    cmd = new SqlCommand(insertQuery, conn);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(jsonObject, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(jsonObject, "RejectionReason", "")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonObject, "ID", 0)));
                    // Zero affected rows produces the Error response, with ErrorNumber set to 0.
                    int returnValue = cmd.ExecuteNonQuery();
                    if (returnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = returnValue;
                        resp.Result = "Could not Reject Assignment";
                    }
                    else
                    {
                        resp.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001019", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, update, sdr);
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);
        }

        /// <summary>
        /// Applies the same Approved and RejectionReason UPDATE to the Resources table, with the
        /// same row-count test.
        /// </summary>
        public Stream web_rejectResource(string Args)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null,
                update = null;
            SqlDataReader sdr = null;
            try
            {
                var jsonObject = Utils.parseObject(Args);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();
                    string insertQuery = "UPDATE Resources SET Approved = @Approved, RejectionReason= @RejectionReason WHERE ID = @ID";
                    cmd = new SqlCommand(insertQuery, conn);
                    cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(jsonObject, "Approved", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RejectionReason", jsonObj.jsonObj.getString(jsonObject, "RejectionReason", "")));
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonObject, "ID", 0)));
                    int returnValue = cmd.ExecuteNonQuery();
                    if (returnValue < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = returnValue;
                        // This is the failure text the client receives when no Resources row
                        // matched the ID.
                        resp.Result = "Could not approve resource";
                    }
                    else
                    {
                        resp.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-adm-001017", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, update, sdr);
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);

        }
        #endregion

        /// <summary>
        /// Lists feature usage by school, class and section from web_get_features. Each row is
        /// copied into a dictionary under fixed key names, so the client sees the same keys
        /// whatever extra columns the procedure returns.
        /// </summary>
        public System.IO.Stream web_get_system_usability_features(string Arg)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            // Parsing runs before the try block, so an exception from Utils.parseObject leaves
            // this method instead of going through handleException.
            var jsonObject = Utils.parseObject(Arg);
            var result = new List<object>();

            Dictionary<string, object> item = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                using (con = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_get_features", con);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A missing SchoolID or FeatureID is sent as 0, and the procedure decides how
                    // to filter on that.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jsonObject, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FeatureID", jsonObj.jsonObj.getInt(jsonObject, "FeatureID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        item = new Dictionary<string, object>();

                        // The getInt, getString and getBool calls read each column by name and
                        // supply the given default of 0, empty string or false.
                        item["Primary_Key"] = jsonObj.jsonObj.getInt(dr, "Primary_Key", 0);
                        
                        item["FatherID"] = jsonObj.jsonObj.getInt(dr, "FatherID", 0);
                        item["FeatureID"] = jsonObj.jsonObj.getInt(dr, "FeatureID", 0);
                        item["FeatureAName"] = jsonObj.jsonObj.getString(dr, "FeatureAName", "");
                        item["FeatureEName"] = jsonObj.jsonObj.getString(dr, "FeatureEName", "");

                        item["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                        item["SchoolAName"] = jsonObj.jsonObj.getString(dr, "SchoolAName", "");
                        item["SchoolEName"] = jsonObj.jsonObj.getString(dr, "SchoolEName", "");

                        item["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                        item["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                        item["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");

                        item["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                        item["SectionAName"] = jsonObj.jsonObj.getString(dr, "SectionAName", "");
                        item["SectionEName"] = jsonObj.jsonObj.getString(dr, "SectionEName", "");

                        item["Count_Number"] = jsonObj.jsonObj.getInt(dr, "Count_Number", 0);

                        item["IsUsed"] = jsonObj.jsonObj.getBool(dr, "IsUsed", false);
                        
                        // The date is turned into text in day/month/year form. The "/" in a custom
                        // format string is replaced by the current culture's date separator, so
                        // the output can differ between server cultures.
                        item["LastDateUsed"] = string.Format("{0:dd/MM/yyyy}",dr["LastDateUsed"]);

                        result.Add(item);
                    }
                    dr.Close();
                    con.Close();
                }
                // Result is assigned only after the reader is fully read; a procedure that returns
                // no rows gives an empty list, not an error.
                resp.Result = result;
            }
            catch (Exception ex)
            {
                // Exceptions raised while reading rows end up here, and resp then carries the
                // error and no Result.
                Utils.handleException(ex, "test1", resp);
            }
            finally
            {
            }
            return Utils.json(resp);
        }
        #region Scheduler

        /// <summary>
        /// Returns the marks schedule rows from web_getMOEMarksSchedule for one class, school and
        /// section. The result is built by copying the columns generically, so the response's shape
        /// follows whatever columns the procedure returns.
        /// </summary>
        public Stream web_getMOEMarksSchedule(string Arg)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            var result = new List<object>();

            Dictionary<string, object> row = null;
            // The JSON is parsed outside the try, so a parse exception is not passed to
            // handleException here.
            Dictionary<string, object> jsonObject = Utils.parseObject(Arg);
            try
            {
                // This connection is looked up by the literal name "MainConnection", not through
                // GreetingService.CONN_MAIN as the other methods do.
                using (conn = Utils.getConnection("MainConnection"))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_getMOEMarksSchedule", conn);
                    // The input keys are camel-cased (classID, schoolID, sectionID), unlike the
                    // capitalised keys read elsewhere, so clients must send these exact names.
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(jsonObject, "classID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jsonObject, "schoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(jsonObject, "sectionID", 0)));


                    // Setting the command type after adding the parameters works as long as it
                    // happens before ExecuteReader.
                    cmd.CommandType = CommandType.StoredProcedure;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        row = new Dictionary<string, object>();
                        // Each column is stored under its own name. If two columns share a name,
                        // the dictionary indexer keeps only the later value; for example, two ID
                        // columns leave one ID entry.
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            row[dr.GetName(i)] = dr.GetValue(i);
                        }
                        result.Add(row);
                    }
                    dr.Close();
                    conn.Close();
                }
                resp.Result = result;
            }
            catch (System.Exception ex)
            {
                Utils.handleException(ex, "3-rep-0ss5sd22d229", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(resp);
        }
        #endregion
        #region "save Advanced Weekly Plans"

        /// <summary>
        /// Saves an advanced weekly plan through web_saveAdvancedWeeklyPlans with its title,
        /// description, school, class, week and approval state. The current user is sent as the
        /// entry, edit and audit user, and the server machine name is sent as the computer.
        /// </summary>
        public System.IO.Stream web_saveAdvancedWeeklyPlans(string Arg)
        {
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            try
            {
                var jsonObject = Utils.parseObject(Arg);
                SqlCommand cmd = null;
                SqlConnection conn = Utils.getConnection(GreetingService.CONN_MAIN);
                cmd = new SqlCommand("web_saveAdvancedWeeklyPlans", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // ID defaults to 0 when it is absent, and how 0 is treated is decided inside the
                // procedure.
                cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonObject, "ID", 0)));
                cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(jsonObject, "Title", "")));
                cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(jsonObject, "Description", "")));
                cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jsonObject, "SchoolID", 0)));
                cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(jsonObject, "ClassID", 0)));
                cmd.Parameters.Add(new SqlParameter("@WeekID", jsonObj.jsonObj.getInt(jsonObject, "WeekID", 0)));
                cmd.Parameters.Add(new SqlParameter("@Approved", jsonObj.jsonObj.getInt(jsonObject, "Approved", 0)));
                cmd.Parameters.Add(new SqlParameter("@EntryUser", Utils.getCurrentUser()));
                cmd.Parameters.Add(new SqlParameter("@EditUser", Utils.getCurrentUser()));
                cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                cmd.Parameters.Add(new SqlParameter("@CurrentComputer", System.Environment.MachineName));
                conn.Open();
                // The scalar is parsed exactly as in the marks operations, so a null or
                // non-numeric result is reported through the catch below.
                int returnValue = int.Parse(cmd.ExecuteScalar().ToString());
                conn.Close();
                // For example, a scalar of 12 becomes Result 12, while 0 or a negative value sets
                // Error with that value as ErrorNumber.
                if (returnValue < 1)
                {
                    resp.Error = true;
                    resp.ErrorNumber = returnValue;
                    resp.Result = returnValue;
                }
                else
                {
                    resp.Result = returnValue;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-2x22xs2ffw223", resp);
            }
            return Utils.json(resp);
        }
        #endregion
        #region Delete



        /// <summary>
        /// Deletes an advanced weekly plan by ID and Code through web_deleteAdvancedWeeklyPlans and
        /// returns the procedure's scalar as Result.
        /// </summary>
        public System.IO.Stream web_deleteAdvancedWeeklyPlans(string Arg)
        {
            // The exception code is kept in a local variable and used only by the catch below.
            string Error = "1-del-21sveVds31";
            string strjson = Arg;
            Response resp = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            try
            { // process json object
                var jsonObject = Utils.parseObject(strjson);
                // A missing ID becomes 0 and a missing Code becomes an empty string, and both are
                // passed to the procedure as they are.
                var ID = jsonObj.jsonObj.getInt(jsonObject, "ID", 0);
                var Code = jsonObj.jsonObj.getString(jsonObject, "Code", "");
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.CommandText = "web_deleteAdvancedWeeklyPlans";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Connection = conn;
                    cmd.Parameters.Add(new SqlParameter("@ID", ID));
                    cmd.Parameters.Add(new SqlParameter("@Code", Code));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", System.Environment.MachineName));
                    conn.Open();
                    // No threshold is applied here, so a scalar of 0 or below still returns with
                    // Error unset, and callers must read Result to tell whether the delete
                    // succeeded.
                    resp.Result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, Error, resp);
            }
            finally
            {
                // The reader is passed as an explicit null because this method never creates one.
                Utils.disposeSQL(conn, cmd, null);
            }
            return Utils.json(resp);

        }
        #endregion
    }
}
