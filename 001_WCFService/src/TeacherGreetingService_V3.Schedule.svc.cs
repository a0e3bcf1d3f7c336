/*
 * Runs a weekly section/subject schedule query for the request and returns the rows as a JSON
 * stream. The JSON argument string is parsed into a dictionary, and two of its values become
 * stored procedure parameters. Each result row becomes a column-name-to-value dictionary. Errors
 * go to Utils.handleException with a fixed code, and the SQL objects are released in the finally
 * block whether or not the query succeeded.
 */
using AdvancedStringBuilder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Web;
using System.Web.Configuration;
using System.Xml.Serialization;
using WCF.Service.jsonObj;
using static WCF.Service.jsonObj.jsonObj;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// The host's machine name is what gets passed to Utils.getConnection, so the chosen
        /// connection depends on where the service runs.
        /// </summary>
        public static string CONN_MAIN = System.Environment.MachineName;

        private static Int16 encrKey = 105;

        public Stream schedule_garnevo_getSectionSubjectScheduleWeekly(string args)
        {
            Response res = new Response();
            Dictionary<String, Object> row = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                int garnevoUsertype = Utils.getCurrentGarnevoUserType();
                Dictionary<String, Object> argus = Utils.parseObject(args);
                List<Object> objects = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new System.Data.SqlClient.SqlCommand();

                    String spName = "";
                    spName = "web_Get_SectionSubjectScheduleWeekly";
                    cmd.CommandText = spName;
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A missing TeacherID is sent as 0 and a missing AbsenceDate as an empty
                    // string, so the procedure is called even when arguments are absent.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(argus, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(argus, "AbsenceDate", "")));

                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<String, Object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                Object ob = reader.GetValue(i);
                                // DateTime columns become day-first, 24-hour text. Null columns
                                // come back as DBNull, whose type differs from DateTime, so they
                                // pass through unchanged.
                                if (ob.GetType().Equals(DateTime.Now.GetType()))
                                {
                                    ob = String.Format("{0:dd/MM/yyyy HH:mm:ss}", ob);
                                }
                                // If two columns share a name, the later one overwrites the
                                // earlier in this row.
                                row[reader.GetName(i)] = ob;
                            }
                            objects.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = objects;
                }
            }
            catch (Exception ex)
            {
                // The response object is still serialized below, so the caller gets JSON on
                // failure as well.
                Utils.handleException(ex, "1-sch-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
    }
}
