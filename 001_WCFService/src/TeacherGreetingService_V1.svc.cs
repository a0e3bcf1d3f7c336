/*
 * Serves the JSON endpoints of a teacher-facing app over WCF: app version checks, login and
 * profile lookup, class, subject and parent lists, daily homework, student and parent
 * conversations, and school announcements. Most public methods follow one pattern: parse the JSON
 * argument string with Utils.parseObject, open a new SqlConnection chosen by CONN_MAIN, run
 * parameterized SQL or a stored procedure, copy each row into a dictionary, and return Utils.json
 * of a Response. Failures are caught and passed to Utils.handleException with a short error code,
 * so the caller gets a Response rather than an exception. login and loginWithEmail use
 * _getUserProfile and the Authentication helper built in the constructor, and getProfile joins
 * _getUserProfile with _getSchoolRights. comm_saveAnnouncement stores uploaded files in a tmp
 * folder first and moves them to Uploads only after the database save has not flagged an error.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    /// <summary>
    /// PerCall gives every request its own instance, so the constructor and the instance fields
    /// start fresh on each call and only the static fields are shared. HttpContext.Current, which
    /// login, loginWithEmail and the announcement endpoints read, is set only when the host runs
    /// WCF in ASP.NET compatibility mode, which this attribute allows.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class TeacherGreetingService_V1 : ITeacherGreetingService_V1
    {
        #region First Level Layer
        /// <summary>
        /// The local machine name is the key passed to every Utils.getConnection call and to the
        /// Authentication constructor. It is a public static field that is not read-only, so
        /// assigning it anywhere changes the database target for every later request in the
        /// process.
        /// </summary>
        public static String CONN_MAIN = Environment.MachineName;
        /// <summary>
        /// Used only by login to turn the stored Password column back into plain text before it is
        /// compared with the submitted password.
        /// </summary>
        VBSecurity.VBEncryption encryption = new VBSecurity.VBEncryption();
        /// <summary>
        /// Assigned in the constructor. Because the service is per call, each request gets a new
        /// Authentication object that the login methods use to create and save tokens.
        /// </summary>
        private Authentication authentication = null;
        /// <summary>
        /// Key passed to encryption.Decryption in login. login copies it into a local before the
        /// by-ref call, so the shared static value is never passed by reference.
        /// </summary>
        private static short encrKey = 105;

        /// <summary>
        /// Runs once per request because of PerCall. It passes CONN_MAIN together with the table
        /// and column names that the Authentication helper needs for its token work.
        /// </summary>
        public TeacherGreetingService_V1()
        {
            authentication = new Authentication(CONN_MAIN, "Users", "UserAuthentication");
        }

        /// <summary>
        /// The body is empty, so a call to this operation does nothing here and returns no data.
        /// </summary>
        public void HANDLE_OPTIONS_REQUEST() { }

        /// <summary>
        /// Returns a default Response as JSON without touching the database, which lets a client
        /// check that the service answers.
        /// </summary>
        public Stream ping()
        {
            return Utils.json(new Response());
        }
        #endregion


        #region TeacherGreeting
        /// <summary>
        /// Reads one row of Users by ID and copies selected columns into a dictionary under the
        /// JSON key names that clients get. It returns an empty dictionary when no user matches and
        /// null when any exception is thrown, so callers that need a user must test for both cases.
        /// The login methods and getProfile call it.
        /// </summary>
        private Dictionary<string, object> _getUserProfile(string userID)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> result = new Dictionary<string, object>();
            try
            {
                // The using assigns the outer conn variable, so the finally block can still reach
                // the same connection through Utils.disposeSQL after the using has ended.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // TOP 1 means the while loop below runs at most once. The ID is bound as a
                    // parameter, not joined into the SQL text.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @ID", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", userID));

                    reader = cmd.ExecuteReader();

                    // If no row comes back the loop body never runs and result stays an empty
                    // dictionary rather than null.
                    while (reader.Read())
                    {
                        result["Name"] = jsonObj.jsonObj.getString(reader, "ID", "");
                        result["Username"] = jsonObj.jsonObj.getString(reader, "ID", "");
                        result["FullName"] = jsonObj.jsonObj.getString(reader, "FullName", "");
                        // The three flags, like AllRights, use false when the column has no usable
                        // value, so a user row with empty role flags comes back with every role
                        // false.
                        result["AllRights"] = jsonObj.jsonObj.getBool(reader, "AllRights", false);
                        result["IsParent"] = jsonObj.jsonObj.getBool(reader, "IsParent", false);
                        result["IsStudent"] = jsonObj.jsonObj.getBool(reader, "IsStudent", false);
                        result["IsTeacher"] = jsonObj.jsonObj.getBool(reader, "IsTeacher", false);
                        // The linked student, parent and teacher IDs default to 0. Other endpoints
                        // treat 0 as "none", for example sharedTeacherClassSubjects skips a
                        // TeacherID filter of 0.
                        result["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        result["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                        result["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        result["Email"] = jsonObj.jsonObj.getString(reader, "Email", "");
                        // getProfile reads this value back with getInt to pass it to
                        // _getSchoolRights.
                        result["GarnevoUserType"] = jsonObj.jsonObj.getInt(reader, "GarnevoUserType", 0);
                    }

                    // Closing early releases the reader before the using block disposes the
                    // connection. The finally block still disposes all three objects.
                    reader.Close();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // The error goes to a new Response that is then thrown away, so the caller's
                // Response is not marked. The caller learns of the failure only from the null
                // result.
                Utils.handleException(ex, new Response());
                // null signals failure. getProfile turns it into an ApplicationException, while
                // login and loginWithEmail later fail when they write the Token key into it.
                result = null;
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return result;
        }
        /// <summary>
        /// Lists every school, key stage, class, section and subject row that the user has rights
        /// to, as one dictionary per row with the SQL aliases as keys. On any exception it still
        /// returns the list gathered so far, which is usually empty, so callers cannot tell a
        /// failure from a user with no rights.
        /// </summary>
        private List<object> _getSchoolRights(string userID, int garnevoUserType)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<object> result = new List<object>();
            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    string _table = "";
                    if (garnevoUserType.Equals(1))
                    {
                        _table = "Coordinator_Rights";
                    }
                    else if (garnevoUserType.Equals(2))
                    {
                        _table = "Teacher_Rights";
                    }
                    _table = "Teacher_Rights";
                    // {0} is filled with the _table value chosen above, while the user ID stays a
                    // bound parameter. Only rows whose Rights column equals '1' are returned, and
                    // the ORDER BY on school, class, section and subject IDs keeps the rows of one
                    // school together for the client.
                    string sql = string.Format(@"SELECT s.ID SchoolID, s.Code SchoolCode, s.Name SchoolAName, s.EName SchoolEName, s.Abbreviation SchoolAbbreviation,
                                                        ks.ID KeystageID, ks.Code KeystageCode, ks.Name KeystageAName, ks.EName KeystageEName, ks.Name KeystageAbbreviation,
                                                        c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName, c.Abbreviation ClassAbbreviation,
                                                        ms.ID SectionID, ms.Code SectionCode, ms.Name SectionAName, ms.EName SectionEName, ms.Name SectionAbbreviation,
                                                        sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName, sub.AliasName SubjectAbbreviation
                                                FROM {0} r INNER JOIN Schools s ON r.SchoolID = s.ID
                                                           INNER JOIN Classes c ON r.ClassID = c.ID
                                                           INNER JOIN MainSections ms ON r.MainSectionID = ms.ID
                                                           INNER JOIN Subjects sub ON r.SubjectMID = sub.ID
                                                           INNER JOIN Keystage ks ON r.KeyStageID = ks.ID
                                                WHERE r.UserID = @UserID AND r.Rights = '1'
                                                ORDER BY s.ID, c.ID, ms.ID, sub.ID", _table);
                    // The command is built from the formatted SQL text. Its only parameter is
                    // @UserID.
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        // Each column is copied under its alias name, so adding a column to the
                        // SELECT adds a key to every result dictionary with no other change.
                        // Values come straight from GetValue, so NULL columns are DBNull.Value
                        // rather than a default.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        result.Add(dic);
                    }

                    reader.Close();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // The handled exception goes to a throwaway Response, and whatever rows were read
                // before the failure are still returned.
                Utils.handleException(ex, new Response());
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return result;
        }

        /// <summary>
        /// Compares the app version stored in SysParam for the caller's platform with the
        /// CurrentVersion the caller sends and reports whether a newer build exists. It expects
        /// args to contain a Platform key. If it is missing, the dictionary indexer throws
        /// KeyNotFoundException and the reply is an error with code 1-upd-001001.
        /// </summary>
        public Stream checkUpdate(string Args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                Dictionary<string, object> result = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // ISNULL makes a NULL version read as '0.0' and a NULL link as an empty
                    // string, so new Version below does not receive null when the column is unset.
                    cmd.CommandText = "SELECT ISNULL(iOSAppVersionNumber_TeacherApp, '0.0') iOSAppVersionNumber_TeacherApp, ISNULL(iOSUpdateLink_TeacherApp, '') iOSUpdateLink_TeacherApp, ISNULL(AndroidAppVersionNumber_TeacherApp, '0.0') AndroidAppVersionNumber_TeacherApp, ISNULL(AndroidUpdateLink_TeacherApp, '') AndroidUpdateLink_TeacherApp FROM SysParam";

                    conn.Open();
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Any Platform other than "ios", in any letter case, selects the Android
                        // version number. The two update links are both read whatever the
                        // platform.
                        string versionStr = args["Platform"].ToString().ToLower().Equals("ios") ? jsonObj.jsonObj.getString(reader, "iOSAppVersionNumber_TeacherApp", "") : jsonObj.jsonObj.getString(reader, "AndroidAppVersionNumber_TeacherApp", "");
                        string AndroidLink = jsonObj.jsonObj.getString(reader, "AndroidUpdateLink_TeacherApp", "");
                        string iosLink = jsonObj.jsonObj.getString(reader, "iOSUpdateLink_TeacherApp", "");

                        // System.Version needs at least major and minor parts. A stored value such
                        // as "2" or "" throws here, and the outer catch returns an error response
                        // instead of an answer.
                        Version appVersionObj = new Version(versionStr);
                        Version currentVersionObj = new Version(jsonObj.jsonObj.getString(args, "CurrentVersion", "0.0"));
                        // A positive result means the stored version is newer. Example: stored
                        // "2.1" against client "2.0.5" compares major 2 = 2, then minor 1 > 0, so
                        // an update is offered. Stored "2.1" against client "2.1.0" compares less,
                        // because an unset build part counts as lower than 0, so no update is
                        // offered.
                        int compare = appVersionObj.CompareTo(currentVersionObj);
                        if (compare > 0)
                        {
                            result["UpdateAvailable"] = true;
                            result["UpdateVersion"] = versionStr;
                            result["AndroidUpdateLink"] = AndroidLink;
                            result["iOSUpdateLink"] = iosLink;
                        }
                        else
                        {
                            // When the versions are equal or the client is newer, the same four
                            // keys are still sent with blank values, so the client always gets the
                            // same shape. If SysParam returns no rows, result stays empty.
                            result["UpdateAvailable"] = false;
                            result["UpdateVersion"] = "";
                            result["AndroidUpdateLink"] = "";
                            result["iOSUpdateLink"] = "";
                        }
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                // Any failure, including a bad version string or a missing Platform key, is
                // reported under this code.
                Utils.handleException(ex, "1-upd-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Checks a username and password against the Users table, then builds the user's profile,
        /// creates and saves an auth token, and returns the profile with a Token key added. The
        /// token is also written to the response headers under Authentication.AUTHORIZATION_KEY. A
        /// wrong password or an unknown user throws ApplicationException, which is reported through
        /// the catch that takes no error code.
        /// </summary>
        public Stream login(String Args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                Dictionary<string, object> userInfo = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The Username argument is matched against the ID column. TOP 1 limits the
                    // read to one row.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @Username", conn);
                    cmd.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(args, "Username", "")));
                    reader = cmd.ExecuteReader();

                    // HasRows separates an unknown user, handled in the else branch, from a known
                    // user whose password is checked inside the loop.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // Password is read with the indexer and ToString. A NULL password
                            // becomes an empty string, which then goes to the decryption call.
                            string storedPassword = reader["Password"].ToString();
                            // Decryption takes both values by reference, so a local copy of
                            // encrKey is passed, and any change the call makes reaches only this
                            // local, not the shared static field.
                            short key = encrKey;
                            string pwd = encryption.Decryption(ref storedPassword, ref key);
                            // The match is an exact, case-sensitive string comparison. A missing
                            // Password argument becomes an empty string and only matches a stored
                            // value that decrypts to empty.
                            if (jsonObj.jsonObj.getString(args, "Password", "").Equals(pwd))
                            {
                                // The profile is read with its own connection while this reader is
                                // still open on the first one. If _getUserProfile fails it returns
                                // null, and the Token assignment below then throws and is reported
                                // under 1-mobgen-010001.
                                userInfo = this._getUserProfile(jsonObj.jsonObj.getString(reader, "ID", ""));
                                // A new token is generated and then saved against the user ID.
                                // What SaveToken returns is what the client receives, both in the
                                // header and in the body.
                                string _authToken = authentication.GenerateToken();
                                string _authSaveToken = authentication.SaveToken(jsonObj.jsonObj.getString(reader, "ID", ""), _authToken, false, false);

                                // Headers are added only when SaveToken returns a non-empty
                                // string. Otherwise the body still gets the Token key, holding
                                // that empty or null value.
                                if (!string.IsNullOrEmpty(_authSaveToken))
                                {
                                    // Adds ten headers whose names and values are random strings.
                                    // rnd.Next(20, 25) gives a length from 20 to 24, because the
                                    // upper bound is excluded. The real token header is added
                                    // after them.
                                    Random rnd = new Random();
                                    for (int i = 0; i < 10; i++)
                                    {
                                        string _key = Utils.getRandomString(rnd.Next(20, 25));
                                        string _val = Utils.getRandomString(rnd.Next(20, 25));

                                        HttpContext.Current.Response.Headers.Add(_key, _val);
                                    }

                                    // Writes through HttpContext.Current, which is null when
                                    // ASP.NET compatibility is off. The resulting exception would
                                    // end up in the general catch.
                                    HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, _authSaveToken);
                                }

                                // The token is added to the profile dictionary, so the JSON result
                                // carries the user fields and Token at the same level.
                                userInfo["Token"] = _authSaveToken;
                                res.Result = userInfo;
                            }
                            else
                            {
                                // The same text is used as for an unknown user, so the reply does
                                // not show which of the two checks failed.
                                throw new ApplicationException("Incorrect username or password");
                            }
                        }
                        reader.Close();
                        conn.Close();
                    }
                    else
                    {
                        throw new ApplicationException("Incorrect username or password");
                    }
                }
            }
            catch (ApplicationException ex)
            {
                // reader or conn may still be null if the exception came before they were set, for
                // example from parseObject. The inner try swallows the NullReferenceException that
                // Close would then throw.
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception) { }
                // ApplicationException covers the two wrong-credential cases thrown above and goes
                // to the handleException overload that takes no error code.
                Utils.handleException(ex, res);
            }
            catch (Exception ex)
            {
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception) { }
                // Every other failure, such as a database error, a null profile or a header write
                // that fails, is reported under this code.
                Utils.handleException(ex, "1-mobgen-010001", res);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Finds a user by the Email column and issues a token the same way login does, but this
        /// method reads no password and makes no password comparison. If no row has that email it
        /// throws ApplicationException with "User is not registered".
        /// </summary>
        public Stream loginWithEmail(String Args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                Dictionary<string, object> userInfo = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The email is bound as a parameter, and TOP 1 picks a single row even if
                    // several users share the address.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE Email = @Email", conn);
                    cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(args, "Email", "")));
                    reader = cmd.ExecuteReader();

                    // As in login, HasRows separates "not registered" from the success path. The
                    // profile, token and header steps inside the loop match login's.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            userInfo = this._getUserProfile(jsonObj.jsonObj.getString(reader, "ID", ""));
                            string _authToken = authentication.GenerateToken();
                            string _authSaveToken = authentication.SaveToken(jsonObj.jsonObj.getString(reader, "ID", ""), _authToken, false, false);

                            if (!string.IsNullOrEmpty(_authSaveToken))
                            {
                                Random rnd = new Random();
                                for (int i = 0; i < 10; i++)
                                {
                                    string _key = Utils.getRandomString(rnd.Next(20, 25));
                                    string _val = Utils.getRandomString(rnd.Next(20, 25));

                                    HttpContext.Current.Response.Headers.Add(_key, _val);
                                }

                                HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, _authSaveToken);
                            }

                            userInfo["Token"] = _authSaveToken;
                            res.Result = userInfo;
                        }
                        reader.Close();
                        conn.Close();
                    }
                    else
                    {
                        // Reported through the same uncoded catch as login's credential errors.
                        throw new ApplicationException("User is not registered");
                    }
                }
            }
            catch (ApplicationException ex)
            {
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception) { }
                Utils.handleException(ex, res);
            }
            catch (Exception ex)
            {
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception) { }
                // Unexpected failures use their own code, different from login's.
                Utils.handleException(ex, "1-mobgen-010002", res);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns one user's profile with a SchoolRights list added, both keyed by the UserID
        /// argument. A missing UserID becomes an empty string, which usually matches no user and
        /// returns an empty profile, not an error, because only a null profile is treated as a
        /// failure.
        /// </summary>
        public Stream getProfile(String Args)
        {
            Response res = new Response();
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                // null here means _getUserProfile caught an exception, and an empty dictionary
                // means no matching row. Only the first is rejected below.
                Dictionary<string, object> userInfo = _getUserProfile(jsonObj.jsonObj.getString(args, "UserID", ""));
                if (userInfo == null)
                {
                    throw new ApplicationException("Failed to load user profile");
                }
                // The user type stored in the profile is passed along. For a user with no row,
                // getInt finds no key and passes its default 0.
                userInfo["SchoolRights"] = _getSchoolRights(jsonObj.jsonObj.getString(args, "UserID", ""), jsonObj.jsonObj.getInt(userInfo, "GarnevoUserType", 0));
                res.Result = userInfo;
            }
            catch (ApplicationException ex)
            {
                // Both catch branches use the same code, so an ApplicationException and any other
                // failure produce the same kind of reply.
                Utils.handleException(ex, "1-prf-010001", res);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-prf-010001", res);
            }
            return Utils.json(res);
        }
        /// <summary>
        /// Reloads the shared SystemParameters singleton before reading it, so each call returns
        /// current values. comm_saveAnnouncement reads the same singleton without reloading, so it
        /// may see values as old as the last reload.
        /// </summary>
        public Stream getSystemParameters()
        {
            Response res = new Response();
            // This method has no try/catch, so an exception during reload or serialization leaves
            // the method instead of being turned into a Response.
            SystemParameters.GetInstance().ReloadSystemParameters();
            res.Result = SystemParameters.GetInstance().GetSystemParameters();
            return Utils.json(res);
        }
        #endregion

        #region Shared
        /// <summary>
        /// Lists the class and section rows that a teacher user has rights to, from a view filtered
        /// by UserID and Rights = '1'. Every column of the view is returned, and DateTime values
        /// are turned into day-level strings.
        /// </summary>
        public Stream sharedTeacherClassSections(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    // The base query ends with a space so that the optional clauses and ORDER BY
                    // can be added directly. Only fixed text is added to the SQL, and user values
                    // stay in parameters.
                    string query = "SELECT * FROM garnevo_vwSections_Classes WHERE UserID = @UserID AND Rights = '1' ";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));
                    // With HasDailyHomework true, only rows whose HasDailyHomework column is 1 are
                    // kept. A missing or false flag adds no filter.
                    if (jsonObj.jsonObj.getBool(param, "HasDailyHomework", false))
                    {
                        query += " AND HasDailyHomework = 1 ";
                    }
                    // ORDER BY goes last, after any optional filter, so it must stay the final
                    // addition to query.
                    query += " ORDER BY ClassCode, SectionCode ";
                    cmd.CommandText = query;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object fieldValue = reader.GetValue(i);
                            // DateTime.Now.GetType() is typeof(DateTime), so only DateTime columns
                            // are formatted, for example as "05/09/2024" with no time part. A NULL
                            // comes back as DBNull and is kept as is.
                            if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                            {
                                fieldValue = string.Format("{0:dd/MM/yyyy}", fieldValue);
                            }
                            dic[reader.GetName(i)] = fieldValue;
                        }
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                // Errors for this list use code 1-shr-tch-001001. The matching subject list uses
                // 001002.
                Utils.handleException(ex, "1-shr-tch-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Lists the class and subject rows a teacher user has rights to. SchoolID, ClassID,
        /// SectionID and TeacherID are optional filters that apply only when non-zero. DISTINCT
        /// drops rows that repeat in every column.
        /// </summary>
        public Stream sharedTeacherClassSubjects(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();

                    // UserID and Rights = '1' are always applied, and each optional filter below
                    // adds one AND clause plus one parameter.
                    string query = "SELECT DISTINCT * FROM garnevo_vwClass_Subject WHERE UserID = @UserID AND Rights = '1'";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));

                    // 0 means "no filter". Example: SchoolID 3 with ClassID 0 adds only " AND
                    // SchoolID = @SchoolID", and any non-zero value, negative ones included, adds
                    // a clause.
                    if (!jsonObj.jsonObj.getInt(param, "SchoolID", 0).Equals(0))
                    {
                        query += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "ClassID", 0).Equals(0))
                    {
                        query += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "SectionID", 0).Equals(0))
                    {
                        query += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));
                    }

                    // Only the teacher variant of this query takes a TeacherID filter.
                    // sharedAdminClassSubjects has no such branch.
                    if (!jsonObj.jsonObj.getInt(param, "TeacherID", 0).Equals(0))
                    {
                        query += " AND TeacherID = @TeacherID";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));
                    }

                    // Added after all filters, so the sort clause stays at the end of the
                    // statement.
                    query += " ORDER BY ClassCode, SubjectCode";
                    cmd.CommandText = query;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object fieldValue = reader.GetValue(i);
                            if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                            {
                                fieldValue = string.Format("{0:dd/MM/yyyy}", fieldValue);
                            }
                            dic[reader.GetName(i)] = fieldValue;
                        }
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-tch-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Same flow as sharedTeacherClassSections, but it reads the coordinator view, so it
        /// returns the class and section rights that come from the coordinator tables. It has the
        /// same optional HasDailyHomework filter and the same date formatting.
        /// </summary>
        public Stream sharedAdminClassSections(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    // The coordinator view is filtered by the same UserID and Rights = '1' rule as
                    // the teacher version.
                    string query = "SELECT * FROM garnevo_vwSections_Classes_Coordinator WHERE UserID = @UserID AND Rights = '1' ";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));
                    if (jsonObj.jsonObj.getBool(param, "HasDailyHomework", false))
                    {
                        query += " AND HasDailyHomework = 1 ";
                    }
                    query += " ORDER BY ClassCode, SectionCode ";
                    cmd.CommandText = query;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object fieldValue = reader.GetValue(i);
                            if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                            {
                                fieldValue = string.Format("{0:dd/MM/yyyy}", fieldValue);
                            }
                            dic[reader.GetName(i)] = fieldValue;
                        }
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Coordinator version of the class and subject list. It takes optional SchoolID, ClassID
        /// and SectionID filters, each skipped when 0, has no TeacherID filter, and unlike the
        /// teacher query it does not use DISTINCT.
        /// </summary>
        public Stream sharedAdminClassSubjects(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();

                    // Reads the coordinator view, where rows are limited by UserID and Rights =
                    // '1' before the optional filters are added.
                    string query = "SELECT * FROM garnevo_vwClass_Subject_Coordinator WHERE UserID = @UserID AND Rights = '1'";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));

                    // The same zero-means-absent rule as in the teacher version applies to all
                    // three filters.
                    if (!jsonObj.jsonObj.getInt(param, "SchoolID", 0).Equals(0))
                    {
                        query += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "ClassID", 0).Equals(0))
                    {
                        query += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "SectionID", 0).Equals(0))
                    {
                        query += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));
                    }

                    query += " ORDER BY ClassCode, SubjectCode";
                    cmd.CommandText = query;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object fieldValue = reader.GetValue(i);
                            if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                            {
                                fieldValue = string.Format("{0:dd/MM/yyyy}", fieldValue);
                            }
                            dic[reader.GetName(i)] = fieldValue;
                        }
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns the distinct fathers of the students visible to a user, renamed to ParentID,
        /// ParentAName and ParentEName, with optional filters for school, key stage, class,
        /// section, religion and gender. The result is sorted by father name.
        /// </summary>
        public Stream sharedGetParents(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();

                    // DISTINCT on the three father columns collapses siblings, so a father with
                    // several matching students appears once.
                    string query = "SELECT DISTINCT FatherID ParentID, FatherName ParentAName, FatherEName ParentEName FROM web_vwStudents WHERE UserID = @UserID";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));

                    if (!jsonObj.jsonObj.getInt(param, "SchoolID", 0).Equals(0))
                    {
                        query += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "KeyStageID", 0).Equals(0))
                    {
                        query += " AND KeyStageID = @KeyStageID";
                        cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(param, "KeyStageID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "ClassID", 0).Equals(0))
                    {
                        query += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(param, "SectionID", 0).Equals(0))
                    {
                        query += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));
                    }

                    // Religion is filtered only when greater than 0, so negative values are
                    // ignored. The other filters here are applied for any non-zero value,
                    // including negatives.
                    if (jsonObj.jsonObj.getInt(param, "Religion", 0) > 0)
                    {
                        query += " AND Religion = @Religion";
                        cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(param, "Religion", 0)));
                    }

                    // Gender uses the non-zero rule. A caller sending -1 would get the filter
                    // Gender = -1.
                    if (!jsonObj.jsonObj.getInt(param, "Gender", 0).Equals(0))
                    {
                        query += " AND Gender = @Gender";
                        cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(param, "Gender", 0)));
                    }

                    // Sorting by FatherName lets the client show the list alphabetically with no
                    // extra work.
                    query += " ORDER BY FatherName";
                    cmd.CommandText = query;
                    cmd.Connection = conn;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object fieldValue = reader.GetValue(i);
                            if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                            {
                                fieldValue = string.Format("{0:dd/MM/yyyy}", fieldValue);
                            }
                            dic[reader.GetName(i)] = fieldValue;
                        }
                        result.Add(dic);
                    }

                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }
        #endregion

        #region Daily Homework
        /// <summary>
        /// web_getDailyHomeworksBlank
        /// </summary>
        public Stream dailyHomework_getDailyHomeworkBlank(string args)
        {
            // Calls the stored procedure with school, class and section IDs, each 0 when missing,
            // and maps a fixed set of columns per row. Unlike the view-based lists, only the named
            // keys are returned, so a new column in the procedure's output needs a matching line
            // here.
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // CommandType.StoredProcedure makes the text a procedure name. Parameter names
                    // must match the procedure's declared names.
                    cmd = new SqlCommand("web_getDailyHomeworksBlank", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        // Each getInt and getString call falls back to the given default (0 or
                        // ""), so every row has all keys even when the procedure omits a column.
                        dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        dic["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        dic["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                        dic["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        dic["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        dic["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                        dic["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectAName", "");
                        dic["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");
                        dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        dic["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode", "");
                        dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                        dic["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        dic["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                        dic["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        // EntryDate is read as a string through getString, not with the dd/MM/yyyy
                        // formatting used by dailyHomework_getDailyHomework, so its text form
                        // depends on that helper.
                        dic["EntryDate"] = jsonObj.jsonObj.getString(reader, "EntryDate", "");
                        dic["Description"] = jsonObj.jsonObj.getString(reader, "Description", "");
                        dic["Copies"] = jsonObj.jsonObj.getInt(reader, "Copies", 0);
                        dic["TeacherIDType"] = jsonObj.jsonObj.getInt(reader, "TeacherIDType", 0);
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns the daily homework of one class, section and school for a single day, newest ID
        /// first. Each row's subject names are replaced by the CASE-built text columns.
        /// </summary>
        public Stream dailyHomework_getDailyHomework(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // For rows where MultiTeachers is 1, each subject name gets a suffix chosen by
                    // TeacherIDType 1 or 2, from one pair of suffixes when IsReligion is 1 and
                    // another pair otherwise. Any other type, or MultiTeachers not 1, leaves the
                    // plain name. CONVERT(DATE, ...) on both sides compares the calendar day only,
                    // so entries at any time on the requested day match.
                    cmd = new SqlCommand(@"SELECT *,Case WHEN ISNULL(MultiTeachers,0) =1 THEN 
                                                                  Case WHEN ISNULL(IsReligion,0) =1 THEN 
	                                                              Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectAName+' - مسيحي' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectAName+' - اسلامي' ELSE SubjectAName END 
                                                                  ELSE Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectAName+' - ذكر' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectAName+' - انثى' ELSE SubjectAName END  END 

                                                                ELSE SubjectAName END AS SubjectANameText
                                                                ,Case WHEN ISNULL(MultiTeachers,0) =1 THEN 

                                                                Case WHEN ISNULL(IsReligion,0) =1 THEN 
	                                                                Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectEName+' - مسيحي' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectEName+' - اسلامي' ELSE SubjectEName END 
                                                                 ELSE Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectEName+' - ذكر' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectEName+' - انثى' ELSE SubjectEName END  END 

                                                                ELSE SubjectEName END AS SubjectENameText FROM web_vwDailyHomeworks WHERE ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND CONVERT(DATE, EntryDate) = CONVERT(DATE, @EntryDate) ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    // The EntryDate string goes through Utils.getSQLDate before binding. A missing
                    // date is passed as "" to that helper.
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(param, "EntryDate", "").ToString())));

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        dic["Given"] = jsonObj.jsonObj.getString(reader, "Given", "");
                        dic["Required"] = jsonObj.jsonObj.getString(reader, "Required", "");
                        dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        dic["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        dic["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                        dic["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        dic["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        dic["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                        // The SubjectAName and SubjectEName keys carry the CASE results, so
                        // clients see the suffixed names under the usual key names.
                        dic["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectANameText", "");
                        dic["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectENameText", "");
                        dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        dic["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode", "");
                        dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        dic["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                        dic["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        dic["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                        dic["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        // Formatting reader["EntryDate"] gives dd/MM/yyyy for a DateTime and an
                        // empty string for DBNull, because DBNull's string form is empty.
                        dic["EntryDate"] = string.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                        dic["RequiredDate"] = string.Format("{0:dd/MM/yyyy}", reader["RequiredDate"]);
                        dic["TeacherIDType"] = jsonObj.jsonObj.getInt(reader, "TeacherIDType", 0);
                        // Every row gets an empty _additionalClasses list, so the key is always
                        // there for the client even though this method never fills it.
                        dic["_additionalClasses"] = new List<Object>();
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Saves one daily homework row through a stored procedure and returns the ID it reports.
        /// The ID argument is sent with the rest, 0 when missing, so the same call covers the
        /// procedure's create and update cases.
        /// </summary>
        public Stream dailyHomework_saveDailyHomework(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // CurrentUser comes from Utils.getCurrentUser and CurrentComputer is always
                    // empty, so neither can be set by the client.
                    cmd = new SqlCommand("web_Save_DailyHomework", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Given", jsonObj.jsonObj.getString(param, "Given", "")));
                    cmd.Parameters.Add(new SqlParameter("@Required", jsonObj.jsonObj.getString(param, "Required", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(param, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(param, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(param, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(param, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(param, "EntryDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@RequiredDate", Utils.getSQLDate(jsonObj.jsonObj.getString(param, "RequiredDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(param, "TeacherIDType", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // ExecuteScalar reads the first column of the first row. A null result or a
                    // non-numeric value throws and becomes an error under 1-dh-001003.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // Anything below 1, for example 0 or -2, is treated as failure, and that
                    // number is sent back as ErrorNumber.
                    if (ID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not save daily homework";
                    }
                    else
                    {
                        res.Result = ID;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Deletes a daily homework row through a stored procedure given the homework ID and
        /// TeacherID, and returns the procedure's scalar result.
        /// </summary>
        public Stream dailyHomework_deleteDailyHomework(string args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The procedure receives TeacherID along with the row ID. Which rows it
                    // accepts is decided inside the procedure.
                    cmd = new SqlCommand("garnevo_Delete_DailyHomework", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(param, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // The scalar must parse as an int. A procedure that returns no row makes
                    // ToString fail on null, and the catch reports 1-dh-001004.
                    int resp = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    if (resp < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = resp;
                        // The failing value is copied into the text as well as into ErrorNumber,
                        // for example "Could not delete daily homework (-1)".
                        res.Result = "Could not delete daily homework (" + resp + ")";
                    }
                    else
                    {
                        res.Result = resp;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }
        #endregion

        #region Communications
        /// <summary>
        /// Lists student conversation headers for one teacher by integer TeacherID, with the Date
        /// column as a dd/MM/yyyy string.
        /// </summary>
        public Stream comm_getStudentsConversationsByTeacherId(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Conversations flagged NotifyTeacher come first and each group is sorted
                    // newest first, so items waiting for the teacher sit at the top.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "TeacherID", 0)));
                    reader = cmd.ExecuteReader();
                    // The while loop is the same with or without HasRows. The branch only decides
                    // whether Result is first set to "-404".
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            // Formatting the boxed value gives an empty string for a NULL date,
                            // because DBNull formats as empty.
                            dic["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Coordinator version of the student conversation list. Rows are chosen by the string
        /// UserID and Rights = '1' instead of by TeacherID, and DISTINCT drops repeated rows.
        /// </summary>
        public Stream comm_getStudentsConversationsByAdmin(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The sort order matches the teacher version, so unread conversations still
                    // come first.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(args2, "UserID", "")));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Lists parent conversation headers for one teacher, including the four Notify flags as
        /// booleans and the parent's name.
        /// </summary>
        public Stream comm_getParentConversationsByTeacherId(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Same ordering as the student list: NotifyTeacher first, then most recent
                    // date.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Parents WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "TeacherID", 0)));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            // Each flag falls back to false when getBool cannot read the column,
                            // so the client always gets four booleans.
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            dic["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Coordinator version of the parent conversation list, filtered by UserID with Rights =
        /// '1' and DISTINCT, with the same fields as the teacher version.
        /// </summary>
        public Stream comm_getParentConversationsByAdmin(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Parents_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(args2, "UserID", "")));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            dic["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Lists the conversation headers that share one MasterID, newest ID first, with message
        /// count and limit, note ID and the notify flags. Unlike the other conversation readers it
        /// has no HasRows branch, so an empty match simply gives an empty list.
        /// </summary>
        public Stream comm_getStudentsConversationsThreadsByMasterId(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // ORDER BY ID DESC puts the most recent header first. MasterID defaults to 0
                    // when missing.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_Conversations_Students WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "MasterID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, Object>();
                        dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        dic["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                        dic["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                        dic["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                        dic["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                        dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                        dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                        dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                        dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                        dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                        dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        dic["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                        dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                        dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Parent version of the thread list by MasterID, with the same fields except that ParentID
        /// and ParentName replace the student columns.
        /// </summary>
        public Stream comm_getParentConversationsThreadsByMasterId(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT * FROM comm_vw_Conversations_Parents WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "MasterID", 0)));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            dic["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                            dic["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                            dic["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            dic["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            dic["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns the messages of one student conversation in ID order, oldest first, with flags
        /// showing whether the student, parent or teacher wrote each one.
        /// </summary>
        public Stream comm_getStudentsConversationsByMasterId(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // ID ASC keeps the messages in the order they were written, as a chat screen
                    // shows them.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "MasterID", 0)));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            dic["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            dic["StudentAvatar"] = jsonObj.jsonObj.getString(reader, "StudentAvatar", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            dic["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            // Student messages carry only the day of EntryDate. The parent detail
                            // list formats the time as well.
                            dic["EntryDate"] = string.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            dic["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            dic["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            dic["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            dic["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Parent version of the message list. The fields match the student version except for the
        /// parent columns and an EntryDate that keeps the time of day.
        /// </summary>
        public Stream comm_getParentConversationsByMasterId(String args)
        {
            Response res = new Response();
            Dictionary<string, Object> dic = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                var result = new List<Object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Parents WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "MasterID", 0)));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dic = new Dictionary<string, Object>();
                            dic["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            dic["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            dic["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            dic["ParentAvatar"] = jsonObj.jsonObj.getString(reader, "ParentAvatar", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            dic["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            // Example: a message stored at 14:05:09 becomes "05/09/2024 14:05:09",
                            // while the student list would give only "05/09/2024".
                            dic["EntryDate"] = string.Format("{0:dd/MM/yyyy HH:mm:ss}", reader["EntryDate"]);
                            dic["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            dic["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            dic["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            dic["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);
                            result.Add(dic);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = result;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Saves a reply through a stored procedure. On success it reads the saved message back
        /// from the student or parent details view and returns that row, so the client gets the
        /// stored values, including the server-side date.
        /// </summary>
        public Stream comm_saveConversationReply(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, Object> dic = new Dictionary<string, Object>();
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("comm_SaveConversation", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // All identifiers default to 0 and the From flags to false, so the procedure
                    // decides how to treat a reply with no StudentID or ParentID.
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(args2, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args2, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(args2, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args2, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args2, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(args2, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(args2, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(args2, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@NoteID", jsonObj.jsonObj.getInt(args2, "NoteID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageLimit", jsonObj.jsonObj.getInt(args2, "MessageLimit", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // The scalar is taken as the new message ID and reused below as the key to
                    // read the message back.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    // Only negative values are errors here, so 0 counts as success and leads to a
                    // read-back that most likely finds no row.
                    if (ID < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not save reply";
                    }
                    else
                    {
                        // A non-zero StudentID picks the student view and wins over ParentID. When
                        // both are 0 neither branch runs and Result is an empty dictionary.
                        if (!jsonObj.jsonObj.getInt(args2, "StudentID", 0).Equals(0))
                        {
                            cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", ID));
                            reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    object val = reader.GetValue(i);
                                    // DateTime columns are formatted to the minute, for example
                                    // "05/09/2024 14:05". All other values, DBNull included, are
                                    // copied unchanged.
                                    if (val.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        dic[reader.GetName(i)] = string.Format("{0:dd/MM/yyyy HH:mm}", val);
                                    }
                                    else
                                    {
                                        dic[reader.GetName(i)] = val;
                                    }
                                }
                            }
                            // The reader is closed before the method continues on the same
                            // connection, and the finally block disposes it again through
                            // Utils.disposeSQL.
                            reader.Close();
                        }
                        else if (!jsonObj.jsonObj.getInt(args2, "ParentID", 0).Equals(0))
                        {
                            // Runs only when StudentID is 0 and ParentID is non-zero. The
                            // read-back works the same way as the student branch.
                            cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Parents WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", ID));
                            reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    object val = reader.GetValue(i);
                                    if (val.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        dic[reader.GetName(i)] = string.Format("{0:dd/MM/yyyy HH:mm}", val);
                                    }
                                    else
                                    {
                                        dic[reader.GetName(i)] = val;
                                    }
                                }
                            }
                            reader.Close();
                        }
                        // dic is filled from at most one row, because the ID filter is expected to
                        // match a single message. A second matching row would overwrite the same
                        // keys.
                        res.Result = dic;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Counts one teacher's conversations that have NotifyTeacher set, split into student and
        /// parent conversations, and returns the two counts.
        /// </summary>
        public Stream comm_getConversationBadges(String args)
        {
            Response res = new Response();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            Dictionary<string, Object> dic = new Dictionary<string, Object>();
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // A row counts for students when StudentID is non-zero and for parents when
                    // ParentID is non-zero. An aggregate without GROUP BY always returns one row,
                    // and with no matching conversations both SUMs are NULL rather than 0.
                    cmd = new SqlCommand("SELECT " +
                        "SUM(CASE WHEN StudentID <> 0 AND NotifyTeacher = 1 THEN 1 ELSE 0 END) AS StudentBadges" +
                        ", SUM(CASE WHEN ParentID <> 0 AND NotifyTeacher = 1 THEN 1 ELSE 0 END) AS ParentBadges " +
                        "FROM comm_ConversationsMaster " +
                        "WHERE TeacherID = @TeacherID", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args2, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    // The loop runs once on the single aggregate row. What a NULL sum becomes
                    // depends on how getInt handles DBNull with its default of 0.
                    while (reader.Read())
                    {
                        dic["StudentBadges"] = jsonObj.jsonObj.getInt(reader, "StudentBadges", 0);
                        dic["ParentBadges"] = jsonObj.jsonObj.getInt(reader, "ParentBadges", 0);
                    }
                    reader.Close();
                    conn.Close();
                    res.Result = dic;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Sends the conversation and participant IDs and the From flags to a stored procedure and
        /// returns its scalar result. A negative result is reported as an error with that number.
        /// </summary>
        public Stream comm_updateConversationBadge(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, Object> dic = new Dictionary<string, Object>();
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // This method only passes the values on. Which notify flags change is decided
                    // inside the procedure.
                    cmd = new SqlCommand("comm_UpdateConversationBadge", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(args2, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args2, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(args2, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args2, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(args2, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(args2, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(args2, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // The result must parse as an int, and 0 counts as success here.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    if (ID < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not update badge";
                    }
                    else
                    {
                        res.Result = ID;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Lists announcements from a stored procedure for a user, with optional subject and
        /// message type filters, copying every column and adding a Title key taken from the Message
        /// column.
        /// </summary>
        public Stream comm_getAnnouncements(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Get Messages query
                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(param, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", jsonObj.jsonObj.getInt(param, "MessageType", 0)));
                    // A CommandTimeout of 0 removes the time limit, so a slow procedure blocks the
                    // request until it finishes.
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        // Title is added after the column copy. If the procedure ever returns its
                        // own Title column, this value replaces it. If it has no Message column,
                        // the indexer throws and the whole call fails.
                        dic["Title"] = reader["Message"].ToString();
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns every column of the attachment rows of one inbox message, skipping rows marked
        /// IsDeleted.
        /// </summary>
        public Stream comm_getAnnouncementAttachments(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> param = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // IsDeleted = 0 hides attachments removed through comm_updateAnnouncement,
                    // which passes DeletedAttachments to its procedure.
                    cmd = new SqlCommand("SELECT * FROM InboxAttachments WHERE InboxID = @ID AND IsDeleted = 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(param, "ID", 0)));
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-002004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Creates an announcement from a multipart form. The JSON fields come from the form field
        /// "params" and files come from Request.Files. Uploads go to a dated tmp folder first, the
        /// message row is saved through a stored procedure, and only if no error was flagged are
        /// the files moved to the dated Uploads folder whose virtual paths were stored with the
        /// message.
        /// </summary>
        public Stream comm_saveAnnouncement()
        {
            // Push Notification
            SqlConnection connPush = null;
            SqlCommand cmdPush = null;
            SqlDataReader readerPush = null;
            SqlCommand cmdDevices = null;

            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                // The JSON is read from the form field, not from a method argument. A missing
                // field parses as "{}", so every value below takes its default.
                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                // W holds the uploaded files. The pattern test checks for null before Count is
                // read.
                var W = HttpContext.Current.Request.Files;
                string Attachments = "";
                Dictionary<string, string> tmp_uploaded = new Dictionary<string, string>();
                if (W is object && W.Count > 0)
                {
                    for (int i = 0; i < W.Count; i++)
                    {
                        var _file = W[i];
                        // Files are sorted into a folder per day named yyyy-MM-dd under
                        // Uploads\InboxUploads, and the folder is created on first use.
                        string uploadsPath = Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(uploadsPath))
                        {
                            Directory.CreateDirectory(uploadsPath);
                        }
                        // The tmp folder has the same layout as the final one, so each file can
                        // later be moved one to one.
                        string uploadsTmpPath = Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(uploadsTmpPath))
                        {
                            Directory.CreateDirectory(uploadsTmpPath);
                        }
                        // The extension includes the dot. A file name with no dot makes
                        // LastIndexOf return -1, Substring throws, and the whole request fails
                        // under 1-communication-001005.
                        string FileExtension = _file.FileName.Substring(_file.FileName.LastIndexOf("."));
                        // A single blocked extension aborts the whole request by throwing, before
                        // any database work. Files already saved to tmp in earlier loop passes
                        // stay in tmp.
                        if (Utils.isServerScript(FileExtension))
                        {
                            throw new ApplicationException("File type is not allowed");
                        }
                        // The new name comes only from the current time down to ten-thousandths of
                        // a second plus the original extension, so the uploader's file name is not
                        // used on disk.
                        string NewFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + FileExtension;
                        string virtualPath = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + NewFileName;
                        uploadsPath = System.IO.Path.Combine(uploadsPath, NewFileName);
                        uploadsTmpPath = System.IO.Path.Combine(uploadsTmpPath, NewFileName);
                        // The file is written only to the tmp path here, and the ResizeFile call
                        // below gets that same path with 768.
                        _file.SaveAs(uploadsTmpPath);
                        if (Utils.ResizeFile(uploadsTmpPath, 768))
                        {
                        }
                        else
                        {
                        }
                        // Attachments is built as "originalName,virtualPath;" per file. Commas and
                        // semicolons are stripped from the original name so they cannot break the
                        // separators. Example: "report,v2.pdf" becomes
                        // "reportv2.pdf,/Uploads/InboxUploads/<day>/<new name>;".
                        Attachments += _file.FileName.Replace(",", "").Replace(";", "") + "," + virtualPath + ";";
                        // Maps each tmp path to its final path for the move step. Two files given
                        // the same generated name would make Add throw, and the request would
                        // fail.
                        tmp_uploaded.Add(uploadsTmpPath, uploadsPath);
                        System.Threading.Thread.Sleep(1);
                    }
                }
                string ImgURl = "";
                // A non-empty ImageURL is passed to Utils.SaveByteArrayAsImage, which writes both
                // a full image and a thumbnail under PushPhotos. Only the relative
                // "/PushPhotos/<name>.png" is stored with the message.
                if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(args, "ImageURL", "")))
                {
                    string _imageNewFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    string _imagePath = Path.Combine(Utils.getWCFPath("PushPhotos"), _imageNewFileName);
                    string _thumbImgPath = Path.Combine(Utils.getWCFPath("PushPhotos"), "Thumbnails", _imageNewFileName);
                    ImgURl = "/PushPhotos/" + _imageNewFileName;
                    // If the image save reports failure, a plain Exception stops the request
                    // before the message is saved.
                    if (!Utils.SaveByteArrayAsImage(_imagePath, _thumbImgPath, jsonObj.jsonObj.getString(args, "ImageURL", "")))
                    {
                        throw new Exception("Notification Image could not be saved!");
                    }
                }

                // The singleton is read without ReloadSystemParameters, so it reflects the last
                // reload, for example from getSystemParameters.
                var systemParams = SystemParameters.GetInstance().GetSystemParameters();
                bool isApproved = false;
                // When approval is enabled, the client's Approved flag is used as sent. When it is
                // disabled, every message is saved as approved.
                if (jsonObj.jsonObj.getBool(systemParams, "EnableMessageApproval", false))
                {
                    isApproved = jsonObj.jsonObj.getBool(args, "Approved", false);
                }
                else
                {
                    isApproved = true;
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The audience is sent as separate ID-list strings and Is*Message flags, and
                    // the stored procedure works out the recipients from them.
                    cmd = new SqlCommand("web_Save_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", ImgURl));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(args, "Religion", 0)));
                    // Gender defaults to -1 while Religion defaults to 0, so the two treat a
                    // missing value differently when they reach the procedure.
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(args, "Gender", -1)));
                    // The JSON keys (SchoolIDs, KeystageIDs, ...) differ slightly from the
                    // procedure parameter names (SchoolsIDs, KeystagesIDs, ...). Renaming one side
                    // needs the other side changed to match.
                    cmd.Parameters.Add(new SqlParameter("@SchoolsIDs", jsonObj.jsonObj.getString(args, "SchoolIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@KeystagesIDs", jsonObj.jsonObj.getString(args, "KeystageIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassesIDs", jsonObj.jsonObj.getString(args, "ClassIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionsIDs", jsonObj.jsonObj.getString(args, "SectionIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ParentsID", jsonObj.jsonObj.getString(args, "ParentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentsID", jsonObj.jsonObj.getString(args, "StudentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsSchoolMessage", jsonObj.jsonObj.getBool(args, "IsSchoolMessage", false) ));
                    cmd.Parameters.Add(new SqlParameter("@IsKeystageMessage", jsonObj.jsonObj.getBool(args, "IsKeystageMessage", false) ));
                    cmd.Parameters.Add(new SqlParameter("@IsClassMessage", jsonObj.jsonObj.getBool(args, "IsClassMessage", false) ));
                    cmd.Parameters.Add(new SqlParameter("@IsSectionMessage", jsonObj.jsonObj.getBool(args, "IsSectionMessage", false) ));
                    cmd.Parameters.Add(new SqlParameter("@IsParentMessage", jsonObj.jsonObj.getBool(args, "IsParentMessage", false) ));
                    cmd.Parameters.Add(new SqlParameter("@IsStudentMessage", jsonObj.jsonObj.getBool(args, "IsStudentMessage", false) ));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", Attachments));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    // isApproved is the value worked out above, not the raw client flag.
                    cmd.Parameters.Add(new SqlParameter("@Approved", isApproved));
                    cmd.Parameters.Add(new SqlParameter("@ShowForStudents", jsonObj.jsonObj.getBool(args, "ShowForStudents", false) ));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(args, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectsIDs", jsonObj.jsonObj.getString(args, "SubjectsIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", jsonObj.jsonObj.getBool(args, "IsCustomStudentSubjectMessage", false)));

                    // The scalar is the new message ID. Values below 1 set res.Error, which later
                    // also stops the file move.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    if (ID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not save message";
                    }
                    else
                    {
                        res.Result = ID;
                    }

                    bool sendPush = false;

                    // Trigger Notifications if approved
                    if (isApproved && sendPush)
                    {
                        try
                        {
                            new Thread(() =>
                            {
                                try
                                {
                                int time = 0;
                                using (connPush = Utils.getConnection(CONN_MAIN))
                                {
                                    connPush.Open();
                                    cmdPush = new SqlCommand("web_Generate_PushParents", connPush);
                                    cmdPush.Parameters.Add(new SqlParameter("@MessageID", ID));
                                    cmdPush.CommandType = CommandType.StoredProcedure;
                                    readerPush = cmdPush.ExecuteReader();

                                    if (readerPush.HasRows)
                                    {
                                        while (readerPush.Read())
                                        {
                                            time += 1;
                                            int inboxBadge = jsonObj.jsonObj.getInt(readerPush, "InboxBadge", 0);
                                            int announcementBadge = jsonObj.jsonObj.getInt(readerPush, "AnnouncementsBadge", 0);
                                            PushNotification alert = new PushNotification();
                                            alert.Title = jsonObj.jsonObj.getString(args, "Message", "");
                                            alert.Message = "";
                                            if (jsonObj.jsonObj.getString(readerPush, "StudentName", "") != "") alert.Message += "Student: " + jsonObj.jsonObj.getString(readerPush, "StudentName", "") + System.Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "SchoolName", "") != "") alert.Message += "School: " + jsonObj.jsonObj.getString(readerPush, "SchoolName", "") + System.Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "StageName", "") != "") alert.Message += "Key Stage: " + jsonObj.jsonObj.getString(readerPush, "StageName", "") + System.Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "ClassName", "") != "") alert.Message += "Class: " + jsonObj.jsonObj.getString(readerPush, "ClassName", "") + System.Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "SectionName", "") != "") alert.Message += "Section: " + jsonObj.jsonObj.getString(readerPush, "SectionName", "") + System.Environment.NewLine;
                                            alert.Message += System.Environment.NewLine + jsonObj.jsonObj.getString(args, "Description", "");
                                            alert.Badge = inboxBadge + announcementBadge;
                                            alert.Data = new Dictionary<string, object>() {
                                                { "NotificationID", ID },
                                                { "MessageID", ID }
                                            };
                                            PushDevice device = new PushDevice();
                                            device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", ""));
                                            device.Token = jsonObj.jsonObj.getString(readerPush, "Token", "");
                                            PushNotifications.GetInstance("default").SendPushNotificationToDevice(alert, device, "default");
                                        }
                                    }
                                    readerPush.Close();
                                    cmdDevices = new SqlCommand("web_Update_MessageData", connPush);
                                    cmdDevices.CommandType = CommandType.StoredProcedure;
                                    cmdDevices.Parameters.Add(new SqlParameter("@MessageID", ID));
                                    cmdDevices.Parameters.Add(new SqlParameter("@DeviceCount", time));
                                    cmdDevices.ExecuteScalar();
                                    connPush.Close();
                                }
                                }
                                catch (Exception threadEx)
                                {
                                    Utils.writeToErrorLog(threadEx.Message);
                                }
                            }).Start();
                        }
                        catch (Exception) { }
                    }

                    conn.Close();
                }

                // Move Files
                if (!res.Error)
                {
                    // Files leave tmp only when the save did not flag an error. On failure they
                    // stay in tmp, and the stored virtual paths are never filled.
                    try
                    {
                        // Each tmp file is moved to the final path recorded for it. An exception
                        // in any move is swallowed, so the response still reports the saved ID
                        // even if some files stay in tmp.
                        foreach (string key in tmp_uploaded.Keys)
                        {
                            File.Move(key, tmp_uploaded[key]);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                // Errors from parsing, saving uploads, saving the image or the database are all
                // reported under this one code.
                Utils.handleException(ex, "1-communication-001005", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
                Utils.disposeSQL(conn, cmdDevices, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Returns every column the seen-list stored procedure gives for one message ID, with no
        /// time limit on the call.
        /// </summary>
        public Stream comm_getAnnouncementSeenList(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> result = new List<Object>();
            Dictionary<string, Object> dic = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The procedure decides which users appear and which columns describe them.
                    // This method copies each row unchanged.
                    cmd = new SqlCommand("web_get_Messages_SeenList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "ID", 0)));
                    cmd.CommandTimeout = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dic[reader.GetName(i)] = reader.GetValue(i);
                        }
                        result.Add(dic);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001006", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Deletes an announcement through a stored procedure and returns its scalar result. The
        /// current user is passed for the procedure's use, and CurrentComputer is always empty.
        /// </summary>
        public Stream comm_deleteAnnouncement(String args)
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args2, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The connection is opened only after the command is fully built.
                    // ExecuteScalar below needs it open.
                    conn.Open();

                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Only negative results are errors, so 0 comes back as a success value.
                    if (ID < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not delete message";
                    }
                    else
                    {
                        res.Result = ID;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001007", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Updates the text fields of an announcement and sends the list of attachments to remove.
        /// The input comes from the form field "params", as in comm_saveAnnouncement, but uploaded
        /// files are not read, so new attachments cannot be added here.
        /// </summary>
        public Stream comm_updateAnnouncement()
        {
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                // As in comm_saveAnnouncement, a missing params field parses as "{}", and ID then
                // defaults to 0.
                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    // DeletedAttachments is passed as one string. comm_getAnnouncementAttachments
                    // filters on IsDeleted = 0, so the procedure's handling of this value decides
                    // what stays visible.
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(args, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // The scalar must parse as an int. Negative values become an error with that
                    // number, and anything else is returned as the result.
                    if (ID < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not update message";
                    }
                    else
                    {
                        res.Result = ID;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001008", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }
            return Utils.json(res);
        }
        #endregion

        #region Testing + Debugging
        /// <summary>
        /// Returns the Uploads folder as found by Utils.getWCFPath next to the same folder built
        /// from Utils.getRootDirectory, so the two ways of finding it can be compared. The
        /// dictionary is serialized directly, not wrapped in a Response.
        /// </summary>
        public Stream comm_test()
        {
            return Utils.json(new Dictionary<string, object>
            {
                { "MapPath", Utils.getWCFPath("Uploads") },
                { "Root", System.IO.Path.Combine(Utils.getRootDirectory(), "Uploads") }
            });
        }
        #endregion
    }
}
