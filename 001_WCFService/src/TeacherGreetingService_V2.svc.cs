using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Threading;
using System.Web;

namespace WCF.Service
{
    /// <summary>
    /// PerCall makes WCF build a new instance for every request, so the Authentication and
    /// encryption helpers below are also created per request; only the static fields CONN_MAIN and
    /// encrKey live across calls. Allowing ASP.NET compatibility lets the service run when the host
    /// turns that mode on, and HttpContext.Current depends on that mode. Without it, every use of
    /// HttpContext.Current here (login headers, announcement form fields and uploaded files) would
    /// find it null.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall)]
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(
    RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]

    public class TeacherGreetingService_V2 : ITeacherGreetingService_V2
    {
        /// <summary>
        /// Every query in the class passes this value to Utils.getConnection. It is read from the
        /// machine name once, when the type is first used, and because it is public and static it
        /// is shared by every instance and every thread, including the push threads started below.
        /// </summary>
        public static string CONN_MAIN = System.Environment.MachineName;

        /// <summary>
        /// Used only by login, to decrypt the stored password before comparing it. Under PerCall a
        /// fresh instance is created for each request, even for operations that never touch it.
        /// </summary>
        VBSecurity.VBEncryption encryption = new VBSecurity.VBEncryption();
        /// <summary>
        /// Assigned in the constructor. login and loginWithEmail call GenerateToken and SaveToken
        /// on it, so it must be set before either runs.
        /// </summary>
        Authentication authentication = null;
        /// <summary>
        /// The key passed to encryption.Decryption in login. Changing it changes the text every
        /// stored password decrypts to, and so changes which supplied passwords compare equal.
        /// </summary>
        static short encrKey = 105;

        /// <summary>
        /// Runs once per request under PerCall and binds the Authentication helper to CONN_MAIN and
        /// the two names given here. The login methods rely on this having happened before they
        /// create a token.
        /// </summary>
        public TeacherGreetingService_V2()
        {
            authentication = new Authentication(CONN_MAIN, "Users", "UserAuthentication");
        }

        /// <summary>
        /// The body is empty on purpose, per its own comment; the caller gets only what the WCF
        /// pipeline produces for a void operation.
        /// </summary>
        public void HANDLE_OPTIONS_REQUEST()
        {
            // this methode requires no additional processing
        }

        /// <summary>
        /// Returns a default Response as JSON without opening a database connection, so it answers
        /// even when SQL Server cannot be reached.
        /// </summary>
        public System.IO.Stream ping()
        {
            return Utils.json(new Response());
        }

        /// <summary>
        /// Reports the communication-module flag from SysParam as lower-case text, with Error false
        /// and ErrorNumber 0 set explicitly instead of left at their defaults.
        /// </summary>
        public System.IO.Stream test()
        {
            // getSystemParameter returns the column value, or the default "false" when the query
            // throws. Result is therefore "true", "false" or the lower-cased text of whatever the
            // column holds; a database NULL arrives as DBNull and ToString turns it into an empty
            // string.
            return Utils.json(new Response()
            {
                Error = false,
                ErrorNumber = 0,
                Result = getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower()
            });
        }

        #region START ----------------------------------------------------------- OTHERS
        /// <summary>
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private object getSystemParameter(string name, object defaultValue = null)
        {
            // Reads one column, named by name, from SysParam through ExecuteScalar, which keeps
            // only the first column of the first row. Any exception, such as an unknown column or
            // a failed connection, makes the method return defaultValue. The name is spliced into
            // the SQL text, not bound as a parameter, so callers pass a fixed column name such as
            // the constant used by test and the communication guards.
            object val = null;
            try
            {
                // The using block disposes the connection even when ExecuteScalar throws, before
                // control reaches the catch that returns the default.
                using (SqlConnection conn = Utils.getConnection(CONN_MAIN))
                {
                    // There is no WHERE clause, so with several SysParam rows the value comes from
                    // whichever row SQL Server returns first. With zero rows ExecuteScalar yields
                    // null, and that null is returned as is, not replaced by defaultValue.
                    SqlCommand cmd = new SqlCommand("SELECT " + name + " FROM SysParam", conn);
                    conn.Open();
                    val = cmd.ExecuteScalar();
                    conn.Close();
                }

                // The raw object goes back unchanged: null when SysParam has no rows, DBNull.Value
                // for a stored NULL, otherwise the column's CLR value, such as a bool for a bit
                // column.
                return val;
            }
            catch (Exception)
            {
                // The exception is discarded without logging, so the caller cannot tell a failed
                // read from a stored value that happens to equal the default.
                return defaultValue;
            }
        }
        #endregion END ----------------------------------------------------------- OTHERS

        #region START ----------------------------------------------------------- LOGIN SESSION / GET PROFILE
        /// <summary>
        /// 
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        private Dictionary<string, object> _getUserProfile(string userID)
        {
            // Builds the profile dictionary that login, loginWithEmail and getProfile return, from
            // the Users row whose ID equals userID and whose user-type column is non-zero. Returns
            // null when no such row exists or when the query throws, and callers treat null as "no
            // profile".
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            // Stays null unless the reader produces a row; this null is how getProfile detects an
            // unknown or ineligible user.
            Dictionary<string, object> profile = null;

            try
            {
                // conn is assigned inside the using header so the finally block can hand the same
                // object to Utils.disposeSQL; by then using has already disposed it.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // TOP 1 means the while loop below runs at most once. ISNULL(..., 0) <> 0
                    // rejects users whose type column is NULL or 0, so such users get no profile
                    // even when the ID exists.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @ID AND ISNULL(GarnevoUserType, 0) <> 0", conn);
                    // userID is bound as a parameter, so any text, including the empty string
                    // getProfile sends when UserID is missing, is compared literally against the
                    // ID column.
                    cmd.Parameters.Add(new SqlParameter("@ID", userID));
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // The dictionary is created only inside the loop, so the method returns
                        // null, not an empty dictionary, when there is no matching row.
                        profile = new Dictionary<string, object>();
                        // Both Name and Username are filled from the ID column, so clients receive
                        // the login ID under both keys.
                        profile["Name"] = jsonObj.jsonObj.getString(reader, "ID", "");
                        profile["Username"] = jsonObj.jsonObj.getString(reader, "ID", "");
                        profile["FullName"] = jsonObj.jsonObj.getString(reader, "FullName", "");
                        // Each jsonObj getter is given the value the client sees when it cannot
                        // produce one from the column: false for the role flags, 0 for the linked
                        // IDs, empty text for strings.
                        profile["AllRights"] = jsonObj.jsonObj.getBool(reader, "AllRights", false);
                        profile["IsParent"] = jsonObj.jsonObj.getBool(reader, "IsParent", false);
                        profile["IsStudent"] = jsonObj.jsonObj.getBool(reader, "IsStudent", false);
                        profile["IsTeacher"] = jsonObj.jsonObj.getBool(reader, "IsTeacher", false);
                        profile["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        profile["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                        profile["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        profile["Email"] = jsonObj.jsonObj.getString(reader, "Email", "");
                        // The user-type value is kept in the profile because getProfile reads it
                        // back and passes it to _getSchoolRights, where 1 and 2 choose different
                        // rights tables.
                        profile["GarnevoUserType"] = jsonObj.jsonObj.getInt(reader, "GarnevoUserType", 0);
                    }

                    reader.Close();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // The exception goes to Utils.handleException with a throwaway Response, so
                // nothing from it reaches the caller; the caller sees only the null profile.
                Utils.handleException(e, new Response());
                // Resetting to null discards a dictionary that was half filled when the failure
                // happened in the middle of the row.
                profile = null;
            }
            finally
            {
                // Runs after success and failure alike and releases the command and reader, which
                // the using block does not own.
                Utils.disposeSQL(conn, cmd, reader);
            }

            return profile;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        private List<object> _getSchoolRights(string userID, int garnevoUserType)
        {
            // Returns one dictionary per rights row of the user, each row joined to its school,
            // class, main section, subject and key stage and flattened under aliased column names;
            // getProfile stores the list under SchoolRights. Rows are copied generically, so the
            // aliases in the SELECT become the JSON keys the app reads.
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            // Starts empty and is returned even after a failure, so a query error looks to the
            // client like a user with no rights.
            List<object> rights = new List<object>();

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    string sql = "";

                    // The user type chooses the rights table: 1 reads Coordinator_Rights and 2
                    // reads Teacher_Rights. The chosen name is then placed into the FROM clause by
                    // the interpolated string below, overwriting this variable.
                    if (garnevoUserType.Equals(1))
                    {
                        sql = "Coordinator_Rights";
                    }
                    else if (garnevoUserType.Equals(2))
                    {
                        sql = "Teacher_Rights";
                    }

                    // The table name is interpolated because SQL parameters cannot stand for table
                    // names; the only values it can take come from the literals above. INNER JOINs
                    // drop any rights row whose school, class, section, subject or key stage has
                    // no matching row. Only rows with Rights = '1' count, and ordering by school,
                    // class, section and subject IDs keeps related rows next to each other in the
                    // list.
                    sql = $@"SELECT s.ID SchoolID, s.Code SchoolCode, s.Name SchoolAName, s.EName SchoolEName, s.Abbreviation SchoolAbbreviation,
                                            ks.ID KeystageID, ks.Code KeystageCode, ks.Name KeystageAName, ks.EName KeystageEName, ks.Name KeystageAbbreviation,
                                            c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName, c.Abbreviation ClassAbbreviation,
                                            ms.ID SectionID, ms.Code SectionCode, ms.Name SectionAName, ms.EName SectionEName, ms.Name SectionAbbreviation,
                                            sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName, sub.AliasName SubjectAbbreviation
                                    FROM {sql} r INNER JOIN Schools s ON r.SchoolID = s.ID
                                               INNER JOIN Classes c ON r.ClassID = c.ID
                                               INNER JOIN MainSections ms ON r.MainSectionID = ms.ID
                                               INNER JOIN Subjects sub ON r.SubjectMID = sub.ID
                                               INNER JOIN Keystage ks ON r.KeyStageID = ks.ID
                                    WHERE r.UserID = @UserID AND r.Rights = '1'
                                    ORDER BY s.ID, c.ID, ms.ID, sub.ID";

                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();

                        // Keys come from reader.GetName, so they are the aliases such as SchoolID
                        // or SubjectEName; values keep their database types, and NULLs stay as
                        // DBNull.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        rights.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // The failure is passed on with a throwaway Response, and any rows read before the
                // error stay in the returned list.
                Utils.handleException(e, new Response());
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return rights;
        }
        #endregion END ----------------------------------------------------------- LOGIN SESSION / GET PROFILE

        #region START ----------------------------------------------------------- INITIAL FUNCTIONS
        /// <summary>
        /// 
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public System.IO.Stream checkUpdate(string Args)
        {
            // Compares the version the app reports with the version stored in SysParam for its
            // platform. When the stored one is newer it returns UpdateAvailable true, that version
            // and both store links; otherwise it returns the same four keys with false and empty
            // strings.
            Response res = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                // Args must be a JSON object containing Platform and, optionally, CurrentVersion.
                // If Platform is missing, the dictionary indexer in the loop throws
                // KeyNotFoundException and the request ends in the catch with code 1-upd-001001.
                Dictionary<string, object> args = Utils.parseObject(Args);

                // Stays empty if SysParam has no rows, and the client then gets an empty object
                // instead of UpdateAvailable false.
                Dictionary<string, object> updateInfo = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;

                    // ISNULL supplies '0.0' for missing version numbers and '' for missing links,
                    // so the Version constructor below gets parseable text unless the stored value
                    // itself is malformed.
                    cmd.CommandText = "SELECT ISNULL(iOSAppVersionNumber_TeacherApp, '0.0') iOSAppVersionNumber_TeacherApp, ISNULL(iOSUpdateLink_TeacherApp, '') iOSUpdateLink_TeacherApp, ISNULL(AndroidAppVersionNumber_TeacherApp, '0.0') AndroidAppVersionNumber_TeacherApp, ISNULL(AndroidUpdateLink_TeacherApp, '') AndroidUpdateLink_TeacherApp FROM SysParam";

                    conn.Open();
                    reader = cmd.ExecuteReader();

                    // SysParam is read as a single row; if it held several, each pass would
                    // overwrite updateInfo and the last row would win.
                    while (reader.Read())
                    {
                        // Platform is lower-cased and compared with "ios"; every other value,
                        // including "android" or an unknown platform name, selects the Android
                        // version column.
                        string appVersion = args["Platform"].ToString().ToLower().Equals("ios") ? jsonObj.jsonObj.getString(reader, "iOSAppVersionNumber_TeacherApp", "") : jsonObj.jsonObj.getString(reader, "AndroidAppVersionNumber_TeacherApp", "");
                        string androidUpdateLink = jsonObj.jsonObj.getString(reader, "AndroidUpdateLink_TeacherApp", "");
                        string iosUpdateLink = jsonObj.jsonObj.getString(reader, "iOSUpdateLink_TeacherApp", "");

                        // System.Version needs at least major.minor, so a stored "2" throws and
                        // ends in the catch. Parts are compared as integers, so "1.10" counts as
                        // newer than "1.9", which a text comparison would reverse.
                        Version serverVersion = new Version(appVersion);
                        // With no CurrentVersion the default "0.0" is used, so any stored version
                        // of 0.1 or higher counts as newer and an update is offered.
                        Version requestVersion = new Version(jsonObj.jsonObj.getString(args, "CurrentVersion", "0.0"));

                        // CompareTo is positive only when the stored version is strictly greater.
                        // For example, stored 2.1 against request 2.0.5 gives a positive c because
                        // minor 1 > 0, and equal versions give 0. An unset build part counts as
                        // lower than 0, so stored "2.0.0" against request "2.0" offers an update
                        // while stored "2.0" against "2.0.0" does not.
                        int c = serverVersion.CompareTo(requestVersion);
                        if (c > 0)
                        {
                            // Both links are returned whatever the requesting platform, and the
                            // client picks the one it needs.
                            updateInfo["UpdateAvailable"] = true;
                            updateInfo["UpdateVersion"] = appVersion;
                            updateInfo["AndroidUpdateLink"] = androidUpdateLink;
                            updateInfo["iOSUpdateLink"] = iosUpdateLink;
                        }
                        else
                        {
                            // The four keys are blanked rather than left out, so the client always
                            // receives the same shape.
                            updateInfo["UpdateAvailable"] = false;
                            updateInfo["UpdateVersion"] = "";
                            updateInfo["AndroidUpdateLink"] = "";
                            updateInfo["iOSUpdateLink"] = "";
                        }
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = updateInfo;
            }
            catch (Exception e)
            {
                // Bad JSON, a missing Platform key and a malformed version string all end here
                // with the same code.
                Utils.handleException(e, "1-upd-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// V2.login
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public System.IO.Stream login(string Args)
        {
            // Checks a username and password against the Users table. On success it returns the
            // profile with a Token key added, and also sends the token in a response header. Wrong
            // password and unknown user produce the same ApplicationException message.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                // Parse errors thrown here are not ApplicationExceptions, so they reach the second
                // catch and get code 1-mobgen-010001.
                Dictionary<string, object> args = Utils.parseObject(Args);

                // The empty dictionary is replaced by _getUserProfile's result before Token is
                // written. If that result is null, the Token assignment throws
                // NullReferenceException, and the request ends in the general catch with code
                // 1-mobgen-010001.
                Dictionary<string, object> user = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The same TOP 1 and user-type filter as _getUserProfile, so a user found here
                    // would normally also produce a profile. The Username argument is matched
                    // against the ID column.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @Username AND ISNULL(GarnevoUserType, 0) <> 0", conn);
                    // A missing Username becomes the empty string; if no row has that ID, the
                    // request takes the "Incorrect username or password" branch.
                    cmd.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(args, "Username", "")));

                    reader = cmd.ExecuteReader();

                    // An unknown user and a wrong password throw the same message, so the response
                    // does not show which of the two was wrong.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The stored password is decrypted with the static key, and
                            // string.Equals then compares it with the supplied one ordinally, so
                            // the comparison is case-sensitive and exact.
                            string pass = encryption.Decryption(reader["Password"].ToString(), encrKey);
                            if (jsonObj.jsonObj.getString(args, "Password", "").Equals(pass))
                            {
                                // Get user profile
                                user = this._getUserProfile(jsonObj.jsonObj.getString(reader, "ID", ""));

                                // create the token
                                string rawToken = authentication.GenerateToken();
                                // SaveToken receives the user ID and the raw token from
                                // GenerateToken. Its return value, not the raw token, is what the
                                // client gets: a non-empty value is sent in the headers and in the
                                // body, while a null or empty value skips the headers but is still
                                // written into the body.
                                string token = authentication.SaveToken(jsonObj.jsonObj.getString(reader, "ID", ""), rawToken, false);
                                if (!string.IsNullOrEmpty(token))
                                {
                                    // A new clock-seeded Random is used only to produce the extra
                                    // header names and values below.
                                    Random rnd = new Random();

                                    // Adds ten headers whose names and values are random strings
                                    // of 20 to 24 characters; Random.Next excludes its upper bound
                                    // of 25.
                                    for (int i = 0; i < 10; i++)
                                    {
                                        string headerKey = Utils.getRandomString(rnd.Next(20, 25));
                                        string headerValue = Utils.getRandomString(rnd.Next(20, 25));

                                        // Writing to HttpContext.Current.Response needs the
                                        // ASP.NET compatibility mode allowed on the class; without
                                        // it HttpContext.Current is null and the request fails
                                        // into the general catch.
                                        HttpContext.Current.Response.Headers.Add(headerKey, headerValue);
                                    }
                                    // The token is sent under the header name held in
                                    // Authentication.AUTHORIZATION_KEY, after the ten random
                                    // headers, and is also put in the JSON body below.
                                    HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, token);
                                }

                                user["Token"] = token;
                                res.Result = user;

                            }
                            else
                            {
                                // Thrown inside the using block, so the connection is disposed
                                // before the ApplicationException catch runs.
                                throw new ApplicationException("Incorrect username or password");
                            }
                        }

                        // Reached only on success; the exception paths close the reader and
                        // connection in the catch blocks instead.
                        reader.Close();
                        conn.Close();
                    }
                    else
                    {
                        // Same message as a wrong password, used when no eligible user has this
                        // ID.
                        throw new ApplicationException("Incorrect username or password");
                    }


                }
            }
            catch (ApplicationException e)
            {
                // reader or conn may still be null if parsing or connecting failed, and conn has
                // already been disposed when the exception came from inside the using block. Any
                // exception from these calls is ignored so that it cannot hide the original error.
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception ee) { }

                // Expected failures such as a wrong password are passed on without an error code,
                // unlike the unexpected failures in the next catch.
                Utils.handleException(e, res);
            }
            catch (Exception e)
            {
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception ee) { }

                // Every other failure, including a null profile or a missing HttpContext, gets
                // code 1-mobgen-010001.
                Utils.handleException(e, "1-mobgen-010001", res);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// V2.loginWithEmail
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public System.IO.Stream loginWithEmail(string Args)
        {
            // Finds the Users row by Email and, when one exists, returns the profile and a new
            // token the same way login does. No password is read or compared; a matching address
            // with a non-zero user type is enough.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                Dictionary<string, object> user = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // TOP 1 with no ORDER BY means that when several eligible users share an
                    // address, SQL Server decides which one is returned.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE Email = @Email AND ISNULL(GarnevoUserType, 0) <> 0", conn);
                    // A missing Email becomes the empty string, which matches only rows whose
                    // Email column holds exactly that.
                    cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(args, "Email", "")));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        // Runs at most once because of TOP 1.
                        while (reader.Read())
                        {
                            // Get user profile
                            user = this._getUserProfile(jsonObj.jsonObj.getString(reader, "ID", ""));

                            // create the token
                            string rawToken = authentication.GenerateToken();
                            // Token creation and the header writes below follow login step for
                            // step, including sending a null or empty SaveToken result in the
                            // body.
                            string token = authentication.SaveToken(jsonObj.jsonObj.getString(reader, "ID", ""), rawToken, false);
                            if (!string.IsNullOrEmpty(token))
                            {
                                Random rnd = new Random();

                                // Ten random 20-to-24-character headers come before the token
                                // header, as in login.
                                for (int i = 0; i < 10; i++)
                                {
                                    string headerKey = Utils.getRandomString(rnd.Next(20, 25));
                                    string headerValue = Utils.getRandomString(rnd.Next(20, 25));

                                    HttpContext.Current.Response.Headers.Add(headerKey, headerValue);
                                }
                                HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, token);
                            }

                            user["Token"] = token;
                            res.Result = user;

                        }

                        reader.Close();
                        conn.Close();
                    }
                    else
                    {
                        // Unlike login, an unknown address gets its own message, "User is not
                        // registered".
                        throw new ApplicationException("User is not registered");
                    }


                }
            }
            catch (ApplicationException e)
            {
                // Same guarded cleanup as login: null or already disposed objects are tolerated
                // and cleanup errors are ignored.
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception ee) { }

                Utils.handleException(e, res);
            }
            catch (Exception e)
            {
                try
                {
                    reader.Close();
                    conn.Close();
                }
                catch (Exception ee) { }

                // Unexpected failures use code 1-mobgen-010002, which tells them apart from
                // login's 1-mobgen-010001.
                Utils.handleException(e, "1-mobgen-010002", res);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public System.IO.Stream getProfile(string Args)
        {
            // this function is not session based because the mobile app controls session unlike the web admin system

            Response res = new Response();

            // Combines _getUserProfile and _getSchoolRights for the UserID argument: the user-type
            // value stored in the profile decides which rights table is read, and the list is
            // added under SchoolRights.
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                // A null profile means either no eligible user or a failed query; both become the
                // same ApplicationException.
                Dictionary<string, object> user = this._getUserProfile(jsonObj.jsonObj.getString(args, "UserID", ""));
                if (user == null)
                {
                    throw new ApplicationException("Failed to load user profile");
                }

                // jsonObj.getInt reads the user-type value back out of the profile dictionary with
                // 0 as its default, and the same UserID string is passed again. The rights list is
                // never null, but it can be empty.
                user["SchoolRights"] = this._getSchoolRights(jsonObj.jsonObj.getString(args, "UserID", ""), jsonObj.jsonObj.getInt(user, "GarnevoUserType", 0));

                res.Result = user;
            }
            catch (ApplicationException e)
            {
                // Both catch blocks pass the same code, 1-prf-010001.
                Utils.handleException(e, "1-prf-010001", res);
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prf-010001", res);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public System.IO.Stream getSystemParameters()
        {
            // Reloads the shared SystemParameters singleton on every call and then returns its
            // dictionary, so each response reflects the database at that moment. There is no
            // try/catch here, so a reload failure leaves the method as an exception and does not
            // become an error Response.
            Response res = new Response();
            // The reload also changes what comm_saveAnnouncement and its mirror read from the same
            // singleton when they decide whether a message needs approval.
            SystemParameters.GetInstance().ReloadSystemParameters();
            res.Result = SystemParameters.GetInstance().GetSystemParameters();
            return Utils.json(res);
        }

        #endregion END ----------------------------------------------------------- INITIAL FUNCTIONS

        #region START ----------------------------------------------------------- SHARED

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream sharedTeacherClassSections(string args)
        {
            // Returns every column of the teacher sections view for the UserID where Rights = '1',
            // optionally limited to rows with HasDailyHomework = 1, sorted by class code and then
            // section code.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<object> rights = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The command is created without a connection and gets one only after its SQL
                    // text is complete.
                    cmd = new SqlCommand();

                    // The trailing space matters: the optional AND clause and the ORDER BY are
                    // appended directly to this string.
                    string sql = "SELECT * FROM garnevo_vwSections_Classes WHERE UserID = @UserID AND Rights = '1' ";

                    // UserID is bound before the SQL text is final; the HasDailyHomework filter
                    // adds no parameter, so this order has no effect on the result.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    // Only a true HasDailyHomework narrows the list; false or a missing key
                    // returns all rows.
                    if (jsonObj.jsonObj.getBool(d, "HasDailyHomework", false))
                    {
                        sql += " AND HasDailyHomework = 1 ";
                    }

                    sql += " ORDER BY ClassCode, SectionCode ";

                    cmd.CommandText = sql;
                    cmd .Connection = conn;

                    // Runs on the connection opened at the top of the using block; the command
                    // itself never opens it.
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            // The comparison with DateTime.Now.GetType() tests for
                            // System.DateTime. Such values are sent as day/month/four-digit-year
                            // text and the time of day is dropped. In .NET format strings '/'
                            // stands for the current culture's date separator, so the output
                            // depends on the server culture.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy}", val);
                            }

                            // Keys are the view's column names, so renaming a column in the view
                            // changes the JSON the app receives.
                            row[reader.GetName(i)] = val;
                        }

                        // The list is assigned to Result only after the reader is finished; on
                        // failure Result is left to handleException.
                        rights.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = rights;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-tch-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream sharedTeacherClassSubjects(string args)
        {
            // Returns the distinct rows of the teacher class/subject view for the UserID where
            // Rights = '1', narrowed by whichever of SchoolID, ClassID, SectionID and TeacherID
            // are non-zero, ordered by class code and then subject code.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<object> rights = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // DISTINCT * drops only rows that are identical in every column; rows
                    // differing in any column all remain.
                    string sql = "SELECT DISTINCT * FROM garnevo_vwClass_Subject WHERE UserID = @UserID AND Rights = '1'";

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    // Each filter is added only for a non-zero value, so 0 or a missing key means
                    // "any". For example, SchoolID 3 with ClassID 0 appends only " AND SchoolID =
                    // @SchoolID".
                    if (!jsonObj.jsonObj.getInt(d, "SchoolID", 0).Equals(0))
                    {
                        sql += " AND SchoolID = @SchoolID";
                        // The parameter is added together with its SQL fragment, which keeps the
                        // text and the parameter list in step; adding one without the other would
                        // make the command fail.
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "ClassID", 0).Equals(0))
                    {
                        sql += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "SectionID", 0).Equals(0))
                    {
                        sql += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    }

                    // The TeacherID filter exists only in this teacher variant; the coordinator
                    // variant stops at SectionID.
                    if (!jsonObj.jsonObj.getInt(d, "TeacherID", 0).Equals(0))
                    {
                        sql += " AND TeacherID = @TeacherID";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    }

                    // No extra space is needed here because each appended fragment starts with
                    // one.
                    sql += " ORDER BY ClassCode, SubjectCode";

                    cmd.CommandText = sql;
                    cmd.Connection = conn;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            // Dates are converted to text exactly as in
                            // sharedTeacherClassSections, culture-dependent separator included.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy}", val);
                            }

                            row[reader.GetName(i)] = val;
                        }

                        rights.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = rights;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-tch-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream sharedAdminClassSections(string args)
        {
            // Coordinator version of sharedTeacherClassSections: the same optional
            // HasDailyHomework filter, ordering and date conversion, applied to the coordinator
            // sections view.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<object> rights = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    string sql = "SELECT * FROM garnevo_vwSections_Classes_Coordinator WHERE UserID = @UserID AND Rights = '1' ";

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    // A true HasDailyHomework adds the same filter as in the teacher version;
                    // otherwise every rights row is returned.
                    if (jsonObj.jsonObj.getBool(d, "HasDailyHomework", false))
                    {
                        sql += " AND HasDailyHomework = 1 ";
                    }

                    sql += " ORDER BY ClassCode, SectionCode ";

                    cmd.CommandText = sql;
                    cmd.Connection = conn;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            // DateTime columns become day/month/year text and other values pass
                            // through with their database types.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy}", val);
                            }

                            row[reader.GetName(i)] = val;
                        }

                        rights.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = rights;
            }
            catch (Exception e)
            {
                // Code 1-shr-adm-001001 distinguishes failures here from the teacher version's
                // 1-shr-tch-001001.
                Utils.handleException(e, "1-shr-adm-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream sharedAdminClassSubjects(string args)
        {
            // Coordinator version of sharedTeacherClassSubjects: it reads the coordinator
            // class/subject view, filters only by SchoolID, ClassID and SectionID, and does not
            // use DISTINCT.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<object> rights = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    string sql = "SELECT * FROM garnevo_vwClass_Subject_Coordinator WHERE UserID = @UserID AND Rights = '1'";

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    // As in the teacher version, zero or a missing value means no filter, and each
                    // fragment is added with its parameter.
                    if (!jsonObj.jsonObj.getInt(d, "SchoolID", 0).Equals(0))
                    {
                        sql += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "ClassID", 0).Equals(0))
                    {
                        sql += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "SectionID", 0).Equals(0))
                    {
                        sql += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    }

                    sql += " ORDER BY ClassCode, SubjectCode";

                    cmd.CommandText = sql;
                    cmd.Connection = conn;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            // Same DateTime-to-text conversion as the other shared listings.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy}", val);
                            }

                            row[reader.GetName(i)] = val;
                        }

                        rights.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = rights;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-adm-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream sharedGetParents(string args)
        {
            // Lists the distinct fathers of the students the user can see in the student view,
            // returning FatherID, FatherName and FatherEName aliased as ParentID, ParentAName and
            // ParentEName, with optional filters on school, key stage, class, section, religion
            // and gender, sorted by father name.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            // Named rights, but it holds the parent rows this method returns.
            List<object> rights = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // DISTINCT over only the three selected columns merges siblings who share a
                    // father into one row.
                    string sql = "SELECT DISTINCT FatherID ParentID, FatherName ParentAName, FatherEName ParentEName FROM web_vwStudents WHERE UserID = @UserID";

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    if (!jsonObj.jsonObj.getInt(d, "SchoolID", 0).Equals(0))
                    {
                        sql += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "KeyStageID", 0).Equals(0))
                    {
                        sql += " AND KeyStageID = @KeyStageID";
                        cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(d, "KeyStageID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "ClassID", 0).Equals(0))
                    {
                        sql += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    }

                    if (!jsonObj.jsonObj.getInt(d, "SectionID", 0).Equals(0))
                    {
                        sql += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    }

                    // Religion is filtered only when it is greater than zero, so a negative value
                    // is ignored; Gender, below, is filtered for any non-zero value, negatives
                    // included.
                    if (jsonObj.jsonObj.getInt(d, "Religion", 0) > 0)
                    {
                        sql += " AND Religion = @Religion";
                        cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(d, "Religion", 0)));
                    }

                    // For example, Gender -1 adds " AND Gender = @Gender" with -1, while Religion
                    // -1 adds nothing.
                    if (!jsonObj.jsonObj.getInt(d, "Gender", 0).Equals(0))
                    {
                        sql += " AND Gender = @Gender";
                        cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(d, "Gender", 0)));
                    }

                    // Sorting uses FatherName, the column behind ParentAName.
                    sql += " ORDER BY FatherName";

                    cmd.CommandText = sql;
                    cmd.Connection = conn;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object val = reader.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy}", val);
                            }

                            row[reader.GetName(i)] = val;
                        }

                        rights.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = rights;
            }
            catch (Exception e)
            {
                // Uses a code from the shr-adm family, like the coordinator listings.
                Utils.handleException(e, "1-shr-adm-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- SHARED

        #region START ----------------------------------------------------------- PUSH NOTIFICATIONS
        /// <summary>
        /// 
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public System.IO.Stream saveDeviceToken(string Args)
        {
            // Registers a push device by calling Save_Device_Token with the platform, the token,
            // the father, student and teacher IDs and the app version. A positive scalar from the
            // procedure is returned as Result; anything else becomes an error.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The connection is opened only after all parameters are added, just before
                    // ExecuteScalar.
                    cmd = new SqlCommand("Save_Device_Token", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@Platform", jsonObj.jsonObj.getString(args, "Platform", "")));
                    cmd.Parameters.Add(new SqlParameter("@Token", jsonObj.jsonObj.getString(args, "Token", "")));
                    // Missing IDs are sent as 0; what a zero ID means is decided by the procedure.
                    cmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(args, "FatherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AppVersion", jsonObj.jsonObj.getString(args, "AppVersion", "")));

                    conn.Open();
                    // ExecuteScalar returns the first column of the first row. If the procedure
                    // returns no row, ToString on null throws; if it returns non-numeric text,
                    // int.Parse throws. Either ends in the catch with 1-push-001001.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Only a positive value counts as saved; 0 or a negative value sets Error,
                    // with that value as ErrorNumber, e.g. -1 gives ErrorNumber -1.
                    if (ret > 0)
                    {
                        res.Result = ret;
                    }
                    else
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not save device token";
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-push-001001", res);
            }
            finally
            {
                // No reader was used, so null is passed in its place.
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- PUSH NOTIFICATIONS

        #region START ----------------------------------------------------------- DAILY OPERATIONS

        public System.IO.Stream notif_getBadges(string args)
        {
            // Returns the teacher's badge counters as one flat object built from the columns of
            // the teacher-badges stored procedure.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            // One dictionary collects every row: if the procedure returns several rows, later rows
            // overwrite earlier values column by column, and the last row wins.
            Dictionary<string, object> badges = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_GetTeacherBadges", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // When UserID is missing, the value from Utils.getCurrentUser() is used.
                    // getCurrentUser is called on every request, because C# evaluates the argument
                    // before getString runs.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", Utils.getCurrentUser())));
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Column names become the badge keys, so the procedure's result shape
                            // defines the JSON.
                            badges[reader.GetName(i)] = reader.GetValue(i);
                        }
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = badges;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-notif-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- DAILY OPERATIONS

        #region START ----------------------------------------------------------- DAILY HOMEWORKS
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream dailyHomework_getDailyHomeworkBlank(string args)
        {
            // Returns the blank homework rows that web_getDailyHomeworksBlank produces for one
            // school, class and section, each copied into a fixed set of keys with typed defaults.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_getDailyHomeworksBlank", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // All three IDs are always sent, defaulting to 0, unlike the optional filters
                    // in the shared listings.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Explicit mapping means only the keys listed here reach the client,
                        // whatever else the procedure returns.
                        row = new Dictionary<string, object>();

                        row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        row["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                        row["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        row["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        row["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                        row["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectAName", "");
                        row["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");
                        row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        row["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode", "");
                        row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        row["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                        row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                        row["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        // EntryDate is read as text here, whereas dailyHomework_getDailyHomework
                        // formats it with a day/month/year pattern.
                        row["EntryDate"] = jsonObj.jsonObj.getString(reader, "EntryDate", "");
                        row["Description"] = jsonObj.jsonObj.getString(reader, "Description", "");
                        row["Copies"] = jsonObj.jsonObj.getInt(reader, "Copies", 0);
                        // TeacherIDType is passed through as an integer; in the daily listing the
                        // same value picks the subject-name suffix.
                        row["TeacherIDType"] = jsonObj.jsonObj.getInt(reader, "TeacherIDType", 0);

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream dailyHomework_getDailyHomework(string args)
        {
            // Returns the homework entries of one school, class and section for one calendar day,
            // highest ID first, with the subject names labelled by the teacher-type columns.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The CASE expressions build SubjectANameText and SubjectENameText. If
                    // MultiTeachers is not 1, the plain subject name is used. Otherwise
                    // TeacherIDType 1 or 2 appends one of two suffixes, taken from one pair when
                    // IsReligion is 1 and from another pair when it is not; any other
                    // TeacherIDType leaves the name unchanged. CONVERT(DATE, ...) on both sides
                    // compares days only, so time parts are ignored.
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

                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    // EntryDate goes through Utils.getSQLDate, so the client's date text must be
                    // in a form that helper understands; whatever it returns is bound as the
                    // parameter.
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(d, "EntryDate", "").ToString())));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["Given"] = jsonObj.jsonObj.getString(reader, "Given", "");
                        row["Required"] = jsonObj.jsonObj.getString(reader, "Required", "");
                        row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        row["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                        row["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        row["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        row["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                        // The plain SubjectAName and SubjectEName keys are filled from the
                        // computed ...Text columns, so clients see the labelled names without any
                        // change on their side.
                        row["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectANameText", "");
                        row["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectENameText", "");
                        row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        row["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode", "");
                        row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        row["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                        row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                        row["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        // Dates are formatted straight from the reader; a DBNull formats as an
                        // empty string rather than failing.
                        row["EntryDate"] = string.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                        row["RequiredDate"] = string.Format("{0:dd/MM/yyyy}", reader["RequiredDate"]);
                        row["TeacherIDType"] = jsonObj.jsonObj.getInt(reader, "TeacherIDType", 0);
                        // Every row gets an empty _additionalClasses list; nothing in this method
                        // adds to it.
                        row["_additionalClasses"] = new List<object>();

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream dailyHomework_saveDailyHomework(string args)
        {
            // Saves a homework entry through web_Save_DailyHomework. The scalar the procedure
            // returns is used as the result when it is 1 or more and as an error code otherwise.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Save_DailyHomework", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // ID defaults to 0 when the client sends none; how 0 is treated is up to the
                    // procedure.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Given", jsonObj.jsonObj.getString(d, "Given", "")));
                    cmd.Parameters.Add(new SqlParameter("@Required", jsonObj.jsonObj.getString(d, "Required", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    // Both dates are converted by Utils.getSQLDate before binding, so they arrive
                    // in the same form getDailyHomework uses for its filter.
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(d, "EntryDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@RequiredDate", Utils.getSQLDate(jsonObj.jsonObj.getString(d, "RequiredDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(d, "TeacherIDType", 0)));
                    // The acting user comes from Utils.getCurrentUser(), not from the arguments,
                    // and the computer name is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // int.Parse fails on a null or non-numeric scalar, and the request then ends
                    // in the catch with 1-dh-001003.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    conn.Close();

                    // The threshold is 1, so 0 and every negative value are errors; for example,
                    // ret 0 gives Error true and ErrorNumber 0.
                    if (ret < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not save daily homework";
                    }
                    else
                    {
                        res.Result = ret;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream dailyHomework_deleteDailyHomework(string args)
        {
            // Deletes a homework entry through the homework delete procedure, passing the entry
            // ID, the TeacherID from the arguments and the current user from
            // Utils.getCurrentUser().
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_Delete_DailyHomework", conn);

                    cmd.CommandType = CommandType.StoredProcedure;

                    // Both IDs default to 0 when missing; the procedure's scalar reports the
                    // outcome.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // As with saving, only 1 or more counts as success, and the error text
                    // includes the code, e.g. "Could not delete daily homework (-2)".
                    if (ret < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not delete daily homework (" + ret + ")";
                    }
                    else
                    {
                        res.Result = ret;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-dh-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- DAILY HOMEWORKS

        #region START ----------------------------------------------------------- COMMUNICATION MODULE

        #region START --------------------------------------------------------------- getConversations
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getStudentsConversationsByTeacherId(string args)
        {
            // Lists the student conversation headers for one teacher from
            // comm_vw_ConversationsMaster_Students, with conversations flagged for the teacher
            // first and newest first within each group.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // NotifyTeacher DESC puts flagged rows (1) before unflagged ones (0); rows
                    // with equal flags are ordered by Date, newest first.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            // Only the date part is sent, as day/month/year text, so conversations
                            // from the same day show the same Date.
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    // Assigned after the HasRows check on every path, so a teacher with no
                    // conversations receives an empty list.
                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                // Every conversation reader here uses code 3-gen-005074, so the code alone does
                // not tell which method failed.
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getStudentsConversationsByAdmin(string args)
        {
            // Coordinator version of the student conversation list: it reads the coordinator view
            // by UserID with Rights = '1', uses the same ordering, and copies the same keys.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // DISTINCT * drops only rows that are identical in every column of the
                    // coordinator view.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    // The filter is the UserID string, while the teacher version filters by the
                    // integer TeacherID.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getParentConversationsByTeacherId(string args)
        {
            // Lists the parent conversation headers for one teacher, flagged-first and
            // newest-first like the student list, adding ParentID, ParentName and the four Notify
            // flags.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The same ordering as the student version, so both lists put flagged
                    // conversations at the top.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Parents WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            // Each Notify flag is copied as a boolean with false as its default,
                            // telling the client which participant each conversation is flagged
                            // for.
                            row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getParentConversationsByAdmin(string args)
        {
            // Coordinator version of the parent conversation list, selected by UserID with Rights
            // = '1' from the coordinator parents view.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // DISTINCT and the Rights filter work as in the coordinator student list.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Parents_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- getConversations

        #region START ----------------------------------------------------------- getConversationThreads
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getStudentsConversationsThreadsByMasterId(string args)
        {
            // Returns the threads under one master conversation, highest ID first, with the
            // message count and limit of each thread.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Ordering by ID DESC assumes higher IDs were created later.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_Conversations_Students WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    // There is no HasRows branch in this method; an empty result simply produces
                    // an empty list.
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                        // MessageCount and MessageLimit are passed through unchanged; this method
                        // does not compare them.
                        row["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                        row["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                        row["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                        row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                        row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                        row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                        row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                        row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                        row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                        row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                        row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                        conversations.Add(row);
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getParentConversationsThreadsByMasterId(string args)
        {
            // Parent version of the thread list, selected by MasterID from
            // comm_vw_Conversations_Parents, with ParentID and ParentName instead of the student
            // fields.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Same MasterID parameter and ID DESC ordering as the student thread list.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_Conversations_Parents WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    // When there are no rows, the list assigned after the check is empty.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            row["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                            row["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                            row["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream comm_getStudentsConversationsByMasterId(string args)
        {
            // Returns the individual messages of a student conversation in ascending ID order, so
            // the oldest message comes first.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // MasterID defaults to 0 when missing, and the parameter is still applied.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            row["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            row["StudentAvatar"] = jsonObj.jsonObj.getString(reader, "StudentAvatar", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            // Only the date part of EntryDate is sent here; the parent message
                            // list also includes the time.
                            row["EntryDate"] = string.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            // The From flags tell the client which side wrote each message.
                            row["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            row["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            row["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream comm_getParentConversationsByMasterId(string args)
        {
            // Returns the messages of a parent conversation in ascending ID order, with
            // ParentAvatar and ParentName in place of the student fields.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Same MasterID lookup as the student message list, against the parent details
                    // view.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Parents WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            row["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            row["ParentAvatar"] = jsonObj.jsonObj.getString(reader, "ParentAvatar", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            // HH gives a 24-hour time with seconds, so messages from the same day
                            // can still be told apart by time.
                            row["EntryDate"] = string.Format("{0:dd/MM/yyyy HH:mm:ss}", reader["EntryDate"]);
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            row["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            row["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- getConversationThreads

        #region START ----------------------------------------------------------- saveConversationReply
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_saveConversationReply(string args)
        {
            // When the communication-module flag in SysParam reads "true", the method returns
            // error 401 with a configured message and does not run the rest of its body.
            Response res = new Response();
            // The flag is lower-cased before the comparison, so "True" and "TRUE" also trigger the
            // early return; a failed read yields the default "false" and lets the call through.
            if (getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower().Equals("true"))
            {
                res.Error = true;
                res.ErrorNumber = 401;
                // Utils.getConfiguration supplies the text shown to the client; the key is passed
                // exactly as spelled here.
                res.Result = Utils.getConfiguration("COMMINICATION_UPDATE_MESSAGE");
                return Utils.json(res);
            }

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- saveConversationReply

        #region START ----------------------------------------------------------- updateConversationBadge
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getConversationBadges(string args)
        {
            // Counts, for one teacher, the master conversations flagged for the teacher, split
            // into those that have a student and those that have a parent.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Each SUM adds 1 for every row that matches its CASE, so a row with non-zero
                    // StudentID and ParentID and NotifyTeacher 1 counts in both totals. SUM over
                    // zero rows yields NULL rather than 0; the reads below pass 0 as their
                    // default.
                    cmd = new SqlCommand("SELECT SUM(CASE WHEN StudentID <> 0 AND NotifyTeacher = 1 THEN 1 ELSE 0 END) AS StudentBadges, SUM(CASE WHEN ParentID <> 0 AND NotifyTeacher = 1 THEN 1 ELSE 0 END) AS ParentBadges FROM comm_ConversationsMaster WHERE TeacherID = @TeacherID", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    // An aggregate without GROUP BY always returns exactly one row, so this loop
                    // runs once.
                    while (reader.Read())
                    {
                        row["StudentBadges"] = jsonObj.jsonObj.getInt(reader, "StudentBadges", 0);
                        row["ParentBadges"] = jsonObj.jsonObj.getInt(reader, "ParentBadges", 0);
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = row;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_updateConversationBadge(string args)
        {
            // Calls comm_UpdateConversationBadge with the conversation, the participant IDs, the
            // three sender flags and the current user, and returns the scalar. The
            // communication-module guard at the top returns 401 first when the flag is "true".
            Response res = new Response();
            if (getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower().Equals("true"))
            {
                res.Error = true;
                res.ErrorNumber = 401;
                res.Result = Utils.getConfiguration("COMMINICATION_UPDATE_MESSAGE");
                return Utils.json(res);
            }

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("comm_UpdateConversationBadge", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(d, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(d, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(d, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(d, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(d, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(d, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    // Here 0 counts as success and only negative values are errors, unlike the
                    // homework procedures; for example, -3 becomes ErrorNumber -3.
                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not update badge";
                    }
                    else
                    {
                        res.Result = ret;
                    }

                    // Closed after the result is handled; if int.Parse throws first, the using
                    // block still disposes the connection.
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- updateConversationBadge

        #region START ----------------------------------------------------------- announcements

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getAnnouncements(string args)
        {
            // Lists the announcements web_GetMessages returns for a user, optionally by subject
            // and message type, copying every column and adding a Title key.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", jsonObj.jsonObj.getInt(d, "MessageType", 0)));
                    // CommandTimeout 0 makes ADO.NET wait indefinitely for the procedure instead
                    // of giving up after the default 30 seconds.
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        // Title is a text copy of the Message column; if the procedure returns no
                        // Message column, the indexer throws IndexOutOfRangeException and the
                        // request fails.
                        row["Title"] = reader["Message"].ToString();

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getAnnouncementAttachments(string args)
        {
            // Returns every column of the attachment rows of one announcement ID whose IsDeleted
            // flag is 0.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // IsDeleted = 0 leaves out rows marked as deleted; CommandTimeout 0 again
                    // removes the time limit.
                    cmd = new SqlCommand("SELECT * FROM InboxAttachments WHERE InboxID = @ID AND IsDeleted = 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-002004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Stream comm_saveAnnouncement()
        {
            // Saves an announcement from a multipart form. The JSON in the params form field
            // describes the message and its audience, each posted file becomes an attachment, and
            // a non-empty ImageURL is saved as an image. Files are written to a tmp folder first
            // and moved into Uploads only after web_Save_Messages returns a positive ID.
            Response res = new Response();

            SqlConnection conn = null;
            SqlConnection connPush = null;
            SqlCommand cmd = null;
            SqlCommand cmdPush = null;
            SqlCommand cmdDevices = null;
            SqlDataReader reader = null;
            SqlDataReader readerPush = null;

            try
            {
                /*
                 Message: {"Message":"Test Message","Description":"Test Desc","DescriptionToHtml":"","ImageURL":"","Religion":1,"Gender":1,"SchoolIDs":"1;2;","KeystageIDs":"1;2;","ClassIDs":"1;2;","SectionIDs":"1;2;","ParentIDs":"1;2;","StudentIDs":"1;2;","IsSchoolMessage":true,"IsKeystageMessage":true,"IsClassMessage":true,"IsSectionMessage":true,"IsParentMessage":true,"IsStudentMessage":true,"TeacherID":1}
                 */

                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                // Files come from the same request as the form; with none, the attachment string
                // stays empty and nothing is moved.
                HttpFileCollection hfc = HttpContext.Current.Request.Files;

                string strAttachments = "";
                // Maps each temporary path to its final path, so the move step after the database
                // save knows where each file goes.
                Dictionary<string, string> allAttachments = new Dictionary<string, string>();

                if (hfc != null && hfc.Count > 0)
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile file = hfc[i];

                        // Both the final and the temporary folders are per day, named yyyy-MM-dd,
                        // created when missing, and recomputed for each file.
                        string filePath = System.IO.Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(filePath))
                        {
                            Directory.CreateDirectory(filePath);
                        }

                        string filePathTMP = System.IO.Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(filePathTMP))
                        {
                            Directory.CreateDirectory(filePathTMP);
                        }

                        // The extension is everything from the last dot, dot included. A file name
                        // without a dot makes LastIndexOf return -1, Substring throws, and the
                        // request ends in the catch with 1-communication-001005.
                        string extension = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        // Utils.isServerScript decides which extensions are refused. A refused
                        // file stops the whole save before any database call; files already
                        // written to tmp in earlier passes stay there.
                        if (Utils.isServerScript(extension))
                        {
                            throw new ApplicationException("File type is not allowed");
                        }
                        // The name is yyyyMMddhhmmssffff plus the original extension: hh is the
                        // 12-hour clock and ffff gives four fractional-second digits. Names differ
                        // as long as files are at least a ten-thousandth of a second apart, which
                        // the Thread.Sleep(1) at the end of each pass provides.
                        string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + extension;
                        // localPath is the web-relative URL stored in the database, built with
                        // forward slashes, separately from the file-system path.
                        string localPath = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;

                        filePath = System.IO.Path.Combine(filePath, fileName);
                        filePathTMP = System.IO.Path.Combine(filePathTMP, fileName);

                        // Upload to tmp folder
                        file.SaveAs(filePathTMP);

                        // Resize to Fixed height of 768
                        if (Utils.ResizeFile(filePathTMP, 768))
                        {

                        }
                        else
                        {

                        }

                        // Each attachment is added as originalName,localPath; with commas and
                        // semicolons removed from the original name so it cannot split the list.
                        // For example, files a;b.pdf and c.png give
                        // "ab.pdf,/Uploads/InboxUploads/<day>/<stamp>.pdf;c.png,/Uploads/InboxUploads/<day>/<stamp>.png;".
                        strAttachments += file.FileName.Replace(",", "").Replace(";", "") + "," + localPath + ";";
                        // Dictionary.Add throws on a duplicate key, which would only happen if two
                        // files received the same generated name.
                        allAttachments.Add(filePathTMP, filePath);

                        // Sleeping one millisecond makes sure the next timestamp-based name is
                        // different.
                        Thread.Sleep(1);
                    }
                }

                //Save Image
                string ImagePath = "";
                // A missing or empty ImageURL skips image saving and sends an empty ImageURL to
                // the procedure.
                if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(args, "ImageURL", "")))
                {
                    // The image gets its own timestamp name with a .png extension; the full image
                    // goes into PushPhotos and the thumbnail into PushPhotos/Thumbnails.
                    string imgName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    string svImageFilePath = System.IO.Path.Combine(Utils.getWCFPath("PushPhotos"), imgName);
                    string svThumbFilePath = System.IO.Path.Combine(Utils.getWCFPath("PushPhotos"), "Thumbnails", imgName);
                    ImagePath = "/PushPhotos/" + imgName;
                    // A false return from Utils.SaveByteArrayAsImage stops the save with a general
                    // exception, which ends in the catch with 1-communication-001005; attachments
                    // already in tmp stay there.
                    if (!Utils.SaveByteArrayAsImage(svImageFilePath, svThumbFilePath, jsonObj.jsonObj.getString(args, "ImageURL", "")))
                    {
                        throw new Exception("Notification Image could not be saved!");
                    }
                }

                // Reads the cached system parameters; unlike getSystemParameters, this method does
                // not reload them first.
                Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                bool approved = false;
                // With approval enabled, the client's Approved flag decides, and it is false when
                // absent; with approval disabled, every message is saved as approved.
                if (jsonObj.jsonObj.getBool(systemParameters, "EnableMessageApproval", false))
                {
                    approved = jsonObj.jsonObj.getBool(args, "Approved", false);
                }
                else
                {
                    approved = true;
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Save_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", ImagePath));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(args, "Religion", 0)));
                    // Gender defaults to -1 when absent, while Religion defaults to 0.
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(args, "Gender", -1)));
                    // The ID lists go to the procedure exactly as the client sent them, as strings
                    // such as "1;2;".
                    cmd.Parameters.Add(new SqlParameter("@SchoolsIDs", jsonObj.jsonObj.getString(args, "SchoolIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@KeystagesIDs", jsonObj.jsonObj.getString(args, "KeystageIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassesIDs", jsonObj.jsonObj.getString(args, "ClassIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionsIDs", jsonObj.jsonObj.getString(args, "SectionIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ParentsID", jsonObj.jsonObj.getString(args, "ParentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentsID", jsonObj.jsonObj.getString(args, "StudentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsSchoolMessage", jsonObj.jsonObj.getBool(args, "IsSchoolMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsKeystageMessage", jsonObj.jsonObj.getBool(args, "IsKeystageMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsClassMessage", jsonObj.jsonObj.getBool(args, "IsClassMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsSectionMessage", jsonObj.jsonObj.getBool(args, "IsSectionMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsParentMessage", jsonObj.jsonObj.getBool(args, "IsParentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsStudentMessage", jsonObj.jsonObj.getBool(args, "IsStudentMessage", false)));
                    // The attachment list built in the upload loop.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", strAttachments));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@ShowForStudents", jsonObj.jsonObj.getBool(args, "ShowForStudents", false)));
                    // The acting user comes from Utils.getCurrentUser(), separately from the
                    // TeacherID taken from the arguments.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(args, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectsIDs", jsonObj.jsonObj.getString(args, "SubjectsIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", jsonObj.jsonObj.getBool(args, "IsCustomStudentSubjectMessage", false)));

                    // A null or non-numeric scalar makes int.Parse throw, which ends in the catch;
                    // the uploaded files then stay in tmp.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    // A value below 1 sets Error, and that also stops the attachment move after
                    // the using block.
                    if (ret < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not save message";
                    }
                    else
                    {
                        res.Result = ret;
                    }

                    bool b = false;

                    if (approved && b)
                    {
                        try
                        {
                            new Thread(delegate ()
                            {
                                try
                                {
                                int counter = 0;
                                using (connPush = Utils.getConnection(CONN_MAIN))
                                {
                                    connPush.Open();

                                    cmdPush = new SqlCommand("web_Generate_PushParents", connPush);
                                    cmdPush.Parameters.Add(new SqlParameter("@MessageID", ret));
                                    cmdPush.CommandType = CommandType.StoredProcedure;

                                    readerPush = cmdPush.ExecuteReader();
                                    if (readerPush.HasRows)
                                    {
                                        while (readerPush.Read())
                                        {
                                            counter++;
                                            int inboxBadges = jsonObj.jsonObj.getInt(readerPush, "InboxBadge", 0);
                                            int annBadges = jsonObj.jsonObj.getInt(readerPush, "AnnouncementsBadge", 0);

                                            PushNotification notif = new PushNotification();
                                            notif.Title = jsonObj.jsonObj.getString(args, "Message", "");
                                            notif.Message = "";
                                            if (jsonObj.jsonObj.getString(readerPush, "StudentName", "") != "") notif.Message += "Student: " + jsonObj.jsonObj.getString(readerPush, "StudentName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "SchoolName", "") != "") notif.Message += "School: " + jsonObj.jsonObj.getString(readerPush, "SchoolName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "StageName", "") != "") notif.Message += "Key Stage: " + jsonObj.jsonObj.getString(readerPush, "StageName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "ClassName", "") != "") notif.Message += "Class: " + jsonObj.jsonObj.getString(readerPush, "ClassName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "SectionName", "") != "") notif.Message += "Section: " + jsonObj.jsonObj.getString(readerPush, "SectionName", "") + Environment.NewLine;
                                            notif.Message += Environment.NewLine + jsonObj.jsonObj.getString(args, "Description", "");
                                            notif.Badge = inboxBadges + annBadges;
                                            notif.Data = new Dictionary<string, object>() { { "NotificationID", ret }, { "MessageID", ret } };

                                            PushDevice device = new PushDevice();
                                            device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", ""));
                                            device.Token = jsonObj.jsonObj.getString(readerPush, "Token", "");

                                            PushNotifications.GetInstance("default").SendPushNotificationToDevice(notif, device, "default");
                                        }
                                    }
                                    readerPush.Close();

                                    cmdDevices = new SqlCommand("web_Update_MessageData", connPush);
                                    cmdDevices.CommandType = CommandType.StoredProcedure;

                                    cmdDevices.Parameters.Add(new SqlParameter("@MessageID", ret));
                                    cmdDevices.Parameters.Add(new SqlParameter("@DeviceCount", counter));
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
                        catch (Exception e) { }
                    }

                    conn.Close();
                }

                // Files are moved from tmp into Uploads only when the database save succeeded, so
                // a rejected message leaves its files in tmp. Errors during the move are ignored
                // and do not change the response.
                if (!res.Error)
                {
                    try
                    {
                        foreach (string key in allAttachments.Keys)
                        {
                            // File.Move throws when the destination already exists or the source
                            // is missing; the empty catch then ends the loop, and later files stay
                            // in tmp.
                            System.IO.File.Move(key, allAttachments[key]);
                        }
                    }
                    catch (Exception e) { }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001005", res);
            }
            finally
            {
                // Releases the save command; by this point the using block has already disposed
                // conn.
                Utils.disposeSQL(conn, cmd, reader);
                Utils.disposeSQL(conn, cmdDevices, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_getAnnouncementSeenList(string args)
        {
            // Returns every column of the rows web_get_Messages_SeenList produces for one
            // announcement ID, with no command timeout.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_get_Messages_SeenList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    // CommandTimeout 0 removes the 30-second default, as in the other announcement
                    // reads.
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001006", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_deleteAnnouncement(string args)
        {
            // Deletes an announcement through web_Delete_Messages, passing the ID, the current
            // user and an empty computer name.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Zero or more counts as success here, unlike the homework procedures, where
                    // success starts at 1.
                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not delete message";
                    }
                    else
                    {
                        res.Result = ret;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001007", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Stream comm_updateAnnouncement()
        {
            // Updates an announcement's text fields and passes its DeletedAttachments value to
            // web_Update_Messages. It reads params from the posted form like comm_saveAnnouncement
            // but does not read Request.Files.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                // A missing params field becomes "{}", so every value below takes its default,
                // e.g. ID 0.
                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(args, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not update message";
                    }
                    else
                    {
                        res.Result = ret;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001008", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- announcements

        #region START ----------------------------------------------------------- utility
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Stream comm_test()
        {
            // Reports the path Utils.getWCFPath("Uploads") returns next to Uploads under
            // Utils.getRootDirectory(), without touching the database. It returns a bare
            // dictionary, not a Response.
            return Utils.json(new Dictionary<string, object>()
            {
                { "MapPath", Utils.getWCFPath("Uploads") },
                { "Root", System.IO.Path.Combine(Utils.getRootDirectory(), "Uploads") },
            });
        }
        #endregion END ----------------------------------------------------------- utility

        #endregion END ----------------------------------------------------------- COMMUNICATION MODULE

        #region START ----------------------------------------------------------- GARNEVO COMMUNICATION MODULE

        #region START --------------------------------------------------------------- getConversations
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getStudentsConversationsByTeacherId(string args)
        {
            // Same query and ordering as comm_getStudentsConversationsByTeacherId; the rows also
            // carry StudentNameShort.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            // StudentNameShort is the only key added compared with the earlier
                            // student conversation rows.
                            row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getStudentsConversationsByAdmin(string args)
        {
            // Coordinator student conversation list in the same form as
            // comm_getStudentsConversationsByAdmin, plus StudentNameShort.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Same coordinator view, Rights filter and ordering as the earlier coordinator
                    // version.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getParentConversationsByTeacherId(string args)
        {
            // Reads the parent conversation headers of one teacher from this section's parents
            // view, ordered by date only, newest first. Each row also carries the student, school,
            // class and section details.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // There is no NotifyTeacher sort here, so flagged conversations are not moved
                    // to the top, unlike the coordinator version below.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationsMaster_Parents WHERE TeacherID = @ID ORDER BY Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            // from comm_ConversationsMaster
                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);

                            // from comm_Students
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");

                            // from comm_Schools
                            row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                            row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                            // SchoolAName is read from the SchoolName column, while the parent
                            // thread list reads a SchoolAName column for the same key.
                            row["SchoolAName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                            row["SchoolEName"] = jsonObj.jsonObj.getString(reader, "SchoolEName", "");

                            // from comm_Classes
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");

                            // from comm_Sections
                            row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                            row["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                            row["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                            row["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getParentConversationsByAdmin(string args)
        {
            // Coordinator version of the parent conversation list, selected by UserID with Rights
            // = '1' and sorted flagged-first, then newest first.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // DISTINCT drops rows identical in every column; the ordering matches the
                    // earlier coordinator lists.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM garnevo_comm_vw_ConversationsMaster_Parents_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            // from comm_ConversationsMaster
                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);

                            // from comm_Students
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");

                            // from comm_Schools
                            row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                            row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                            // As in the teacher version, SchoolAName comes from the SchoolName
                            // column.
                            row["SchoolAName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                            row["SchoolEName"] = jsonObj.jsonObj.getString(reader, "SchoolEName", "");

                            // from comm_Classes
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");

                            // from comm_Sections
                            row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                            row["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                            row["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                            row["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- getConversations

        #region START ----------------------------------------------------------- getConversationThreads
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getStudentsConversationsThreadsByMasterId(string args)
        {
            // Threads of a student master conversation from this section's student threads view,
            // highest ID first, with StudentNameShort added.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // With no HasRows branch, an unknown MasterID gives an empty list.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_Conversations_Students WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                        row["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                        row["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                        row["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                        row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                        row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                        row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                        row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                        row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                        row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                        row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                        row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                        row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");

                        conversations.Add(row);
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getParentConversationsThreadsByMasterId(string args)
        {
            // Threads of a parent master conversation, highest ID first; each row carries the
            // participants, message count and limit, notify flags, and student, school, class and
            // section details.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // MasterID defaults to 0 when missing and is still applied.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_Conversations_Parents WHERE MasterID = @ID ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["Title"] = jsonObj.jsonObj.getString(reader, "Title", "");
                            row["Date"] = string.Format("{0:dd/MM/yyyy}", reader["Date"]);
                            row["Avatar"] = jsonObj.jsonObj.getString(reader, "Avatar", "");
                            row["UserName"] = jsonObj.jsonObj.getString(reader, "UserName", "");
                            // NoteID, MessageLimit and MessageCount are passed through for the
                            // client; this method enforces nothing with them.
                            row["NoteID"] = jsonObj.jsonObj.getInt(reader, "NoteID", 0);
                            row["MessageLimit"] = jsonObj.jsonObj.getInt(reader, "MessageLimit", 0);
                            row["MessageCount"] = jsonObj.jsonObj.getInt(reader, "MessageCount", 0);
                            row["NotifyStudent"] = jsonObj.jsonObj.getBool(reader, "NotifyStudent", false);
                            row["NotifyParent"] = jsonObj.jsonObj.getBool(reader, "NotifyParent", false);
                            row["NotifyTeacher"] = jsonObj.jsonObj.getBool(reader, "NotifyTeacher", false);
                            row["NotifyAdmin"] = jsonObj.jsonObj.getBool(reader, "NotifyAdmin", false);
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["StudentCode"] = jsonObj.jsonObj.getString(reader, "StudentCode", "");
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                            row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                            row["SchoolAName"] = jsonObj.jsonObj.getString(reader, "SchoolAName", "");
                            row["SchoolEName"] = jsonObj.jsonObj.getString(reader, "SchoolEName", "");
                            row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                            row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                            row["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                            row["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                            row["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream comm_garnevo_getStudentsConversationsByMasterId(string args)
        {
            // Messages of a student conversation, read from the same details view as
            // comm_getStudentsConversationsByMasterId, oldest first, with StudentNameShort added.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // This view has no variant specific to this section; both student message
                    // lists read it.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            row["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            row["StudentAvatar"] = jsonObj.jsonObj.getString(reader, "StudentAvatar", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            row["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["EntryDate"] = string.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                            row["StudentNameShort"] = jsonObj.jsonObj.getString(reader, "StudentNameShort", "");
                            row["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            row["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            row["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public System.IO.Stream comm_garnevo_getParentConversationsByMasterId(string args)
        {
            // Messages of a parent conversation from this section's parent details view, oldest
            // first, including the subject and the ConversationMasterID of each message.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);
                List<object> conversations = new List<object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // Ascending ID order puts the conversation in reading order.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationDetails_Parents WHERE MasterID = @ID ORDER BY ID ASC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "MasterID", 0)));

                    reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            row = new Dictionary<string, object>();

                            // from comm_ConversationsThread
                            row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                            row["MasterID"] = jsonObj.jsonObj.getInt(reader, "MasterID", 0);
                            row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            row["ParentName"] = jsonObj.jsonObj.getString(reader, "ParentName", "");
                            row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            row["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            row["Message"] = jsonObj.jsonObj.getString(reader, "Message", "");
                            // The time is kept with seconds, as in the earlier parent message
                            // list.
                            row["EntryDate"] = string.Format("{0:dd/MM/yyyy HH:mm:ss}", reader["EntryDate"]);
                            row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                            row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                            row["TeacherAvatar"] = jsonObj.jsonObj.getString(reader, "TeacherAvatar", "");
                            row["ParentAvatar"] = jsonObj.jsonObj.getString(reader, "ParentAvatar", "");
                            row["FromStudent"] = jsonObj.jsonObj.getBool(reader, "FromStudent", false);
                            row["FromParent"] = jsonObj.jsonObj.getBool(reader, "FromParent", false);
                            row["FromTeacher"] = jsonObj.jsonObj.getBool(reader, "FromTeacher", false);
                            // The subject fields are specific to this section's parent messages;
                            // the earlier parent list has none.
                            row["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                            row["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                            row["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectAName", "");
                            row["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");

                            // from comm_ConversationsMaster
                            row["ConversationMasterID"] = jsonObj.jsonObj.getInt(reader, "ConversationMasterID", 0);

                            conversations.Add(row);
                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = conversations;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- getConversationThreads

        #region START ----------------------------------------------------------- saveConversationReply
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_saveConversationReply(string args)
        {
            // Saves a reply through this section's save-conversation procedure, then reads the
            // saved message back from the matching details view and queues a push notification to
            // the parent or the student. The read-back row is returned. This method has no
            // communication-module guard.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            // Stays empty when the read-back finds nothing or when neither ParentID nor StudentID
            // is set, and it is still returned as Result.
            Dictionary<string, object> row = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("garnevo_comm_SaveConversation", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(d, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(d, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(d, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(d, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(d, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(d, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(d, "FromTeacher", false)));
                    // NoteID and MessageLimit are forwarded to the procedure; this method does not
                    // enforce the limit.
                    cmd.Parameters.Add(new SqlParameter("@NoteID", jsonObj.jsonObj.getInt(d, "NoteID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageLimit", jsonObj.jsonObj.getInt(d, "MessageLimit", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // A negative scalar is an error; 0 or more is taken as the ID of the saved
                    // message and used for the read-back.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not save reply";
                    }
                    else
                    {
                        var extraInfo = "";
                        // ParentID wins: when both ParentID and StudentID are non-zero, only the
                        // parent branch runs, so only the parent is notified.
                        if (!jsonObj.jsonObj.getInt(d, "ParentID", 0).Equals(0))
                        {
                            // cmd is reassigned to the read-back query; only this last command
                            // object reaches disposeSQL in the finally block.
                            cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationDetails_Parents WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", ret));
                            // Runs on the same open connection; ExecuteScalar has already
                            // finished, so no other reader is active on it.
                            reader = cmd.ExecuteReader();

                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    var val = reader.GetValue(i);
                                    // DateTime values become day/month/year HH:mm:ss text and
                                    // every other value is kept as read; keys are the view's
                                    // column names.
                                    if (val.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        row[reader.GetName(i)] = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
                                    }
                                    else
                                    {
                                        row[reader.GetName(i)] = val;
                                    }
                                }

                                // The teacher's name from the saved row becomes the notification
                                // title; if no row is read, the title is an empty string.
                                extraInfo = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            }

                            // Closed before the next step, so the connection has no open reader
                            // when it is closed below.
                            reader.Close();

                            // comm_notifyParent starts its own thread and returns at once, so push
                            // delivery does not delay this response and its failures never reach
                            // it.
                            this.comm_notifyParent(
                                jsonObj.jsonObj.getInt(d, "ParentID", 0),
                                extraInfo,
                                jsonObj.jsonObj.getString(d, "Message", "")
                            );
                        }
                        else if (!jsonObj.jsonObj.getInt(d, "StudentID", 0).Equals(0))
                        {
                            // The student branch reads the earlier student details view, since
                            // this section has no student details view of its own.
                            cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", ret));
                            reader = cmd.ExecuteReader();

                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    var val = reader.GetValue(i);
                                    if (val.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        row[reader.GetName(i)] = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
                                    }
                                    else
                                    {
                                        row[reader.GetName(i)] = val;
                                    }
                                }

                                extraInfo = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                            }

                            reader.Close();

                            // The student is notified the same way, through comm_notifyStudent on
                            // a background thread.
                            this.comm_notifyStudent(
                                jsonObj.jsonObj.getInt(d, "StudentID", 0),
                                extraInfo,
                                jsonObj.jsonObj.getString(d, "Message", "")
                            );
                        }

                        // Result is the read-back row, not the number the procedure returned.
                        res.Result = row;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Shares code 1-communication-001001 with comm_saveConversationReply.
                Utils.handleException(e, "1-communication-001001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- saveConversationReply

        #region START ----------------------------------------------------------- updateConversationBadge
        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getConversationBadges(string args)
        {
            // Like comm_getConversationBadges but with an IsParentMessage condition: student
            // badges need IsParentMessage = 0 and parent badges need IsParentMessage = 1, so no
            // row can count in both totals.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // For example, a row with StudentID 5, ParentID 7, NotifyTeacher 1 and
                    // IsParentMessage 1 adds 1 to ParentBadges and 0 to StudentBadges. With no
                    // matching rows, each SUM yields NULL and the reads below pass 0 as their
                    // default.
                    cmd = new SqlCommand("SELECT SUM(CASE WHEN StudentID <> 0 AND NotifyTeacher = 1 AND IsParentMessage = 0 THEN 1 ELSE 0 END) AS StudentBadges, SUM(CASE WHEN ParentID <> 0 AND NotifyTeacher = 1 AND IsParentMessage = 1 THEN 1 ELSE 0 END) AS ParentBadges FROM comm_ConversationsMaster WHERE TeacherID = @TeacherID", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));

                    reader = cmd.ExecuteReader();

                    // A single aggregate row, so this loop runs once.
                    while (reader.Read())
                    {
                        row["StudentBadges"] = jsonObj.jsonObj.getInt(reader, "StudentBadges", 0);
                        row["ParentBadges"] = jsonObj.jsonObj.getInt(reader, "ParentBadges", 0);
                    }

                    reader.Close();
                    conn.Close();

                    res.Result = row;
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001002", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_updateConversationBadge(string args)
        {
            // Same parameters and result rule as comm_updateConversationBadge (0 or more is
            // success), but it calls this section's badge procedure and has no
            // communication-module guard.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> row = new Dictionary<string, object>();

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // A negative scalar becomes the ErrorNumber, as in the earlier version.
                    cmd = new SqlCommand("garnevo_comm_UpdateConversationBadge", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(d, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(d, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(d, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(d, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(d, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(d, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not update badge";
                    }
                    else
                    {
                        res.Result = ret;
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001003", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- updateConversationBadge

        #region START ----------------------------------------------------------- announcements

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getAnnouncements(string args)
        {
            // Identical to comm_getAnnouncements, including the procedure, the Title copy and the
            // error code.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", jsonObj.jsonObj.getInt(d, "MessageType", 0)));
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        row["Title"] = reader["Message"].ToString();

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getAnnouncementAttachments(string args)
        {
            // Identical to comm_getAnnouncementAttachments, including the IsDeleted filter.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("SELECT * FROM InboxAttachments WHERE InboxID = @ID AND IsDeleted = 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-002004", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Stream comm_garnevo_saveAnnouncement()
        {
            // Follows comm_saveAnnouncement step for step: same form field, upload staging, image
            // saving, approval rule, procedure parameters and move after success. A change to the
            // save contract has to be made in both methods.
            Response res = new Response();

            SqlConnection conn = null;
            SqlConnection connPush = null;
            SqlCommand cmd = null;
            SqlCommand cmdPush = null;
            SqlCommand cmdDevices = null;
            SqlDataReader reader = null;
            SqlDataReader readerPush = null;

            try
            {
                /*
                 Message: {"Message":"Test Message","Description":"Test Desc","DescriptionToHtml":"","ImageURL":"","Religion":1,"Gender":1,"SchoolIDs":"1;2;","KeystageIDs":"1;2;","ClassIDs":"1;2;","SectionIDs":"1;2;","ParentIDs":"1;2;","StudentIDs":"1;2;","IsSchoolMessage":true,"IsKeystageMessage":true,"IsClassMessage":true,"IsSectionMessage":true,"IsParentMessage":true,"IsStudentMessage":true,"TeacherID":1}
                 */

                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                // Posted files are read from the current request, as in the earlier save method.
                HttpFileCollection hfc = HttpContext.Current.Request.Files;

                string strAttachments = "";
                Dictionary<string, string> allAttachments = new Dictionary<string, string>();

                if (hfc != null && hfc.Count > 0)
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile file = hfc[i];

                        string filePath = System.IO.Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(filePath))
                        {
                            Directory.CreateDirectory(filePath);
                        }

                        string filePathTMP = System.IO.Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(filePathTMP))
                        {
                            Directory.CreateDirectory(filePathTMP);
                        }

                        // A name without a dot throws here, and a refused extension stops the save
                        // before any database call.
                        string extension = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        if (Utils.isServerScript(extension))
                        {
                            throw new ApplicationException("File type is not allowed");
                        }
                        // Timestamp names with four fractional digits, kept apart by the
                        // one-millisecond sleep at the end of each pass.
                        string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + extension;
                        string localPath = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;

                        filePath = System.IO.Path.Combine(filePath, fileName);
                        filePathTMP = System.IO.Path.Combine(filePathTMP, fileName);

                        // Upload to tmp folder
                        file.SaveAs(filePathTMP);

                        // Resize to Fixed height of 768
                        if (Utils.ResizeFile(filePathTMP, 768))
                        {

                        }
                        else
                        {

                        }

                        // Commas and semicolons are removed from the original name, because they
                        // separate the fields and entries of the attachment list.
                        strAttachments += file.FileName.Replace(",", "").Replace(";", "") + "," + localPath + ";";
                        allAttachments.Add(filePathTMP, filePath);

                        Thread.Sleep(1);
                    }
                }

                //Save Image
                string ImagePath = "";
                // An empty ImageURL leaves ImagePath empty, and no image files are written.
                if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(args, "ImageURL", "")))
                {
                    string imgName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    string svImageFilePath = System.IO.Path.Combine(Utils.getWCFPath("PushPhotos"), imgName);
                    string svThumbFilePath = System.IO.Path.Combine(Utils.getWCFPath("PushPhotos"), "Thumbnails", imgName);
                    ImagePath = "/PushPhotos/" + imgName;
                    if (!Utils.SaveByteArrayAsImage(svImageFilePath, svThumbFilePath, jsonObj.jsonObj.getString(args, "ImageURL", "")))
                    {
                        throw new Exception("Notification Image could not be saved!");
                    }
                }

                // The cached parameters decide the approval rule, as in comm_saveAnnouncement.
                Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                bool approved = false;
                // The client's Approved value matters only when approval is enabled; otherwise the
                // message is saved as approved.
                if (jsonObj.jsonObj.getBool(systemParameters, "EnableMessageApproval", false))
                {
                    approved = jsonObj.jsonObj.getBool(args, "Approved", false);
                }
                else
                {
                    approved = true;
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Save_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", ImagePath));
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(args, "Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(args, "Gender", -1)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolsIDs", jsonObj.jsonObj.getString(args, "SchoolIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@KeystagesIDs", jsonObj.jsonObj.getString(args, "KeystageIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassesIDs", jsonObj.jsonObj.getString(args, "ClassIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionsIDs", jsonObj.jsonObj.getString(args, "SectionIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ParentsID", jsonObj.jsonObj.getString(args, "ParentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentsID", jsonObj.jsonObj.getString(args, "StudentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsSchoolMessage", jsonObj.jsonObj.getBool(args, "IsSchoolMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsKeystageMessage", jsonObj.jsonObj.getBool(args, "IsKeystageMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsClassMessage", jsonObj.jsonObj.getBool(args, "IsClassMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsSectionMessage", jsonObj.jsonObj.getBool(args, "IsSectionMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsParentMessage", jsonObj.jsonObj.getBool(args, "IsParentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsStudentMessage", jsonObj.jsonObj.getBool(args, "IsStudentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", strAttachments));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@ShowForStudents", jsonObj.jsonObj.getBool(args, "ShowForStudents", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(args, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectsIDs", jsonObj.jsonObj.getString(args, "SubjectsIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", jsonObj.jsonObj.getBool(args, "IsCustomStudentSubjectMessage", false)));

                    // The scalar is the new message ID; values below 1 turn into an error just
                    // after.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    // The error also stops the attachment move after the using block.
                    if (ret < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not save message";
                    }
                    else
                    {
                        res.Result = ret;
                    }

                    bool b = false;

                    if (approved && b)
                    {
                        try
                        {
                            new Thread(delegate ()
                            {
                                try
                                {
                                int counter = 0;
                                using (connPush = Utils.getConnection(CONN_MAIN))
                                {
                                    connPush.Open();

                                    cmdPush = new SqlCommand("web_Generate_PushParents", connPush);
                                    cmdPush.Parameters.Add(new SqlParameter("@MessageID", ret));
                                    cmdPush.CommandType = CommandType.StoredProcedure;

                                    readerPush = cmdPush.ExecuteReader();
                                    if (readerPush.HasRows)
                                    {
                                        while (readerPush.Read())
                                        {
                                            counter++;
                                            int inboxBadges = jsonObj.jsonObj.getInt(readerPush, "InboxBadge", 0);
                                            int annBadges = jsonObj.jsonObj.getInt(readerPush, "AnnouncementsBadge", 0);

                                            PushNotification notif = new PushNotification();
                                            notif.Title = jsonObj.jsonObj.getString(args, "Message", "");
                                            notif.Message = "";
                                            if (jsonObj.jsonObj.getString(readerPush, "StudentName", "") != "") notif.Message += "Student: " + jsonObj.jsonObj.getString(readerPush, "StudentName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "SchoolName", "") != "") notif.Message += "School: " + jsonObj.jsonObj.getString(readerPush, "SchoolName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "StageName", "") != "") notif.Message += "Key Stage: " + jsonObj.jsonObj.getString(readerPush, "StageName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "ClassName", "") != "") notif.Message += "Class: " + jsonObj.jsonObj.getString(readerPush, "ClassName", "") + Environment.NewLine;
                                            if (jsonObj.jsonObj.getString(readerPush, "SectionName", "") != "") notif.Message += "Section: " + jsonObj.jsonObj.getString(readerPush, "SectionName", "") + Environment.NewLine;
                                            notif.Message += Environment.NewLine + jsonObj.jsonObj.getString(args, "Description", "");
                                            notif.Badge = inboxBadges + annBadges;
                                            notif.Data = new Dictionary<string, object>() { { "NotificationID", ret }, { "MessageID", ret } };

                                            PushDevice device = new PushDevice();
                                            device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", ""));
                                            device.Token = jsonObj.jsonObj.getString(readerPush, "Token", "");

                                            PushNotifications.GetInstance("default").SendPushNotificationToDevice(notif, device, "default");
                                        }
                                    }
                                    readerPush.Close();

                                    cmdDevices = new SqlCommand("web_Update_MessageData", connPush);
                                    cmdDevices.CommandType = CommandType.StoredProcedure;

                                    cmdDevices.Parameters.Add(new SqlParameter("@MessageID", ret));
                                    cmdDevices.Parameters.Add(new SqlParameter("@DeviceCount", counter));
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
                        catch (Exception e) { }
                    }

                    conn.Close();
                }

                // Only a successful save moves the staged files into Uploads.
                if (!res.Error)
                {
                    try
                    {
                        foreach (string key in allAttachments.Keys)
                        {
                            // A failed move is ignored and ends the loop, leaving the remaining
                            // files in tmp.
                            System.IO.File.Move(key, allAttachments[key]);
                        }
                    }
                    catch (Exception e) { }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001005", res);
            }
            finally
            {
                // conn has already been disposed by its using block; this call releases the
                // command.
                Utils.disposeSQL(conn, cmd, reader);
                Utils.disposeSQL(conn, cmdDevices, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_getAnnouncementSeenList(string args)
        {
            // Identical to comm_getAnnouncementSeenList.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            List<Object> items = new List<object>();
            Dictionary<string, object> row = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_get_Messages_SeenList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.CommandTimeout = 0;

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        items.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                }

                res.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001006", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Stream comm_garnevo_deleteAnnouncement(string args)
        {
            // Identical to comm_deleteAnnouncement, including the rule that 0 is success.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(d, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Only a negative scalar is treated as a failure.
                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not delete message";
                    }
                    else
                    {
                        res.Result = ret;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001007", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Stream comm_garnevo_updateAnnouncement()
        {
            // Identical to comm_updateAnnouncement, reading params from the posted form.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;

            try
            {
                // A missing params field falls back to "{}", so every value takes its default.
                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(args, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (ret < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = ret;
                        res.Result = "Could not update message";
                    }
                    else
                    {
                        res.Result = ret;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001008", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }

            return Utils.json(res);
        }
        #endregion END ----------------------------------------------------------- announcements

        #region START -------------------------------------------------------- new chat
        public Stream comm_garnevo_getNewConversationParents(string args)
        {
            // Returns every column of this section's new-conversation parents view for a user,
            // sorted by student name, with DateTime values turned into text.
            Response res = new Response();
            List<Object> conversations = new List<object>();
            Dictionary<string, object> row = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The command is built before the connection is opened, just before
                    // ExecuteReader.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_NewConversations_Parents WHERE UserID = @UserID ORDER BY StudentName", conn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(d, "UserID", "")));
                    conn.Open();
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var val = reader.GetValue(i);
                            // Dates here keep hours and minutes but drop seconds, unlike the
                            // message lists.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy HH:mm}", val);
                            }
                            row[reader.GetName(i)] = val;
                        }
                        conversations.Add(row);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = conversations;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001009", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }

        public Stream comm_garnevo_getSubjectsList(string args)
        {
            // Returns the distinct subjects one teacher holds Teacher_Rights rows for in one
            // school, class and main section. Users is joined so that the teacher's TeacherID can
            // be matched through the user row.
            Response res = new Response();
            List<Object> subjects = new List<object>();
            Dictionary<string, object> row = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> d = Utils.parseObject(args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // All four filters are always applied, and a missing argument is sent as 0.
                    // Unlike _getSchoolRights, no Rights = '1' condition is used, so every rights
                    // row counts.
                    cmd = new SqlCommand("SELECT DISTINCT sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName FROM Teacher_Rights tr INNER JOIN Subjects sub ON tr.SubjectMID = sub.ID INNER JOIN Users u ON tr.UserID = u.ID WHERE u.TeacherID = @TeacherID AND tr.SchoolID = @SchoolID AND tr.ClassID = @ClassID AND tr.MainSectionID = @SectionID", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(d, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
                    conn.Open();
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var val = reader.GetValue(i);
                            // The selected columns are an ID, a code and two names, so this
                            // DateTime branch does not change them.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = string.Format("{0:dd/MM/yyyy HH:mm}", val);
                            }
                            row[reader.GetName(i)] = val;
                        }
                        subjects.Add(row);
                    }
                    reader.Close();
                    conn.Close();
                }
                res.Result = subjects;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-communication-001010", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(res);
        }
        #endregion END -------------------------------------------------------- new chat

        #region START ----------------------------------------------------------- utility
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Stream comm_garnevo_test()
        {
            // Same diagnostic as comm_test: the Uploads path from Utils.getWCFPath next to Uploads
            // under the root directory.
            return Utils.json(new Dictionary<string, object>()
            {
                { "MapPath", Utils.getWCFPath("Uploads") },
                { "Root", System.IO.Path.Combine(Utils.getRootDirectory(), "Uploads") },
            });
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="parentID"></param>
        /// <param name="title"></param>
        /// <param name="message"></param>
        private void comm_notifyParent(int parentID, string title, string message)
        {
            // Sends one push notification with the given title and message to every device token
            // stored for the father ID. It runs on a new thread, so the caller returns at once;
            // failures are either swallowed or written to the error log and are never reported to
            // the caller.
            new Thread(delegate ()
            {
                try
                {
                // Tokens are collected first, so the connection is closed before any sending
                // starts.
                List<PushDevice> devices = new List<PushDevice>();

                SqlConnection connPush = null;
                SqlCommand cmdPush = null;
                SqlDataReader readerPush = null;

                try
                {
                    // The connection, command and reader are locals of the thread, so they are not
                    // shared with the request that started it.
                    using (connPush = Utils.getConnection(CONN_MAIN))
                    {
                        // Load all devices
                        cmdPush = new SqlCommand("SELECT * FROM DeviceTokens WHERE FatherID = @ParentID", connPush);
                        // FatherID is matched exactly; a parent with no stored tokens produces an
                        // empty device list.
                        cmdPush.Parameters.Add(new SqlParameter("@ParentID", parentID));
                        connPush.Open();
                        readerPush = cmdPush.ExecuteReader();
                        while (readerPush.Read())
                        {
                            // PushDevice.GetPlatform turns the stored platform text into the
                            // device's platform value.
                            PushDevice token = new PushDevice()
                            {
                                Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", "")),
                                Token = jsonObj.jsonObj.getString(readerPush, "Token", ""),
                            };

                            devices.Add(token);
                        }
                        readerPush.Close();
                        connPush.Close();
                    }

                    // Only the title and message are set; no badge or data is attached, unlike the
                    // announcement pushes.
                    PushNotification notif = new PushNotification();
                    notif.Title = title;
                    notif.Message = message;

                    // All devices go out in one call through the "parent" instance and channel of
                    // PushNotifications; an empty list is still passed on.
                    PushNotifications.GetInstance("parent").SendPushNotificationToDevices(notif, devices, "parent");
                }
                catch (Exception e) { }
                finally
                {
                    // Disposal happens on the worker thread, which owns these objects.
                    Utils.disposeSQL(connPush, cmdPush, readerPush);
                }
                }
                catch (Exception threadEx)
                {
                    // Only exceptions that escape the inner handler reach this catch, such as a
                    // failure inside disposeSQL, and only their message is logged.
                    Utils.writeToErrorLog(threadEx.Message);
                }
            }).Start();
        }

        /// <summary>
        /// Same as comm_notifyParent but selects tokens by StudentID; it also sends through the
        /// "parent" push instance and channel.
        /// </summary>
        private void comm_notifyStudent(int studentID, string title, string message)
        {
            new Thread(delegate ()
            {
                try
                {
                List<PushDevice> devices = new List<PushDevice>();

                SqlConnection connPush = null;
                SqlCommand cmdPush = null;
                SqlDataReader readerPush = null;

                try
                {
                    // The connection and reader belong to this thread and are released in its
                    // finally block.
                    using (connPush = Utils.getConnection(CONN_MAIN))
                    {
                        // Load all devices
                        cmdPush = new SqlCommand("SELECT * FROM DeviceTokens WHERE StudentID = @StudentID", connPush);
                        // StudentID is matched exactly; a student with no tokens gets an empty
                        // device list.
                        cmdPush.Parameters.Add(new SqlParameter("@StudentID", studentID));
                        connPush.Open();
                        readerPush = cmdPush.ExecuteReader();
                        while (readerPush.Read())
                        {
                            PushDevice token = new PushDevice()
                            {
                                Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerPush, "Platform", "")),
                                Token = jsonObj.jsonObj.getString(readerPush, "Token", ""),
                            };

                            devices.Add(token);
                        }
                        readerPush.Close();
                        connPush.Close();
                    }

                    PushNotification notif = new PushNotification();
                    notif.Title = title;
                    notif.Message = message;

                    // The student devices are sent through the same "parent" instance and channel
                    // names used for fathers.
                    PushNotifications.GetInstance("parent").SendPushNotificationToDevices(notif, devices, "parent");
                }
                catch (Exception e) { }
                finally
                {
                    Utils.disposeSQL(connPush, cmdPush, readerPush);
                }
                }
                catch (Exception threadEx)
                {
                    // Logs only the message of anything that escapes the inner try, as in
                    // comm_notifyParent.
                    Utils.writeToErrorLog(threadEx.Message);
                }
            }).Start();
        }
        #endregion END ----------------------------------------------------------- utility

        #endregion END ----------------------------------------------------------- GARNEVO COMMUNICATION MODULE

        #region Push
        /// <summary>
        /// 
        /// </summary>
        /// <param name="teacherID"></param>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public Stream sendNotification(string teacherID, string title, string message)
        {
            // Sends one push notification, synchronously, to every device registered for a teacher
            // through the "default" push instance. On success it returns a default Response;
            // teacherID arrives as text and is parsed here.
            Response res = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            // Filled from DeviceTokens before sending, so a teacher with no tokens ends up with an
            // empty list passed to the sender.
            List<PushDevice> devices = new List<PushDevice>();

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("SELECT * FROM DeviceTokens WHERE TeacherID = @TeacherID", conn);
                    // int.Parse throws on empty or non-numeric text, and the request then ends in
                    // the catch with 1-push-002001.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", int.Parse(teacherID)));

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PushDevice token = new PushDevice();
                        token.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(reader, "Platform", ""));
                        token.Token = jsonObj.jsonObj.getString(reader, "Token", "");

                        devices.Add(token);
                    }
                    reader.Close();
                    // The connection is closed before sending, so it is not held open while the
                    // notification is delivered.
                    conn.Close();

                    PushNotification notif = new PushNotification();
                    notif.Title = title;
                    notif.Message = message;

                    // The send runs inside the try, so a push failure is reported through
                    // handleException, unlike the background threads used for conversation
                    // replies.
                    PushNotifications.GetInstance("default").SendPushNotificationToDevices(notif, devices, "default");
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-push-002001", res);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }

            // No Result is set on success, so the client receives the default Response.
            return Utils.json(res);
        }
        #endregion Push

    }
}
