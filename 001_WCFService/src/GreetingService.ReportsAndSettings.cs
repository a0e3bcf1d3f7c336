/*
 * Serves a set of web endpoints: saving a user or group together with its per-section rights,
 * running a report query into rows and columns, reading dashboard chart data, returning system
 * parameters and tenant details, relaying calls to a streaming server, saving problem reports, and
 * re-encrypting or listing stored passwords. Every public method returns its result through
 * Utils.json as a Stream, and most wrap it in a Response. Most methods check
 * authentication.AuthenticateUser first and return a session error through
 * Utils.handleSessionError when that check fails. Database work opens a connection from
 * Utils.getConnection and releases it in a finally block through Utils.disposeSQL. The rights save
 * builds numbered SQL placeholders that addRightsParameters must bind under the same numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web.Configuration;
using WCF.Service.jsonObj;
using System.Data;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using RestSharp;
using IxleDex.Service;
using System.Web;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        // Set User Rights Role
        public Stream web_saveUserRights(string Data)
        {
            // Parses Data as a JSON object and, in one transaction, inserts or updates the Users
            // row, deletes its User_Rights, and writes rights again from up to three packed
            // strings (StrScreenDetails, StrTabDetails, StrOptionDetails), copying them to group
            // members when IsGroup is true. Any failed step rolls everything back and returns an
            // error Response.
            Response Res = new Response();

            // Authentication is checked before Data is parsed or a connection opened, so an
            // unauthenticated call touches nothing.
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }

            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {

                // TmpInt takes the affected-row count of each ExecuteNonQuery, and a failing step
                // copies it into ErrorNumber.
                int TmpInt = 0;
                // Every value below is read from this dictionary by key through the jsonObj
                // helpers, so the request's key names must match those used here exactly.
                Dictionary<string, object> response = Utils.parseObject(Data);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // retVal gets no entries, so a successful save returns an empty dictionary as
                    // its Result.
                    Dictionary<object, object> retVal = new Dictionary<object, object>();
                    conn.Open();

                    // The Users change, the rights deletes and all the inserts share this
                    // transaction, so a failure at any later step also undoes the user insert or
                    // update.
                    using (SqlTransaction dbTrans = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        String strSql = "";
                        // cmd is replaced for each later statement, and the finally block hands
                        // the last one to Utils.disposeSQL.
                        cmd = new SqlCommand();

                        // When the IsNewUser key is absent, the request is treated as an edit of
                        // an existing user and takes the update branch.
                        if (response.ContainsKey("IsNewUser") && jsonObj.jsonObj.getBool(response, "IsNewUser"))
                        {
                            // IsActive is fixed at 1 for new rows; IsGroup is bound from the
                            // request, so the same insert creates both users and groups.
                            strSql = @"INSERT INTO Users(ID, [Password], GroupID, AllRights, IsGroup,IsActive)
                                 VALUES(@ID,@Password,@GroupID,@AllRights,@IsGroup,1)";


                            string password = jsonObj.jsonObj.getString(response, "Password");
                            // Encrypt takes both arguments by ref, so local copies of the password
                            // and encrKey are passed rather than the field itself.
                            short key = encrKey;
                            string pass = encryption.Encrypt(ref password, ref key);

                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            cmd.Parameters.Add(new SqlParameter("@IsGroup", jsonObj.jsonObj.getBool(response, "IsGroup")));
                            cmd.Parameters.Add(new SqlParameter("@GroupID", jsonObj.jsonObj.getString(response, "GroupID")));
                            cmd.Parameters.Add(new SqlParameter("@AllRights", jsonObj.jsonObj.getBool(response, "AllRights")));
                            cmd.Parameters.Add(new SqlParameter("@Password", pass));
                        }
                        else
                        {

                            // The stored password is replaced only when Ispassword is true;
                            // otherwise the second update leaves Password as it was, so editing a
                            // user without a new password keeps the old one.
                            if (response.ContainsKey("Ispassword") && jsonObj.jsonObj.getBool(response, "Ispassword"))
                            {
                                // The row is found by CurrentID while ID is set from the request,
                                // so this can rename a user: CurrentID "clerk1" with ID "clerk2"
                                // changes that row's ID to "clerk2".
                                strSql = @"Update Users   
                                      Set ID=@ID, 
                                          Password=@Password,
                                          GroupID=@GroupID,
                                          AllRights=@AllRights
                                     WHERE ID=@CurrentID ";
                                string password = jsonObj.jsonObj.getString(response, "Password");
                                short key = encrKey;
                                cmd.Parameters.Add(new SqlParameter("@Password", encryption.Encrypt(ref password, ref key)));
                            }
                            else
                            {
                                strSql = @"Update Users   
                                      Set ID=@ID, 
                                          GroupID=@GroupID,
                                          AllRights=@AllRights
                                     WHERE ID=@CurrentID ";
                            }
                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            cmd.Parameters.Add(new SqlParameter("@IsGroup", jsonObj.jsonObj.getBool(response, "IsGroup")));
                            cmd.Parameters.Add(new SqlParameter("@GroupID", jsonObj.jsonObj.getString(response, "GroupID")));
                            cmd.Parameters.Add(new SqlParameter("@AllRights", jsonObj.jsonObj.getBool(response, "AllRights")));
                            cmd.Parameters.Add(new SqlParameter("@CurrentID", jsonObj.jsonObj.getString(response, "CurrentID")));

                        }

                        // The first command is built by hand, so its connection, text and
                        // transaction are set here; later commands pass all three to the
                        // constructor.
                        cmd.Connection = conn;
                        cmd.CommandText = strSql;
                        cmd.Transaction = dbTrans;

                        // At least one row must be affected. An update whose CurrentID matches no
                        // row returns 0, and the whole save is rolled back with "Could not save
                        // User".
                        TmpInt = cmd.ExecuteNonQuery();
                        if (TmpInt < 1)
                        {
                            Res.Error = true;
                            Res.ErrorNumber = TmpInt;
                            Res.Result = "Could not save User";

                            // Rollback and close run before returning; if rollback throws, the
                            // error is reported with ErrorNumber -100. The using blocks dispose
                            // the transaction and connection on either return.
                            try
                            {
                                dbTrans.Rollback();
                                conn.Close();
                                return Utils.json(Res);
                            }
                            catch (Exception eRollback)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = -100;
                                Utils.handleException(eRollback, "2-gen-005002", Res);
                                return Utils.json(Res);
                            }
                        }


                        // All existing rights of CurrentID are removed before rights are written,
                        // so the save replaces the user's rights rather than merging with them.
                        strSql = "delete User_Rights where userid=@CurrentID";
                        cmd = new SqlCommand(strSql, conn, dbTrans);
                        cmd.Parameters.Add(new SqlParameter("@CurrentID", jsonObj.jsonObj.getString(response, "CurrentID")));
                        TmpInt = cmd.ExecuteNonQuery();

                        // Unlike the Users step, zero deleted rows is accepted here, since a new
                        // user or a user with no rights has none; only a negative count counts as
                        // failure.
                        if (TmpInt < 0)
                        {
                            Res.Error = true;
                            Res.ErrorNumber = TmpInt;
                            Res.Result = "Could not delete User Rights ";

                            try
                            {
                                dbTrans.Rollback();
                                conn.Close();
                                return Utils.json(Res);
                            }
                            catch (Exception eRollback)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = -100;
                                Utils.handleException(eRollback, "2-gen-005002", Res);
                                return Utils.json(Res);
                            }
                        }

                        // For a group, members still pointing at the old group ID are moved to the
                        // new ID, then every member's rights are cleared so the group's rights can
                        // be copied to them below.
                        if (response.ContainsKey("IsGroup") && jsonObj.jsonObj.getBool(response, "IsGroup"))
                        {
                            // The "@CurrentID <> ''" condition keeps an empty CurrentID from
                            // matching, and so re-assigning, users whose GroupID is empty.
                            strSql = "Update Users Set GroupID=@ID Where GroupID=@CurrentID AND @CurrentID <> ''";
                            cmd = new SqlCommand(strSql, conn, dbTrans);
                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            cmd.Parameters.Add(new SqlParameter("@CurrentID", jsonObj.jsonObj.getString(response, "CurrentID")));
                            TmpInt = cmd.ExecuteNonQuery();

                            if (TmpInt < 0)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = TmpInt;
                                Res.Result = "Could not Updated User Rights ";

                                try
                                {
                                    dbTrans.Rollback();
                                    conn.Close();
                                    return Utils.json(Res);
                                }
                                catch (Exception eRollback)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = -100;
                                    Utils.handleException(eRollback, "2-gen-005002", Res);
                                    return Utils.json(Res);
                                }
                            }

                            // This runs after the GroupID update above, so members just moved from
                            // the old ID to the new one are included in the delete.
                            strSql = "Delete User_Rights where Userid in (Select [ID] From Users where Groupid=@ID)";
                            cmd = new SqlCommand(strSql, conn, dbTrans);
                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            TmpInt = cmd.ExecuteNonQuery();

                            if (TmpInt < 0)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = TmpInt;
                                Res.Result = "Could not delete User Rights ";

                                try
                                {
                                    dbTrans.Rollback();
                                    conn.Close();
                                    return Utils.json(Res);
                                }
                                catch (Exception eRollback)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = -100;
                                    Utils.handleException(eRollback, "2-gen-005002", Res);
                                    return Utils.json(Res);
                                }
                            }
                        }

                        // Screen rights arrive as a single packed string; the block runs only when
                        // the key exists and its value is non-empty, otherwise no screen rights
                        // are written.
                        if (response.ContainsKey("StrScreenDetails") && !String.IsNullOrEmpty(jsonObj.jsonObj.getString(response, "StrScreenDetails")) && jsonObj.jsonObj.getString(response, "StrScreenDetails") != "")
                        {
                            // Utils.split is given ',' and ';' and returns a list whose elements
                            // the foreach casts to List<String>; addRightsParameters reads
                            // SectionID from index 0 and Rights from index 1 of each.
                            List<Object> lst = Utils.split(jsonObj.jsonObj.getString(response, "StrScreenDetails"), ',', ';');
                            strSql = "";
                            foreach (List<String> rec in lst)
                            {
                                String reqVal = "";
                                // Placeholders are numbered by each row's position in lst. For two
                                // rows the text becomes "INSERT ...
                                // VALUES(@ID,@SectionID0,@Rights0);INSERT ...
                                // VALUES(@ID,@SectionID1,@Rights1);".
                                reqVal = @"@ID,@SectionID" + lst.IndexOf(rec) + ",@Rights" + lst.IndexOf(rec);

                                // All inserts are joined into one command text so a single
                                // ExecuteNonQuery writes every row; only placeholder names, never
                                // request values, are placed into the SQL.
                                strSql = strSql + "INSERT INTO User_Rights(UserID, SectionID, Rights) " +
                                                    " VALUES(" + reqVal + ");";
                            }

                            cmd = new SqlCommand(strSql, conn, dbTrans);
                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            // addRightsParameters computes the same IndexOf numbers as the loop
                            // above, so every placeholder in the batch gets a value.
                            addRightsParameters(cmd, lst);
                            // For a batch, ExecuteNonQuery returns the total rows affected across
                            // all the inserts.
                            TmpInt = cmd.ExecuteNonQuery();

                            if (TmpInt < 0)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = TmpInt;
                                Res.Result = "Could not Insert Screens User Rights ";

                                try
                                {
                                    dbTrans.Rollback();
                                    conn.Close();
                                    return Utils.json(Res);
                                }
                                catch (Exception eRollback)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = -100;
                                    Utils.handleException(eRollback, "2-gen-005002", Res);
                                    return Utils.json(Res);
                                }
                            }

                            // For a group, the same rights are copied to each member by INSERT ...
                            // SELECT over Users whose GroupID is the group's ID; a group with no
                            // members inserts nothing, and 0 is not treated as failure.
                            if (response.ContainsKey("IsGroup") && jsonObj.jsonObj.getBool(response, "IsGroup"))
                            {
                                strSql = "";
                                foreach (List<String> rec in lst)
                                {
                                    String reqVal = "";
                                    // @ID is not a value column here; it only selects the members,
                                    // and each member's own ID becomes UserID.
                                    reqVal = @"@SectionID" + lst.IndexOf(rec) + ",@Rights" + lst.IndexOf(rec);
                                    strSql = strSql + "INSERT INTO User_Rights(UserID, SectionID, Rights) " +
                                                        " SELECT ID," + reqVal + " FROM USERS WHERE GROUPID=@ID ;";
                                }

                                cmd = new SqlCommand(strSql, conn, dbTrans);
                                cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                                addRightsParameters(cmd, lst);
                                TmpInt = cmd.ExecuteNonQuery();

                                if (TmpInt < 0)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = TmpInt;
                                    Res.Result = "Could not Insert Screens User Rights ";

                                    try
                                    {
                                        dbTrans.Rollback();
                                        conn.Close();
                                        return Utils.json(Res);
                                    }
                                    catch (Exception eRollback)
                                    {
                                        Res.Error = true;
                                        Res.ErrorNumber = -100;
                                        Utils.handleException(eRollback, "2-gen-005002", Res);
                                        return Utils.json(Res);
                                    }
                                }
                            }
                        }


                        // Tab rights follow the same steps as screen rights: one batch insert for
                        // the user, then a copy to each member when IsGroup is true.
                        if (response.ContainsKey("StrTabDetails") && !String.IsNullOrEmpty(jsonObj.jsonObj.getString(response, "StrTabDetails")) && jsonObj.jsonObj.getString(response, "StrTabDetails") != "")
                        {
                            List<Object> lst = Utils.split(jsonObj.jsonObj.getString(response, "StrTabDetails"), ',', ';');
                            strSql = "";
                            foreach (List<String> rec in lst)
                            {
                                String reqVal = "";
                                reqVal = @"@ID,@SectionID" + lst.IndexOf(rec) + ",@Rights" + lst.IndexOf(rec);
                                strSql = strSql + "INSERT INTO User_Rights (UserID, SectionID, Rights) " +
                                                    " VALUES(" + reqVal + ");";
                            }

                            cmd = new SqlCommand(strSql, conn, dbTrans);
                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            addRightsParameters(cmd, lst);
                            TmpInt = cmd.ExecuteNonQuery();

                            if (TmpInt < 0)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = TmpInt;
                                Res.Result = "Could not Insert Tab User Rights ";

                                try
                                {
                                    dbTrans.Rollback();
                                    conn.Close();
                                    return Utils.json(Res);
                                }
                                catch (Exception eRollback)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = -100;
                                    Utils.handleException(eRollback, "2-gen-005002", Res);
                                    return Utils.json(Res);
                                }
                            }

                            if (response.ContainsKey("IsGroup") && jsonObj.jsonObj.getBool(response, "IsGroup"))
                            {
                                strSql = "";
                                foreach (List<String> rec in lst)
                                {
                                    String reqVal = "";
                                    reqVal = @"@SectionID" + lst.IndexOf(rec) + ",@Rights" + lst.IndexOf(rec);
                                    strSql = strSql + "INSERT INTO User_Rights(UserID, SectionID, Rights) " +
                                                        " SELECT ID," + reqVal + " FROM USERS WHERE GROUPID=@ID ;";
                                }

                                cmd = new SqlCommand(strSql, conn, dbTrans);
                                cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                                addRightsParameters(cmd, lst);
                                TmpInt = cmd.ExecuteNonQuery();

                                if (TmpInt < 0)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = TmpInt;
                                    Res.Result = "Could not Insert Tab User Rights ";

                                    try
                                    {
                                        dbTrans.Rollback();
                                        conn.Close();
                                        return Utils.json(Res);
                                    }
                                    catch (Exception eRollback)
                                    {
                                        Res.Error = true;
                                        Res.ErrorNumber = -100;
                                        Utils.handleException(eRollback, "2-gen-005002", Res);
                                        return Utils.json(Res);
                                    }
                                }
                            }
                        }


                        // Option rights are handled the same way; all three sets end up in
                        // User_Rights, distinguished only by their SectionID values.
                        if (response.ContainsKey("StrOptionDetails") && !String.IsNullOrEmpty(jsonObj.jsonObj.getString(response, "StrOptionDetails")) && jsonObj.jsonObj.getString(response, "StrOptionDetails") != "")
                        {
                            List<Object> lst = Utils.split(jsonObj.jsonObj.getString(response, "StrOptionDetails"), ',', ';');
                            strSql = "";
                            foreach (List<String> rec in lst)
                            {
                                String reqVal = "";
                                reqVal = @"@ID,@SectionID" + lst.IndexOf(rec) + ",@Rights" + lst.IndexOf(rec);
                                strSql = strSql + "INSERT INTO User_Rights(UserID, SectionID, Rights) " +
                                                    " VALUES(" + reqVal + ");";
                            }

                            cmd = new SqlCommand(strSql, conn, dbTrans);
                            cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                            addRightsParameters(cmd, lst);
                            TmpInt = cmd.ExecuteNonQuery();

                            if (TmpInt < 0)
                            {
                                Res.Error = true;
                                Res.ErrorNumber = TmpInt;
                                Res.Result = "Could not Insert option User Rights ";

                                try
                                {
                                    dbTrans.Rollback();
                                    conn.Close();
                                    return Utils.json(Res);
                                }
                                catch (Exception eRollback)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = -100;
                                    Utils.handleException(eRollback, "2-gen-005002", Res);
                                    return Utils.json(Res);
                                }
                            }

                            if (response.ContainsKey("IsGroup") && jsonObj.jsonObj.getBool(response, "IsGroup"))
                            {
                                strSql = "";
                                foreach (List<String> rec in lst)
                                {
                                    String reqVal = "";
                                    reqVal = @"@SectionID" + lst.IndexOf(rec) + ",@Rights" + lst.IndexOf(rec);
                                    strSql = strSql + "INSERT INTO User_Rights(UserID, SectionID, Rights) " +
                                                        " SELECT ID," + reqVal + " FROM USERS WHERE GROUPID=@ID ;";
                                }

                                cmd = new SqlCommand(strSql, conn, dbTrans);
                                cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(response, "ID")));
                                addRightsParameters(cmd, lst);
                                TmpInt = cmd.ExecuteNonQuery();

                                if (TmpInt < 0)
                                {
                                    Res.Error = true;
                                    Res.ErrorNumber = TmpInt;
                                    Res.Result = "Could not Insert option User Rights ";

                                    try
                                    {
                                        dbTrans.Rollback();
                                        conn.Close();
                                        return Utils.json(Res);
                                    }
                                    catch (Exception eRollback)
                                    {
                                        Res.Error = true;
                                        Res.ErrorNumber = -100;
                                        Utils.handleException(eRollback, "2-gen-005002", Res);
                                        return Utils.json(Res);
                                    }
                                }
                            }
                        }

                        // Commit is reached only after every step passed. An exception before it
                        // goes to the outer catch, and disposing the uncommitted transaction in
                        // the using block rolls it back.
                        dbTrans.Commit();
                        Res.Result = retVal;
                        conn.Close();
                    }
                }

            }
            catch (Exception e)
            {
                // Parsing, connection and SQL exceptions are reported with the same error code as
                // the rollback failures above.
                Utils.handleException(e, "2-gen-005002", Res);
            }
            finally
            {
                // disposeSQL receives whichever command cmd last pointed to, together with the
                // connection.
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(Res);
        }

        private static void addRightsParameters(SqlCommand cmd, List<Object> lst)
        {
            foreach (List<String> rec in lst)
            {
                cmd.Parameters.Add(new SqlParameter("@SectionID" + lst.IndexOf(rec), rec[0] ?? ""));
                cmd.Parameters.Add(new SqlParameter("@Rights" + lst.IndexOf(rec), rec[1] ?? ""));
            }
        }

        public Stream web_generateReport(String queryString, String parameters)
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }

            Dictionary<string, object> retVal = new Dictionary<string, object>();
            bool success = true;

            List<object> rows = new List<object>();
            List<object> columns = new List<object>();
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            SqlConnection conn = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand(queryString, conn);
                    // Only the exact text "{}" skips parsing; any other text is parsed and every
                    // key is bound.
                    if (parameters != "{}")
                    {
                        Dictionary<string, Object> parameterlist = Utils.parseObject(parameters);
                        foreach (var x in parameterlist.Keys)
                        {
                            // Example: parameters {"classId":5} binds @classId to 5 for use in
                            // queryString.
                            cmd.Parameters.Add(new SqlParameter("@" + x, parameterlist[x]));
                        }
                    }
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        List<object> rec = new List<object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            // Column names are collected only while the first row is read, so an
                            // empty result returns no columns as well as no rows.
                            if (rows.Count == 0)
                            {
                                columns.Add(dr.GetName(i).ToString());
                            }

                            // A column named exactly "path" is treated as an image file path: the
                            // file is loaded and its bytes returned as Base64 instead of the path
                            // text. A missing file or unreadable image throws, ending the read
                            // with success false.
                            if (dr.GetName(i).ToString().Equals("path"))
                            {
                                using (var img = System.Drawing.Image.FromFile(dr.GetValue(i).ToString()))
                                {
                                    using (var ms = new System.IO.MemoryStream())
                                    {
                                        // Saving with RawFormat writes the image in its loaded
                                        // format before the bytes are Base64-encoded.
                                        img.Save(ms, img.RawFormat);
                                        byte[] imageBytes = ms.ToArray();
                                        var encodedData = Convert.ToBase64String(imageBytes);
                                        rec.Add(encodedData);
                                    }
                                }
                            }
                            else
                            {
                                rec.Add(dr.GetValue(i));
                            }
                        }
                        rows.Add(rec);
                    }
                    dr.Close();
                    conn.Close();
                }

            }
            catch (Exception e)
            {
                // The exception object is not used; callers only see success set to false.
                success = false;
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            // The result is a dictionary rather than a Response, so this endpoint's JSON shape
            // differs from the others except on the session-error path.
            retVal["success"] = success;
            retVal["rows"] = rows;
            retVal["columns"] = columns;
            return Utils.json(retVal);
        }

        /// <summary>
        /// Reads every ChartData row and shapes it through getChartData in the "chartjs" format,
        /// with Data1 and Data2 as data columns and Data1Label as the label column.
        /// </summary>
        public Stream web_getDashboardChartData()
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }

            Dictionary<string, object> chartData = new Dictionary<string, object>();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand(@"SELECT ID, Data1Label, Data1, Data2 FROM ChartData", conn);

                    dr = cmd.ExecuteReader();
                    // getChartData reads from the open reader, so it has to run before dr.Close.
                    chartData = getChartData(dr, "chartjs", new ArrayList() { "Data1", "Data2" }, "Data1Label", "");

                    dr.Close();
                    conn.Close();
                }

                // Res.Result is set only after the connection block finishes; on an exception it
                // stays unset and handleException fills in the error.
                Res.Result = chartData;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-020008", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(Res);
        }

        /// <summary>
        /// Same query as web_getDashboardChartData, but the chart format comes from chartType and
        /// getChartData receives an extra true argument; errors are reported with a different code.
        /// </summary>
        public Stream web_getDashboardKendoChartData(string chartType)
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }

            Dictionary<string, object> chartData = new Dictionary<string, object>();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand(@"SELECT ID, Data1Label, Data1, Data2 FROM ChartData", conn);

                    dr = cmd.ExecuteReader();
                    chartData = getChartData(dr, chartType, new ArrayList() { "Data1", "Data2" }, "Data1Label", "", true);

                    dr.Close();
                    conn.Close();
                }

                Res.Result = chartData;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-020002", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(Res);
        }

        /// <summary>
        /// Runs without authentication. Reloads the SystemParameters singleton, takes its
        /// parameters and adds SchoolsCount counted from Schools on the "TenantConnection"
        /// connection.
        /// </summary>
        public Stream getSystemParameters()
        {
            Response Res = new Response();
            Dictionary<string, object> systemParameters = new Dictionary<string, object>();
            // The reload runs on every call, so the returned values reflect the parameters as just
            // reloaded.
            SystemParameters.GetInstance().ReloadSystemParameters();
            systemParameters = SystemParameters.GetInstance().GetSystemParameters();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            try
            {
                using (conn = Utils.getConnection("TenantConnection"))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT COUNT(ID) AS SchoolsCount FROM Schools", conn);
                    dr = cmd.ExecuteReader();

                    // COUNT returns exactly one row, so the loop sets SchoolsCount once.
                    while (dr.Read())
                    {
                        systemParameters["SchoolsCount"] = jsonObj.jsonObj.getInt(dr, "SchoolsCount");
                    }
                    dr.Close();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // set default schools count as 1
                systemParameters["SchoolsCount"] = 1;
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            Res.Result = systemParameters;
            return Utils.json(Res);
        }

        /// <summary>
        /// Makes the singleton reload its parameters and returns true. There is no authentication
        /// check and no try block here, so an exception from the reload is not caught in this
        /// method.
        /// </summary>
        public Stream reloadSystemParameters()
        {
            Response Res = new Response();
            SystemParameters.GetInstance().ReloadSystemParameters();
            Res.Result = true;
            return Utils.json(Res);
        }

        /// <summary>
        /// Returns Code and Name from the first Tenants row on the "TenantConnection" connection.
        /// With no row the defaults "000" and "" are returned.
        /// </summary>
        public Stream getTenant()
        {
            Response Res = new Response();
            Dictionary<string, object> retVal = new Dictionary<string, object>
            {
                { "Code", "000" },
                {"Name","" }
            };

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            try
            {
                using (conn = Utils.getConnection("TenantConnection"))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Tenants", conn);
                    dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        // The loop runs at most once because the query is TOP 1.
                        retVal["Code"] = jsonObj.jsonObj.getString(dr, "Code");
                        retVal["Name"] = jsonObj.jsonObj.getString(dr, "Name");
                    }
                    dr.Close();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Result is assigned after this catch, so even after an error the caller gets the
                // dictionary, holding defaults or the values already read, together with whatever
                // handleException recorded.
                Utils.handleException(e, "1-gen-005008", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            Res.Result = retVal;
            return Utils.json(Res);
        }

        /// <summary>
        /// Relays a request to the streaming server whose URL is the streamingServerURL system
        /// parameter. Args is JSON with "api", a path relative to that URL, and "method", where
        /// "post" in any case selects POST and anything else GET. The XML reply is converted with
        /// Xml2Json, and its "response" element is returned when returncode is SUCCESS.
        /// </summary>
        public Stream bbb_api(String Args)
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> e = Utils.parseObject(Args);

                Dictionary<string, object> arguments = SystemParameters.GetInstance().GetSystemParameters();

                string serverurl = jsonObj.jsonObj.getString(arguments, "streamingServerURL");
                // An empty server URL stops before any HTTP call, with ErrorNumber -101.
                if (serverurl == "")
                {
                    Res.Error = true;
                    Res.ErrorNumber = -101;
                    Res.Result = "Streaming Server URL Is Empty!!!";
                    return Utils.json(Res);
                }

                string api = jsonObj.jsonObj.getString(e, "api");
                // An api value that parses as an absolute URI is rejected, so the request can only
                // target a path relative to serverurl.
                if (Uri.TryCreate(api, UriKind.Absolute, out Uri apiUri))
                {
                    Res.Error = true;
                    Res.ErrorNumber = -101;
                    Res.Result = "Invalid API path";
                    return Utils.json(Res);
                }

                var client = new RestClient(serverurl);

                var request = new RestRequest(jsonObj.jsonObj.getString(e, "api"));

                // ToLower makes "POST" and "Post" both select POST.
                request.Method = jsonObj.jsonObj.getString(e, "method").ToLower() == "post" ? Method.POST : Method.GET;
                // XML is requested because the reply content is parsed as XML below.
                request.AddHeader("Accept", "text/xml");

                IRestResponse response = client.Execute(request);

                // A failed HTTP exchange is reported with -100 and RestSharp's ErrorMessage, kept
                // apart from the -101 errors the server reports itself.
                if (!response.IsSuccessful)
                {
                    Res.Error = true;
                    Res.ErrorNumber = -100;
                    Res.Result = response.ErrorMessage;
                }
                else
                {
                    // Newlines are removed and "\/" becomes "/" before conversion. The root
                    // "response" element is cast to a dictionary; a reply without it throws into
                    // the catch below.
                    Dictionary<string, object> r = (Dictionary<string, object>)Xml2Json(response.Content.Replace("\n", "").Replace("\\/", "/"))["response"];

                    // The server's own returncode tells a failed call apart from an HTTP failure;
                    // when it is not SUCCESS, its message becomes the error text with -101.
                    if (jsonObj.jsonObj.getString(r, "returncode") != "SUCCESS")
                    {
                        Res.Error = true;
                        Res.ErrorNumber = -101;
                        Res.Result = jsonObj.jsonObj.getString(r, "message");
                    }
                    else
                    {
                        // On success the whole converted response element is returned, returncode
                        // included.
                        Res.Result = r;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-bbb-00001", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(Res);
        }

        /// <summary>
        /// Saves a problem report through the stored procedure web_SaveReportAProblem, passing the
        /// IDs, type and note from Arg plus the current user, and returns the ID the procedure
        /// yields.
        /// </summary>
        public Stream web_saveReportAProblem(string Arg)
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }
            SqlConnection conn = null;

            SqlCommand cmd = null;

            try
            {

                Dictionary<string, Object> res = Utils.parseObject(Arg);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_SaveReportAProblem", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(res, "StudentID")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(res, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(res, "ParentID")));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(res, "UserID")));
                    cmd.Parameters.Add(new SqlParameter("@ReportAProblemTypeID", jsonObj.jsonObj.getInt(res, "ReportAProblemTypeID")));
                    cmd.Parameters.Add(new SqlParameter("@Note", jsonObj.jsonObj.getString(res, "Note")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // CurrentComputer is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conn.Open();
                    // The first column of the first row is parsed as int; if the procedure returns
                    // no row, ExecuteScalar yields null and the ToString call throws into the
                    // catch.
                    int reportAProblemId = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // A value below 1 is taken as a failure code from the procedure and returned
                    // as both ErrorNumber and Result.
                    if (reportAProblemId < 1)
                    {
                        Res.Error = true;
                        Res.ErrorNumber = reportAProblemId;
                        Res.Result = reportAProblemId;
                    }
                    else
                    {
                        Res.Result = reportAProblemId;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-def-00001", Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }

            return Utils.json(Res);
        }
        /// <summary>
        /// Passes str and the fixed value 105 to decryptString and serialises the return value
        /// directly, with no Response wrapper and no authentication check.
        /// </summary>
        public Stream decrypt(string str)
        {
            return Utils.json(decryptString(str, 105));
        }

        /// <summary>
        /// Rewrites every stored password: each value is decrypted with Encryption.Decrypt and
        /// written back through encryption.Encrypt with encrKey. On success Res.Result is left
        /// unset.
        /// </summary>
        public Stream web_encryptPasswords()
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand(@"SELECT ID, Password FROM Users", conn);
                    dr = cmd.ExecuteReader();

                    // Each row's update is issued on the same connection while the reader still
                    // has that row open.
                    while (dr.Read())
                    {
                        SqlCommand updateCmd = new SqlCommand(@"UPDATE Users SET Password = @Password WHERE ID = @ID", conn);
                        updateCmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(dr, "ID")));
                        // Decrypt is called on the Encryption type while Encrypt is called on the
                        // encryption member, so values are read with one and written with the
                        // other.
                        string password = Encryption.Decrypt(jsonObj.jsonObj.getString(dr, "Password"));
                        short key = encrKey;
                        updateCmd.Parameters.Add(new SqlParameter("@Password", encryption.Encrypt(ref password, ref key)));
                        // There is no transaction here, so an exception partway leaves earlier
                        // rows rewritten and later rows untouched.
                        updateCmd.ExecuteNonQuery();
                    }
                    dr.Close();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // handleException is called here without an error code string.
                Utils.handleException(e, Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(Res);
        }
        /// <summary>
        /// Decrypts every non-empty stored password and returns two lists: Success holds values
        /// that decrypted and Fail holds the raw stored values whose decryption threw. Neither list
        /// carries user IDs; entries appear in reader order.
        /// </summary>
        public Stream web_getPasswords()
        {
            Response Res = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(Res);
                return Utils.json(Res);
            }
            Dictionary<string, object> retVal = new Dictionary<string, object>();
            List<string> succ = new List<string>();
            List<string> fail = new List<string>();
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Empty passwords are filtered out by the query, so they appear in neither
                    // list.
                    cmd = new SqlCommand(@"SELECT ID, Password FROM Users WHERE Password <> ''", conn);
                    dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        // The per-row try keeps one value that cannot be decrypted from stopping
                        // the loop; it is recorded in Fail instead.
                        try
                        {
                            succ.Add(Encryption.Decrypt(jsonObj.jsonObj.getString(dr, "Password")));
                        }
                        catch(Exception e)
                        {
                            fail.Add(jsonObj.jsonObj.getString(dr, "Password"));
                        }
                    }
                    dr.Close();
                    conn.Close();
                }
                // The lists are placed in Result only after the reader finishes; an exception
                // before this leaves Result unset.
                retVal["Success"] = succ;
                retVal["Fail"] = fail;
                Res.Result = retVal;
            }
            catch (Exception e)
            {
                Utils.handleException(e, Res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(Res);
           
        }

    }
}
