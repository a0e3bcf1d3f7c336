/*
 * Two read-only endpoints load the rows of a temporary activity record: one returns the
 * supervising teacher lines, the other the student lines. Both follow the same path. They
 * authenticate the session, open a CONN_MAIN connection, call a stored procedure keyed by the
 * numeric activity ID, copy each result row into a dictionary with fixed JSON keys and defaults
 * for missing values, then wrap the list in a Response serialised by Utils.json. Any failure,
 * including a non-numeric ID, goes to Utils.handleException with a per-method error code, and the
 * finally block hands the connection, command and reader to Utils.disposeSQL.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class GreetingService
    {
      
        /// <summary>
        /// Returns the supervisor rows of one activity as a JSON array. MasterID must parse as an
        /// int; otherwise int.Parse throws and the caller gets the error response tagged
        /// 3-activity-0009 instead of a list.
        /// </summary>
        public Stream web_ActGet_ActivityDetailsTemp(String MasterID)
        {
            Response response = new Response();

            // A failed session check returns before any database work, so an unauthenticated call
            // never reaches the stored procedure.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            List<object> arr = new List<object>();
            Dictionary<string, object> obj = null;

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_ActGet_ActivityDetailsTemp", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", int.Parse(MasterID)));
                    // The separator value is passed to the procedure unchanged; the student
                    // variant below sends an empty string instead.
                    cmd.Parameters.Add(new SqlParameter("@Separator", "-"));
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Each row needs its own dictionary because every one is kept in arr. The
                        // output key stays fixed even where the column is spelled differently,
                        // e.g. SupervisorType is read from Supervisortype and ActivityPeriod from
                        // activityPeriod.
                        obj = new Dictionary<string, object>();
                        obj["TeachersName"] = jsonObj.jsonObj.getString(reader, "TeachersName", "");
                        obj["SupervisorType"] = jsonObj.jsonObj.getString(reader, "Supervisortype", "");
                        obj["ActivityAmount"] = jsonObj.jsonObj.getInt(reader, "ActivityAmount", 0);
                        obj["ActivityPeriod"] = jsonObj.jsonObj.getInt(reader, "activityPeriod", 0);
                        obj["Result"] = jsonObj.jsonObj.getInt(reader, "Result", 0);
                        obj["Responsible"] = jsonObj.jsonObj.getInt(reader, "Responsible", 0);   
                        obj["Month"] = jsonObj.jsonObj.getString(reader, "Month", "");
                        obj["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        obj["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
               
                        arr.Add(obj);
                    }
                    reader.Close();
                    conn.Close();
                }
                // Result is set only after the reader loop ends; with no matching rows it is an
                // empty array rather than null.
                response.Result = arr;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-activity-0009", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }


        /// <summary>
        /// Same flow as the supervisor query but for the student rows of the activity, reporting
        /// failures with error code 3-activity-0010.
        /// </summary>
        public Stream web_ActGet_StudentActivityDetailsTemp(String MasterID)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            List<object> arr = new List<object>();
            Dictionary<string, object> obj = null;

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_ActGet_StudentActivityDetailsTemp", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", int.Parse(MasterID)));
                    cmd.Parameters.Add(new SqlParameter("@Separator", ""));
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, object>();
                        obj["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        obj["StudentCode"] = jsonObj.jsonObj.getString(reader, "StudentCode", "");
                        obj["Class"] = jsonObj.jsonObj.getString(reader, "Class", "");
                        obj["Section"] = jsonObj.jsonObj.getString(reader, "Section", "");
                        obj["Position"] = jsonObj.jsonObj.getString(reader, "Position", "");
                        obj["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        obj["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        // Participation is returned both as an ID, defaulting to 0, and as a name,
                        // defaulting to an empty string.
                        obj["StudentParticipationID"] = jsonObj.jsonObj.getInt(reader, "StudentParticipationID", 0);
                        obj["StudentParticipationName"] = jsonObj.jsonObj.getString(reader, "StudentParticipationName", "");
                        obj["Notes"] = jsonObj.jsonObj.getString(reader, "Notes", "");

                        arr.Add(obj);
                    }
                    reader.Close();
                    conn.Close();
                }
                response.Result = arr;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-activity-0010", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(response);
        }
    }
}
