/*
 * Serves the login, profile, app-update and class/subject lookup calls of a WCF service that makes
 * a new instance for each call. Most methods parse a JSON argument string, query the main SQL
 * Server connection and return a Response serialized as a JSON stream. login and loginWithEmail
 * find a Users row, build the profile through _getUserProfile, then generate and save a token and
 * put it in the response headers. _getUserProfile pulls the avatar and per-section rights through
 * _getUserRights and getRights. getProfile reuses that profile and adds school rights from
 * _getSchoolRights, which picks its rights table from the user type. Failures go to
 * Utils.handleException, usually with a code specific to the method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI.WebControls.WebParts;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall)]
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// login uses this to decrypt the stored Password column with encrKey before comparing it
        /// to the supplied password.
        /// </summary>
        VBSecurity.VBEncryption encryption = new VBSecurity.VBEncryption();
        /// <summary>
        /// Set in the constructor. The service behavior asks for a new instance for each call, so
        /// each request gets its own Authentication object.
        /// </summary>
        Authentication authentication = null;

        /// <summary>
        /// Builds the token helper from the main connection name and the two names passed here.
        /// login and loginWithEmail depend on it to generate and save tokens.
        /// </summary>
        public TeacherGreetingService_V3()
        {
            authentication = new Authentication(CONN_MAIN, "Users", "UserAuthentication");
        }

        /// <summary>
        /// Has an empty body, so a request routed here returns with no work done and no body
        /// written by this method.
        /// </summary>
        public void HANDLE_OPTIONS_REQUEST()
        {
        }

        /// <summary>
        /// Returns a default Response as JSON without touching the database.
        /// </summary>
        public Stream ping()
        {
            return Utils.json(new Response());
        }

        public Stream test()
        {
            // If the parameter query throws, the default "false" is used. Lowercasing turns a bit
            // value such as True into the string "true".
            return Utils.json(new Response
            {
                Error = false,
                ErrorNumber = 0,
                Result = getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower()
            });
        }

        /// <summary>
        /// Reads one column of SysParam with ExecuteScalar, which gives the first column of the
        /// first row. The default is returned only when an exception is caught, for example for an
        /// unknown column name. An empty SysParam table gives null, not the default.
        /// </summary>
        private object getSystemParameter(string name, object defaultValue = null)
        {
            object result = null;
            try
            {
                using (SqlConnection con = Utils.getConnection(CONN_MAIN))
                {
                    // The name is joined into the SQL text as a column name rather than passed as
                    // a parameter, so it has to be a column of SysParam for the query to run.
                    SqlCommand cmd = new SqlCommand("SELECT " + name + " FROM SysParam", con);
                    con.Open();
                    result = cmd.ExecuteScalar();
                    con.Close();
                }
                return result;
            }
            catch (Exception e)
            {

            }
            // Reached only through the catch block, because the try block returns on success.
            return defaultValue;
        }



        /// <summary>
        /// Returns null when no row matches or when the outer query fails. When the type argument
        /// is 0, any row with a non-zero type matches. Otherwise a row matches if its type equals
        /// the argument or is 3. For example, argument 2 accepts rows of type 2 or 3 and rejects
        /// type 1.
        /// </summary>
        private Dictionary<string, object> _getUserProfile(string userID, int garnevoUserType = 0)
        {
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> userProfile = null;

            try
            {
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @ID AND ISNULL(GarnevoUserType, 0) <> 0 AND (GarnevoUserType = @GarnevoUserType OR @GarnevoUserType = 0 OR GarnevoUserType = 3)", con);
                    cmd.Parameters.Add(new SqlParameter("@ID", userID));
                    cmd.Parameters.Add(new SqlParameter("@GarnevoUserType", garnevoUserType));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        // TOP 1 limits the read to at most one row, so the dictionary is built at
                        // most once.
                        while (reader.Read())
                        {
                            userProfile = new Dictionary<string, object>();
                            // Name and Username are both filled from the ID column.
                            userProfile["Name"] = jsonObj.jsonObj.getString(reader, "ID", "");
                            userProfile["Username"] = jsonObj.jsonObj.getString(reader, "ID", "");
                            userProfile["FullName"] = jsonObj.jsonObj.getString(reader, "FullName", "");
                            userProfile["AllRights"] = jsonObj.jsonObj.getBool(reader, "AllRights", false);
                            userProfile["IsParent"] = jsonObj.jsonObj.getBool(reader, "IsParent", false);
                            userProfile["IsStudent"] = jsonObj.jsonObj.getBool(reader, "IsStudent", false);
                            userProfile["IsTeacher"] = jsonObj.jsonObj.getBool(reader, "IsTeacher", false);
                            userProfile["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                            userProfile["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID", 0);
                            userProfile["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                            userProfile["Email"] = jsonObj.jsonObj.getString(reader, "Email", "");
                            userProfile["GarnevoUserType"] = jsonObj.jsonObj.getInt(reader, "GarnevoUserType", 0);
                        }

                        //get profile picture
                        try
                        {
                            // Looks up the picture by the TeacherID just stored in the profile. If
                            // no Teachers row matches, ExecuteScalar returns null and ToString
                            // throws, so the catch below sets the default picture.
                            cmd = new SqlCommand("SELECT TOP 1 ISNULL(PicPath, '') PicPath FROM Teachers WHERE ID = @TeacherID", con);
                            cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(userProfile, "TeacherID", 0)));
                            userProfile["Avatar"] = cmd.ExecuteScalar().ToString();
                        }
                        catch (Exception e)
                        {
                            // Also covers a TeacherID of 0 when that ID has no Teachers row.
                            userProfile["Avatar"] = "/ProfilePhotos/default.png";
                        }

                        //get user rights
                        try
                        {
                            // _getUserRights opens its own connection and already turns its own
                            // failures into an empty dictionary. This catch only adds a second
                            // fallback.
                            userProfile["UserRights"] = _getUserRights(userID);
                        }
                        catch (Exception e)
                        {
                            userProfile["UserRights"] = new Dictionary<string, object>();
                        }
                    }
                    // A user with no matching row reaches this point with userProfile still null.
                    reader.Close();
                    con.Close();
                }
            }
            catch (Exception e)
            {
                // The Response built here is discarded. Callers learn of the failure only through
                // the null return, which getProfile turns into an ApplicationException.
                Utils.handleException(e, new Response());
                userProfile = null;
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return userProfile;
        }

        /// <summary>
        /// Returns one dictionary per rights row, keyed by column alias. On failure it returns
        /// whatever was collected before the error, often an empty list.
        /// </summary>
        private List<Object> _getSchoolRights(string userID, int garnevoUserType)
        {
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            List<Object> schoolRights = new List<object>();

            try
            {
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();

                    string tableName = "";

                    // Type 1 reads Coordinator_Rights and type 2 reads Teacher_Rights. Any other
                    // value, including 3, leaves tableName empty, so the formatted SQL has no
                    // table after FROM. The query then throws and the caught exception yields an
                    // empty list.
                    if (garnevoUserType.Equals(1))
                    {
                        tableName = "Coordinator_Rights";
                    }
                    else if (garnevoUserType.Equals(2))
                    {
                        tableName = "Teacher_Rights";
                    }

                    // The inner joins drop any rights row that has no matching school, class,
                    // section, subject, keystage, subject group or Section_Subject link. The left
                    // join keeps rows that have no SchoolClasses entry, and AbsenceType then
                    // defaults to 1. Only rows whose Rights value is exactly '1' are returned.
                    string query = String.Format(@"SELECT s.ID SchoolID, s.Code SchoolCode, s.Name SchoolAName, s.EName SchoolEName, s.Abbreviation SchoolAbbreviation,
                                            ks.ID KeystageID, ks.Code KeystageCode, ks.Name KeystageAName, ks.EName KeystageEName, ks.Name KeystageAbbreviation,
                                            c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName, c.Abbreviation ClassAbbreviation,
                                            ms.ID SectionID, ms.Code SectionCode, ms.Name SectionAName, ms.EName SectionEName, ms.Name SectionAbbreviation,
                                            sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName, sub.AliasName SubjectAbbreviation,
		                                    subg.ID SubjectGroupID, subg.Code SubjectGroupCode, subg.Name SubjectGroupAName, subg.EName SubjectGroupEName,
                                            ISNULL(sc.AbsenceType, 1) AbsenceType
                                    FROM {0} r INNER JOIN Schools s ON r.SchoolID = s.ID
                                               INNER JOIN Classes c ON r.ClassID = c.ID
                                               INNER JOIN MainSections ms ON r.MainSectionID = ms.ID
                                               INNER JOIN Subjects sub ON r.SubjectMID = sub.ID
                                               INNER JOIN Keystage ks ON r.KeyStageID = ks.ID
			                                   INNER JOIN SubjectsGroup subg ON sub.SubjectGroupID = subg.ID
                                               INNER JOIN Section_Subject ssub ON r.SchoolID = ssub.SchoolID AND r.ClassID = ssub.ClassID AND r.MainSectionID = ssub.SectionID AND r.SubjectMID = ssub.SubjectID
                                               LEFT OUTER JOIN SchoolClasses sc ON r.SchoolID = sc.SchoolID AND r.ClassID = sc.ClassID
                                    WHERE r.UserID = @UserID AND r.Rights = '1'
                                    ORDER BY s.ID, c.StatisticalReportOrder, c.Code, ms.ID, sub.OrderNoText, sub.Code", tableName);

                    cmd = new SqlCommand(query, con);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));
                    reader = cmd.ExecuteReader();
                    // Copies every column under its alias. Database nulls stay as the value
                    // GetValue returns and are not replaced.
                    while (reader.Read())
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            item[reader.GetName(i)] = reader.GetValue(i);
                        }
                        schoolRights.Add(item);
                    }

                    reader.Close();
                    con.Close();
                }
            }
            catch (Exception e)
            {
                // The exception is handled into a Response that is thrown away. The caller still
                // gets the list, so a failure looks like missing rights.
                Utils.handleException(e, new Response());
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return schoolRights;
        }
        /// <summary>
        /// Builds one entry per User_Rights row whose Rights string contains at least one '1',
        /// keyed by SectionID as text. If a SectionID appears twice, the later row overwrites the
        /// earlier one.
        /// </summary>
        private Dictionary<string, object> _getUserRights(string userID)
        {
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            Dictionary<string, object> userRights = null;

            try
            {
                userRights = new Dictionary<string, object>();
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("SELECT SectionID, Rights FROM User_Rights WHERE UserID = @UserID AND Rights LIKE '%1%'", con);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each Rights string is expanded by getRights into named flags for that
                        // section.
                        userRights[jsonObj.jsonObj.getString(reader, "SectionID", "")] = getRights(jsonObj.jsonObj.getString(reader, "Rights", ""));
                    }
                    reader.Close();
                    con.Close();
                }
            }
            catch (Exception e)
            {
                // Any failure, including one partway through reading, resets the result to empty,
                // so partial rights are never returned.
                userRights = new Dictionary<string, object>();
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return userRights;
        }
        /// <summary>
        /// Pairs character i of the Rights string with the i-th name of the DBRights enum, in
        /// declaration order. For example, with Rights "10" and four enum names, the first two
        /// names get Utils.getBool("1") and Utils.getBool("0"). The last two get false, because
        /// reading past the string throws and is caught. Characters beyond the number of enum names
        /// are ignored.
        /// </summary>
        private Dictionary<string, object> getRights(string Rights)
        {
            Dictionary<string, object> Item = new Dictionary<string, object>();
            char[] ritem = Rights.ToCharArray();
            string[] cols = Enum.GetNames(typeof(DBRights));

            for (int i = 0; i < cols.Length; i++)
            {
                try
                {
                    Item[cols[i]] = Utils.getBool(ritem[i].ToString());
                }
                catch (Exception e)
                {
                    Item[cols[i]] = false;
                }
            }
            return Item;
        }

        /// <summary>
        /// Compares the client's CurrentVersion with the latest version stored in SysParam for its
        /// platform. Platform "ios", in any case, picks the iOS number; every other value picks the
        /// Android number. A missing Platform key throws and gets the update error code.
        /// </summary>
        public Stream checkUpdate(string Args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                Dictionary<string, object> result = new Dictionary<string, object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = con;
                    // ISNULL makes a null version column read as "0.0". Since Version compares 0.0
                    // as lower than or equal to any client version, a missing setting never
                    // reports an update.
                    cmd.CommandText = @"SELECT ISNULL(iOSAppVersionNumber_TeacherApp, '0.0') iOSAppVersionNumber_TeacherApp, ISNULL(iOSUpdateLink_TeacherApp, '') iOSUpdateLink_TeacherApp, ISNULL(AndroidAppVersionNumber_TeacherApp, '0.0') AndroidAppVersionNumber_TeacherApp, ISNULL(AndroidUpdateLink_TeacherApp, '') AndroidUpdateLink_TeacherApp FROM SysParam";
                    con.Open();
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        string versionNumber = args["Platform"].ToString().ToLower().Equals("ios") ? jsonObj.jsonObj.getString(dr, "iOSAppVersionNumber_TeacherApp", "") : jsonObj.jsonObj.getString(dr, "AndroidAppVersionNumber_TeacherApp", "");
                        string androidUpdateLink = jsonObj.jsonObj.getString(dr, "AndroidUpdateLink_TeacherApp", "");
                        string iOSUpdateLink = jsonObj.jsonObj.getString(dr, "iOSUpdateLink_TeacherApp", "");

                        // Version throws for an empty or malformed string, such as "" or "1", and
                        // the error is reported with the update error code. For example, latest
                        // "2.1" against current "2.0.5" compares minor 1 to 0, so the result is
                        // positive and an update is offered.
                        Version latestVersion = new Version(versionNumber);
                        Version currentVersion = new Version(jsonObj.jsonObj.getString(args, "CurrentVersion", "0.0"));
                        int compareResult = latestVersion.CompareTo(currentVersion);
                        if (compareResult > 0)
                        {
                            // Both store links are returned whichever platform was asked for.
                            result["UpdateAvailable"] = true;
                            result["UpdateVersion"] = versionNumber;
                            result["AndroidUpdateLink"] = androidUpdateLink;
                            result["iOSUpdateLink"] = iOSUpdateLink;
                        }
                        else
                        {
                            // Equal or newer client versions get blank fields rather than missing
                            // keys.
                            result["UpdateAvailable"] = false;
                            result["UpdateVersion"] = "";
                            result["AndroidUpdateLink"] = "";
                            result["iOSUpdateLink"] = "";
                        }
                    }
                    dr.Close();
                    con.Close();
                }
                // If SysParam has no rows, the loop never runs and Result is an empty dictionary.
                r.Result = result;
            }

            catch (Exception e)
            {
                Utils.handleException(e, "1-upd-001001", r);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Looks the user up by ID among rows with a non-zero type. It decrypts the stored password
        /// and compares it to the supplied one with String.Equals, which is ordinal and
        /// case-sensitive. An unknown user and a wrong password both raise the same
        /// ApplicationException message.
        /// </summary>
        public Stream login(string Args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, Object> args = Utils.parseObject(Args);
                Dictionary<string, Object> result = new Dictionary<string, Object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @Username AND ISNULL(GarnevoUserType, 0) <> 0", con);
                    cmd.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(args, "Username", "")));
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // The stored Password column is decrypted here, so the comparison
                            // below is against the plain password.
                            String password = encryption.Decryption(dr["Password"].ToString(), encrKey);
                            // A missing Password argument is compared as the empty string.
                            if (jsonObj.jsonObj.getString(args, "Password", "").Equals(password))
                            {
                                //get user profile
                                result = _getUserProfile(jsonObj.jsonObj.getString(dr, "ID", ""));

                                //generate and save user authentication token
                                String token = authentication.GenerateToken();
                                // The two false arguments are passed as they stand. A null or
                                // empty return skips the headers below, but the Token field is
                                // still set.
                                String savedToken = authentication.SaveToken(jsonObj.jsonObj.getString(dr, "ID", ""), token, false, false);
                                if (!String.IsNullOrEmpty(savedToken))
                                {
                                    // Adds ten headers whose names and values are random strings
                                    // of 20 to 24 characters, because the upper bound of
                                    // Random.Next is exclusive. The real token goes under
                                    // AUTHORIZATION_KEY after them.
                                    Random rand = new Random();
                                    //randomize the response header
                                    for (int i = 0; i < 10; i++)
                                    {
                                        string key = Utils.getRandomString(rand.Next(20, 25));
                                        string value = Utils.getRandomString(rand.Next(20, 25));
                                        HttpContext.Current.Response.Headers.Add(key, value);
                                    }
                                    HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, savedToken);
                                }
                                // The token is returned in the JSON body as well as in the header.
                                result["Token"] = savedToken;
                                r.Result = result;
                            }
                            else
                            {
                                // Thrown inside the reader loop; the catch below closes the reader
                                // and connection.
                                throw new ApplicationException("Incorrect username or password");
                            }
                        }
                        dr.Close();
                        con.Close();
                    }
                    else
                    {
                        // Raised when no row matches, with the same message as a wrong password.
                        throw new ApplicationException("Incorrect username or password");
                    }
                }
            }
            catch (ApplicationException e)
            {
                // dr can still be null if the failure came before ExecuteReader. That
                // NullReferenceException is swallowed here, and the using block has already
                // disposed the connection.
                try
                {
                    dr.Close();
                    con.Close();
                }
                catch (Exception exp)
                { }
                // ApplicationException is passed without an error code, unlike the general catch
                // below.
                Utils.handleException(e, r);
            }
            catch (Exception e)
            {
                try
                {
                    dr.Close();
                    con.Close();
                }
                catch (Exception exp)
                { }
                // Any other failure, including a null profile reaching result["Token"], is
                // reported with this code.
                Utils.handleException(e, "1-mobgen-010001", r);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Follows the same flow as login but matches the Users row by Email and compares no
        /// password. A matching Email row with a non-zero type is enough to build the profile and
        /// issue a token.
        /// </summary>
        public Stream loginWithEmail(string Args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, Object> args = Utils.parseObject(Args);
                Dictionary<string, Object> result = new Dictionary<string, Object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    // TOP 1 means that when several users share an Email, only one of them, with
                    // no ORDER BY, is logged in.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE Email = @Email AND ISNULL(GarnevoUserType, 0) <> 0", con);
                    cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(args, "Email", "")));
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            //get user profile
                            result = _getUserProfile(jsonObj.jsonObj.getString(dr, "ID", ""));

                            //generate and save user authentication token
                            String token = authentication.GenerateToken();
                            // Tokens are saved against the row's ID column, not the Email.
                            String savedToken = authentication.SaveToken(jsonObj.jsonObj.getString(dr, "ID", ""), token, false, false);
                            if (!String.IsNullOrEmpty(savedToken))
                            {
                                Random rand = new Random();
                                //randomize the response header
                                for (int i = 0; i < 10; i++)
                                {
                                    string key = Utils.getRandomString(rand.Next(20, 25));
                                    string value = Utils.getRandomString(rand.Next(20, 25));
                                    HttpContext.Current.Response.Headers.Add(key, value);
                                }
                                HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, savedToken);
                            }
                            result["Token"] = savedToken;
                            r.Result = result;
                        }
                        dr.Close();
                        con.Close();
                    }
                    else
                    {
                        // Used when no row matches the Email.
                        throw new ApplicationException("User is not registered");
                    }
                }
            }
            catch (ApplicationException e)
            {
                try
                {
                    dr.Close();
                    con.Close();
                }
                catch (Exception exp)
                { }
                Utils.handleException(e, r);
            }
            catch (Exception e)
            {
                try
                {
                    dr.Close();
                    con.Close();
                }
                catch (Exception exp)
                { }
                // Uses its own error code so failures can be told apart from those of login.
                Utils.handleException(e, "1-mobgen-010002", r);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Loads the profile filtered by the optional user type argument, then adds SchoolRights
        /// for the resolved type. If the argument is 0 or missing, the profile's stored type is
        /// used instead. For example, argument 0 with a stored type of 2 reads Teacher_Rights,
        /// while a stored type of 3 gives an empty list.
        /// </summary>
        public Stream getProfile(string Args)
        {
            Response r = new Response();

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                Dictionary<string, object> userProfile = _getUserProfile(jsonObj.jsonObj.getString(args, "UserID", ""), jsonObj.jsonObj.getInt(args, "GarnevoUserType", 0));
                if (userProfile == null)
                {
                    // _getUserProfile returns null both when no row matches and when it fails, so
                    // both cases end up here.
                    throw new ApplicationException("Failed to load user profile");
                }

                // Read again from the arguments because the value passed to _getUserProfile may be
                // 0 and must be resolved here.
                int garnevoUserType = jsonObj.jsonObj.getInt(args, "GarnevoUserType", 0);
                if (garnevoUserType.Equals(0))
                {
                    garnevoUserType = jsonObj.jsonObj.getInt(userProfile, "GarnevoUserType", 0);
                }

                //add user rights to the response
                userProfile["SchoolRights"] = _getSchoolRights(jsonObj.jsonObj.getString(args, "UserID", ""), garnevoUserType);

                r.Result = userProfile;

            }
            catch (ApplicationException e)
            {
                Utils.handleException(e, r);
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prf-010001", r);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Reloads the shared SystemParameters instance before reading it, so each call reflects
        /// current stored values. There is no try block, so any exception leaves this method
        /// without a Response.
        /// </summary>
        public Stream getSystemParameters()
        {
            Response r = new Response();
            SystemParameters.GetInstance().ReloadSystemParameters();
            r.Result = SystemParameters.GetInstance().GetSystemParameters();
            return Utils.json(r);
        }
        #region shared functions

        /// <summary>
        /// Returns the class/section rows of the view for the user where Rights is '1', sorted by
        /// class and section code. When HasDailyHomework is true, only rows with HasDailyHomework =
        /// 1 are kept; false or missing adds no filter.
        /// </summary>
        public Stream sharedTeacherClassSections(String args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            List<Object> list = new List<Object>();
            Dictionary<string, object> item = null;

            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand();
                    String sqlStatement = "SELECT * FROM garnevo_vwSections_Classes WHERE UserID = @UserID AND Rights = '1' ";
                    // The parameter is added before CommandText is set. That works because
                    // parameters are bound only when the command runs.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(args2, "UserID", "")));

                    if (jsonObj.jsonObj.getBool(args2, "HasDailyHomework", false))
                    {
                        sqlStatement += " AND HasDailyHomework = 1 ";
                    }

                    sqlStatement += " ORDER BY ClassCode, SectionCode ";

                    cmd.CommandText = sqlStatement;
                    cmd.Connection = con;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            object val = dr.GetValue(i);
                            // Only DateTime values are turned into strings. In the format, '/' is
                            // the date separator of the current culture, so the output follows
                            // that culture. Null values are not DateTime and pass through
                            // unchanged.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[dr.GetName(i)] = val;
                        }
                        list.Add(item);
                    }
                    dr.Close();
                    con.Close();
                }
                r.Result = list;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-tch-001001", r);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(r);
        }

        public Stream sharedTeacherClassSubjects(String args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            List<Object> list = new List<Object>();
            Dictionary<string, object> item = null;

            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand();
                    String sqlStatement = "SELECT DISTINCT * FROM garnevo_vwClass_Subject WHERE UserID = @UserID AND Rights = '1'";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(args2, "UserID", "")));
                    // Each condition adds its SQL clause and its parameter together, so the
                    // statement never names a parameter that has no value.
                    if (!jsonObj.jsonObj.getInt(args2, "SchoolID", 0).Equals(0))
                    {
                        sqlStatement += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args2, "SchoolID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(args2, "ClassID", 0).Equals(0))
                    {
                        sqlStatement += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args2, "ClassID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(args2, "SectionID", 0).Equals(0))
                    {
                        sqlStatement += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args2, "SectionID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(args2, "TeacherID", 0).Equals(0))
                    {
                        sqlStatement += " AND TeacherID = @TeacherID";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args2, "TeacherID", 0)));
                    }
                    // The ORDER BY is appended after every optional filter so the WHERE clause
                    // stays complete.
                    sqlStatement += " ORDER BY ClassCode, SubjectCode";
                    cmd.CommandText = sqlStatement;
                    cmd.Connection = con;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            object val = dr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[dr.GetName(i)] = val;
                        }
                        list.Add(item);
                    }
                    dr.Close();
                    con.Close();
                }
                r.Result = list;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-tch-001002", r);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// Same as sharedTeacherClassSections but reads the coordinator view, and reports errors
        /// under the admin code.
        /// </summary>
        public Stream sharedAdminClassSections(String args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            List<Object> list = new List<Object>();
            Dictionary<string, object> item = null;

            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand();
                    String sqlStatement = "SELECT * FROM garnevo_vwSections_Classes_Coordinator WHERE UserID = @UserID AND Rights = '1' ";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(args2, "UserID", "")));

                    // As in the teacher version, true adds the HasDailyHomework filter and false
                    // or missing leaves it out.
                    if (jsonObj.jsonObj.getBool(args2, "HasDailyHomework", false))
                    {
                        sqlStatement += " AND HasDailyHomework = 1 ";
                    }

                    sqlStatement += " ORDER BY ClassCode, SectionCode ";

                    cmd.CommandText = sqlStatement;
                    cmd.Connection = con;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            object val = dr.GetValue(i);
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }
                            item[dr.GetName(i)] = val;
                        }
                        list.Add(item);
                    }
                    dr.Close();
                    con.Close();
                }
                r.Result = list;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-adm-001001", r);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(r);
        }

        /// <summary>
        /// Coordinator counterpart of sharedTeacherClassSubjects. It has no DISTINCT and no
        /// TeacherID filter. SchoolID, ClassID and SectionID each filter only when non-zero.
        /// </summary>
        public Stream sharedAdminClassSubjects(String args)
        {
            Response r = new Response();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            List<Object> list = new List<Object>();
            Dictionary<string, object> item = null;

            try
            {
                Dictionary<string, object> args2 = Utils.parseObject(args);
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand();
                    String sqlStatement = "SELECT * FROM garnevo_vwClass_Subject_Coordinator WHERE UserID = @UserID AND Rights = '1'";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(args2, "UserID", "")));
                    // A missing key reads as 0, so that filter is skipped.
                    if (!jsonObj.jsonObj.getInt(args2, "SchoolID", 0).Equals(0))
                    {
                        sqlStatement += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args2, "SchoolID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(args2, "ClassID", 0).Equals(0))
                    {
                        sqlStatement += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args2, "ClassID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(args2, "SectionID", 0).Equals(0))
                    {
                        sqlStatement += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args2, "SectionID", 0)));
                    }
                    sqlStatement += " ORDER BY ClassCode, SubjectCode";
                    cmd.CommandText = sqlStatement;
                    cmd.Connection = con;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            object val = dr.GetValue(i);
                            // Dates are formatted the same way as in the other shared methods, so
                            // clients get one date layout across these calls.
                            if (val.GetType().Equals(DateTime.Now.GetType()))
                            {
                                val = String.Format("{0:dd/MM/yyyy}", val);
                            }

                            item[dr.GetName(i)] = val;
                        }
                        list.Add(item);
                    }
                    dr.Close();
                    con.Close();
                }
                r.Result = list;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-shr-adm-001002", r);
            }
            finally
            {
                // Runs whether or not the query failed, releasing the connection, command and
                // reader objects.
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(r);
        }
        #endregion
    }
}
