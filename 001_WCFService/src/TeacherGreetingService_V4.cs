/*
 * Exposes JSON web operations for a mobile teacher app: version check, login by password or email,
 * the user profile with its section and school rights, system parameters, and lists of the class
 * sections and subjects a user holds rights for. Each public operation parses its Args text with
 * Utils.parseObject, queries the CONN_MAIN database, and wraps the outcome in a Response that
 * Utils.json turns into a Stream. Failures are caught and passed to Utils.handleException, usually
 * with an operation-specific code string. The private helpers build the profile in stages:
 * _getUserProfile reads the Users row, then the teacher avatar, then _getUserRights, which decodes
 * each rights string with getRights. getProfile adds _getSchoolRights on top of that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.ServiceModel;
using WCF.Service;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public partial class TeacherGreetingService_V4 : TeacherGreetingService_V3, ITeacherGreetingService_V4
    {
        /// <summary>
        /// Used only by login, to decrypt the stored Password column with encrKey before comparing
        /// it to the submitted password.
        /// </summary>
        VBSecurity.VBEncryption encryption = new VBSecurity.VBEncryption();

        /// <summary>
        /// Built in the constructor; the PerCall behaviour gives each request a new service
        /// instance, so each request gets its own Authentication object as well.
        /// </summary>
        private Authentication authentication = null;

        public TeacherGreetingService_V4()
        {
            // Binds token handling to the main connection with the "Users" and
            // "UserAuthentication" names; login and loginWithEmail call GenerateToken and
            // SaveToken on it.
            authentication = new Authentication(CONN_MAIN, "Users", "UserAuthentication");
        }

        #region Internal Functions
        public void HANDLE_OPTIONS_REQUEST()
        {

        }
        public Stream ping()
        {
            // Serialises a Response with its default values, so a caller gets a reply without
            // touching the database.
            return Utils.json(new Response());
        }
        public Stream test()
        {
            // Reports the Garnevo_UseCommunicationModule column as lowercase text; when the lookup
            // fails, getSystemParameter returns the "false" default.
            return Utils.json(new Response()
            {
                Error = false,
                ErrorNumber = 0,
                Result = getSystemParameter("Garnevo_UseCommunicationModule", "false").ToString().ToLower()
            });
        }
        /// <summary>
        /// Reads one column of SysParam by name and returns its scalar value, or defaultValue when
        /// the name is rejected or the query throws.
        /// </summary>
        private object getSystemParameter(string name, object defaultValue = null)
        {
            object result = null;
            try
            {
                // The name is pasted into the SELECT text, so only a single identifier made of
                // letters, digits and underscores is accepted; "Garnevo_UseCommunicationModule"
                // passes, "a b" or "x;y" do not, and a null name becomes "" and fails too.
                if (!Regex.IsMatch(name ?? "", "^[A-Za-z0-9_]+$"))
                {
                    return defaultValue;
                }
                using (SqlConnection cn = Utils.getConnection(CONN_MAIN))
                {
                    SqlCommand cmd = new SqlCommand("SELECT " + name + " FROM SysParam", cn);
                    cn.Open();
                    // ExecuteScalar takes the first column of the first SysParam row; with no rows
                    // it gives null, not defaultValue, and a SQL NULL comes back as DBNull.
                    result = cmd.ExecuteScalar();
                    cn.Close();
                }
                return result;
            }
            catch (Exception)
            {
                // Any exception, such as a column that does not exist, is swallowed, and the
                // default is returned in its place.
                return defaultValue;
            }
        }
        /// <summary>
        /// Builds a profile dictionary for one user, or returns null when no row matches or the
        /// main query fails; garnevoUserType 0 means any type.
        /// </summary>
        private Dictionary<string, object> _getUserProfile(string userID, int garnevoUserType = 0)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            Dictionary<string, object> userProfile = null;
            try
            {
                using (cn = Utils.getConnection(CONN_MAIN))
                {
                    cn.Open();
                    // Only users with a nonzero GarnevoUserType qualify; type 3 matches every
                    // requested type. Example: a request for 2 finds users of type 2 or 3, while a
                    // type 1 user yields no row and the method returns null.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @ID AND ISNULL(GarnevoUserType, 0) <> 0 AND (GarnevoUserType = @GarnevoUserType OR @GarnevoUserType = 0 OR GarnevoUserType = 3)", cn);
                    cmd.Parameters.Add(new SqlParameter("@ID", userID));
                    cmd.Parameters.Add(new SqlParameter("@GarnevoUserType", garnevoUserType));
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        // TOP 1 limits this loop to a single pass; Name and Username are both
                        // filled from the ID column.
                        while (rdr.Read())
                        {
                            userProfile = new Dictionary<string, object>();
                            userProfile["Name"] = jsonObj.jsonObj.getString(rdr, "ID", "");
                            userProfile["Username"] = jsonObj.jsonObj.getString(rdr, "ID", "");
                            userProfile["FullName"] = jsonObj.jsonObj.getString(rdr, "FullName", "");
                            userProfile["AllRights"] = jsonObj.jsonObj.getBool(rdr, "AllRights", false);
                            userProfile["IsParent"] = jsonObj.jsonObj.getBool(rdr, "IsParent", false);
                            userProfile["IsStudent"] = jsonObj.jsonObj.getBool(rdr, "IsStudent", false);
                            userProfile["IsTeacher"] = jsonObj.jsonObj.getBool(rdr, "IsTeacher", false);
                            userProfile["StudentID"] = jsonObj.jsonObj.getInt(rdr, "StudentID", 0);
                            userProfile["ParentID"] = jsonObj.jsonObj.getInt(rdr, "ParentID", 0);
                            userProfile["TeacherID"] = jsonObj.jsonObj.getInt(rdr, "TeacherID", 0);
                            userProfile["Email"] = jsonObj.jsonObj.getString(rdr, "Email", "");
                            userProfile["GarnevoUserType"] = jsonObj.jsonObj.getInt(rdr, "GarnevoUserType", 0);
                        }
                        try
                        {
                            // This second command runs on the same connection while rdr is still
                            // open; whatever happens, its failure falls to the catch below.
                            cmd = new SqlCommand("SELECT TOP 1 ISNULL(PicPath, '') PicPath FROM Teachers WHERE ID = @TeacherID", cn);
                            cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(userProfile, "TeacherID", 0)));
                            // With no Teachers row, ExecuteScalar returns null and ToString
                            // throws, so a user without a teacher record gets the default avatar.
                            userProfile["Avatar"] = cmd.ExecuteScalar().ToString();
                        }
                        catch (Exception)
                        {
                            userProfile["Avatar"] = "/ProfilePhotos/default.png";
                        }
                        try
                        {
                            // Rights come from a separate query; if it fails, the profile still
                            // returns, with an empty UserRights map.
                            userProfile["UserRights"] = _getUserRights(userID);
                        }
                        catch (Exception)
                        {
                            userProfile["UserRights"] = new Dictionary<string, object>();
                        }
                    }
                    rdr.Close();
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                // The throwaway Response only lets handleException run; callers see the failure as
                // a null return.
                Utils.handleException(ex, new Response());
                userProfile = null;
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return userProfile;
        }
        /// <summary>
        /// Returns a map from SectionID to a name-to-bool rights map, holding only rows whose
        /// Rights text contains at least one '1'.
        /// </summary>
        private Dictionary<string, object> _getUserRights(string userID)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            Dictionary<string, object> result = null;
            try
            {

                result = new Dictionary<string, object>();
                using (cn = Utils.getConnection(CONN_MAIN))
                {
                    cn.Open();
                    cmd = new SqlCommand("SELECT SectionID, Rights FROM User_Rights WHERE UserID = @UserID AND Rights LIKE '%1%'", cn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // When the same SectionID appears twice, the later row overwrites the
                        // earlier one.
                        result[jsonObj.jsonObj.getString(rdr, "SectionID", "")] = getRights(jsonObj.jsonObj.getString(rdr, "Rights", ""));
                    }
                    rdr.Close();
                    cn.Close();
                }
            }
            catch (Exception)
            {
                // Any failure, including one thrown inside getRights, resets the result, so the
                // caller gets an empty map instead of a partial one.
                result = new Dictionary<string, object>();
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return result;
        }
        /// <summary>
        /// Maps each DBRights enum name, by position, to the character at that same index of the
        /// Rights string, converted with Utils.getBool.
        /// </summary>
        private Dictionary<string, object> getRights(string Rights)
        {
            var result = new Dictionary<string, object>();
            // A null Rights throws here, before the loop, and the exception goes to the caller.
            char[] values = Rights.ToCharArray();
            string[] names = Enum.GetNames(typeof(DBRights));
            for (var i = 0; i < names.Length; i++)
                try
                {
                    // When the string is shorter than the enum, values[i] throws and that right
                    // becomes false. Example: "101" against four names fills the first three from
                    // '1', '0', '1' and sets the fourth to false.
                    result[names[i]] = Utils.getBool(values[i].ToString());
                }
                catch (Exception)
                {
                    result[names[i]] = false;
                }
            return result;
        }
        /// <summary>
        /// Lists every school, keystage, class, section and subject combination the user holds
        /// rights for, one dictionary per row keyed by the column aliases.
        /// </summary>
        private List<object> _getSchoolRights(string userID, int garnevoUserType)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            List<object> result = new List<object>();
            try
            {
                using (cn = Utils.getConnection(CONN_MAIN))
                {
                    cn.Open();
                    var ViewName = "";
                    // Type 1 reads Coordinator_Rights and type 2 reads Teacher_Rights; any other
                    // value, including 0 and 3, leaves ViewName empty.
                    if (garnevoUserType.Equals(1))
                    {
                        ViewName = "Coordinator_Rights";     
                    }
                    else if (garnevoUserType.Equals(2))
                    {
                        ViewName = "Teacher_Rights";
                    }
                    // string.Format puts ViewName into the FROM clause; it is always one of the
                    // two literals or empty, never caller text. Only rows whose Rights value is
                    // exactly '1' are kept.
                    var query = string.Format(@"SELECT s.ID SchoolID, s.Code SchoolCode, s.Name SchoolAName, s.EName SchoolEName, s.Abbreviation SchoolAbbreviation,
                                            ks.ID KeystageID, ks.Code KeystageCode, ks.Name KeystageAName, ks.EName KeystageEName, ks.Name KeystageAbbreviation,
                                            c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName, c.Abbreviation ClassAbbreviation,
                                            ms.ID SectionID, ms.Code SectionCode, ms.Name SectionAName, ms.EName SectionEName, ms.Name SectionAbbreviation,
                                            sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName, sub.AliasName SubjectAbbreviation,
		                                    subg.ID SubjectGroupID, subg.Code SubjectGroupCode, subg.Name SubjectGroupAName, subg.EName SubjectGroupEName,
                                            ISNULL(sc.AbsenceType, 1) AbsenceType , sub.ForHighSchoolGroup ForHighSchoolGroup, sub.IsReligion ,sub.ReligionID
                                    FROM {0} r INNER JOIN Schools s ON r.SchoolID = s.ID
                                               INNER JOIN Classes c ON r.ClassID = c.ID
                                               INNER JOIN MainSections ms ON r.MainSectionID = ms.ID
                                               INNER JOIN Subjects sub ON r.SubjectMID = sub.ID
                                               INNER JOIN Keystage ks ON r.KeyStageID = ks.ID
			                                   INNER JOIN SubjectsGroup subg ON sub.SubjectGroupID = subg.ID
                                               INNER JOIN Section_Subject ssub ON r.SchoolID = ssub.SchoolID AND r.ClassID = ssub.ClassID AND r.MainSectionID = ssub.SectionID AND r.SubjectMID = ssub.SubjectID
                                               LEFT OUTER JOIN SchoolClasses sc ON r.SchoolID = sc.SchoolID AND r.ClassID = sc.ClassID
                                    WHERE r.UserID = @UserID AND r.Rights = '1'
                                    ORDER BY s.ID, c.StatisticalReportOrder, c.Code, ms.ID, sub.OrderNoText, sub.Code", ViewName);
                    cmd = new SqlCommand(query, cn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", userID));
                    rdr = cmd.ExecuteReader();
                    Dictionary<string, object> item;
                    while (rdr.Read())
                    {
                        item = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            // Values are stored as GetValue returns them, so SQL NULLs stay
                            // DBNull.Value and dates stay DateTime.
                            item[rdr.GetName(i)] = rdr.GetValue(i);
                        }
                        result.Add(item);
                    }
                    rdr.Close();
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                // Rows are added to result as they are read, so after a mid-read failure the
                // caller gets the rows read so far.
                Utils.handleException(ex, new Response());
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Compares the app version the caller sends with the one stored in SysParam for its
        /// platform and says whether an update is available.
        /// </summary>
        public Stream checkUpdate(string Args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            try
            {
                Dictionary<string, object> input = Utils.parseObject(Args);
                Dictionary<string, object> result = new Dictionary<string, object>();
                using (cn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand();
                    cmd.Connection = cn;
                    // ISNULL gives missing versions the value "0.0", which Version can parse, and
                    // missing links the value "".
                    cmd.CommandText = "SELECT ISNULL(iOSAppVersionNumber_TeacherApp, '0.0') iOSAppVersionNumber_TeacherApp, ISNULL(iOSUpdateLink_TeacherApp, '') iOSUpdateLink_TeacherApp, ISNULL(AndroidAppVersionNumber_TeacherApp, '0.0') AndroidAppVersionNumber_TeacherApp, ISNULL(AndroidUpdateLink_TeacherApp, '') AndroidUpdateLink_TeacherApp FROM SysParam";
                    cn.Open();
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Platform is read with the dictionary indexer, so a missing key throws
                        // and is reported under "1-upd-001001"; "iOS" in any case picks the iOS
                        // column, and any other value picks Android.
                        var appVersion = input["Platform"].ToString().ToLower().Equals("ios") ? jsonObj.jsonObj.getString(rdr, "iOSAppVersionNumber_TeacherApp", "") : jsonObj.jsonObj.getString(rdr, "AndroidAppVersionNumber_TeacherApp", "");
                        var AndroidUpdateLink = jsonObj.jsonObj.getString(rdr, "AndroidUpdateLink_TeacherApp", "");
                        var iOSUpdateLink = jsonObj.jsonObj.getString(rdr, "iOSUpdateLink_TeacherApp", "");
                        // Version needs at least major.minor; a value such as "2" or "abc" throws,
                        // and the whole call fails with the same code.
                        Version availableVersion = new Version(appVersion);
                        Version requestedVersion = new Version(jsonObj.jsonObj.getString(input, "CurrentVersion", "0.0"));
                        // Version compares part by part, not as text. Example: stored "2.10"
                        // against current "2.9" gives a positive result, so an update is offered,
                        // while equal or older stored versions give 0 or less.
                        int numOfVerCheck = availableVersion.CompareTo(requestedVersion);
                        if (numOfVerCheck > 0)
                        {
                            result["UpdateAvailable"] = true;
                            result["UpdateVersion"] = appVersion;
                            // When an update exists, both platform links are returned, whichever
                            // platform asked.
                            result["AndroidUpdateLink"] = AndroidUpdateLink;
                            result["iOSUpdateLink"] = iOSUpdateLink;
                        }
                        else
                        {
                            result["UpdateAvailable"] = false;
                            result["UpdateVersion"] = "";
                            result["AndroidUpdateLink"] = "";
                            result["iOSUpdateLink"] = "";
                        }
                    }
                    rdr.Close();
                    cn.Close();
                }
                // If SysParam has no rows, the loop never runs and Result is an empty dictionary.
                response.Result = result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-upd-001001", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }
        /// <summary>
        /// Checks a username and password against Users, then returns the user's profile together
        /// with a newly saved authorization token.
        /// </summary>
        public Stream login(string Args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            try
            {
                Dictionary<string, object> input = Utils.parseObject(Args);
                Dictionary<string, object> result = new Dictionary<string, object>();
                using (cn = Utils.getConnection(CONN_MAIN))
                {
                    cn.Open();
                    // The Username input is matched against the ID column, and only users with a
                    // nonzero GarnevoUserType can log in.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @Username AND ISNULL(GarnevoUserType, 0) <> 0", cn);
                    cmd.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(input, "Username", "")));
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            // The submitted password is compared with string.Equals, an ordinal,
                            // case-sensitive match, against the decrypted stored value.
                            if (jsonObj.jsonObj.getString(input, "Password", "").Equals(encryption.Decryption(rdr["Password"].ToString(), encrKey)))
                            {
                                // The profile is loaded with type 0, so any nonzero type matches;
                                // if it comes back null, the Token assignment below throws and the
                                // generic "1-mobgen-010001" code is reported.
                                result = _getUserProfile(jsonObj.jsonObj.getString(rdr, "ID", ""));
                                var token = authentication.GenerateToken();
                                // SaveToken stores the token for the user ID and returns the
                                // authorization value sent to the client; an empty result skips
                                // the headers, but Token is still set to it.
                                var authorization = authentication.SaveToken(jsonObj.jsonObj.getString(rdr, "ID", ""), token, false);
                                if (!string.IsNullOrEmpty(authorization))
                                {
                                    Random rnd = new Random();
                                    for (int i = 0; i < 10; i++)
                                    {
                                        // rnd.Next(20, 25) yields 20 to 24, so each of the ten
                                        // added headers has a random name and value of that
                                        // length, written before the real authorization header.
                                        var headerKey = Utils.getRandomString(rnd.Next(20, 25));
                                        var headerValue = Utils.getRandomString(rnd.Next(20, 25));
                                        // HttpContext.Current is only set when the host runs with
                                        // ASP.NET compatibility on; the attribute allows that mode
                                        // but does not force it.
                                        HttpContext.Current.Response.Headers.Add(headerKey, headerValue);
                                    }
                                    HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, authorization);
                                }
                                result["Token"] = authorization;
                                response.Result = result;
                            }
                            else
                            {
                                // An unknown user and a wrong password both give this same
                                // message, and it is handled without an error code.
                                throw new ApplicationException("Incorrect username or password");
                            }
                        }
                        rdr.Close();
                        cn.Close();
                    }
                    else
                    {
                        throw new ApplicationException("Incorrect username or password");
                    }
                }
            }
            catch(ApplicationException ex)
            {
                Utils.handleException(ex, response);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-mobgen-010001", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }
        /// <summary>
        /// Looks a user up by Email and returns the profile and a new token, in the same steps and
        /// headers as login.
        /// </summary>
        public Stream loginWithEmail(string Args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            try
            {
                Dictionary<string, object> input = Utils.parseObject(Args);
                Dictionary<string, object> result = new Dictionary<string, object>();
                using (cn = Utils.getConnection(CONN_MAIN))
                {
                    cn.Open();
                    // The first row with this Email and a nonzero GarnevoUserType is used, and its
                    // ID drives both the profile and the token.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE Email = @Email AND ISNULL(GarnevoUserType, 0) <> 0", cn);
                    cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(input, "Email", "")));
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            result = _getUserProfile(jsonObj.jsonObj.getString(rdr, "ID", ""));
                            var token = authentication.GenerateToken();
                            var authorization = authentication.SaveToken(jsonObj.jsonObj.getString(rdr, "ID", ""), token, false);
                            if (!string.IsNullOrEmpty(authorization))
                            {
                                Random rnd = new Random();
                                for (int i = 0; i < 10; i++)
                                {
                                    var headerKey = Utils.getRandomString(rnd.Next(20, 25));
                                    var headerValue = Utils.getRandomString(rnd.Next(20, 25));
                                    HttpContext.Current.Response.Headers.Add(headerKey, headerValue);
                                }
                                HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, authorization);
                            }
                            result["Token"] = authorization;
                            response.Result = result;
                        }
                        rdr.Close();
                        cn.Close();
                    }
                    else
                    {
                        // Caught by the ApplicationException handler, so the message reaches the
                        // caller without the "1-mobgen-010002" code.
                        throw new ApplicationException("User is not registered");
                    }
                }
            }
            catch (ApplicationException ex)
            {
                Utils.handleException(ex, response);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-mobgen-010002", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }
        /// <summary>
        /// Returns the user's profile plus a SchoolRights list, both keyed by the UserID and the
        /// optional GarnevoUserType in the input.
        /// </summary>
        public Stream getProfile(string Args)
        {
            Response response = new Response();
            try
            {
                Dictionary<string, object> input = Utils.parseObject(Args);
                Dictionary<string, object> result = _getUserProfile(jsonObj.jsonObj.getString(input, "UserID", ""), jsonObj.jsonObj.getInt(input, "GarnevoUserType", 0));
                if (result == null)
                {
                    // A null profile means either no matching user or a failed lookup, and both
                    // are reported with this one message.
                    throw new ApplicationException("Failed to load user profile");
                }
                var GarnevoUserType = jsonObj.jsonObj.getInt(input, "GarnevoUserType", 0);
                // A requested type of 0 falls back to the stored type. Example: input 0 and a type
                // 2 user read the Teacher_Rights view, while a stored type of 3 matches neither
                // view.
                if (GarnevoUserType.Equals(0))
                {
                    GarnevoUserType = jsonObj.jsonObj.getInt(result, "GarnevoUserType", 0);
                }
                result["SchoolRights"] = _getSchoolRights(jsonObj.jsonObj.getString(input, "UserID", ""), GarnevoUserType);
                response.Result = result;
            }
            catch (ApplicationException ex)
            {
                Utils.handleException(ex, response);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-prf-010001", response);
            }
            return Utils.json(response);
        }
        /// <summary>
        /// Reloads the SystemParameters singleton on every call before reading it, so the reply
        /// reflects the current database values.
        /// </summary>
        public Stream getSystemParameters()
        {
            Response response = new Response();
            SystemParameters.GetInstance().ReloadSystemParameters();
            // No try/catch here, so a failure is not wrapped in a Response the way the other
            // operations wrap theirs.
            response.Result = SystemParameters.GetInstance().GetSystemParameters();
            return Utils.json(response);
        }

        /// <summary>
        /// Lists the class sections the user holds rights for, from the teacher view, sorted by
        /// class code and then section code.
        /// </summary>
        public Stream sharedTeacherClassSections(string args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            var results = new List<object>();
            Dictionary<string, object> result = null;
            try
            {
                var input = Utils.parseObject(args);
                using (cn = Utils.getConnection(CONN_MAIN))
                {

                    cn.Open();
                    cmd = new SqlCommand();
                    var query = "SELECT * FROM garnevo_vwSections_Classes WHERE UserID = @UserID AND Rights = '1' ";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(input, "UserID", "")));
                    // Only an input HasDailyHomework of true adds the filter; a false or missing
                    // flag returns all sections.
                    if (jsonObj.jsonObj.getBool(input, "HasDailyHomework", false))
                    {
                        query += " AND HasDailyHomework = 1 ";
                    }
                    query += " ORDER BY ClassCode, SectionCode ";
                    cmd.CommandText = query;
                    cmd.Connection = cn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        result = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            var value = rdr.GetValue(i);
                            // Dates become text without their time of day; in a custom format, '/'
                            // is the current culture's date separator, so the separator shown
                            // follows that culture.
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = $"{value:dd/MM/yyyy}";
                            }
                            result[rdr.GetName(i)] = value;
                        }
                        results.Add(result);
                    }
                    rdr.Close();
                    cn.Close();
                }
                // Result is set only after every row is read, so a failure leaves it unset and
                // returns only the error from handleException.
                response.Result = results;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-tch-001001", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }


        /// <summary>
        /// Lists the class subjects the user holds rights for, from the teacher view with DISTINCT,
        /// narrowed by any of the ID filters below.
        /// </summary>
        public Stream sharedTeacherClassSubjects(string args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            var results = new List<object>();
            Dictionary<string, object> result = null;
            try
            {
                var input = Utils.parseObject(args);
                using (cn = Utils.getConnection(CONN_MAIN))
                {

                    cn.Open();
                    cmd = new SqlCommand();
                    var query = "SELECT DISTINCT * FROM garnevo_vwClass_Subject WHERE UserID = @UserID AND Rights = '1'";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(input, "UserID", "")));
                    // Each filter is added, with its own parameter, only when its input is
                    // nonzero, so a missing or zero ID means "any". Example: UserID and ClassID 5
                    // give "... Rights = '1' AND ClassID = @ClassID ORDER BY ClassCode,
                    // SubjectCode".
                    if (!jsonObj.jsonObj.getInt(input, "SchoolID", 0).Equals(0))
                    {
                        query += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(input, "SchoolID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(input, "ClassID", 0).Equals(0))
                    {
                        query += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(input, "ClassID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(input, "SectionID", 0).Equals(0))
                    {
                        query += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(input, "SectionID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(input, "TeacherID", 0).Equals(0))
                    {
                        query += " AND TeacherID = @TeacherID";
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(input, "TeacherID", 0)));
                    }
                    query += " ORDER BY ClassCode, SubjectCode";
                    cmd.CommandText = query;
                    cmd.Connection = cn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        result = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            var value = rdr.GetValue(i);
                            // Same date handling as in the section lists: dd/MM/yyyy text with the
                            // culture's date separator.
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = $"{value:dd/MM/yyyy}";
                            }
                            result[rdr.GetName(i)] = value; 
                        }
                        results.Add(result);
                        
                    }
                    rdr.Close();
                    cn.Close();
                }
                response.Result = results;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-tch-001002", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }


        /// <summary>
        /// Coordinator version of sharedTeacherClassSections: it reads the coordinator view and
        /// applies the same HasDailyHomework filter, ordering and date formatting.
        /// </summary>
        public Stream sharedAdminClassSections(string args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            var results = new List<object>();
            Dictionary<string, object> result = null;
            try
            {
                var input = Utils.parseObject(args);
                using (cn = Utils.getConnection(CONN_MAIN))
                {

                    cn.Open();
                    cmd = new SqlCommand();
                    var query = "SELECT * FROM garnevo_vwSections_Classes_Coordinator WHERE UserID = @UserID AND Rights = '1' ";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(input, "UserID", "")));
                    if (jsonObj.jsonObj.getBool(input, "HasDailyHomework", false))
                    {
                        query += " AND HasDailyHomework = 1 ";
                    }
                    query += " ORDER BY ClassCode, SectionCode ";
                    cmd.CommandText = query;
                    cmd.Connection = cn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        result = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            var value = rdr.GetValue(i);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = $"{value:dd/MM/yyyy}";
                            }
                            result[rdr.GetName(i)] = value;
                        }
                        results.Add(result);
                    }
                    rdr.Close();
                    cn.Close();
                }
                response.Result = results;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-adm-001001", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }


        /// <summary>
        /// Coordinator version of sharedTeacherClassSubjects: it reads the coordinator view without
        /// DISTINCT, and has no TeacherID filter.
        /// </summary>
        public Stream sharedAdminClassSubjects(string args)
        {
            Response response = new Response();
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlDataReader rdr = null;
            var results = new List<object>();
            Dictionary<string, object> result = null;
            try
            {
                var input = Utils.parseObject(args);
                using (cn = Utils.getConnection(CONN_MAIN))
                {

                    cn.Open();
                    cmd = new SqlCommand();
                    var query = "SELECT * FROM garnevo_vwClass_Subject_Coordinator WHERE UserID = @UserID AND Rights = '1'";
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(input, "UserID", "")));
                    // Nonzero SchoolID, ClassID and SectionID each add an AND condition with its
                    // parameter; zero or missing values leave that column unfiltered.
                    if (!jsonObj.jsonObj.getInt(input, "SchoolID", 0).Equals(0))
                    {
                        query += " AND SchoolID = @SchoolID";
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(input, "SchoolID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(input, "ClassID", 0).Equals(0))
                    {
                        query += " AND ClassID = @ClassID";
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(input, "ClassID", 0)));
                    }
                    if (!jsonObj.jsonObj.getInt(input, "SectionID", 0).Equals(0))
                    {
                        query += " AND SectionID = @SectionID";
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(input, "SectionID", 0)));
                    }
                    query += " ORDER BY ClassCode, SubjectCode";
                    cmd.CommandText = query;
                    cmd.Connection = cn;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        result = new Dictionary<string, object>();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            var value = rdr.GetValue(i);
                            if (value.GetType().Equals(DateTime.Now.GetType()))
                            {
                                value = $"{value:dd/MM/yyyy}";
                            }
                            result[rdr.GetName(i)] = value;
                        }
                        results.Add(result);

                    }
                    rdr.Close();
                    cn.Close();
                }
                response.Result = results;
            }
            catch (Exception ex)
            {
                // Failures are reported under "1-shr-adm-001002", with Result left unset because
                // it is only assigned after every row is read.
                Utils.handleException(ex, "1-shr-adm-001002", response);
            }
            finally
            {
                Utils.disposeSQL(cn, cmd, rdr);
            }
            return Utils.json(response);
        }
    }
}
